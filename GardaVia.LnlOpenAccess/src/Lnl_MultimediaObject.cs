/*
 * Represents a stored media object for a person, mapped to the Lnl_MultimediaObject class name and
 * exposed as an ICardholderPhoto. Its key is the triple of Type, Object and PersonID. ImageType
 * translates the pair of Object and Type into an image kind and back, and DataType and ObjectType
 * are wrapper views over the same two integers. Image bytes live in Data, and Base64Image is
 * derived from them on each read.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.Attributes;
using System;
using GardaVia.LnlOpenAccess.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [LnlClass(Name = "Lnl_MultimediaObject")]
    public class Lnl_MultimediaObject : OpenAccessBaseObject, ICardholderPhoto
    {
        public byte[] Data { get; set; }
        public string Base64Image
        {
            // Encodes Data afresh on every read, so it is null exactly when Data is null.
            get { return this.Data == null ? null : Convert.ToBase64String(this.Data); }
        }

        
        [OaKeyField]
        [ApiDataQueryField(Name = "DataType")]
        public int Type { get; set; }

        [ReadOnlyField]
        public DateTime LastChanged { get; set; }

        [OaKeyField]
        [ApiDataQueryField(Name = "ObjectType")]
        public int Object { get; set; }

        /// <summary>
        /// Each read builds a new wrapper from Type, so changing the returned object leaves Type
        /// untouched; the setter converts value.ID back to an int and throws on a null value.
        /// </summary>
        public IValueMappedProperty DataType
        {
            get
            {
                return new OpenAccessValueMappedProperty() { ID = this.Type };
            }
            set
            {
                this.Type = Convert.ToInt32(value.ID);
            }
        }
        public IValueMappedProperty ObjectType
        {
            get
            {
                return new OpenAccessValueMappedProperty() { ID = this.Object };
            }
            set
            {
                this.Object = Convert.ToInt32(value.ID);
            }
        }
        [OaKeyField]
        public int PersonID { get; set; }

        /// <summary>
        /// String view of PersonID: writing "42" stores 42, writing null stores 0 and non-numeric
        /// text throws FormatException.
        /// </summary>
        public string CardholderId
        {
            get
            {
                return this.PersonID.ToString();
            }
            set
            {
                this.PersonID = Convert.ToInt32(value);
            }
        }

        public ImageTypes ImageType
        {
            get
            {
                // Object 1 with Type 0 reads as HEADSHOT and with Type 1 as THUMBNAIL, Object 8
                // with Type 0 as VISITOR, and any other pair, such as (8, 1) or (2, 0), as
                // UNDEFINED.
                if (this.Object == 1)
                {
                    if (this.Type == 0)
                    {
                        return ImageTypes.HEADSHOT;
                    }
                    else if (this.Type == 1)
                    {
                        return ImageTypes.THUMBNAIL;
                    }
                    return ImageTypes.UNDEFINED;
                }
                else if (this.Object == 8)
                {
                    if (this.Type == 0)
                    {
                        return ImageTypes.VISITOR;
                    }
                    return ImageTypes.UNDEFINED;
                }

                return ImageTypes.UNDEFINED;
            }
            set
            {
                // HEADSHOT stores the pair (1, 0) and THUMBNAIL the pair (1, 1).
                if (value == ImageTypes.HEADSHOT || value == ImageTypes.THUMBNAIL)
                {
                    this.Object = 1;
                    this.Type = value == ImageTypes.THUMBNAIL ? 1 : 0;
                    // The wrapper setters write the same integers again, so the pair ends as
                    // assigned just above.
                    this.ObjectType = new OpenAccessValueMappedProperty() { ID = 1 };
                    this.DataType = new OpenAccessValueMappedProperty() { ID = this.Type };
                }
                else if (value == ImageTypes.VISITOR)
                {
                    this.Object = 8;
                    this.Type = 0;
                    this.ObjectType = new OpenAccessValueMappedProperty() { ID = 8 };
                    this.DataType = new OpenAccessValueMappedProperty() { ID = 0 };
                }
                else
                {
                    // UNDEFINED and any other value fall back to the headshot pair, so reading
                    // ImageType afterwards gives HEADSHOT.
                    this.Object = 1;
                    this.Type = 0;
                    this.ObjectType = new OpenAccessValueMappedProperty() { ID = 1 };
                    this.DataType = new OpenAccessValueMappedProperty() { ID = 0 };
                }

            }
        }

        /// <summary>
        /// The common image kind: HEADSHOT is Photo, THUMBNAIL is Thumbnail, any other is Other;
        /// Thumbnail sets THUMBNAIL and any other value HEADSHOT.
        /// </summary>
        PacsCmn.ImageTypes ICardholderPhoto.ImageType
        {
            get { return ImageType == ImageTypes.HEADSHOT ? PacsCmn.ImageTypes.Photo : ImageType == ImageTypes.THUMBNAIL ? PacsCmn.ImageTypes.Thumbnail : PacsCmn.ImageTypes.Other; }
            // A VISITOR object reads through this view as Other, and writing that back turns it
            // into a HEADSHOT, pair (1, 0).
            set { ImageType = value == PacsCmn.ImageTypes.Thumbnail ? ImageTypes.THUMBNAIL : ImageTypes.HEADSHOT; }
        }

        public byte[] ImageBytes
        {
            get
            {
                // Since Base64Image is derived from Data, a null Data also leaves Base64Image null
                // and this path returns null; otherwise the stored array itself is returned, not a
                // copy.
                if (this.Data == null)
                {
                    if (string.IsNullOrEmpty(this.Base64Image))
                    {
                        return null;
                    }
                    else
                    {
                        return Convert.FromBase64String(this.Base64Image);
                    }
                }
                else
                {
                    return this.Data;
                }
            }
            set
            {
                this.Data = value;
            }
        }
    }
}
