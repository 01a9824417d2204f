/*
 * Holds one field definition of a card format; CardFormatID carries the owning CardFormat's
 * ObjectID, which is how CardFormat.GetCardFormatFields finds its fields.
 */
using Newtonsoft.Json;
using GardaVia.Attributes;
using System;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.CardFormatField")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class CardFormatField : CCureBaseObject
    {
        public bool Protected { get; set; }
        public Int64 PartitionID { get; set; }
        public bool Template { get; set; }
        public CardFormatFieldType FieldType { get; set; }
        public Int64 Transform { get; set; }
        public int Offset { get; set; }
        /// <summary>
        /// SequenceNumber gives a field's place in its format, but GetCardFormatFields applies no
        /// ordering, so a caller needing fields in sequence must sort them by this value.
        /// </summary>
        public int SequenceNumber { get; set; }
        public int StartPosition { get; set; }
        public int FieldLength { get; set; }
        public string FieldData { get; set; }
        public Int64 CardFormatID { get; set; }
        public bool Complement { get; set; }
        public bool EvenMasked { get; set; }
        public int ParityLength { get; set; }
        public int ParityStart { get; set; }
        public Int64 CredentialFieldType { get; set; }
    }
}
