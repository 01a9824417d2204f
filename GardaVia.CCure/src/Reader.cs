/*
 * Represents one reader record loaded through the GetAllWithCriteria GET command and exposes it
 * through the IReader interface. Most members are nullable slots, so fields missing from a record
 * stay null. ReaderID and the interface's DeviceID both read and write the inherited GUID, and
 * PanelID reads and writes ControllerID as text. GetPanel turns ControllerID and
 * ControllerClassType into a Controller lookup through the shared AccessControlContext, so its
 * result depends on both of those fields being filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardaVia.Attributes;
using GardaVia.CCure.ObjectModel;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    /// <summary>
    /// RestApiCommand names the GET endpoint used to fetch readers, and CCureType gives the full
    /// type name of reader objects, here without a ShortName.
    /// </summary>
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.Reader")]
    public class Reader : CCureBaseObject, IReader
    {
        public long? ParentObjectID { get; set; }
        public long? MonitorState { get; set; }
        public string Description { get; set; }
        public bool? Protected { get; set; }
        public long? TimeZoneID { get; set; }
        public long? PartitionID { get; set; }
        public bool? Template { get; set; }
        public long? SlotIndex { get; set; }
        public long? ControllerID { get; set; }
        public long? CommFailureID { get; set; }
        public long? AuxTamperInputID { get; set; }
        public long? AuxCommFailureID { get; set; }
        public long? DisableTimeOut { get; set; }
        public bool? DuressCodeUsed { get; set; }
        public long? TimeOut { get; set; }
        public long? PadDigit { get; set; }
        public object StatusMessage { get; set; }
        public bool? KPCommandAllowed { get; set; }
        public long? KPCommandScheduleID { get; set; }
        public long? PINLength { get; set; }
        public long? ReaderDirection { get; set; }
        public long? BoardID { get; set; }
        public string BoardClassType { get; set; }
        public string ControllerClassType { get; set; }
        public bool? OnlineStatus { get; set; }
        public long? ParentID { get; set; }
        public string ParentClassType { get; set; }
        public long? KeyPadUsed { get; set; }
        public long? KeyPadCardFormatID { get; set; }
        public bool? KeypadStatus { get; set; }
        public long? KPSlotIndex { get; set; }
        public bool? Enabled { get; set; }
        public bool? MaintenanceMode { get; set; }
        public bool? AperioLowBattery { get; set; }
        public bool? AperioCommFail { get; set; }
        public bool? AperioTamper { get; set; }
        /// <summary>
        /// This public DeviceID is a stored value of its own; code that reaches the reader through
        /// IHardwareDevice gets the GUID instead, through the explicit implementation further down.
        /// </summary>
        public string DeviceID { get; set; }
        /// <summary>
        /// Alias for the inherited GUID: setting ReaderID replaces GUID, and the attribute names
        /// GUID as the query field for this property.
        /// </summary>
        [ApiDataQueryField(Name = "GUID")]
        public string ReaderID { get => GUID; set => GUID = value; }
        /// <summary>
        /// Exposes ControllerID as text. The setter parses with Convert.ToInt32, so null becomes 0,
        /// which makes GetPanel return null. A non-numeric string throws FormatException, and a
        /// number outside the int range throws OverflowException even though ControllerID is a
        /// long. For example, "42" stores 42.
        /// </summary>
        [ApiDataQueryField(Name = "ControllerID")]
        public string PanelID { get => ControllerID?.ToString(); set => ControllerID = Convert.ToInt32(value); }
        public bool? AperioKeyCylinderOverride { get; set; }
        public bool? AperioLockStateLocked { get; set; }
        public bool? AperioLockStateSecured { get; set; }
        public bool? AperioLockStateJammed { get; set; }
        public long? LEDControl { get; set; }
        public long? KeypadCommandAllowStatus { get; set; }
        public long? KeypadCommandSelection { get; set; }
        public bool? BeepOnCardRead { get; set; }
        public long? ClearanceFilterStatus { get; set; }
        public bool? BeepOnKeyPress { get; set; }
        public long? Address { get; set; }
        public bool? AllowPINExemptADA { get; set; }
        public bool? AuthenticationRequired { get; set; }
        public bool? IsEnablingReader { get; set; }
        public long? AfterHoursScheduleID { get; set; }
        public long? AfterHoursGroupID { get; set; }
        public bool? ScrambleKeypad { get; set; }
        public object Language { get; set; }
        public long? DefaultClearanceFilterLevel { get; set; }
        public bool? DualAuthenticationEnabled { get; set; }
        public long? TimeFormat { get; set; }
        public long? DateFormat { get; set; }
        public long? PINTimeSpecID { get; set; }
        public long? ReaderType { get; set; }
        public bool? CardNumsViaKP { get; set; }
        public long? PinRequiredStatus { get; set; }
        public long? CommunicationOkStatus { get; set; }
        public bool? TamperStatus { get; set; }
        public bool? ReaderActiveStatus { get; set; }
        public long? PinRequirement { get; set; }
        public string FirmwareVersionStatus { get; set; }
        public bool? PIMLowBattery { get; set; }
        public bool? PIMMotorStall { get; set; }
        public bool? PIMTamper { get; set; }
        public bool? PIMManualLockOverride { get; set; }
        public bool? PIMPushButton { get; set; }
        public long? BadReadLimit { get; set; }
        public long? InvalidCardLimit { get; set; }
        public string DuressCode { get; set; }
        public long? LEDControllLine { get; set; }
        public long? ReverseRead { get; set; }

        /// <summary>
        /// Through IHardwareDevice, DeviceID maps to GUID, while the public DeviceID property above
        /// is a separate value, so the two can differ on the same object.
        /// </summary>
        [ApiDataQueryField(Name = "GUID")]
        string IHardwareDevice.DeviceID { get => GUID; set => GUID = value; }

        public DateTime? LastReaderModeChangeTime { get; set; }

        public IReaderHardwareStatus GetHardwareStatus()
        {
            throw new NotImplementedException();
        }

        public System.Threading.Tasks.Task<IReaderHardwareStatus> GetHardwareStatusAsync()
        {
            throw new NotImplementedException();
        }

        List<KeyValuePair<string, string>> IHardwareDevice.GetKeyFieldValues()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resolves the reader's panel by querying Controller objects through
        /// AccessControlContext.Instance.
        /// </summary>
        public IPanel GetPanel()
        {
            // With no controller link, meaning a null or zero ControllerID, this returns null
            // without running a query.
            if (ControllerID is null || ControllerID == 0) return null;
            // Both ObjectID and ClassType must match. For example, ControllerID 12 with class type
            // T returns the first Controller whose ObjectID is 12 and whose ClassType is T.
            // First() throws InvalidOperationException when no Controller matches, so an ID with
            // no matching controller surfaces as an exception rather than as null.
            return AccessControlContext.Instance.ExecuteQuery<Controller>(p => p.ObjectID == ControllerID && p.ClassType == ControllerClassType).First();
        }

        public IReaderAccessMode GetReaderAccessMode()
        {
            throw new NotImplementedException();
        }

        public System.Threading.Tasks.Task<IReaderAccessMode> GetReaderAccessModeAsync()
        {
            throw new NotImplementedException();
        }

        public void OpenDoor()
        {
            throw new NotImplementedException();
        }

        public System.Threading.Tasks.Task OpenDoorAsync()
        {
            throw new NotImplementedException();
        }

        public void SetReaderMode(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75)
        {
            throw new NotImplementedException();
        }

        public System.Threading.Tasks.Task SetReaderModeAsync(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75)
        {
            throw new NotImplementedException();
        }
    }
}
