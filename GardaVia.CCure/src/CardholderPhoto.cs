/*
 * Holds a cardholder photo given either as raw bytes or as base64 text, and each getter derives
 * its value from the other backing field when its own is unset.
 */
using Newtonsoft.Json;
using GardaVia.Attributes;
using Flurl;
using System;
using System.Collections.Generic;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    public class CardholderPhoto : ICardholderPhoto
    {
        private byte[] _imageBytes;
        private string _imageBase64;

        public CardholderPhoto() { }
        public CardholderPhoto(string chGuid, string photoBase64, DateTime lastChanged, ImageTypes imgType)
        {
            CardholderId = chGuid;
            Base64Image = photoBase64;
            LastChanged = lastChanged;
            ImageType = imgType;
        }

        public string CardholderId { get; set; }

        public ImageTypes ImageType { get; set; }

        /// <summary>
        /// Stored bytes take precedence. Otherwise the base64 text is decoded on every read without
        /// caching, and a null, empty or whitespace-only string throws InvalidOperationException.
        /// </summary>
        public byte[] ImageBytes
        {
            get => _imageBytes == null
                ? (string.IsNullOrWhiteSpace(_imageBase64) ? throw new InvalidOperationException("Base64 string must be set to retrieve bytes.")
                    : Convert.FromBase64String(Base64Image))
                : _imageBytes;

            set => _imageBytes = value;
        }

        /// <summary>
        /// Stored text takes precedence, and a whitespace-only string counts as set and is returned
        /// as is. Otherwise the bytes are encoded on each read. Setting one form never clears the
        /// other, so after both are set the two getters can describe different images.
        /// </summary>
        public string Base64Image
        {
            get => string.IsNullOrEmpty(_imageBase64) ? (_imageBytes == null ? throw new InvalidOperationException("ImageBytes must be set to retrieve base64 string") : Convert.ToBase64String(_imageBytes)) : _imageBase64;

            set => _imageBase64 = value;
        }

        public DateTime LastChanged { get; set; }
        public List<IFieldProperty> FieldProperties { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        /// <summary>
        /// Only the byte array is released; a stored base64 string stays readable afterwards.
        /// </summary>
        public void Dispose()
        {
            _imageBytes = null;
        }

        public void SetKeyFieldsForNewObject(object newObj)
        {
            throw new NotImplementedException();
        }

        public void Validate()
        {
        }
    }
}
