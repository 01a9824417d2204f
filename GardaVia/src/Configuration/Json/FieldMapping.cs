using Newtonsoft.Json;

namespace GardaVia.Configuration.Json
{
    /// <summary>
    /// JSON form of a field mapping, with pacsObjectCategory, pacsField and clearIfNull where
    /// FieldMappingConfigElement has OnGuardClass, OnGuardField and ClearNullValue. It has no
    /// alias. An omitted addIfNotFound stays null, which is distinct from an explicit false.
    /// </summary>
    public class FieldMapping
    {
        /// <summary>
        /// Name of the field
        /// </summary>
        [JsonProperty("sourceField")]
        public string SourceField { get; set; }
        /// <summary>
        /// Is this the key field for mapping purposes
        /// </summary>
        [JsonProperty("isKeyField")]
        public bool IsKeyField { get; set; }
        /// <summary>
        /// Source data type of the field (string, boolean, datetime, etc...)
        /// </summary>
        [JsonProperty("sourceDataType")]
        public SourceDataType SourceDataType { get; set; }
        /// <summary>
        /// The OnGuard category of the field...PACS Card for example
        /// </summary>
        [JsonProperty("pacsObjectCategory")]
        public PacsObjectCategory PacsObjectCategory { get; set; }
        /// <summary>
        /// The name of the OnGuad field to map the info ti (last name for example)
        /// </summary>
        [JsonProperty("pacsField")]
        public string PacsField { get; set; }
        /// <summary>
        /// If the OnGuard record does not exist, should it be created
        /// </summary>
        [JsonProperty("addIfNotFound")]
        public bool? AddIfNotFound { get; set; }
        /// <summary>
        /// Should the value be allowed to be truncated if the incoming length is too long
        /// </summary>
        [JsonProperty("allowTruncate")]
        public bool AllowTruncate { get; set; }
        /// <summary>
        /// Should the OnGuard field be cleared if our incoming value is null for the field
        /// </summary>
        [JsonProperty("clearIfNull")]
        public bool ClearIfNull { get; set; }
    }
}
