/*
 * Defines the image kinds a cardholder may have and the contract for one stored image. It links
 * the image to its cardholder by id.
 */
namespace GardaVia.PacsCmn
{
	using System;

	public enum ImageTypes
	{
		Photo,
		Thumbnail,
		Signature,
		FingerprintTemplate,
		FingerprintImage,
		HandTemplate,
		Other,

	}

	public interface ICardholderPhoto : IAccessControlBaseObject
	{
		string CardholderId { get; set; }
		ImageTypes ImageType { get; set; }
		byte[] ImageBytes { get; set; }
		/// <summary>
		/// Read-only text form of ImageBytes.
		/// </summary>
		string Base64Image { get; }
		DateTime LastChanged { get; set; }
	}
}
