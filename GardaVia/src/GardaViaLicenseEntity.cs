/*
 * License entity for the GardaVia application with no fields of its own. The constructor stamps
 * AppName, and DoExtraValidation always reports VALID with empty messages, adding no checks.
 */
using GardaVia.Licensing;
using System.Xml.Serialization;

namespace GardaVia
{
    public sealed class GardaViaLicenseEntity : LicenseEntity
    {
        public const string LICENSE_FILE = "zenlerel.lic";
        public const string APP_NAME = "GardaVia";

        public GardaViaLicenseEntity()
        {
            this.AppName = GardaViaLicenseEntity.APP_NAME;
        }
        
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
