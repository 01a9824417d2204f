using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GardaVia.Attributes;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// This class implements GardaVia.PacsCmn.IAccessAssignment and will assign an access level to a badge, and
    /// provide the activation and deactivation dates along with timezones for those dates.
    /// </summary>
    [Serializable]
    [DataContract]
    [LnlClass(Name = "Lnl_AccessLevelAssignment")]
    public class Lnl_AccessLevelAssignment : OpenAccessBaseObject, IAccessAssignment
    {
        /// <summary>
        /// Caches for GetBadges and GetCardholder; once filled they are never refreshed for this
        /// instance.
        /// </summary>
        private IEnumerable<Lnl_Badge> _badges;
        private ICardholder _cardholder;
        /// <summary>
        /// Gets or sets the primary key of the object which is the Actual Badge Key to which this is a directly assigned access level
        /// </summary>
        [OaKeyField]
        [DataMember]
        public int BadgeKey { get; set; }


        /// <summary>
        /// Gets/sets the Access Level ID (int value)
        /// </summary>
        [DataMember]
        [ApiDataQueryFieldAttribute(DataType = typeof(int), Name = "AccessLevelId")]
        public string AccessLevelId { get; set; }
        /// <summary>
        /// Gets or sets the activation date for the timezone, for this access level
        /// </summary>
        public DateTime? Activate { get; set; }
        /// <summary>
        /// Gets or sets the deactivation date for the timezone, for this access level
        /// </summary>
        public DateTime? Deactivate { get; set; }
        /// <summary>
        /// Gets or sets the internalId of the cardholder to whom this badge is assigned.
        /// This value is not supported with the Lenel OpenAccess API date so is ignored.
        /// </summary>
        public string CardholderInternalId { get; set; }

        /// <summary>
        /// Gets or sets the OnGuard Badge Id value to whom this access level is assigned.
        /// This feature is not supported by the Lenel OA API and is ignored.
        /// </summary>
        public long? BadgeId { get; set; }

        /// <summary>
        /// Exposes BadgeKey as a string for queries; the setter throws FormatException on
        /// non-numeric text and OverflowException beyond int range.
        /// </summary>
        [ApiDataQueryFieldAttribute(Name = "BadgeKey", DataType = typeof(int))]
        public string BadgeInternalId
        {
            get => this.BadgeKey.ToString();
            set => this.BadgeKey = Convert.ToInt32(value);
        }

        [DataMember]
        public string AccessLevelName { get; set; }

        /// <summary>
        /// ActivateDate and DeactivateDate share storage with Activate and Deactivate, so setting
        /// either name changes both.
        /// </summary>
        [DataMember]
        [ApiDataQueryFieldAttribute(Name ="Activate")]
        public DateTime? ActivateDate { get => Activate; set => Activate=value; }

        [DataMember]
        [ApiDataQueryFieldAttribute(Name = "Deactivate")]
        public DateTime? DeactivateDate { get => Deactivate; set => Deactivate=value; }

        /// <summary>
        /// Gets or sets the full ID value of this access level assignment.  By default the ID is the composite
        /// KEY of the BadgeKey;AccessLevelId  The Id value will be build using the two properties.
        /// On the set method, the value must be in the SECURITY criteria of BadgeKey;AccessLevelId or an InvalidOperationException
        /// will be thrown.
        /// </summary>
        public string Id
        {
            get
            {
                // For example, BadgeKey 42 and AccessLevelId "7" give "42;7".
                return $"{BadgeKey};{AccessLevelId}";
            }
            set
            {
                // Exactly one ';' is required: "42" or "42;7;1" throws, and a null value throws
                // NullReferenceException.
                string[] keyParts = value.Split(';');
                if(keyParts.Length != 2)
                {
                    throw new InvalidOperationException($"ID provided [{value}] not in proper format of [Badgekey];[AccessLevelId]");
                }
                // BadgeKey is set before the second part is checked, so a non-numeric first part
                // throws before either property changes.
                BadgeKey = Convert.ToInt32(keyParts[0]);
                AccessLevelId = keyParts[1];
            }
        }

        public Exception AssignmentException { get; set; }

        /// <summary>
        /// Gets an IEnumerable of IBadge instances that are assigned this access level
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IBadge> GetBadges()
        {
            // Queries once per instance; an empty result is cached as an empty list and not
            // queried again.
            if (_badges == null)
            {
                _badges= OAContext.OaInstance.ExecuteQuery<Lnl_Badge>(x => x.BADGEKEY == this.BadgeKey).ToList();
            }
            return _badges;
        }

        /// <summary>
        /// Queries the LNL API for the cardholder instance of the first badge in the GetBadges() method, and returns
        /// the ICardholder instance.
        /// </summary>
        /// <returns>the cardholder of the first badge</returns>
        public ICardholder GetCardholder()
        {
            // First() throws InvalidOperationException when no badge matches BadgeKey, and it runs
            // even when the cardholder is already cached.
            Lnl_Badge bdg = (Lnl_Badge)(this.GetBadges().First());
            if(this._cardholder == null)
            {
                // Throws if no cardholder has the badge's PERSONID; the first match is cached.
                this._cardholder = OAContext.OaInstance.ExecuteQuery<Lnl_Cardholder>(x => x.ID == bdg.PERSONID).First();
            }
            return this._cardholder;
        }

    }
}
