/*
 * Represents a controller panel record as a flat set of settable properties and adapts it to the
 * panel and hardware-device interfaces. Identity comes from the base object: PanelID reads and
 * writes GUID, while DeviceID and the key-field list are built from ObjectID. Readers are found by
 * querying the shared AccessControlContext for Reader records whose ControllerID equals this
 * ObjectID. GetTimezoneOffset turns the TimeZone field into a UTC offset by way of a timezone
 * record and the system time zone list.
 */
using GardaVia.Attributes;
using GardaVia.CCure.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.LinqProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.Controller")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class Controller : CCureBaseObject, IPanel
    {
        public object MonitorState { get; set; }

        public long? ParentObjectID { get; set; }

        public object CommunicationRole { get; set; }

        public string MasterIPAddress { get; set; }

        public string Description { get; set; }
        public bool Protected { get; set; }
        public long PartitionID { get; set; }
        /// <summary>
        /// Holds the ObjectID of a CCureTimezone record, not an offset; GetTimezoneOffset looks
        /// that record up to find the real zone.
        /// </summary>
        public long TimeZone { get; set; }
        public bool Enabled { get; set; }
        public string IPAddress { get; set; }
        public long TCPPort { get; set; }
        public long ClusterID { get; set; }
        public string MACAddress { get; set; }
        public long DeviceType { get; set; }
        public long Baudrate { get; set; }
        public string PCMCIAIPAddress { get; set; }
        public bool PrimaryEthernet { get; set; }
        public System.DateTime ControllerDownloadTime { get; set; }
        public bool AutomaticDownloadFlag { get; set; }
        public string NewFirmwareVersion { get; set; }
        public string IPAddress2 { get; set; }
        public long ControllerType { get; set; }
        public long FipsMode { get; set; }
        public long ActualBoardTypeStatus { get; set; }
        public System.DateTime CertificateCreatedTime { get; set; }
        public System.DateTime CertificateExpiringTime { get; set; }
        public bool MaintenanceMode { get; set; }
        public long CardFormatID { get; set; }
        public bool BluetoothEnabled { get; set; }
        public long CommunicationMode { get; set; }
        public long OnlineStatus { get; set; }
        public string BoardsStateStatus { get; set; }
        public string FirmwareVersionStatus { get; set; }
        public long CurrentPersonalRecordsStatus { get; set; }
        public long AvailableDatabaseRAMSizeStatus { get; set; }
        public long AvailableProgramRAMSizeStatus { get; set; }
        public long AvailableRAMSizeStatus { get; set; }
        public long RAMSizeStatus { get; set; }
        public long ProgramRAMSizeStatus { get; set; }
        public long DatabaseRAMSizeStatus { get; set; }
        public long CommunicationsPathStatus { get; set; }
        public long CommunicationStateStatus { get; set; }
        public long ConnectionPathStatus { get; set; }
        public long ControllerTypeStatus { get; set; }
        public long PanelStateStatus { get; set; }
        public long BoardTypeStatus { get; set; }
        public long NumberOfACMStatus { get; set; }
        public string BackupImageVersionStatus { get; set; }
        public string BootLoaderVersionStatus { get; set; }
        public string CPUNameStatus { get; set; }
        public long PrimaryCommunicationStatus { get; set; }
        public long SecondaryCommunicationStatus { get; set; }
        public long CertificateSigningStatus { get; set; }
        public long EncryptionLevelStatus { get; set; }
        public string IPAddress1Status { get; set; }
        public string IPAddress2Status { get; set; }
        public long ReaderSecurityKeyStatus { get; set; }
        public long EdgeModelStatus { get; set; }
        public long EncryptionSettingStatus { get; set; }
        public bool SDCardInstalledStatus { get; set; }


        /// <summary>
        /// Returns the zone's current UTC offset in minutes as a string, so a zone at UTC-5 yields
        /// "-300" and one at UTC+5:45 yields "345". It falls back to the host's local zone when no
        /// timezone record matches TimeZone, or when the record's RegistryKeyName matches no system
        /// zone Id.
        /// </summary>
        public string GetTimezoneOffset()
        {
            var tz = AccessControlContext.Instance.ExecuteQuery<CCureTimezone>(t => t.ObjectID == TimeZone).FirstOrDefault();
            if (tz != null)
            {
                // System zone Ids are compared to RegistryKeyName case-insensitively.
                var zone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(x => x.Id.Equals(tz.RegistryKeyName, StringComparison.OrdinalIgnoreCase));

                if (zone != null)
                {
                    // Taking the offset at DateTime.Now includes whatever daylight saving is in
                    // effect at that moment, so the same zone can return different values at
                    // different times of year.
                    var offset = zone.GetUtcOffset(DateTime.Now);
                    return offset.TotalMinutes.ToString();
                }
            }

            // Reached both when the record is missing and when its zone name is unknown on this
            // host, so an unresolvable zone reports the server's own offset instead of failing.
            var localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

            return localOffset.TotalMinutes.ToString();
        }

        /// <summary>
        /// PanelID has no storage of its own; reading or writing it reads or writes GUID.
        /// </summary>
        [ApiDataQueryField(Name = "GUID")]
        public string PanelID { get => GUID; set => GUID = value; }
        List<IFieldProperty> IAccessControlBaseObject.FieldProperties { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        /// <summary>
        /// DeviceID is the decimal text of ObjectID. The setter parses with Convert.ToInt32, so
        /// non-numeric text throws FormatException and values outside the int range throw
        /// OverflowException.
        /// </summary>
        string IHardwareDevice.DeviceID { get => this.ObjectID.ToString(); set => ObjectID = Convert.ToInt32(value); }

        IPanelHardwareStatus IPanel.GetHardwareStatus()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// ObjectID, as decimal text, is the only key field reported.
        /// </summary>
        List<KeyValuePair<string, string>> IHardwareDevice.GetKeyFieldValues()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();

            list.Add(new KeyValuePair<string, string>("ObjectID", this.ObjectID.ToString()));
            return list;
        }
        IEnumerable<IReader> IPanel.GetReaders()
        {
            return AccessControlContext.Instance.ExecuteQuery<Reader>(r => r.ControllerID == this.ObjectID);
        }
        /// <summary>
        /// Uses the same filter as GetReaders, but ToListAsync materialises every match before the
        /// result is returned.
        /// </summary>
        public async Task<IEnumerable<IReader>> GetReadersAsync()
        {
            return await AccessControlContext.Instance.ExecuteQuery<Reader>(r => r.ControllerID == this.ObjectID).ToListAsync();
        }
        void IPanel.UpdateHardwareStatus()
        {
            throw new NotImplementedException();
        }
        public Task<IPanelHardwareStatus> GetHardwareStatusAsync()
        {
            throw new NotImplementedException();
        }

        public Task UpdateHardwareStatusAsync()
        {
            throw new NotImplementedException();
        }
    }
}
