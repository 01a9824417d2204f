/*
 * Maps the CCure Group object type, loaded through Objects/GetAllWithCriteria, and adds only a
 * GroupType field to the shared base object.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.CrossFire.Common.Objects.Group")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "POST")]
    public class Group : CCureBaseObject
    {
        public string GroupType { get; set; }

    }
}
