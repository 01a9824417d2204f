/*
 * Holds a CCure personnel type's settings as plain data: its description, partition, inactivity
 * period, expiration settings and visitor flag.
 */
using GardaVia.PacsCmn;
using System;

namespace GardaVia.CCure
{
    /// <summary>
    /// Carries the same GetAllWithCriteria GET command attribute as Personnel and
    /// PersonnelClearance.
    /// </summary>
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelType", "")]
    [GardaVia.Attributes.RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class PersonnelType : CCureBaseObject
    {
        /// <summary>
        /// Unlike most Personnel fields, these are non-nullable, so an unset value stays 0, false
        /// or DateTime.MinValue rather than null.
        /// </summary>
        public string Description { get; set; }
        public bool Protected { get; set; }
        public long PartitionID { get; set; }
        public long InactivityPeriod { get; set; }
        public long ExpirationTimespan { get; set; }
        public long ExpirationType { get; set; }
        public DateTime ExpirationSpecificTime { get; set; }
        public string ExpirationBasedOnProperty { get; set; }
        public string ExpirationPropertyClassType { get; set; }
        public bool ExpirationIgnoreYear { get; set; }
        public bool CanBeVisitor { get; set; }
    }
}
