/*
 * Represents an access-control panel, holding its identity, network address and time zone, and
 * forwards commands to the remote OpenAccess service. Each command method builds an
 * ExecuteMethodRequest from a property map of this object, an empty input map, the class name of
 * its runtime type and a method name, then sends it through OAContext.OaInstance. The status
 * methods also parse the JSON reply into CurrentStatus. Time-zone lookups share one static cache
 * of world time zones across all panels, filled on first use. They map the stored Windows name to
 * a TimeZoneInfo to produce a UTC offset in minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GardaVia.Attributes;
using GardaVia.Caching;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.LnlOpenAccess.ObjectModel;

using log4net;
using System.Reflection;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Panel")]
    public class Lnl_Panel : OpenAccessBaseObject, IPanel
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by every Lnl_Panel and null until the first GetWindowsTimezone call creates it.
        /// It is public, so other code can read or replace it.
        /// </summary>
        public static CachedDictionary<int, Lnl_WorldTimezone> _timeZoneCache = null;

        #region Public Properties
        [OaKeyField]
        public int ID { get; set; }

        /// <summary>
        /// String view of ID used for queries. An ID of 7 reads as "7". Writing goes through
        /// Convert.ToInt32, so null becomes 0 and non-numeric text throws FormatException.
        /// </summary>
        [ApiDataQueryField(Name = "ID", DataType = typeof(int))]
        public string PanelID
        {
            get { return ID.ToString(); }
            set { ID = Convert.ToInt32(value); }
        }

        [ApiDataQueryField(Name = "NAME")]
        public string PanelName { get; set; }
        public bool IsOnline { get; set; }
        public string PanelType { get; set; }
        public bool IsDaylightSaving { get; set; }
        public int PanelClass { get; set; }
        public int WorldTimezoneID { get; set; }

        /// <summary>
        /// Holds the raw integer exactly as assigned; each set derives IPNetworkAddress from it.
        /// </summary>
        private int _ipAddress;

        public int PrimaryIPAddress
        {
            get { return _ipAddress; }
            set
            {
                _ipAddress = value;

                //convert from little endian to big endian.
                try
                {
                    // BitConverter returns bytes in the machine's order. On a little-endian host,
                    // 167772161 (0x0A000001) yields 01 00 00 0A, and reversing gives 0A 00 00 01,
                    // that is 10.0.0.1.
                    byte[] networkaddr = BitConverter.GetBytes(value);
                    Array.Reverse(networkaddr);

                    this.IPNetworkAddress = new System.Net.IPAddress(networkaddr);
                }
                catch
                {
                    // If building the address throws, the raw value is still stored and
                    // IPNetworkAddress keeps whatever it held before.
                    ;
                }
            }
        }

        public System.Net.IPAddress IPNetworkAddress { get; set; }

        public int SegmentID { get; set; }
        public string Workstation { get; set; }

        /// <summary>
        /// Excluded from Newtonsoft serialization, so the status snapshot is not written out with
        /// the panel.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public PanelStatus CurrentStatus { get; set; }

        /// <summary>
        /// DeviceID and PanelID are both views of ID, so setting any of the three changes the
        /// others. Name likewise aliases PanelName.
        /// </summary>
        public string DeviceID
        {
            get { return PanelID.ToString(); }
            set { PanelID = value; }
        }

        public string Name
        {
            get { return PanelName; }
            set { PanelName = value; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns a single key pair named "PanelID" with the ID as text; for example, ID 7 gives
        /// ("PanelID", "7").
        /// </summary>
        public List<KeyValuePair<string, string>> GetKeyFieldValues()
        {
            List<KeyValuePair<string, string>> keyValue = new List<KeyValuePair<string, string>>();
            keyValue.Add(new KeyValuePair<string, string>("PanelID", this.PanelID.ToString()));

            return keyValue;
        }

        public void Connect()
        {
            throw new NotImplementedException();
        }

        public void Disconnect()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// DownloadDatabase, DownloadFirmware, UpdateHardwareStatus, SetClock and ResetUseLimit all
        /// send the same request shape, with only method_name changing.
        /// </summary>
        public void DownloadDatabase()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "DownloadDatabase",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
        }

        public void DownloadFirmware()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "DownloadFirmware",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
        }

        public void UpdateHardwareStatus()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "UpdateHardwareStatus",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
        }

        public System.Threading.Tasks.Task UpdateHardwareStatusAsync()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "UpdateHardwareStatus",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            // The task is returned unawaited, so errors from the remote call appear when the
            // caller awaits it. Unlike GetHardwareStatusAsync, nothing here updates CurrentStatus.
            return OAContext.OaInstance.ExecuteMethodAsync(req);
        }

        /// <summary>
        /// Reads out_parameter_value_map.Status from the JSON reply and wraps it with a local
        /// timestamp in CurrentStatus. It returns that PanelStatus object rather than the raw
        /// status value.
        /// </summary>
        public IPanelHardwareStatus GetHardwareStatus()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "GetHardwareStatus",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
            dynamic deresult = Newtonsoft.Json.JsonConvert.DeserializeObject(result);
            // The dynamic value is converted to PanelHardwareStatus at run time. A missing or
            // unconvertible Status throws here and leaves CurrentStatus unchanged.
            PanelHardwareStatus statint = deresult.out_parameter_value_map.Status;

            CurrentStatus = new PanelStatus
            {
                LastUpdated = DateTime.Now,
                Status = statint
            };

            return CurrentStatus;
        }

        public async System.Threading.Tasks.Task<IPanelHardwareStatus> GetHardwareStatusAsync()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "GetHardwareStatus",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            // Awaits the call so the reply can be parsed; the parsing and the CurrentStatus update
            // then match GetHardwareStatus.
            var result = await OAContext.OaInstance.ExecuteMethodAsync(req);
            dynamic deresult = Newtonsoft.Json.JsonConvert.DeserializeObject(result);
            PanelHardwareStatus statint = deresult.out_parameter_value_map.Status;

            CurrentStatus = new PanelStatus
            {
                LastUpdated = DateTime.Now,
                Status = statint
            };

            return CurrentStatus;
        }

        public void SetClock()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "SetClock",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
        }

        public void ResetUseLimit()
        {
            var cmdMaps = OaKeyFieldMapper.CreatePropertyMap<Lnl_Panel>(this);
            var inParamValueMap = new Dictionary<string, object>();

            var req = new ExecuteMethodRequest
            {
                method_name = "ResetUseLimit",
                type_name = LnlClass.GetLnlClass(this.GetType()),
                property_value_map = cmdMaps,
                in_parameter_value_map = inParamValueMap
            };

            var result = OAContext.OaInstance.ExecuteMethod(req);
        }

        public IEnumerable<IReader> GetReaders()
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Returns the panel's current UTC offset in minutes as text; for example, a zone at
        /// UTC-05:00 gives "-300". When no Windows zone is found, it falls back to the host's local
        /// zone, and the returned string looks the same either way.
        /// </summary>
        public string GetTimezoneOffset()
        {
            TimeZoneInfo windowstz = GetWindowsTimezone();
            if (windowstz != null)
            {
                // Evaluated for the current moment, so the result changes when the zone enters or
                // leaves daylight saving time.
                TimeSpan offset = windowstz.GetUtcOffset(DateTime.Now);

                log.Debug(string.Format("Panel [{0}/{1}] Returning timezone offset of {2}", this.ID, this.Name, offset.TotalMinutes));
                return offset.TotalMinutes.ToString();
            }

            return TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes.ToString();
        }

        public TimeZoneInfo GetWindowsTimezone()
        {
            Lnl_WorldTimezone tz;

            // The loader fetches every Lnl_WorldTimezone instance and keys them by ID;
            // ToDictionary throws ArgumentException if two share an ID.
            if (_timeZoneCache == null)
                _timeZoneCache = new CachedDictionary<int, Lnl_WorldTimezone>(() => { var lu = OAContext.OaInstance.GetInstances<Lnl_WorldTimezone>().ToList(); return lu.ToDictionary(t => t.ID); });

            // A miss logs a warning and returns null, which GetTimezoneOffset takes as the signal
            // to use the host zone.
            bool gotTz = _timeZoneCache.TryGetValue(this.WorldTimezoneID, out tz);
            if (!gotTz)
            {
                log.Warn(string.Format("Unable to locate timezone for Panel {0}/{1} with WorldTimezoneID {2}", this.ID, this.Name, this.WorldTimezoneID));
                return null;
            }
            else
                log.Debug(string.Format("Panel [{0}/{1}] timezone: [{2}/{3}]", this.ID, this.Name, tz.ID, tz.WindowsTZID));

            // Matches WindowsTZID by exact, case-sensitive comparison against DisplayName,
            // StandardName or DaylightName, not TimeZoneInfo.Id. The first system zone matching
            // any of the three wins, and no match returns null.
            var wintz = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(x => x.DisplayName.Equals(tz.WindowsTZID) || x.StandardName.Equals(tz.WindowsTZID) || x.DaylightName.Equals(tz.WindowsTZID));
            return wintz;
        }

        public System.Threading.Tasks.Task<IEnumerable<IReader>> GetReadersAsync()
        {
            throw new NotImplementedException();
        }
    }
}
