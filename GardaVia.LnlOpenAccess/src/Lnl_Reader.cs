using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using log4net;
using Newtonsoft.Json;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Lenel Reader information
    /// </summary>
    [LnlClass(Name = "Lnl_Reader")]
    public class Lnl_Reader : OpenAccessBaseObject,
        IReader, IDoor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Gets or sets the reader's unique id
        /// </summary>
        [OaKeyField]
        [ApiDataQueryField(Name = "ReaderID", DataType = typeof(int))]
        public string ReaderID { get; set; }
        /// <summary>
        /// Gets or sets the reader's panel ID
        /// </summary>
        [OaKeyField]
        [ApiDataQueryField(Name = "PanelID", DataType = typeof(int))]
        public string PanelID { get; set; }
        /// <summary>
        /// Gets or sets the reader's name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the reader's host name
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// Gets or sets the reader's time and attendance capability
        /// </summary>
        public TimeAndAttendanceType TimeAttendanceType { get; set; }
        /// <summary>
        /// Gets or sets the reader's control type
        /// </summary>
        public int ControlType { get; set; }
        
        /// <summary>
        /// Gets the reader's unique combination of panel ID and reader ID for managing this object via GardaVia.
        /// </summary>
        public string DeviceID
        {
            get
            {
                // For example, PanelID "3" and ReaderID "12" give "3;12". This value is read-only,
                // because the setter always throws.
                return PanelID + ";" + ReaderID;
            }

            set
            {
                throw new NotImplementedException();
            }
        }
        
        /// <summary>
        /// GardaVia uses this method to access the unique key fields that OnGuard requires for accessing this reader.
        /// </summary>
        /// <returns>A list of key value fields</returns>
        public List<KeyValuePair<string,string>> GetKeyFieldValues()
        {
            var l = new List<KeyValuePair<string, string>>();
            // Key fields go out in the order PanelID then ReaderID. A null PanelID or ReaderID
            // throws here.
            l.Add(new KeyValuePair<string,string>("PanelID", this.PanelID.ToString()));
            l.Add(new KeyValuePair<string, string>("ReaderID", this.ReaderID.ToString()));
            return l;
        }
        
        /// <summary>
        /// Gets or sets the reader's current status
        /// </summary>
        public ReaderStatus CurrentStatus { get; set; }
        /// <summary>
        /// Gets or sets the reader's current mode
        /// </summary>
        public ReaderMode CurrentMode { get; set; }
        /// <summary>
        /// Gets or set the integer identifier of the reader's default access mode
        /// </summary>
        public int AccessMode { get; set; }
        /// <summary>
        /// Gets or sets the reader's unique address
        /// </summary>
        public int Address { get; set; }
        /// <summary>
        /// Gets or sets the number of seconds when the control panel should reset the unlock period
        /// </summary>
        public int ExtendedOpenTime { get; set; }
        /// <summary>
        /// Gets or sets the number of seconds that the control panel will disrupt the normal reader polling process to test the hardware controls before issuing an extended strike.
        /// </summary>
        public int ExtendedStrikeTime { get; set; }
        /// <summary>
        /// Gets or sets the unique identifier that contains the station number of the workstation controlling a wireless reader.
        /// </summary>
        public int GatewayAddress { get; set; }
        /// <summary>
        /// Gets or sets the unique identifier that contains the port number for the socket that is communicating on the wireless gateway.
        /// </summary>
        public int GatewayIPPort { get; set; }
        /// <summary>
        /// Gets or sets whether the reader is acting as the paired master
        /// </summary>
        public bool IsPairedMaster { get; set; }
        /// <summary>
        /// Gets or sets whether the reader is acting as the paired slave
        /// </summary>
        public bool IsPairedSlave { get; set; }
        /// <summary>
        /// Gets or sets the integer identifier for the how the reader and its controlled inputs and outputs interface with the system when the communications between the workstation and Access Control panel fail.
        /// </summary>
        public int OfflineMode { get; set; }
        /// <summary>
        /// Gets or sets the number of seconds when the control panel should unlock a Door connected to the reader
        /// </summary>
        public int OpenTime { get; set; }
        /// <summary>
        /// Gets or sets the unique identifier for the communications port connected to this reader.
        /// </summary>
        public int PortNumber { get; set; }
        /// <summary>
        /// Gets or sets the station number of the reader.
        /// </summary>
        public int ReaderNumber { get; set; }
        /// <summary>
        /// Gets or sets the slave unit communications identifier
        /// </summary>
        public int SlaveID { get; set; }
        /// <summary>
        /// Gets or Sets the number of seconds when the control panel should lock a door when a card or token is presented at this reader or credential.
        /// </summary>
        public int StrikeTime { get; set; }

        /// <summary>
        /// Gets a collection of the readers associated with this object
        /// </summary>
        public List<IReader> Readers
        {
            get
            {
                var l = new List<IReader>();
                // A reader is treated as a door that has exactly one reader, itself. A new list is
                // built on every read, so changes to it are not kept.
                l.Add(this);
                return l;
            }
        }

        /// <summary>
        /// Gets or sets the door ID, which is the reader ID.
        /// </summary>
        public string DoorID { 
        get 
        { 
            // The door and reader share one identifier, so setting DoorID changes ReaderID and
            // therefore DeviceID and the key fields.
            return ReaderID.ToString(); 
        }
        set
        {
            ReaderID = value; 
        }
    }
        
        /// <summary>
        /// Last time change in mode. 
        /// </summary>
        public DateTime? LastReaderModeChangeTime { get; set; }
        
        /// <summary>
        /// Download Firmware
        /// </summary>
        public void DownloadFirmware()
        {
            throw new NotImplementedException();
        }

