using GardaVia.PacsCmn;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Maps the subtype of a reader mode event (event type 4) to the reader mode it reports. The
    /// subtypes follow the order of ReaderAccessMode: 198 Locked, 199 Card Only, 200 Card or PIN,
    /// 201 Card and PIN, 202 Unlocked, 214 Facility Code Only, 215 Cypher Lock. Any other subtype
    /// gives Unknown.
    /// </summary>
    public static class EventIdToReaderMode
    {
        public static DoorAccessModes GetReaderMode(int eventSubtype)
        {
            switch (eventSubtype)
            {
                case 198:
                    return DoorAccessModes.Locked;
                case 199:
                    return DoorAccessModes.CardOnly;
                case 200:
                    return DoorAccessModes.CardOrPin;
                case 201:
                    return DoorAccessModes.CardAndPin;
                case 202:
                    return DoorAccessModes.Unlocked;
                case 214:
                    return DoorAccessModes.FacilityCodeOnly;
                case 215:
                    return DoorAccessModes.CypherLock;
                default:
                    return DoorAccessModes.Unknown;
            }
        }
    }
}
