using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace GardaVia.Licensing
{
    /// <summary>
    /// Base licence record stored as XML. Several element names differ from their property names,
    /// such as ExpirationDate for ExpirationDateTime. Renaming the property keeps existing files
    /// readable; changing an element name does not. AppName, Version and LicenseString are excluded
    /// from the XML.
    /// </summary>
    public abstract class LicenseEntity
    {
        /// <summary>
        /// Returns the application license type.
        /// </summary>
        [Browsable(false), XmlIgnore, ShowInLicenseInfo(false)]
        public string AppName { get; protected set; }

        /// <summary>
        /// Returns the license type. (Client, Server, Evaluation or Other)
        /// </summary>
        [Browsable(false)]
        [XmlElement("Type")]
        [ShowInLicenseInfo(true, "Type", ShowInLicenseInfoAttribute.FormatType.EnumDescription)]
        public LicenseTypes Type { get; set; }

        /// <summary>
        /// Creation date and time of license
        /// </summary>
        [Browsable(false)]
        [XmlElement("CreateDateTime")]
        [ShowInLicenseInfo(true, "Creation Time", ShowInLicenseInfoAttribute.FormatType.DateTime)]
        public DateTime CreateDateTime { get; set; }

        /// <summary>
        /// Indicates whether the license is enabled or not.
        /// </summary>
        [XmlElement("IsEnabled")]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Indicates whether the license is enabled or not.
        /// </summary>
        [XmlElement("GardaViaEnabled")]
        public bool GardaViaEnabled { get; set; }

        /// <summary>
        /// Expiration date and time of license. If equal to Create date and time, then the license has no expiration.
        /// </summary>
        [XmlElement("ExpirationDate")]
        [ShowInLicenseInfo(true, "Expiration Date", ShowInLicenseInfoAttribute.FormatType.DateTime)]
        public DateTime ExpirationDateTime { get; set; }

        /// <summary>
        /// Expiration date and time of license. If equal to Create date and time, then the license has no expiration.
        /// </summary>
        [XmlElement("TempExpirationDate")]
        [ShowInLicenseInfo(true, "Temporary Expiration Date", ShowInLicenseInfoAttribute.FormatType.DateTime)]
        public DateTime TempExpirationDateTime { get; set; }

        /// <summary>
        /// Indicates the customer or licensee's name.
        /// </summary>
        [XmlElement("CustomerName")]
        [ShowInLicenseInfo(true, "Customer Name", ShowInLicenseInfoAttribute.FormatType.String)]
        public string CustomerName { get; set; }

        /// <summary>
        /// Stored under "ProjectID" and shown as "Project ID".
        /// </summary>
        [XmlElement("ProjectID")]
        [ShowInLicenseInfo(true, "Project ID", ShowInLicenseInfoAttribute.FormatType.String)]
        public string ProjectID { get; set; }

        /// <summary>
        /// Returns the target Finance object Version
        /// </summary>
        [Browsable(false), XmlIgnore, ShowInLicenseInfo(false)]
        public string Version => "1.0.1";

        /// <summary>
        /// Returns the license string
        /// </summary>
        [Browsable(false), XmlIgnore, ShowInLicenseInfo(false)]
        public string LicenseString { get; set; }
        
        /// <summary>
        /// Indicates the licensed MAC address.  (computers that are allows to use this license)
        /// </summary>
        [Browsable(false)]
        [XmlElement("UID")]
        [ShowInLicenseInfo(false)]
        public List<string> UID { get; set; } = new List<string>();

        /// <summary>
        /// Default Constructor
        /// </summary>
        protected LicenseEntity()
        {

        }

        /// <summary>
        /// Each licence type supplies its own extra checks. The reason text is returned both in the
        /// out parameter and in the returned status.
        /// </summary>
        public abstract LicenseStatus DoExtraValidation(out string validationMsg);
    }

    /// <summary>
    /// Pairs a validation status with its display message.
    /// </summary>
    public class LicenseStatus
    {
        public ValidationStatus Status { get; set; }
        public string Message { get; set; }
    }
}
