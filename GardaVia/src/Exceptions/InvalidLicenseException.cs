/*
 * Exception for a license problem that can carry the related LicenseEntity for the handler to
 * inspect.
 */
using GardaVia.Licensing;
using System;

namespace GardaVia.Exceptions
{
	public class InvalidLicenseException : Exception
	{
		/// <summary>
		/// Null unless passed to the second constructor.
		/// </summary>
		public LicenseEntity License;

		public InvalidLicenseException(string msg) : base(msg)
		{

		}

		public InvalidLicenseException(string msg, Exception innerException, LicenseEntity licenseEntity = null) : base(msg, innerException)
		{
			License = licenseEntity;
		}
	}
}