/// <summary>
        /// Gets the current hardware status
        /// </summary>
        public IReaderHardwareStatus GetHardwareStatus()
        {
            return GetHardwareStatus(false);
        }
        
        /// <summary>
        /// Gets the current hardware status
        /// </summary>
        public Task<IReaderHardwareStatus> GetHardwareStatusAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the hardware status
        /// </summary>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        /// <returns></returns>
        public IReaderHardwareStatus GetHardwareStatus(bool forceUpdate=false)
        {
            // Panel status is refreshed only when a refresh is forced, when this panel has never
            // been refreshed, or when its last refresh is at least one minute old. For example, a
            // refresh stamped at 10:00:00 UTC is reused for calls up to 10:00:59 and redone from
            // 10:01:00. The cache is keyed by PanelID, so all readers on one panel share a single
            // refresh.
            if (forceUpdate || OAContext.LastPanelStatusUpdateTimeMap.ContainsKey(this.PanelID) == false ||
                OAContext.LastPanelStatusUpdateTimeMap[this.PanelID].AddMinutes(OAContext.PANEL_STATUS_UPDATE_GRANULARITY).Subtract(DateTime.UtcNow) <= TimeSpan.Zero)
            {
                if (forceUpdate)
                {
                    log.Info("FORCE PANEL UPDATE");
                }
                if (OAContext.LastPanelStatusUpdateTimeMap.ContainsKey(this.PanelID))
                {
                    log.Info($"Refreshing panel status. Last Update Time: {OAContext.LastPanelStatusUpdateTimeMap[this.PanelID]}");
                }
                // First() throws when no panel matches this PanelID. The timestamp is written only
                // after UpdateHardwareStatus returns, so a failed query or update leaves the cache
                // unchanged and the next call tries again.
                Lnl_Panel panel = OAContext.OaInstance.ExecuteQuery<Lnl_Panel>(p => p.PanelID == this.PanelID).First();
                panel.UpdateHardwareStatus();
                // Indexing a missing key would throw on read, so the first entry for a panel is
                // added and later ones are overwritten. Both branches stamp the time in UTC to
                // match the UTC comparison above.
                if (!OAContext.LastPanelStatusUpdateTimeMap.ContainsKey(this.PanelID))
                {
                    OAContext.LastPanelStatusUpdateTimeMap.Add(this.PanelID, DateTime.UtcNow);
                    log.Info($"Updated panel status. Added to cache. New Last Update Time: {OAContext.LastPanelStatusUpdateTimeMap[this.PanelID]}");
                }
                else
                {
                    OAContext.LastPanelStatusUpdateTimeMap[this.PanelID] = DateTime.UtcNow;
                    log.Info($"Updated panel status. Updated cache. New Last Update Time: {OAContext.LastPanelStatusUpdateTimeMap[this.PanelID]}");
                }
            }
            else
            {
                // This branch only skips the panel-wide refresh. The reader's own
                // GetHardwareStatus call below still runs on every invocation.
                log.Info($"Did not need to call panel update status. Last Update Time: {OAContext.LastPanelStatusUpdateTimeMap[this.PanelID]}");
            }


            // The property map carries the key fields (PanelID and ReaderID) that identify this
            // reader on the remote side, so both must be set before any remote method call.
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            var request = new ExecuteMethodRequest()
            {
                method_name = "GetHardwareStatus",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            var result = OAContext.OaInstance.ExecuteMethod(request);
            dynamic gsonResult = JsonConvert.DeserializeObject(result);
            // The Status out-parameter is cast straight to the enum. A missing Status or a value
            // that cannot be converted fails at run time through the dynamic binder rather than at
            // compile time.
            ReaderHardwareStatus status = (ReaderHardwareStatus)gsonResult.out_parameter_value_map.Status;
            // CurrentStatus is replaced on every call, and LastUpdated records when this reader
            // was asked, not when the panel was last refreshed.
            this.CurrentStatus = new ReaderStatus() { HardwareStatus = status, LastUpdated = DateTime.UtcNow };
            return this.CurrentStatus;
        }

        /// <summary>
        /// Gets the access mode for the reader
        /// </summary>
        /// <returns></returns>
        public IDoorAccessMode GetAccessMode()
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            var request = new ExecuteMethodRequest()
            {
                method_name = "GetMode",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            var result = OAContext.OaInstance.ExecuteMethod(request);
            dynamic gsonResult = JsonConvert.DeserializeObject(result);
            // The mode is read from the Mode out-parameter with the same runtime cast as the
            // status. Nothing here updates CurrentMode or LastReaderModeChangeTime.
            ReaderAccessMode mode = (ReaderAccessMode)gsonResult.out_parameter_value_map.Mode;
            ReaderMode readerMode = new ReaderMode() { AccessMode = mode, LastUpdated = DateTime.UtcNow };
            return readerMode;
        }

        /// <summary>
        /// Asynchronous call to get reader mode
        /// </summary>
        /// <returns></returns>
        public async Task<IDoorAccessMode> GetAccessModeAsync()
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            var request = new ExecuteMethodRequest()
            {
                method_name = "GetMode",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            string result = await OAContext.OaInstance.ExecuteMethodAsync(request);
            dynamic gsonResult = JsonConvert.DeserializeObject(result);
            // Same GetMode request and parsing as the synchronous GetAccessMode, with only the
            // transport awaited.
            ReaderAccessMode mode = (ReaderAccessMode)gsonResult.out_parameter_value_map.Mode;
            ReaderMode readerMode = new ReaderMode() { AccessMode = mode, LastUpdated = DateTime.UtcNow };
            return readerMode;
        }

        /// <summary>
        /// Gets the access mode for the reader
        /// </summary>
        /// <returns></returns>
        public ReaderAccessMode GetReaderMode()
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            var request = new ExecuteMethodRequest()
            {
                method_name = "GetMode",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            var result = OAContext.OaInstance.ExecuteMethod(request);
            dynamic gsonResult = JsonConvert.DeserializeObject(result);
            // Returns the bare enum without a timestamp, for callers that do not need a ReaderMode
            // wrapper.
            ReaderAccessMode mode = (ReaderAccessMode)gsonResult.out_parameter_value_map.Mode;
            
            return mode;
        }

        /// <summary>
        /// Gets the current status
        /// </summary>
        public IDoorHardwareStatus GetStatus(bool forceUpdate = false)
        {
            // Door status is the reader's hardware status, so this follows the same once-a-minute
            // panel refresh rule.
            return this.GetHardwareStatus(forceUpdate);
        }
        
        /// <summary>
        /// Gets the current status asynchronously
        /// </summary>
        public Task<IDoorHardwareStatus> GetStatusAsync(bool forceUpdate = false)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Pulse the door
        /// </summary>
        public void OpenDoor()
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            var request = new ExecuteMethodRequest()
            {
                method_name = "OpenDoor",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            // The response is not inspected, so success is assumed unless ExecuteMethod throws.
            var result = OAContext.OaInstance.ExecuteMethod(request);
        }
        
        /// <summary>
        /// Sets the access mode for the reader
        /// </summary>
        /// <param name="mode"></param>
        /// <exception cref="NotImplementedException"></exception>
        public void SetAccessMode(object mode)
        {
	    throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the access mode
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <returns></returns>
        public Task SetAccessModeAsync(object mode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets the bio metric verify mode.
        /// </summary>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public void SetBiometricVerifyMode(bool isEnabled)
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            // The flag is sent as the text produced by bool.ToString, "True" or "False".
            paramMap.Add("Value",isEnabled.ToString());
            var request = new ExecuteMethodRequest()
            {
                method_name = "SetBiometricVerifyMode",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            var result = OAContext.OaInstance.ExecuteMethod(request);
        }

        /// <summary>
        /// Sets the first card unlock mode.
        /// </summary>
        /// <param name="isEnabled">if set to <c>true</c> [is enabled].</param>
        public void SetFirstCardUnlockMode(bool isEnabled)
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            paramMap.Add("Value", isEnabled.ToString());
            var request = new ExecuteMethodRequest()
            {
                method_name = "SetFirstCardUnlockMode",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            var result = OAContext.OaInstance.ExecuteMethod(request);
        }

        /// <summary>
        /// Sets the mode
        /// </summary>
        /// <param name="mode"></param>
        public void SetMode(ReaderAccessMode mode)
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            // The mode goes out as its underlying integer in text form, for example an enum value
            // of 2 is sent as "2".
            paramMap.Add("Mode", Convert.ToInt32(mode).ToString());
            var request = new ExecuteMethodRequest()
            {
                method_name = "SetMode",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            var result = OAContext.OaInstance.ExecuteMethod(request);
        }

        /// <summary>
        /// Sets the mode
        /// </summary>
        /// <param name="mode"></param>
        public Task SetModeAsync(ReaderAccessMode mode)
        {
            var valueMap = OaKeyFieldMapper.CreatePropertyMap(this);
            var paramMap = new Dictionary<string, object>();
            paramMap.Add("Mode", Convert.ToInt32(mode).ToString());
            var request = new ExecuteMethodRequest()
            {
                method_name = "SetMode",
                type_name = LnlClass.GetLnlClass(GetType()),
                property_value_map = valueMap,
                in_parameter_value_map = paramMap
            };
            // The remote call's task is returned without being awaited, so failures surface only
            // to callers that await or observe it.
            return OAContext.OaInstance.ExecuteMethodAsync(request);
        }
        
        /// <summary>
        /// Sets the reader mode
        /// </summary>
        /// <param name="mode">The mode</param>
        /// <param name="startTime">The start time for a temporary "shift"</param>
        /// <param name="endTime">The end time for a temporary "shift"</param>
        /// <param name="priority">The priority of the mode change</param>
        public void SetReaderMode(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75)
        {
            // The two enums are mapped by member name, not numeric value. A DoorAccessModes member
            // with no same-named ReaderAccessMode member throws ArgumentException. The start time,
            // end time and priority arguments are not used, so the change is immediate and
            // unscheduled.
            var readerMode = (ReaderAccessMode)Enum.Parse(typeof(ReaderAccessMode), mode.ToString());
            this.SetMode(readerMode);
        }

        /// <summary>
        /// Sets the reader mode
        /// </summary>
        /// <param name="mode">The modes</param>
        /// <param name="startTime">The start time</param>
        /// <param name="endTime">The end time</param>
        /// <param name="priority">The priority</param>
        /// <returns></returns>
        public Task SetReaderModeAsync(DoorAccessModes mode, DateTime? startTime = null, DateTime? endTime = null, int? priority = 75)
        {
            // Same name-based mapping as SetReaderMode. An unmatched name throws synchronously
            // before any task is returned.
            var readerMode = (ReaderAccessMode)Enum.Parse(typeof(ReaderAccessMode), mode.ToString());
            return this.SetModeAsync(readerMode);
        }

        /// <summary>
        /// Gets the containing panel for this reader
        /// </summary>
        /// <returns></returns>
        public IPanel GetPanel()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Gets the reader's composite access mode
        /// </summary>
        /// <returns></returns>
        public IReaderAccessMode GetReaderAccessMode()
        {
            // The cast holds because GetAccessMode always returns a ReaderMode instance.
            return (ReaderMode)GetAccessMode();
        }

        /// <summary>
        /// Gets the reader's composite access mode
        /// </summary>
        /// <returns></returns>
        public async Task<IReaderAccessMode> GetReaderAccessModeAsync()
        {
            return (ReaderMode)(await this.GetAccessModeAsync());
        }

        /// <summary>
        /// Opens the door
        /// </summary>
        /// <returns></returns>
        public Task OpenDoorAsync()
        {
            throw new NotImplementedException();
        }
     }
    /// <summary>
    /// Information about Lenel OpenAccess Reader Object
    /// </summary>
    [LnlClass(Name = "Lnl_ReaderInput")]
    public class Lnl_ReaderInput : Lnl_Input
    {
        /// <summary>
        /// Reader for defining the protocol used to communicate with the device attached to input #1.
        /// </summary>
        [OaKeyField]
        public int ReaderID { get; set; }
    }
    /// <summary>
    /// ReaderInput Object for Door Contact
    /// </summary>
    [LnlClass(Name = "Lnl_ReaderInput1")]
    public class Lnl_ReaderInput1 : Lnl_ReaderInput
    {
    }
    /// <summary>
    /// ReaderInput Object for Tamper Contact
    /// </summary>
    [LnlClass(Name = "Lnl_ReaderInput2")]
    public class Lnl_ReaderInput2 : Lnl_ReaderInput
    {
    }
    /// <summary>
    /// OA Output for Electronic Devices
    /// </summary>
    [LnlClass(Name = "Lnl_ReaderOutput")]
    public class Lnl_ReaderOutput : Lnl_Output
    {
        /// <summary>
        /// Reader for defining the protocol used to communicate with the device attached to the output.
        /// </summary>
        [OaKeyField]
        public int ReaderID { get; set; }
    }
    /// <summary>
    /// Protocol-based Output: Lock
    /// </summary>
    [LnlClass(Name = "Lnl_ReaderOutput1")]
    public class Lnl_ReaderOutput1 : Lnl_ReaderOutput
    {
    }
    /// <summary>
    /// Protocol-based Output: Pulsed LED
    /// </summary>
    [LnlClass(Name = "Lnl_ReaderOutput2")]
    public class Lnl_ReaderOutput2 : Lnl_ReaderOutput
    {
    }
}
