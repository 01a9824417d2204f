/*
 * Wraps a DaxLicenseEntity obtained through LicensableObject and exposes its license values
 * read-only, mostly as direct pass-throughs. A few getters combine permanent and temporary grants.
 * The expiration dates prefer a later temporary date, and the room and bed counts prefer a larger
 * temporary count while the temporary period lasts. RenameLicenseFile moves the license file
 * aside, and ToString dumps the non-null properties by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

namespace GardaVia
{
    public class DaxLicense : LicensableObject
    {
        /// <summary>
        /// Typed view that hides base.License. Both constructors fill it by casting, which requires
        /// the base to have produced a DaxLicenseEntity.
        /// </summary>
        private readonly DaxLicenseEntity License;

        public DaxLicense() : base()
        {
            this.License = (DaxLicenseEntity)base.License;
        }

        public DaxLicense(string licenseString) : base(typeof(DaxLicenseEntity), LICENSE_FILE, licenseString)
        {
            this.License = (DaxLicenseEntity)base.License;
        }

		public DateTime RoomExpirationDate
		{
			get
			{
                // The temporary date wins only when it is set and strictly later than
                // ExpirationDateTime. For example, a temporary date 30 days past it is returned,
                // while an earlier or equal one is not. The current time is not consulted, so a
                // temporary date already in the past still wins if it is later.
                if (this.License.TempRoomExpiration != null 
                    && ((this.License.ExpirationDateTime < this.License.TempRoomExpiration.GetValueOrDefault()) //The temp license expiration date is the new expiration date.
                        ))
				{
					return this.License.TempRoomExpiration.Value;
				}
				else
				{
					return this.License.ExpirationDateTime;
				}
			}
		}

        public DateTime BedExpirationDate
        {
            get
            {
                // Same rule as RoomExpirationDate, applied to TempBedExpiration.
                if (this.License.TempBedExpiration != null 
                    && ((this.License.ExpirationDateTime < this.License.TempBedExpiration.GetValueOrDefault()) //The temp license expiration date is the new expiration date.
                        ))
                {
                    return this.License.TempBedExpiration.Value;
                }
                else
                {
                    return this.License.ExpirationDateTime;
                }
            }
        }

        public DateTime PermExpirationDate
        {
            get
            {
                return this.License.ExpirationDateTime;
            }
        }

        public int? PermRoomCount
        {
            get
            {
                return this.License.RoomCount;
            }
        }

        public DateTime? TempRoomExpirationDate
        {
            get
            {
                return this.License.TempRoomExpiration;
            }
        }

        public int? TempRoomCount
        {
            get
            {
                return this.License.TempRoomCount;
            }
        }

        public int? PermBedCount
        {
            get
            {
                return this.License.BedCount;
            }
        }

        public DateTime? TempBedExpirationDate
        {
            get
            {
                return this.License.TempBedExpiration;
            }
        }

        public int? TempBedCount
        {
            get
            {
                return this.License.TempBedCount;
            }
        }

        public List<String> UID
        {
            get
            {
                return this.License.UID;
            }
        }

        public bool? DaxReservationsEnabled
        {
            get
            {
                return this.License.DaxReservationsEnabled;
            }
        }

        public int RoomCount
        {
            get
            {
                // The temporary count is used only while TempExpirationDateTime (not
                // TempRoomExpiration) is later than local DateTime.Now, both counts are set, and
                // the temporary count is larger. For example, permanent 50 and temporary 80 give
                // 80 until that moment passes, then 50. Otherwise RoomCount.Value is read, so
                // RoomCount must be set.
                if (License.TempExpirationDateTime > DateTime.Now
                    && (License.RoomCount.GetValueOrDefault() < License.TempRoomCount.GetValueOrDefault() 
                            && License.RoomCount != null && License.TempRoomCount != null)
                    
                    )
                {
                    return License.TempRoomCount.Value;
                }
                else
                {
                    return License.RoomCount.Value;
                }
            }
        }

        public int? BedCount
        {
            get
            {
                // Same choice as RoomCount, but the permanent fallback stays nullable, so an unset
                // BedCount yields null.
                if (License.TempExpirationDateTime > DateTime.Now
                    && (License.BedCount.GetValueOrDefault() < License.TempBedCount.GetValueOrDefault()
                            && License.BedCount != null && License.TempBedCount != null)
                    )
                {
                    return License.TempBedCount.Value;
                }
                else
                {
                    return License.BedCount;
                }
            }
        }

        public int? DeskCount
        {
            get
            {
                return this.License.DeskCount;
            }
        }

        public bool? DAXLite
        {
            get
            {
                return this.License.DaxLite;
            }
        }

        public string LicenseString
        {
            get
            {
                return this.License.LicenseString;
            }
        }

        /// <summary>
        /// These two overrides give the base class DaxLicenseEntity's type and file name.
        /// </summary>
        public override Type LicenseType
        {
            get
            {
                return typeof(DaxLicenseEntity);
            }
        }

        public override string LicenseFile
        {
            get
            {
                return DaxLicenseEntity.LICENSE_FILE;
            }
        }

        public void RenameLicenseFile()
        {
            // Copy-then-delete moves the file to "<path>.imported.<ticks>", and the tick count
            // makes each name distinct. Nothing happens when no file exists, and if Copy throws,
            // the original stays in place.
            string keyFile = GetLicenseFilePath("");
            if (File.Exists(keyFile))
            {
                File.Copy(keyFile, string.Format("{0}.imported.{1}", keyFile, DateTime.Now.Ticks));
                File.Delete(keyFile);
            }
        }

        public override string ToString()
        {
            var retVal = GetType().ToString();
            retVal += Environment.NewLine;
            retVal += "Properties:";
            retVal += Environment.NewLine;
            // Covers the runtime type's public properties, base ones included, leaving out
            // LicenseString and any property whose value is null. UID is joined with commas, so
            // two entries a and b print as [UID] = [a,b].
            foreach (PropertyInfo p in GetType().GetProperties().Where(p => p.Name != "LicenseString"))
            {

                if (p.GetValue(this, null) != null)
                {
                    if (p.Name == "UID")
                    {
                        string lease = string.Join(",", (List<string>)p.GetValue(this, null));
                        retVal += "\t[" + p.Name + "] = [" + lease + "] " + Environment.NewLine;
                    }
                    else
                    {
                        retVal += string.Format("\t[{0}] = [{1}] {2}", p.Name, p.GetValue(this, null), Environment.NewLine);
                    }
                }
            }

            return retVal;
        }
    }
}
