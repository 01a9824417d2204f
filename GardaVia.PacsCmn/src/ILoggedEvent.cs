/*
 * Contract for an event read back from the event log, with numeric ids unlike the string ids of
 * IEvent.
 */
namespace GardaVia.PacsCmn
{
    using System;

    public interface ILoggedEvent : IAccessControlBaseObject
    {
        /// <summary>
        /// Read-only; no setter here.
        /// </summary>
        PacsAccessResults PacsAccessResult { get; }
        int AssetId { get; set; }
        bool CardholderEntered { get; set; }
        long CardNumber { get; set; }
        bool Duress { get; set; }
        string Description { get; set; }
        string ExtendedId { get; set; }
        int IssueCode { get; set; }
        DateTime Time { get; set; }
        /// <summary>
        /// Read-only text form of the event time.
        /// </summary>
        string DateTimeString { get; }
        DateTime UtcTime { get; set; }
        int Id { get; set; }
        int DeviceId { get; set; }
        int PanelId { get; set; }
        int SecondaryDeviceId { get; set; }
        int SegmentId { get; set; }
        int SerialNumber { get; set; }
        string EventText { get; set; }
        int Type { get; set; }
        int SubType { get; set; }

        IEventType PacsEventTypeObject { get; set; }
        IEventSubtypeDefinition PacsEventSubTypeObject { get; set; }
    }
}
