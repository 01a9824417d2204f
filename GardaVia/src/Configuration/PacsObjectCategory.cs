/*
 * Object categories: cardholder, badge and cardholder photo, numbered from zero.
 */
namespace GardaVia.Configuration
{
    public enum PacsObjectCategory
    {
        Cardholder,
        Badge,
        CardholderPhoto
    }
}
