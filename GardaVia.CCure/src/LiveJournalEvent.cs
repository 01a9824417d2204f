/*
 * Adapts one live server notification to the IEvent contract. Notification carries the raw
 * payload: the message type, the incident GUID, a nullable timestamp, the LogMessage XML and an
 * array of Messageobject records. Each Messageobject can hold an Id, and each Id can hold a
 * Routinginfo and a Tag. LiveJournalEvent stores no copy of the payload apart from the event id,
 * so each property read goes back to the current Notification. Replacing Notification changes
 * every derived value except an event id that has already been cached.
 */
using System;
using System.Collections.Generic;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;

namespace GardaVia.CCure
{
    /// <summary>
    /// Event pushed live by the server, mapped onto the common IEvent contract. Nearly every member
    /// reads Notification, so it must be set before use.
    /// </summary>
    public class LiveJournalEvent : IEvent
    {
        /// <summary>
        /// Stays null until EventUId is set or first read; once a read copies a non-empty
        /// IncidentGuid into it, swapping in a different Notification keeps returning the old GUID
        /// until EventUId is set again.
        /// </summary>
        private String _eventUid = null;
        //Public Interface
        public Notification Notification { get; set; }
        public String JournalFormatString { get; set; }
        public String EventUId
        {
            get
            {
                // Falls back to the incident GUID until an id is set; an empty string set here
                // also falls back.
                if (String.IsNullOrEmpty(_eventUid))
                    _eventUid = this.Notification.IncidentGuid;
                return _eventUid;
            }
            set { _eventUid = value; }
        }

        /// <summary>
        /// Unlike JournalEvent, these four ids are plain settable values that start as null;
        /// nothing in this class derives them from the notification.
        /// </summary>
        public String DeviceUId { get; set; }
        public String DeviceId { get; set; }
        public String PanelId { get; set; }
        public String SecondaryDeviceId { get; set; }
        /// <summary>
        /// MessageType is already a string, so ToString returns the same text, but it throws when
        /// MessageType is null; the setter throws, and JournalGenericEvent overrides this getter.
        /// </summary>
        public virtual String Description { get => this.Notification.MessageType.ToString(); set => throw new NotImplementedException(); }
        /// <summary>
        /// Reads through the virtual Description, so an override in a subclass also changes this
        /// value, even when the caller holds a LiveJournalEvent reference.
        /// </summary>
        public String EventText { get => this.Description; set => throw new NotImplementedException(); }
        /// <summary>
        /// For example, a TimeStamp of 10:00 read on a machine two hours ahead gives 12:00 here and
        /// 10:00 from UtcTime. A value whose Kind is already Local is returned unchanged by
        /// ToLocalTime.
        /// </summary>
        public DateTime Time
        {
            get
            {
                // A notification with no timestamp gives the current time, so repeated reads of
                // the same event can return different values.
                DateTime? time = this.Notification.TimeStamp;

                if (time == null)
                    return DateTime.Now;

                // The stored timestamp is treated as UTC, and local time comes from this machine's
                // time zone.
                return time.GetValueOrDefault().ToLocalTime();
            }
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the stored timestamp exactly as it is, with no Kind conversion, so it matches
        /// the server value that Time converts from.
        /// </summary>
        public DateTime UtcTime
        {
            get
            {
                DateTime? time = this.Notification.TimeStamp;

                // Time and UtcTime each sample the clock on their own when the timestamp is
                // missing, so two reads made a moment apart can differ by more than the zone
                // offset.
                if (time == null)
                    return DateTime.UtcNow;

                return time.GetValueOrDefault();
            }
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Minutes east of UTC for this machine at the event's time, so daylight saving is counted;
        /// for example a zone two hours ahead gives "120".
        /// </summary>
        public string TimezoneOffset { get => TimeZoneInfo.Local.GetUtcOffset(this.UtcTime).TotalMinutes.ToString(); }
        /// <summary>
        /// These five always return null and throw when set; callers must handle the null results.
        /// JournalEvent returns empty strings for the two type ids, so the two event classes do not
        /// agree on that value.
        /// </summary>
        public IAlarm PacsAlarm { get => null; set => throw new NotImplementedException(); }
        public String EventTypeId { get => null; set => throw new NotImplementedException(); }
        public String EventSubTypeId { get => null; set => throw new NotImplementedException(); }
        public IEventType PacsEventTypeObject { get => null; set => throw new NotImplementedException(); }
        public IEventSubtypeDefinition PacsEventSubTypeObject { get => null; set => throw new NotImplementedException(); }
    }

    /// <summary>
    /// Payload of one live notification; XmlMessage holds the LogMessage XML that
    /// JournalGenericEvent parses.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// Non-nullable, so it reads 0 when it is never set.
        /// </summary>
        public Int64 _actionType { get; set; }
        public String XmlMessage { get; set; }
        public String IncidentGuid { get; set; }
        public String MessageType { get; set; }
        /// <summary>
        /// May be null or empty; nothing in this class reads it.
        /// </summary>
        public Messageobject[] MessageObjects { get; set; }
        /// <summary>
        /// Nullable so that a missing timestamp can be detected; a null value makes Time and
        /// UtcTime fall back to the current clock.
        /// </summary>
        public DateTime? TimeStamp { get; set; }
        public String AdditionalInfo { get; set; }
    }

