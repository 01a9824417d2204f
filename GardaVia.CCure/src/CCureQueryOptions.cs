using System.Collections.Generic;
using Flurl;
using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    /// <summary>
    /// What an object query asks the server for: a GET on Objects/GetAllWithCriteria with
    /// TypeFullName, WhereClause (FilterString), PageSize, PageNumber, CountOnly and, when
    /// FieldsToLoad is set, PropertyList.
    /// </summary>
    public class CCureQueryOptions : IQueryOptions
    {
        internal const string QUERY_URL = "Objects/GetAllWithCriteria";

        /// <summary>
        /// The server's where clause, for example "PersonnelID = 5 AND Name LIKE '%a%'". A LINQ
        /// predicate is added to it with AND. Empty means every row.
        /// </summary>
        public string FilterString { get; set; }

        /// <summary>
        /// 1-based; only sent together with a PageSize.
        /// </summary>
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Rows per page. 0 (the default) sends no PageSize, and the server returns every row.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// Not sent; the server query has no ordering.
        /// </summary>
        public string OrderByString { get; set; }

        public bool AllowNullReturn { get; set; }

        public bool ReturnSingle { get; set; }

        /// <summary>
        /// Server field names to load, sent as PropertyList; null or empty loads every field.
        /// </summary>
        public List<string> FieldsToLoad { get; set; }

        /// <summary>
        /// Full name of the server type (the class's CCureType), set by the query.
        /// </summary>
        public string TypeFullName { get; set; }

        public static Url GetUrlFromQueryOptions(string baseUrl, CCureQueryOptions queryOptions)
        {
            var url = baseUrl.AppendPathSegment(QUERY_URL)
                .SetQueryParam("TypeFullName", queryOptions.TypeFullName)
                .SetQueryParam("WhereClause", queryOptions.FilterString ?? string.Empty);
            if (queryOptions.PageSize > 0)
            {
                url.SetQueryParam("PageSize", queryOptions.PageSize)
                    .SetQueryParam("PageNumber", queryOptions.PageNumber);
            }
            url.SetQueryParam("CountOnly", "false");
            if (queryOptions.FieldsToLoad != null && queryOptions.FieldsToLoad.Count > 0)
            {
                url.SetQueryParam("PropertyList", string.Join(",", queryOptions.FieldsToLoad));
            }
            return url;
        }

        internal CCureQueryOptions Copy()
        {
            return (CCureQueryOptions)this.MemberwiseClone();
        }
    }
}
