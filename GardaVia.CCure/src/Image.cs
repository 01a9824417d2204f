/*
 * Holds one image record read by a GET to Objects/GetAllWithCriteria and tagged with a CCure type
 * name. Its plain properties carry the server's fields one to one.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn.Attributes;
using Newtonsoft.Json;
using System;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.Images", "")]
    public class Image : CCureBaseObject
    {
        public string LocationMetaTagFullName { get; set; }
        public string Description { get; set; }
        public bool Protected { get; set; }
        public long ImageType { get; set; }
        public DateTime? ImageCaptureDate { get; set; }
        public long PartitionID { get; set; }
        public bool Primary { get; set; }
        public long ParentID { get; set; }
        public string ParentClassType { get; set; }
        public string HighResImage { get; set; }

        /// <summary>
        /// All three attributes map the server field named Image onto FullImage, for API fields,
        /// data queries and JSON reading alike.
        /// </summary>
        [ApiField("Image")]
        [ApiDataQueryField(Name = "Image")]
        [JsonProperty("Image")]

        public string FullImage { get; set; }

        public String Thumbnail { get; set; }
    }
}
