/*
 * Card format field kinds; the explicit, non-contiguous numbers are fixed, so casts to and from
 * int keep these exact values.
 */
namespace GardaVia.CCure
{
    public enum CardFormatFieldType
    {
        FacilityCode = 1,
        BadgeID = 3,
        IssueCode = 4,
        AllData = 6
    }
    
}
