/*
 * Carries a system user's logon, names, flags, database and segment ids and permission group ids,
 * mapped to the Lnl_User class name with the string Id as key.
 */
using GardaVia.LnlOpenAccess.Attributes;
using GardaVia.PacsCmn.Attributes;
using System;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_User")]
    public class Lnl_User : OpenAccessBaseObject
    {
        [OaKeyField]
        public string Id { get; set; }

        public string LogonID { get; set; }

        public string Password { get; set; }

        public bool Enabled { get; set; }

        public string Firstname { get; set; }

        public string Lastname { get; set; }

        public bool HasInternalAccount { get; set; }

        public bool IgnorePasswordExpiration { get; set; }

        public int MonitoringZoneID { get; set; }

        public string Notes { get; set; }

        public bool PasswordChangeRequired { get; set; }

        public int DatabaseID { get; set; }

        public int SegmentID { get; set; }

        /// <summary>
        /// Created, LastChanged, IsPasswordCaseSensitive and AutomaticallyCreated are marked
        /// read-only.
        /// </summary>
        [ReadOnlyField]
        public DateTime Created { get; set; }

        [ReadOnlyField]
        public DateTime LastChanged { get; set; }

        [ReadOnlyField]
        public bool IsPasswordCaseSensitive { get; set; }

        [ReadOnlyField]
        public bool AutomaticallyCreated { get; set; }

        /// <summary>
        /// The five permission ids start at -1 rather than 0, so a new user that never sets them
        /// carries -1 in each.
        /// </summary>
        public int SystemPermissionGroupID { get; set; } = -1;

        public int MonitoringPermissionGroupID { get; set; } = -1;

        public int CardPermissionGroupID { get; set; } = -1;

        public int ReportPermissionGroupID { get; set; } = -1;

        public int FieldPermissionID { get; set; } = -1;
    }
}
