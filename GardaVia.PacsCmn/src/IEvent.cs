/*
 * Base contract shared by all events: identifiers of the event and its devices as strings, text,
 * local and UTC time, alarm, and type and subtype.
 */
namespace GardaVia.PacsCmn
{
    using System;
    public interface IEvent
    {
        string EventUId { get; set; }

        string DeviceUId { get; set; }

        string DeviceId { get; set; }

        string PanelId { get; set; }
        string SecondaryDeviceId { get; set; }

        string Description { get; set; }
        string EventText { get; set; }
        /// <summary>
        /// Time and UtcTime are stored separately; TimezoneOffset is read-only text.
        /// </summary>
        DateTime Time { get; set; }
        DateTime UtcTime { get; set; }

        string TimezoneOffset { get; }
        IAlarm PacsAlarm { get; set; }

        string EventTypeId { get; set; }
        string EventSubTypeId { get; set; }

        IEventType PacsEventTypeObject { get; set; }
        IEventSubtypeDefinition PacsEventSubTypeObject { get; set; }
    }
}
