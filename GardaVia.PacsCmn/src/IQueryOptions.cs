/*
 * Filter, ordering, paging and single-result options for a query.
 */
namespace GardaVia.PacsCmn
{
    public interface IQueryOptions
    {
        string FilterString { get; set; }
        int PageNumber { get; set; }
        int PageSize { get; set; }
        string OrderByString { get; set; }
        bool AllowNullReturn { get; set; }
        bool ReturnSingle { get; set; }
    }
}
