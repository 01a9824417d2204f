/*
 * Holds the Dax license fields on top of LicenseEntity, each mapped by XmlSerializer to an element
 * of the same name. The nullable types let an element missing from the license stay null instead
 * of zero or false. The constructor stamps AppName, and DoExtraValidation always returns VALID
 * with empty messages, adding no checks of its own.
 */
using GardaVia.Licensing;
using System;
using System.Xml.Serialization;

namespace GardaVia
{
    public sealed class DaxLicenseEntity : LicenseEntity
    {
        public const string LICENSE_FILE = "zenlereldax.lic";
        public const string APP_NAME = "Dax";
        public const string DATABASE_ID = "DAXLIC";

        public DaxLicenseEntity()
        {
            this.AppName = DaxLicenseEntity.APP_NAME;
        }

        [XmlElement("RoomCount")]
        public int? RoomCount { get; set; }

        [XmlElement("TempRoomCount")]
        public int? TempRoomCount { get; set; }

        /// <summary>
        /// DaxLicense uses the two temporary expirations to extend the expiration dates, while the
        /// temporary counts are gated by TempExpirationDateTime instead.
        /// </summary>
        [XmlElement("TempRoomExpiration")]
        public DateTime? TempRoomExpiration { get; set; }

        [XmlElement("BedCount")]
        public int? BedCount { get; set; }

        [XmlElement("TempBedCount")]
        public int? TempBedCount { get; set; }

        [XmlElement("TempBedExpiration")]
        public DateTime? TempBedExpiration { get; set; }

        [XmlElement("DeskCount")]
        public int? DeskCount { get; set; }

        [XmlElement("DaxReservationsEnabled")]
        public bool? DaxReservationsEnabled { get; set; }
        
        [XmlElement("DaxLite")]
        public bool? DaxLite { get; set; }

        public override LicenseStatus DoExtraValidation(out string validationMsg)
        {
            validationMsg = string.Empty;
            var status = new LicenseStatus();
            status.Message = string.Empty;
            status.Status = ValidationStatus.VALID;

            return status;
        }
    }
}
