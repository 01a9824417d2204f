/*
 * Which way an access passed, or Unknown; default(AccessDirection) is InDirection, not Unknown.
 */
namespace GardaVia.CCure
{
    public enum AccessDirection
    {
        InDirection,
        OutDirection,
        Unknown
    }

}
