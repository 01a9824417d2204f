/*
 * Two ways to write a collection into a query string: a repeated key or comma-separated values.
 */
namespace GardaVia.Attributes
{
    public enum CollectionFlattenType
    {
        RepeatParamKey,
        CommaSeparated
    }
}
