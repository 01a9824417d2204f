/*
 * Holds the name, SSNO and key ID shared by cardholders and visitors, mapped to the Lnl_Person
 * class name; LastChanged is marked read-only.
 */
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;
using System;

using System.Runtime.Serialization;

namespace GardaVia.LnlOpenAccess
{
    [Serializable]
    [DataContract]
    [LnlClass(Name = "Lnl_Person")]
    public class Lnl_Person : OpenAccessUserDefinedObject
    {
        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        [OaKeyField]
        public int? ID { get; set; }

        [ReadOnlyField]
        public DateTime LastChanged { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string MIDNAME { get; set; }

        /// <summary>
        /// Second name for MIDNAME, queried under the MIDNAME field, so both properties read and
        /// write one value.
        /// </summary>
        [ApiDataQueryField(Name = "MIDNAME")]
        public string MiddleName
        {
            get
            {
                return this.MIDNAME;
            }
            set
            {
                this.MIDNAME = value;
            }
        }

        [DataMember]
        public string SSNO { get; set; }
    }
}
