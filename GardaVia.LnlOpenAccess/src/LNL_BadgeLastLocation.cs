using System;
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Last place a badge was seen. BadgeId, AccessFlag and DatabaseId together form the key. All
    /// other fields describe the event at a panel and reader.
    /// </summary>
    [LnlClass(Name = "Lnl_BadgeLastLocation")]
    public class Lnl_BadgeLastLocation : OpenAccessBaseObject, ILastLocation
    {
        /// <summary>
        /// Gets or sets the badge identifier.
        /// </summary>
        /// <value>The badge identifier.</value>
        [OaKeyField]
        public Int64 BadgeId { get; set; }
        /// <summary>
        /// Gets or sets the access flag.
        /// </summary>
        /// <value>The access flag.</value>
        [OaKeyField]
        public int AccessFlag { get; set; }
        /// <summary>
        /// Gets or sets the database identifier.
        /// </summary>
        /// <value>The database identifier.</value>
        [OaKeyField]
        public int DatabaseId { get; set; }
        /// <summary>
        /// Gets or sets the panel identifier.
        /// </summary>
        /// <value>The panel identifier.</value>
        public int PanelId { get; set; }
        /// <summary>
        /// Gets or sets the reader identifier.
        /// </summary>
        /// <value>The reader identifier.</value>
        public int ReaderId { get; set; }
        /// <summary>
        /// Gets or sets the time of the event.
        /// </summary>
        /// <value>The time of the event.</value>
        public DateTime EventTime { get; set; }
        /// <summary>
        /// Gets or sets the event identifier.
        /// </summary>
        /// <value>The event identifier.</value>
        public int EventId { get; set; }
        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        public int EventType { get; set; }
        /// <summary>
        /// Gets or sets the person identifier.
        /// </summary>
        /// <value>The person identifier.</value>
        public int PersonId { get; set; }
        /// <summary>
        /// Gets or sets whether the record is from replication or not.
        /// </summary>
        /// <value>The replication flag.</value>
        public int IsFromReplication { get; set; }
    }
}
