/*
 * Describes a binary item stored for a person, such as a photo or fingerprint template, with its
 * type and last change time.
 */
namespace GardaVia.PacsCmn
{
    using System;

    public interface ICardholderBlob
    {
        byte[] Data { get; set; }
        IValueMappedProperty DataType { get; set; }
        DateTime LastChanged { get; set; }
        IValueMappedProperty ObjectType { get; set; }
        int PersonID { get; set; }
        int Object { get; set; }
        int Type { get; set; }
        BlobType CardholderBlobType { get; set; }

    }

    /// <summary>
    /// Values run 0 through 5 in declaration order; Other catches any kind not listed.
    /// </summary>
    public enum BlobType
    {
        Photo,
        Thumbnail,
        Signature,
        ChromakeyMask,
        FingerprintTemplate,
        Other,
    }
}
