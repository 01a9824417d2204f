/*
 * Models a server-side event object and lets a caller trigger actions on it. Each action method
 * builds an ExecuteActionRequest naming a server action type, targets this event by ObjectID, and
 * copies Priority and Instructions from the instance. It then posts the request through the shared
 * CCureContext.CCureInstance.WebClient. The properties are therefore state the methods rely on:
 * ObjectID must be filled before any action is called. The class attributes carry the server type
 * name and an Objects/GetAllWithCriteria GET command, and the id property uses the Id class
 * defined below.
 */
using GardaVia.Attributes;

using System;
namespace GardaVia.CCure.ObjectModel { 
#region Imports
#pragma warning disable IDE1006 // Naming Styles





#pragma warning restore IDE1006 // Naming Styles
#endregion
/// <summary>
/// XFEvent
/// </summary>
[CCureType("SoftwareHouse.CrossFire.Common.Objects.XFEvent","", ShortName = "XFEvent")]
[RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
public class XFEvent : CCureBaseObject
{
    /// <summary>
    /// Activate The Event
    /// </summary>
    ///<param name="startTime">DateTime</param>
    ///<param name="endTime">DateTime</param>
    public void ActivateEvent(DateTime startTime, DateTime endTime)
    {
        // When ObjectID is null, TargetID becomes an empty string so the check below can reject
        // it, and a null Priority is sent as 0. Both time bounds are always set here, unlike in
        // the latch methods.
        ExecuteActionRequest actionReq = new("SoftwareHouse.CrossFire.Common.Actions.ActivateEvent")
        {
            TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent",
            TargetID = ObjectID.HasValue ? ObjectID.Value.ToString() : string.Empty,
            Priority = Priority.HasValue ? Priority.Value : 0,
            StartTime = startTime, EndTime = endTime,
            Instructions = Instructions
        };

        // The check runs after the request is built but before it is posted, so an event whose
        // ObjectID is null throws NullReferenceException and nothing is sent.
        if (string.IsNullOrEmpty(actionReq.TargetID)) throw new NullReferenceException("TargetID has no value!");
        _ = CCureContext.CCureInstance.WebClient.Post(actionReq);
    }
    /// <summary>
    /// Deactivate the Event
    /// </summary>
    ///<param name="startTime">DateTime</param>
    ///<param name="endTime">DateTime</param>
    public void DeactivateEvent(DateTime startTime, DateTime endTime)
    {
        // Same request shape as ActivateEvent; only the action type name differs, and both time
        // bounds are always sent.
        ExecuteActionRequest actionReq = new("SoftwareHouse.CrossFire.Common.Actions.DeactivateEvent")
        {
            TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent",
            TargetID = ObjectID.HasValue ? ObjectID.Value.ToString() : string.Empty,
            Priority = Priority.HasValue ? Priority.Value : 0,
            StartTime = startTime,
            EndTime = endTime,
            Instructions = Instructions
        };
        // As in ActivateEvent, a null ObjectID stops the call here before anything is posted.
        if (string.IsNullOrEmpty(actionReq.TargetID)) throw new NullReferenceException("TargetID has no value!");
        _ = CCureContext.CCureInstance.WebClient.Post(actionReq);
    }
    /// <summary>
    /// Latch the Event
    /// </summary>
    ///<param name="startTime">DateTime</param>
    ///<param name="endTime">DateTime</param>
    public void LatchEventAction(DateTime? startTime = null, DateTime? endTime = null)
    {
        // StartTime and EndTime keep their default values unless both arguments are supplied.
        ExecuteActionRequest actionReq = new("SoftwareHouse.CrossFire.Common.Actions.LatchEvent")
        {
            TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent",
            TargetID = ObjectID.HasValue ? ObjectID.Value.ToString() : string.Empty,
            Priority = Priority.HasValue ? Priority.Value : 0,
            Instructions = Instructions
        };
        // Both bounds must be given together. LatchEventAction(t1, null) sets neither time, so it
        // sends exactly what LatchEventAction() sends.
        if(startTime.HasValue && endTime.HasValue) 
        {
            actionReq.StartTime = startTime.Value;
            actionReq.EndTime = endTime.Value;
        }
        if (string.IsNullOrEmpty(actionReq.TargetID)) throw new NullReferenceException("TargetID has no value!");
         _ =CCureContext.CCureInstance.WebClient.Post(actionReq);
    }
    /// <summary>
    /// UnLatch the Event
    /// </summary>
    ///<param name="startTime">DateTime?</param>
    ///<param name="endTime">DateTime?</param>
    public void UnLatchEventAction(DateTime? startTime = null, DateTime? endTime = null)
    {
        ExecuteActionRequest actionReq = new("SoftwareHouse.CrossFire.Common.Actions.UnlatchEvent")
        {
            TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent",
            TargetID = ObjectID.HasValue ? ObjectID.Value.ToString() : string.Empty,
            Priority = Priority.HasValue ? Priority.Value : 0,
            Instructions = Instructions
        };
        // Same pairing rule as LatchEventAction: a start or end time supplied without the other is
        // ignored.
        if (startTime.HasValue && endTime.HasValue) 
        {
            actionReq.StartTime = startTime.Value;
            actionReq.EndTime = endTime.Value;
        }
        if (string.IsNullOrEmpty(actionReq.TargetID)) throw new NullReferenceException("TargetID has no value!");
         _ =CCureContext.CCureInstance.WebClient.Post(actionReq);

    }
    /// <summary>
    /// Pulse the Event
    /// </summary>
    public void PulseEvent()
    {
        // A pulse takes no time window, so only the target, priority and instructions are sent.
        ExecuteActionRequest actionReq = new("SoftwareHouse.CrossFire.Common.Actions.PulseEvent")
        {
            TargetType = "SoftwareHouse.CrossFire.Common.Objects.XFEvent",
            TargetID = ObjectID.HasValue ? ObjectID.Value.ToString() : string.Empty,
            Priority = Priority.HasValue ? Priority.Value : 0,
            Instructions = Instructions
        };
        if (string.IsNullOrEmpty(actionReq.TargetID)) throw new NullReferenceException("TargetID has no value!");
         _ =CCureContext.CCureInstance.WebClient.Post(actionReq);

    }
    #region Properties
    /// <summary>
    /// The action methods do not read this value; they send Priority instead.
    /// </summary>
    public int? EventPriority { get; set; }
    public bool? MessageRequiredWhenAcknowledged { get; set; }
    public string DisplayActivationDateTime { get; set; }
    public int? MonitorState { get; set; }
    public string EventMessage { get; set; }
    public bool? AckAlwaysClears { get; set; }
    public int? TimeZoneID { get; set; }
    public string ActivateText { get; set; }
    public int? ActivationDelay { get; set; }
    public bool? AllowAckWhileActive { get; set; }
    public bool? Annunciate { get; set; }
    public string DeactivateText { get; set; }
    public bool? DisplayOnActivate { get; set; }
    public bool? DisplayOnDeactivate { get; set; }
    public bool? Enabled { get; set; }
    /// <summary>
    /// Copied into every action request this class posts.
    /// </summary>
    public string Instructions { get; set; }
    public int? MaxNoAckTime { get; set; }
    public int? MinActiveTime { get; set; }
    public bool? NeedMsgLog { get; set; }
    /// <summary>
    /// Sent as the priority of every action request, with null sent as 0.
    /// </summary>
    public int? Priority { get; set; }
    public bool? Protected { get; set; }
    public bool? RequireAck { get; set; }
    public bool? SetEvent { get; set; }
    public int? EventIfNotAckedID { get; set; }
    public bool? ArmedDefault { get; set; }
    public bool? DefaultRecord { get; set; }
    public bool? LatchEvent { get; set; }
    public bool? Silenced { get; set; }
    public bool? Template { get; set; }
    public int? ControllerID { get; set; }
    public string ControllerClassType { get; set; }
    public int? AckStatus { get; set; }
    public int? Acknowledged { get; set; }
    public int? ActiveScheduleID { get; set; }
    public int? ArmScheduleID { get; set; }
    public int? ActiveStatus { get; set; }
    public int? ArmedStatus { get; set; }
    public int? AcknowledgerID { get; set; }
    public bool? EventBreakthrough { get; set; }
    public DateTime? LastActiveCauseOn { get; set; }
    public int? ResetterID { get; set; }
    public bool? SendToJournal { get; set; }
    public int? MapID { get; set; }
    public int? UnifiedMapID { get; set; }
    public bool? SpecialEditingRequired { get; set; }
    public DateTime? AcknowledgedTime { get; set; }
    public DateTime? LatchTime { get; set; }
    public bool? RequireClear { get; set; }
    public bool? MessageRequiredWhenCleared { get; set; }
    public bool? AllowClearWhileActive { get; set; }
    public int? EventIfNotClearedID { get; set; }
    public int? MaxNoClearTime { get; set; }
    public bool? RequireAckOnReactivation { get; set; }
    public bool? RemainSilent { get; set; }
    public bool? AckOperatorCannotClear { get; set; }
    public int? ClearerID { get; set; }
    public bool? MaintenanceMode { get; set; }
    public DateTime? ActivationDateTime { get; set; }
    public bool? LogAllCausesToJournal { get; set; }
    public int? Dialup { get; set; }
    public bool? IsMonitoringActive { get; set; }
    public int? PartitionID { get; set; }
    public string LocationMetaTagFullName { get; set; }
    public bool? GISLocation { get; set; }
    public string GeographicLocation { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Becomes the TargetID of every action; while it is null, each action method throws before
    /// posting.
    /// </summary>
    public int? ObjectID { get; set; }
    public string GUID { get; set; }
    public int? LastModifiedByID { get; set; }
    public DateTime? LastModifiedTime { get; set; }
    public string ClassType { get; set; }
    public int? ObjectSize { get; set; }
    /// <summary>
    /// Composite identifier held apart from ObjectID; the action methods never read it.
    /// </summary>
    public Id id { get; set; }
    public string[] PK { get; set; }
    public int? state { get; set; }
    public string appServer { get; set; }
    public string context { get; set; }
    public string EventContextParameters { get; set; }

    #endregion

}
#region stop globals
#pragma warning disable IDE1006 // Naming Styles
#pragma warning restore IDE1006 // Naming Styles
#endregion

/// <summary>
/// Holds the nested id value of XFEvent: an int array plus type, server, GUID, routing and context
/// strings. It has no logic of its own.
/// </summary>
public class Id
{
    public int[] _values { get; set; }
    public string _objectTypeName { get; set; }
    public string _appServer { get; set; }
    public string Guid { get; set; }
    public string RoutingInfo { get; set; }
    public string ContextId { get; set; }
}



}
