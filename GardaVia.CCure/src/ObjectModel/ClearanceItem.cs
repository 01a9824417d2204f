/*
 * Holds one clearance item fetched by the GetAllWithCriteria GET command: a required clearance ID,
 * plus door group, door and schedule IDs that stay null when absent.
 */
using GardaVia.Attributes;

namespace GardaVia.CCure.ObjectModel
{
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    [CCureType("SoftwareHouse.NextGen.Common.SecurityObjects.ClearanceItem", ShortName = "ClearanceItem")]
    public class ClearanceItem: CCureBaseObject
    {
        public int ClearanceID { get; set; }
        public int? DoorGroupId { get; set; }
        public int? DoorId { get; set; }
        public int? ScheduleId { get; set; }

    }
}
