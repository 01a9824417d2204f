/*
 * Data models for the cardholder query: access levels, badges, cardholders, multimedia, readers,
 * reader assignments and paging metadata. Upper-case raw properties carry the JSON names through
 * JsonProperty. Friendlier wrapper properties read and write the same backing values with type
 * conversions, and ApiDataQueryField names the query field each wrapper maps to. SubDeserializer
 * marks nested members, which form a tree from cardholder to badges, then access levels, then
 * reader assignments, and then reader and timezone data.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using GardaVia;
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using Flurl.Http;
using log4net;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;

namespace GardaVia.LnlOpenAccess.CardholderQuery.Models
{
    [LnlClass(Name = "Lnl_AccessLevel")]
    [DataContract]
    public class AccessLevel : OpenAccessBaseObject
    {
        /// <summary>
        /// Id is kept as text; AccessLevelId gives the numeric view of the same value.
        /// </summary>
        [DataMember]
        [OaKeyField]
        public string Id { get; set; }

        /// <summary>
        /// SegmentId is left out of JSON serialization.
        /// </summary>
        [JsonIgnore]
        public int SegmentId { get; set; }

        [DataMember]
        public string Name { get; set; }

        public DateTime? Activate { get; set; }

        public DateTime? Deactivate { get; set; }

        // Custom mapping
        [ApiDataQueryField(Name = "Id")] 
        public int AccessLevelId
        {
            // Parses Id on every read, so a null or non-numeric Id throws here; setting 12 stores
            // "12".
            get => int.Parse(Id);
            set => Id = value.ToString();
        }

        /// <summary>
        /// Starts as an empty list, so a new access level has no reader assignments rather than a
        /// null list.
        /// </summary>
        [SubDeserializer]
        public List<ReaderAssignment> reader_assignments { get; set; } = new List<ReaderAssignment>();
    }

    [LnlClass(Name = "Lnl_Badge")]
    [Serializable]
    public class Badge : OpenAccessUserDefinedObject
    {
        public Badge()
        {
            ValidatePropertyCache();

        }
        [OaKeyField]
        [JsonProperty("BADGEKEY")]
        public int? BADGEKEY { get; set; }

        /// <summary>
        /// Text view of BADGEKEY; a null key reads as an empty string, since a Nullable&lt;int&gt;
        /// with no value returns "" from ToString.
        /// </summary>
        public String InternalBadgeId
        {
            get => BADGEKEY.ToString();
            // A null or empty id clears the key; non-numeric text throws.
            set => BADGEKEY = string.IsNullOrEmpty(value) ? (int?)null : Convert.ToInt32(value);
        }

        [JsonProperty("ACTIVATE")]
        public DateTime ACTIVATE { get; set; }
        /// <summary>
        /// ActivateDate and DeactivateDate are plain aliases over ACTIVATE and DEACTIVATE, so both
        /// names share one value.
        /// </summary>
        public DateTime ActivateDate
        {
            get => ACTIVATE;
            set => ACTIVATE = value;
        }

        public bool? APBEXEMPT { get; set; }
        [JsonProperty("DIRECT_KEY_TOOLKIT")]
        public bool DIRECT_KEY_TOOLKIT { get; set; }

        private int? FacilityCode { get; set; }

        [JsonProperty("DEACTIVATE")]
        public DateTime DEACTIVATE { get; set; }
        public DateTime DeactivateDate
        {
            get => DEACTIVATE;
            set => DEACTIVATE = value;
        }

        [JsonProperty("DEADBOLT_OVERRIDE")]
        public bool? DEADBOLT_OVERRIDE { get; set; }

        /// <summary>
        /// Reads the ID of DEFAULT_DOOR, which is 1 for a new badge; if DEFAULT_DOOR or its ID is
        /// null, this read throws.
        /// </summary>
        [ApiDataQueryField(Name = "DEFAULT_DOOR")]
        public int DefaultDoorId => DEFAULT_DOOR.ID.Value;

        /// <summary>
        /// The setter stores the value through an "as" cast, so any IValueMappedProperty that is
        /// not an OpenAccessValueMappedProperty becomes null.
        /// </summary>
        [JsonIgnore]
        public IValueMappedProperty DefaultDoor
        {
            get => DEFAULT_DOOR;
            set => DEFAULT_DOOR = value as OpenAccessValueMappedProperty;
        }

        /// <summary>
        /// Kept out of JSON and given ID 1 at construction, so DefaultDoorId works on a new badge.
        /// </summary>
        [JsonIgnore]
        public OpenAccessValueMappedProperty DEFAULT_DOOR { get; set; } = new OpenAccessValueMappedProperty { ID = 1 };
        public int? DEFAULT_FLOOR { get; set; }

        [ReadOnlyField]
        public int? DEST_EXEMPT { get; set; }

        public int? EMBOSSED { get; set; }
        public string EXTENDED_ID { get; set; }
        public bool? EXTEND_STRIKE_HELD { get; set; }

        [JsonProperty("ID")]
        public long? ID { get; set; }

        /// <summary>
        /// BadgeID aliases ID and maps to the "ID" query field.
        /// </summary>
        [ApiDataQueryField(Name = "ID")]
        public long? BadgeID
        {
            get => ID;
            set => ID = value;
        }

        public int IssueCode { get; set; }

        [ReadOnlyField]
        [JsonProperty("LASTCHANGED")]
        public DateTime? LASTCHANGED { get; set; }

        [JsonProperty("LASTPRINT")]
        public DateTime? LASTPRINT { get; set; }

        /// <summary>
        /// A badge's access levels start as an empty list.
        /// </summary>
        [SubDeserializer]
        [JsonProperty("access_levels")]
        public List<AccessLevel> access_levels { get; set; } = new List<AccessLevel>();
        
        public bool? PASSAGE_MODE { get; set; }

        [JsonProperty("PERSONID")]
        public int PERSONID { get; set; }

        /// <summary>
        /// BadgeOwnerInternalId and CardholderID both read and write PERSONID; Convert.ToInt32
        /// turns a null string into 0 and throws on non-numeric text, so "42" stores 42.
        /// </summary>
        public string BadgeOwnerInternalId
        {
            get => PERSONID.ToString();
            set => PERSONID = Convert.ToInt32(value);
        }

        public string PIN { get; set; }

        [JsonProperty("PRINTS")]
        public int? PRINTS { get; set; }

        /// <summary>
        /// STATUS is kept out of JSON; StatusId, BadgeStatus and IsActive all read it.
        /// </summary>
        [JsonIgnore]
        public OpenAccessValueMappedProperty STATUS { get; set; }

        /// <summary>
        /// Gives 0 when STATUS or its ID is null; a STATUS with ID 3 gives 3.
        /// </summary>
        [ApiDataQueryField(Name = "STATUS")]
        public int StatusId => STATUS?.ID ?? 0;
        
        [JsonIgnore]
        public IValueMappedProperty BadgeStatus
        {
            get => STATUS;
            set => STATUS = value as OpenAccessValueMappedProperty;
        }

        [JsonIgnore]
        public OpenAccessValueMappedProperty TYPE { get; set; }

        [ApiDataQueryField(Name = "TYPE")]
        public int TypeId => TYPE?.ID ?? 0;

        [JsonIgnore]
        public IValueMappedProperty BadgeType
        {
            get => TYPE;
            set => TYPE = value as OpenAccessValueMappedProperty;
        }
        public int? USELIMIT { get; set; }

        public bool IsActive
        {
            // Status ID 1 counts as active; a missing ID or a null STATUS counts as inactive.
            get => STATUS?.ID.GetValueOrDefault() == 1;
            // The setter ignores its value, so IsActive always follows STATUS.
            set { }
        }

        public int EmbossedId
        {
            // A null EMBOSSED reads as 0.
            get => EMBOSSED.GetValueOrDefault();
            set => EMBOSSED = value;
        }

        public string CardFormat { get; set; }
        public string CardholderID
        {
            get => PERSONID.ToString();
            set => PERSONID = Convert.ToInt32(value);
        }

        /// <summary>
        /// Returns default(T) for every fieldName.
        /// </summary>
        public T StaticFieldName<T>(string fieldName)
        {
            return default(T);
        }
    }


    /// <summary>
    /// Cardholder extends Lnl_Person; SSNO and ID come from that base and are wrapped below.
    /// </summary>
    [LnlClass(Name = "Lnl_Cardholder")]
    [Serializable]
    public class Cardholder : Lnl_Person
    {
        /// <summary>
        /// A cardholder's badges start as an empty list.
        /// </summary>
        [SubDeserializer]
        [JsonProperty("badges")]
        public List<Badge> badges { get; set; } = new List<Badge>();


        public Cardholder() { ValidatePropertyCache(); }
        [JsonProperty("ADDR1")] public string ADDR1 { get; set; }
        [JsonProperty("ALLOWEDVISITORS")] public bool ALLOWEDVISITORS { get; set; }
        [JsonProperty("BDATE")] public DateTime? BDATE { get; set; }
        /// <summary>
        /// Value-mapped fields such as BUILDING, DEPT, DIVISION, LOCATION and TITLE are kept out of
        /// JSON.
        /// </summary>
        [JsonIgnore] public OpenAccessValueMappedProperty BUILDING { get; set; }

        [JsonProperty("CITY")] public string CITY { get; set; }
        [JsonIgnore] public OpenAccessValueMappedProperty DEPT { get; set; }
        [JsonIgnore] public OpenAccessValueMappedProperty DIVISION { get; set; }
        [JsonProperty("Email")] public string Email { get; set; }
        [JsonProperty("EXT")] public string EXT { get; set; }
        [JsonProperty("FLOOR")] public string FLOOR { get; set; }
        [JsonIgnore] public bool IsGrant { get; set; }
        [JsonIgnore] public OpenAccessValueMappedProperty LOCATION { get; set; }
        [JsonProperty("OPHONE")] public string OPHONE { get; set; }
        [JsonProperty("PHONE")] public string PHONE { get; set; }

        [SubDeserializer]
        [JsonProperty("multimedia_objects")]
        public List<Multimedia> multimedia_objects { get; set; } = new List<Multimedia>();
        [JsonProperty("STATE")] public string STATE { get; set; }
        [JsonIgnore] public OpenAccessValueMappedProperty TITLE { get; set; }
        [JsonProperty("ZIP")] public string ZIP { get; set; }

        /// <summary>
        /// CardholderId reads and writes the inherited SSNO and maps to the "SSNO" query field.
        /// </summary>
        [ApiDataQueryField(Name = "SSNO")]
        [ApiField("SSNO")]
        public string CardholderId
        {
            get => SSNO;
            set => SSNO = value;
        }

        /// <summary>
        /// InternalId is text over the numeric ID; DataType int marks the query field as numeric,
        /// and setting a null string stores 0 through Convert.ToInt32.
        /// </summary>
        [ApiDataQueryField(Name = "ID", DataType=typeof(int))]
        [ApiField("ID")]
        public string InternalId
        {
            get => ID.ToString();
            set => ID = Convert.ToInt32(value);
        }

        /// <summary>
        /// For cardholders, Activate and Deactivate are always null and IsActive is always true.
        /// </summary>
        public DateTime? Activate => null;
        public DateTime? Deactivate => null;

        public bool? IsActive => true;

        /// <summary>
        /// Returns default(T) for every fieldName.
        /// </summary>
        public T StaticFieldName<T>(string fieldName)
        {
            return default(T);
        }
    }

    public class MultimediaData
    {
        [JsonProperty("content_type")]
        public String content_type { get; set; }

        [JsonProperty("data")]
        public string data { get; set; }
    }

    /// <summary>
    /// Type, Object and PersonID are all marked as key fields, so a multimedia record is identified
    /// by the three together.
    /// </summary>
    public class Multimedia
    {
        [OaKeyField]
        [ApiDataQueryField(Name = "DataType")]
        [JsonProperty("Type")]
        public int Type { get; set; }

        [ReadOnlyField]
        [JsonProperty("LastChanged")]
        public DateTime LastChanged { get; set; }

        [OaKeyField]
        [ApiDataQueryField(Name = "ObjectType")]
        [JsonProperty("Object")]
        public int Object { get; set; }
        /// <summary>
        /// Each read builds a new wrapper around Type, so changes made to the returned object do
        /// not reach Type; assign through the setter instead.
        /// </summary>
        public IValueMappedProperty DataType
        {
            get => new OpenAccessValueMappedProperty { ID = Type };
            set => Type = Convert.ToInt32(value.ID);
        }

        public IValueMappedProperty ObjectType
        {
            get => new OpenAccessValueMappedProperty { ID = Object };
            set => Object = Convert.ToInt32(value.ID);
        }

        [OaKeyField]
        [JsonProperty("PersonID")]
        public int PersonID { get; set; }

        [SubDeserializer]
        [JsonProperty("Data")]
        public MultimediaData Data { get; set; }
    }

    /// <summary>
    /// Maps the snake_case paging fields of the JSON response onto PascalCase properties.
    /// </summary>
    public class PagingMetadata
    {
        [JsonProperty("total_items")]
        public int TotalCount { get; set; }

        [JsonProperty("page_size")]
        public int PageSize { get; set; }

        [JsonProperty("page_number")]
        public int CurrentPage { get; set; }

        [JsonProperty("total_pages")]
        public int TotalPages { get; set; }
    }

    [LnlClass(Name = "Lnl_Reader")]
    public class Reader : OpenAccessBaseObject
    {
        /// <summary>
        /// A reader is keyed by PanelID and ReaderID together; both are stored as text but queried
        /// as integers.
        /// </summary>
        [OaKeyField]
        [ApiDataQueryField(Name = "ReaderID", DataType = typeof(int))]
        public string ReaderID { get; set; }

        [OaKeyField]
        [ApiDataQueryField(Name = "PanelID", DataType = typeof(int))]
        public string PanelID { get; set; }

        public string Name { get; set; }

        public string HostName { get; set; }

        public TimeAndAttendanceType TimeAttendanceType { get; set; }

        public int ControlType { get; set; }

        public string DeviceID
        {
            // Joins the two keys with a semicolon, so panel "3" and reader "1" give "3;1"; the
            // setter throws NotImplementedException.
            get => PanelID + ";" + ReaderID;
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the key pairs with PanelID first and ReaderID second, each value taken from
        /// ToString.
        /// </summary>
        public List<KeyValuePair<string, string>> GetKeyFieldValues()
        {
            List<KeyValuePair<string, string>> retVal = new List<KeyValuePair<string, string>>();
            retVal.Add(new KeyValuePair<string, string>("PanelID", PanelID.ToString()));
            retVal.Add(new KeyValuePair<string, string>("ReaderID", ReaderID.ToString()));
            return retVal;
        }

        public ReaderStatus CurrentStatus { get; set; }
        public ReaderMode CurrentMode { get; set; }
        public int AccessMode { get; set; }
        public int Address { get; set; }
        public int ExtendedOpenTime { get; set; }
        public int ExtendedStrikeTime { get; set; }
        public int GatewayAddress { get; set; }
        public int GatewayIPPort { get; set; }
        public bool IsPairedMaster { get; set; }
        public bool IsPairedSlave { get; set; }
        public int OfflineMode { get; set; }
        public int OpenTime { get; set; }
        public int PortNumber { get; set; }
        public int ReaderNumber { get; set; }
        public int SlaveID { get; set; }
        public int StrikeTime { get; set; }
    }

    /// <summary>
    /// Links one reader to a timezone and its intervals; reader and timezone start null, while
    /// timezone_intervals starts as an empty list.
    /// </summary>
    public class ReaderAssignment
    {
        [SubDeserializer]
        public Reader reader { get; set; }

        [SubDeserializer]
        public Lnl_Timezone timezone { get; set; }

        [SubDeserializer]
        public List<Lnl_TimezoneInterval> timezone_intervals { get; set; } = new List<Lnl_TimezoneInterval>();
    }
}
