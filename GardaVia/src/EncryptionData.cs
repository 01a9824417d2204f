using System;
using Newtonsoft.Json;

namespace GardaVia
{
    /// <summary>
    /// JSON envelope for an encrypted value; the property names are set by JsonProperty so renaming
    /// the C# members does not change the stored format.
    /// </summary>
    public class EncryptionData
    {
        /// <summary>
        /// The length of the encrypted value.
        /// </summary>
        [JsonProperty("length")]
        public int Length { get; set; }

        /// <summary>
        /// The actual encrypted value.
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; } = "";

        /// <summary>
        /// The time this object was created in UTC.
        /// </summary>
        [JsonProperty("creationTime")]
        public DateTime CreationTime { get; set; } = DateTime.UtcNow;
    }
}
