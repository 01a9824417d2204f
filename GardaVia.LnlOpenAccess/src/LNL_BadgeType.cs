namespace GardaVia.LnlOpenAccess
{
    using GardaVia.LnlOpenAccess.Attributes;
    using GardaVia.PacsCmn.Attributes;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Class Lnl_Badgetype.
    /// </summary>
    [DataContract]
    [LnlClass(Name = "Lnl_BadgeType")]
    public class Lnl_BadgeType : OpenAccessBaseObject
    {
        /// <summary>
        /// Gets or sets the Id.
        /// </summary>
        /// <value>The Id.</value>
        [DataMember]
        [OaKeyField]
        public int Id { get; set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the badge type class.
        /// </summary>
        /// <value>The badge type class.</value>
        [DataMember]
        public BadgeTypeClasses BadgeTypeClass { get; set; }
        /// <summary>
        /// Gets or sets the default access group.
        /// </summary>
        /// <value>The default access group.</value>
        [DataMember]
        public int DefaultAccessGroup { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is disposable.
        /// </summary>
        /// <value><c>true</c> if this instance is this instance is disposable; otherwise, <c>false</c>.</value>
        [DataMember]
        public bool IsDisposable { get; set; }
        /// <summary>
        /// Gets or sets the default deactivation date.
        /// </summary>
        /// <value>The default deactivation date.</value>
        public DateTime DefaultDeactivationDate { get; set; }
        /// <summary>
        /// Gets or sets the default deactivation date type.
        /// </summary>
        /// <value>The default deactivation date type.</value>
        public DeactivationDateTypes DefaultDeactivationDateType { get; set; }
        /// <summary>
        /// Gets or sets the badge ID allocation type.
        /// </summary>
        /// <value>The badge ID allocation type.</value>
        public BadgeIdAllocationTypes BadgeIDAllocationType { get; set; }
        /// <summary>
        /// Gets or sets the first issue code.
        /// </summary>
        /// <value>The first issue code.</value>
        public int FirstIssueCode { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [any segment can assign].
        /// </summary>
        /// <value><c>true</c> if [any segment can assign]; otherwise, <c>false</c>.</value>
        public bool AnySegmentCanAssign { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [badge ID allow edit].
        /// </summary>
        /// <value><c>true</c> if [badge ID allow edit]; otherwise, <c>false</c>.</value>
        public bool BadgeIDAllowEdit { get; set; }
        /// <summary>
        /// Gets or sets the segment identifier.
        /// </summary>
        /// <value>The segment identifier.</value>
        [DataMember]
        public int SegmentId { get; set; }
        /// <summary>
        /// Use the latest badge deactivation date.
        /// </summary>
        /// <value>True to use the latest badge deactivation date.</value>
        public bool UseLatestBadgeDeactivationDate { get; set; }
        /// <summary>
        /// Gets or sets whether mobile credentials are used..
        /// </summary>
        /// <value><c>true</c> if mobile credentials are used; otherwise, <c>false</c>.</value>
        public bool UseMobileCredential { get; set; }
    }
}