    /// <summary>
    /// Object attached to a notification; members typed dynamic keep whatever JSON shape the server
    /// sends.
    /// </summary>
    public class Messageobject
    {
        public string ProperName { get; set; }
        /// <summary>
        /// Members typed dynamic are bound at run time, so reading a member or calling a method on
        /// one that the received value lacks throws then, not at compile time.
        /// </summary>
        public dynamic CheckedInVisit { get; set; }
        public dynamic DecodedPIN { get; set; }
        public dynamic ImportedDecodedPIN { get; set; }
        public dynamic PrimaryPortraitFullImage { get; set; }
        public dynamic PrimaryPortraitThumbnailImage { get; set; }
        /// <summary>
        /// Value-type members here are nullable, so a field the server leaves out reads as null
        /// rather than 0 or false.
        /// </summary>
        public Int64? PositiveLastModifiedByID { get; set; }
        public String LastModifiedByTypeName { get; set; }
        public dynamic MobileEnrollmentStatus { get; set; }
        public dynamic MobileEnrollmentStatusWithDate { get; set; }
        public Int64? ObjectID { get; set; }
        public dynamic Description { get; set; }
        public string GUID { get; set; }
        public Int64? LastModifiedByID { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public string Name { get; set; }
        public bool? Protected { get; set; }
        public bool? Template { get; set; }
        public string LastName { get; set; }
        public String FirstName { get; set; }
        public string MiddleName { get; set; }
        public Int64? PersonnelTypeID { get; set; }
        public bool? AlternateShunt { get; set; }
        public bool? Noticed { get; set; }
        public Int64? OperatorID { get; set; }
        public Int64? PIN { get; set; }
        public bool? Temporary { get; set; }
        public bool? Disabled { get; set; }
        public Int64? PartitionID { get; set; }
        public bool? Logical1 { get; set; }
        public bool? Logical2 { get; set; }
        public DateTime? Date1 { get; set; }
        public DateTime? Date2 { get; set; }
        public Int64? Int1 { get; set; }
        public Int64? Int2 { get; set; }
        public Int64? Int3 { get; set; }
        public Int64? Int4 { get; set; }
        public Int64? Int5 { get; set; }
        public string Text1 { get; set; }
        public string Text10 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public string Text4 { get; set; }
        public string Text5 { get; set; }
        public string Text6 { get; set; }
        public string Text7 { get; set; }
        public string Text8 { get; set; }
        public string Text9 { get; set; }
        public Int64? Int6 { get; set; }
        public string Text11 { get; set; }
        public string Text12 { get; set; }
        public dynamic PrimaryPortrait { get; set; }
        public dynamic AreaID { get; set; }
        public DateTime? AreaAccessTime { get; set; }
        public bool? APBExempt { get; set; }
        public bool? APBEvent { get; set; }
        public Int64? TemplateID { get; set; }
        public bool? Logical3 { get; set; }
        public bool? Logical4 { get; set; }
        public DateTime? Date3 { get; set; }
        public DateTime? Date4 { get; set; }
        public Int64? Int7 { get; set; }
        public Int64? Int8 { get; set; }
        public Int64? Int9 { get; set; }
        public string Text13 { get; set; }
        public string Text14 { get; set; }
        public string Text15 { get; set; }
        public string Text16 { get; set; }
        public string Text17 { get; set; }
        public string Text18 { get; set; }
        public string Text19 { get; set; }
        public string Text20 { get; set; }
        public string Text21 { get; set; }
        public string Text22 { get; set; }
        public string Text23 { get; set; }
        public string Text24 { get; set; }
        public string Text25 { get; set; }
        public bool? IntrusionZoneAdmin { get; set; }
        public bool? KeypadCommandAdmin { get; set; }
        public Int64? EscortOption { get; set; }
        public Int64? ClearanceFilter { get; set; }
        public Int64? TransactionCount { get; set; }
        public Int64? LastModAppServerID { get; set; }
        public bool? InactivityExempt { get; set; }
        public bool? CanHost { get; set; }
        public bool? CanPerformGuardTour { get; set; }
        public dynamic EmailAddress { get; set; }
        public Int64? LostCredentials { get; set; }
        public Int64? StolenCredentials { get; set; }
        public Int64? CheckedInVisitID { get; set; }
        public DateTime? LastVisitTime { get; set; }
        public bool? CarpoolDriverStatus { get; set; }
        public dynamic CarpoolAreaID { get; set; }
        public String WindowsPrincipal { get; set; }
        public String Signature { get; set; }
        public dynamic EncodedPassword { get; set; }
        public dynamic Salt { get; set; }
        public bool? ADAPINExempt { get; set; }
        public bool? CanApproveRequests { get; set; }
        public bool? CanSubmitRequests { get; set; }
        public bool? EnableForBLE { get; set; }
        public bool? EnableMobileAlert { get; set; }
        public bool? EnableMobileKey { get; set; }
        public dynamic CloudRegistrationInitiated { get; set; }
        public dynamic CloudRegistrationCompleted { get; set; }
        public bool? RegisterWithCloud { get; set; }
        public bool? OnWatchList { get; set; }
        public String ClassType { get; set; }
        public Int64? ObjectSize { get; set; }
        /// <summary>
        /// Nested identity of the object; its lowercase siblings state, appServer, context and PK
        /// are kept with the same names and casing as the payload keys.
        /// </summary>
        public Id id { get; set; }
        public string[] PK { get; set; }
        public Int64? state { get; set; }
        public String appServer { get; set; }
        public String context { get; set; }
    }

