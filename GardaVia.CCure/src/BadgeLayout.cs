/*
 * Holds a badge layout record fetched with a GET on Objects/GetAllWithCriteria, and its attributes
 * tie the class to the CCUREIDBadgeData.BadgeLayout type name. Newtonsoft.Json fills each property
 * from the JSON member named in its JsonProperty attribute. The identity and housekeeping fields
 * come from CCureBaseObject, and any JSON member not declared here lands in its UdfValues
 * dictionary. Apart from Protected, every value-type setting is nullable, so a member that is
 * missing or null in the JSON leaves the property null instead of failing deserialization.
 */
using Newtonsoft.Json;
using GardaVia.Attributes;
using System;

namespace GardaVia.CCure
{
    [CCureType("CCUREIDBadgeData.BadgeLayout")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    public class BadgeLayout : CCureBaseObject
    {
        [JsonProperty("Description")] public string Description { get; set; }
        /// <summary>
        /// Protected is the only non-nullable value here: a JSON null for it makes deserialization
        /// throw, while a missing member leaves it false.
        /// </summary>
        [JsonProperty("Protected")] public bool Protected { get; set; }
        [JsonProperty("PartitionID")] public Int64? PartitionID { get; set; }
        [JsonProperty("Template")] public bool? Template { get; set; }
        /// <summary>
        /// The three card format slots are independent nullable numbers, so a layout can fill any
        /// subset of them and leave the rest null.
        /// </summary>
        [JsonProperty("CardFormatID1")] public int? CardFormatID1 { get; set; }
        [JsonProperty("CardFormatID2")] public int? CardFormatID2 { get; set; }
        [JsonProperty("CardFormatID3")] public int? CardFormatID3 { get; set; }
        [JsonProperty("BadgeFrontImageFit")] public bool? BadgeFrontImageFit { get; set; }
        [JsonProperty("BadgeFrontImagePrint")] public bool? BadgeFrontImagePrint { get; set; }
        /// <summary>
        /// The three stripe tracks each have an encode flag paired with a contents string further
        /// down (BadgeMag1Encode with BadgeMag1Contents, and so on), so adding a track means adding
        /// both members.
        /// </summary>
        [JsonProperty("BadgeMag1Encode")] public bool? BadgeMag1Encode { get; set; }
        [JsonProperty("BadgeMag2Encode")] public bool? BadgeMag2Encode { get; set; }
        [JsonProperty("BadgeMag3Encode")] public bool? BadgeMag3Encode { get; set; }
        [JsonProperty("BadgeRearImageFit")] public bool? BadgeRearImageFit { get; set; }
        [JsonProperty("BadgeRearImagePrint")] public bool? BadgeRearImagePrint { get; set; }
        [JsonProperty("BadgeHeight")] public double? BadgeHeight { get; set; }
        [JsonProperty("BadgeWidth")] public double? BadgeWidth { get; set; }
        [JsonProperty("BadgeFrontBGColor")] public int? BadgeFrontBGColor { get; set; }
        [JsonProperty("BadgeFrontImageGhostValue")] public int? BadgeFrontImageGhostValue { get; set; }
        [JsonProperty("BadgeNbrSides")] public int? BadgeNbrSides { get; set; }
        [JsonProperty("BadgeOrientation")] public int? BadgeOrientation { get; set; }
        [JsonProperty("BadgeRearBGColor")] public int? BadgeRearBGColor { get; set; }
        [JsonProperty("BadgeRearImageGhostValue")] public int? BadgeRearImageGhostValue { get; set; }
        [JsonProperty("BadgeScale")] public int? BadgeScale { get; set; }
        /// <summary>
        /// The JSON name keeps an underscore (BadgeScreenDPI_X) that the property name drops. A
        /// name-based read must therefore use BadgeScreenDPIX: GetPropertyValue("BadgeScreenDPI_X")
        /// finds no property, then no matching UdfValues key, and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [JsonProperty("BadgeScreenDPI_X")] public int? BadgeScreenDPIX { get; set; }
        [JsonProperty("BadgeScreenDPI_Y")] public int? BadgeScreenDPIY { get; set; }
        [JsonProperty("BadgeFrontImagePath")] public string BadgeFrontImagePath { get; set; }
        [JsonProperty("BadgeMagOrientation")] public bool? BadgeMagOrientation { get; set; }
        [JsonProperty("BadgeMag1Contents")] public string BadgeMag1Contents { get; set; }
        [JsonProperty("BadgeMag2Contents")] public string BadgeMag2Contents { get; set; }
        [JsonProperty("BadgeMag3Contents")] public string BadgeMag3Contents { get; set; }
        [JsonProperty("BadgeRearImagePath")] public string BadgeRearImagePath { get; set; }
        /// <summary>
        /// Front and rear border settings come in matching sets of width, height, four edge
        /// colours, type and draw-around flag, with the rear set repeating the front set's member
        /// names and types.
        /// </summary>
        [JsonProperty("BadgeFrontBorderWidth")] public int? BadgeFrontBorderWidth { get; set; }
        [JsonProperty("BadgeFrontBorderHeight")] public int? BadgeFrontBorderHeight { get; set; }
        [JsonProperty("BadgeFrontBorderColorTop")] public int? BadgeFrontBorderColorTop { get; set; }
        [JsonProperty("BadgeFrontBorderColorBottom")] public int? BadgeFrontBorderColorBottom { get; set; }
        [JsonProperty("BadgeFrontBorderColorLeft")] public int? BadgeFrontBorderColorLeft { get; set; }
        [JsonProperty("BadgeFrontBorderColorRight")] public int? BadgeFrontBorderColorRight { get; set; }
        [JsonProperty("BadgeFrontBorderType")] public int? BadgeFrontBorderType { get; set; }
        [JsonProperty("BadgeFrontBorderDrawAround")] public bool? BadgeFrontBorderDrawAround { get; set; }
        [JsonProperty("BadgeRearBorderWidth")] public int? BadgeRearBorderWidth { get; set; }
        [JsonProperty("BadgeRearBorderHeight")] public int? BadgeRearBorderHeight { get; set; }
        [JsonProperty("BadgeRearBorderColorTop")] public int? BadgeRearBorderColorTop { get; set; }
        [JsonProperty("BadgeRearBorderColorBottom")] public int? BadgeRearBorderColorBottom { get; set; }
        [JsonProperty("BadgeRearBorderColorLeft")] public int? BadgeRearBorderColorLeft { get; set; }
        [JsonProperty("BadgeRearBorderColorRight")] public int? BadgeRearBorderColorRight { get; set; }
        [JsonProperty("BadgeRearBorderType")] public int? BadgeRearBorderType { get; set; }
        [JsonProperty("BadgeRearBorderDrawAround")] public bool? BadgeRearBorderDrawAround { get; set; }
        [JsonProperty("BadgeVersion")] public int? BadgeVersion { get; set; }
        /// <summary>
        /// Gradient settings also come in front and rear pairs of blend colour, blend value and
        /// type, declared in interleaved order rather than grouped by side.
        /// </summary>
        [JsonProperty("BadgeFrontGradientBlendColor")] public int? BadgeFrontGradientBlendColor { get; set; }
        [JsonProperty("BadgeRearGradientBlendColor")] public int? BadgeRearGradientBlendColor { get; set; }
        [JsonProperty("BadgeFrontGradientType")] public int? BadgeFrontGradientType { get; set; }
        [JsonProperty("BadgeFrontGradientBlendValue")] public int? BadgeFrontGradientBlendValue { get; set; }
        [JsonProperty("BadgeRearGradientBlendValue")] public int? BadgeRearGradientBlendValue { get; set; }
        [JsonProperty("BadgeRearGradientType")] public int? BadgeRearGradientType { get; set; }
    }
}
