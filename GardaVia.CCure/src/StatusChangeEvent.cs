/*
 * Adapts a live journal notification to the IStatusChangeEvent shape. The notification's XML
 * payload is deserialized into a StatusChangeXmlMessage, whose state code text drives EventText
 * and CommunicationStatus. Identifiers come straight from the notification: Id and SerialNumber
 * are both the incident GUID, and DeviceUId and DeviceId are both the GUID of the first message
 * object.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    public class StatusChangeEvent : LiveJournalEvent, IStatusChangeEvent
    {
        StatusChangeXmlMessage _message;
        public StatusChangeXmlMessage XmlMessage
        {
            get
            {
                if (_message is null)
                {
                    // Writes the XML string into a memory stream through a StreamWriter, then
                    // flushes it and rewinds to position 0 so the serializer reads from the start.
                    // Without the flush, buffered text might not have reached the stream yet.
                    // Malformed XML makes Deserialize throw InvalidOperationException.
                    using (var stream = new MemoryStream())
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(Notification.XmlMessage);
                        writer.Flush();
                        stream.Position = 0;
                        return _serializer.Deserialize(stream) as StatusChangeXmlMessage;
                    }
                }
                return _message;
            }
        }

        /// <summary>
        /// One serializer per event instance, built for the LogMessage root that
        /// StatusChangeXmlMessage declares.
        /// </summary>
        XmlSerializer _serializer = new XmlSerializer(typeof(StatusChangeXmlMessage));


        public string Id
        {
            get => Notification.IncidentGuid;
            set => throw new NotImplementedException();
        }

        public long SecondaryDeviceID
        {
            get => -1;
            set => throw new NotImplementedException();
        }

        public int SegmentID
        {
            get => -1;
            set => throw new NotImplementedException();
        }

        public string SerialNumber
        {
            get => Id;
            set => throw new NotImplementedException();
        }

        public int NewStatus
        {
            get => -1;
            set => throw new NotImplementedException();
        }

        public int OldStatus
        {
            get => -1;
            set => throw new NotImplementedException();
        }

        public string EventText
        {
            get => XmlMessage.StateCode.Value;
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Maps the state code text to a device status using exact, case-sensitive matches:
        /// CommunicationsFailure gives Offline, CommunicationsRestored gives Online, and any other
        /// code gives Unknown.
        /// </summary>
        public DeviceStatus CommunicationStatus {
            get
            {
                switch (XmlMessage.StateCode.Value)
                {
                    case "CommunicationsFailure":
                        return DeviceStatus.Offline;
                    case "CommunicationsRestored":
                        return DeviceStatus.Online;
                    default:
                        return DeviceStatus.Unknown;
                }
            }
        }

        public string DeviceUId
        {
            // First() throws InvalidOperationException when MessageObjects is empty; the ?. only
            // yields null when the first entry itself is null.
            get => Notification.MessageObjects.First()?.GUID;
            set => throw new NotImplementedException();
        }

        public string DeviceId
        {
            get => DeviceUId;
            set => throw new NotImplementedException();
        }
    }
}
