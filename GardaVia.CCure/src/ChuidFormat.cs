/*
 * Holds a CHUID format record fetched with Objects/GetAllWithCriteria; its properties bind to JSON
 * members of the same names.
 */
using GardaVia.Attributes;
using Newtonsoft.Json;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.CHUIDFormat")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class ChuidFormat : CCureBaseObject
    {
        public int NewMinCHUIDLength { get; set; }
        public string LocationMetaTagFullName { get; set; }
        public bool Template { get; set; }
        public int CHUIDLength { get; set; }
        public bool Enabled { get; set; }
        public string FormatSpecifier { get; set; }
        /// <summary>
        /// PartitionID is an int here, unlike the Int64 used in the other records.
        /// </summary>
        public int PartitionID { get; set; }
    }
}
