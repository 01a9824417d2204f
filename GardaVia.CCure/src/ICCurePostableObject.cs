/*
 * Contract for a paged, date-bounded search request. Implementers expose the date range, the page
 * size and number, and fixed search and message type names, and they build the request body as
 * form fields or query parameters.
 */
using System;
using System.Collections.Generic;
using Flurl.Http;
namespace GardaVia.CCure
{
#pragma warning disable IDE1006 // Naming Styles

    interface ICCurePostableObject
    {
        DateTime FromDate {get; set;}
        DateTime ToDate {get; set;}
        int PageSize {get; set;}
        int PageNumber {get; set;}
        string SearchType { get; }
        string MessageType { get; }
        /// <summary>
        /// A list rather than a dictionary lets the same form key appear more than once.
        /// </summary>
        List<KeyValuePair<string, string>> GetFormData();
        Dictionary<string, string> GetQueryParams();
    }
}
#pragma warning restore IDE1006 // Naming Styles
