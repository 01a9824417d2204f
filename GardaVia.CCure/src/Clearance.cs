/*
 * Holds a clearance record's fields as settable properties and fits it to the shared access-level
 * interfaces, exposing the inherited ObjectID as a string Id and forwarding the interface Name to
 * the inherited one.
 */
using System;
using System.Collections.Generic;
using GardaVia.Attributes;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.Clearance", "", ShortName = "Clearance")]
    [RestApiCommand(HttpVerb = "GET", BaseUrl = "Objects/GetAllWithCriteria")]
    public class Clearance : CCureBaseObject, IAccessControlBaseObject, IAccessLevel
    {
        public string Description { get; set; }
        public DateTime ActivationDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public bool UseActivationDate { get; set; }
        public bool UseExpirationDate { get; set; }
        public bool AssignViaAccessMgmtPortalOnly { get; set; }
        public bool OneDoorPerClearance { get; set; }
        public bool ExpiringClearancePerPerson { get; set; }
        public string FriendlyName { get; set; }
        public string FriendlyDescription { get; set; }
        public long? ApprovalRuleID { get; set; }
        public bool Protected { get; set; }
        public long PartitionID { get; set; }
        public bool Template { get; set; }
        public bool Custom { get; set; }


        /// <summary>
        /// Id round-trips through text: setting "42" stores 42 in ObjectID, a null string stores 0,
        /// and text that is not an integer or lies outside the int range throws from
        /// Convert.ToInt32.
        /// </summary>
        public string Id { get => ObjectID.ToString(); set => ObjectID = Convert.ToInt32(value); }

        /// <summary>
        /// Explicit implementation, so Name is reached through IAccessLevel but reads and writes
        /// the same inherited member.
        /// </summary>
        string IAccessLevel.Name { get => Name; set => Name = value; }

        List<IFieldProperty> IAccessControlBaseObject.FieldProperties { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        ISegment IAccessLevel.GetSegment()
        {
            throw new NotImplementedException();
        }
    }
}
