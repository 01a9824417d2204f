/*
 * Three class names, valued 0, 1 and 2 in declaration order.
 */
namespace GardaVia.Configuration
{
    public enum OnGuardClasses
    {
        Lnl_Cardholder,
        Lnl_Badge,
        Lnl_MultimediaObject
    }
}
