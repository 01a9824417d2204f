/*
 * Records one scheduled visit, linking a cardholder id and a visitor id, with e-mail options,
 * purpose, planned times and a value-mapped type; the nullable Id is the key.
 */
using System;
using GardaVia.Attributes;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_Visit")]
    public class Lnl_Visit : OpenAccessBaseObject
    {
        #region Public Properties

        [OaKeyField]
        public int? Id { get; set; }

        public int CardholderId { get; set; }

        public bool Email_Include_Def_Recipients { get; set; }

        public bool Email_Include_Host { get; set; }

        public bool Email_Include_Visitor { get; set; }

        public string Email_List { get; set; }

        /// <summary>
        /// LastChanged, TimeIn and TimeOut are marked read-only, unlike the scheduled times, which
        /// can be written.
        /// </summary>
        [ReadOnlyField]
        public DateTime LastChanged { get; set; }

        public string Purpose { get; set; }

        public DateTime Scheduled_TimeIn { get; set; }

        public DateTime Scheduled_TimeOut { get; set; }

        [ReadOnlyField]
        public DateTime TimeIn { get; set; }

        [ReadOnlyField]
        public DateTime TimeOut { get; set; }

        /// <summary>
        /// As an OpenAccessValueMappedProperty, Type is assigned directly from the matching field
        /// property by SetDefinedProperties.
        /// </summary>
        public OpenAccessValueMappedProperty Type { get; set; }

        public int? Visit_EventId { get; set; }

        public string Visit_Key { get; set; }

        public int VisitorId { get; set; }
        #endregion
    }
}
