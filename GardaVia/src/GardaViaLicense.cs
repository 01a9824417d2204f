/*
 * Loads a license string through LicensableObject as a GardaViaLicenseEntity and keeps a typed
 * reference to the result.
 */
using System.Xml.Serialization;

namespace GardaVia
{
    public class GardaViaLicense : LicensableObject
    {
        private readonly GardaViaLicenseEntity License;
        public GardaViaLicense(string licenseString) : base(typeof(GardaViaLicenseEntity), LICENSE_FILE, licenseString)
        {
            this.License = (GardaViaLicenseEntity)base.License;
        }
    }
}