    public class Id
    {
        /// <summary>
        /// Holds the object's routing data and tag next to its GUID; both nested objects are null
        /// when not set.
        /// </summary>
        public Int32[] _values { get; set; }
        public String _objectTypeName { get; set; }
        public String _appServer { get; set; }
        public String Guid { get; set; }
        public Routinginfo RoutingInfo { get; set; }
        public String ContextId { get; set; }
        /// <summary>
        /// Unlike the nullable flags beside it, this is a plain Int64 and reads 0 when it is never
        /// set.
        /// </summary>
        public Int64 _enabledStateInt { get; set; }
        public bool? _isTemplate { get; set; }
        public Tag _tag { get; set; }
        public bool? _isOwned { get; set; }
    }

    public class Routinginfo
    {
        public dynamic RoutingUris { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value reads 0; the routing members next to it are dynamic and
        /// keep whatever shape arrives.
        /// </summary>
        public Int64 RoutingPartitionID { get; set; }
        public dynamic WorkstationRouting { get; set; }
        public dynamic LoadBalancerRouting { get; set; }
        public dynamic OperatorRouting { get; set; }
        public string[] ChannelNotificationFilter { get; set; }
    }

    public class Tag
    {
        /// <summary>
        /// Plain Int64, unlike the nullable Messageobject.PartitionID, so an unset value reads 0
        /// here but null there.
        /// </summary>
        public Int64 PartitionID { get; set; }
        public string Name { get; set; }
        public String ControllerClassType { get; set; }
        public bool? MaintenanceMode { get; set; }
        public bool? RequireManualActionInstructions { get; set; }
    }

}
