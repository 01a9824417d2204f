/*
 * Holds one shared, writable static flag, IsExplicitNull, which starts as true.
 */
namespace GardaVia.LnlOpenAccess
{
    public static class ExplicitNull
    {
        public static bool IsExplicitNull = true;
    }
}
