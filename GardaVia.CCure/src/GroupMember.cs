/*
 * Maps the CCure GroupMember object type, loaded through Objects/GetAllWithCriteria, whose fields
 * tie a group ID and group type to a target object given both by numeric ID and by GUID.
 */
using GardaVia.Attributes;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    [CCureType("SoftwareHouse.CrossFire.Common.Objects.GroupMember")]
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "POST")]
    public class GroupMember : CCureBaseObject
    {
        public long GroupID { get; set; }
        public string GroupType { get; set; }
        public long TargetObjectId { get; set; }
        public string TargetObjectGuid { get; set; }

    }
}
