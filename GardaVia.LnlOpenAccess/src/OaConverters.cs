/*
 * Extension helpers that convert between timestamps and the 1970 UTC epoch, and that build query
 * strings for OpenAccess requests. AddQueryOptions writes the filter, ordering and paging options
 * of a general query onto a Flurl Url. AddCardholderOptions copies each populated public property
 * of a cardholder query by reflection, then writes its three list properties through
 * CardholderQueryList as bracketed, unencoded values. SetQueryParamIfEmpty adds a parameter to a
 * request only when the caller has not already set one.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;
using System.Web;
using Flurl;
using Flurl.Http;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace GardaVia.LnlOpenAccess
{
    public static class OaConverters
    {
        /// <summary>
        /// Reads the value as milliseconds after 1970-01-01 UTC and returns a UTC DateTime; for
        /// example, 1500 gives 00:00:01.5 on that day.
        /// </summary>
        public static DateTime FromAmqpTime(this long amqpTime)
        {
            var oaEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return oaEpoch.AddMilliseconds(amqpTime);
        }

        /// <summary>
        /// Converts a DateTime to the seconds since the 1970 Epoch time
        /// </summary>
        public static double ToAmqpTime(this DateTime dateTime)
        {
            // ConvertTimeToUtc treats Local and Unspecified kinds as local time before the epoch
            // is subtracted; a UTC value of 1970-01-01 00:00:02 yields 2.0.
            return (TimeZoneInfo.ConvertTimeToUtc(dateTime) - new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds;
        }
        internal static Url AddQueryOptions(this Url inUrl, OpenAccessQueryOptions qo)
        {
            if (inUrl == null)
            {
                throw new InvalidOperationException("Url cannot be null");
            }
            // Filter and ordering strings are written unencoded and are left off when blank or
            // whitespace.
            if (!string.IsNullOrWhiteSpace(qo.FilterString))
            {
                inUrl = inUrl.SetQueryParam("filter", qo.FilterString, isEncoded: false, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            if (!string.IsNullOrWhiteSpace(qo.OrderByString))
            {
                inUrl = inUrl.SetQueryParam("order_by", qo.OrderByString, isEncoded: false, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            // Page number and page size are left off the URL when they are zero, so zero means
            // "not set" rather than a real page.
            if (qo.PageNumber != 0)
            {
                inUrl = inUrl.SetQueryParam("page_number", qo.PageNumber, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            if (qo.PageSize != 0)
            {
                inUrl = inUrl.SetQueryParam("page_size", qo.PageSize, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            return inUrl;
        }
        /// <summary>
        /// Each public instance property with a non-null value becomes a query parameter named
        /// exactly after the property. MaxConcurrency and any property for which
        /// IsNonStringEnumerable is true are skipped here; the list properties are written
        /// separately below.
        /// </summary>
        internal static Url AddCardholderOptions(this Url inUrl, CardholderQuery.CardholderQueryOptions qo)
        {
            if (inUrl == null)
            {
                throw new InvalidOperationException("Url cannot be null");
            }
            var propertyList = qo.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var propInfo in propertyList)
            {
                var propVal = propInfo.GetValue(qo);
                if (propVal != null && propInfo.Name != "MaxConcurrency" && !propInfo.IsNonStringEnumerable())
                {
                    inUrl.SetQueryParam(propInfo.Name, propVal, nullValueHandling: Flurl.NullValueHandling.Remove);
                }
            }
            // Each list is written only when it has at least one entry, which also keeps
            // CardholderQueryList from receiving an empty list. The value is sent unencoded, so
            // entries A and B become [A,B].
            if (qo.access_level_list != null && qo.access_level_list.Any())
            {
                inUrl.SetQueryParam("access_level_list", CardholderQueryList(qo.access_level_list), isEncoded: false, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            if (qo.reader_name_list != null && qo.reader_name_list.Any())
            {
                inUrl.SetQueryParam("reader_name_list", CardholderQueryList(qo.reader_name_list), isEncoded: false, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            if (qo.timezone_name_list != null && qo.timezone_name_list.Any())
            {
                inUrl.SetQueryParam("timezone_name_list", CardholderQueryList(qo.timezone_name_list), isEncoded: false, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            return inUrl;
        }
        /// <summary>
        /// Formats each item with its ToString and joins them with commas inside brackets; for
        /// items 1 and 2 the builder holds "[1,2," before the trailing comma is removed.
        /// </summary>
        private static string CardholderQueryList<T>(List<T> list)
        {
            var sb = new StringBuilder("[");
            foreach (T item in list)
            {
                sb.Append($"{item},");
            }
            // With an empty list this would strip the opening bracket instead, so callers must
            // pass at least one item.
            sb.Remove(sb.Length - 1, 1);
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// An existing parameter of the same name is left untouched, so a value the caller already
        /// set wins over this default; a new value is written unencoded.
        /// </summary>
        internal static IFlurlRequest SetQueryParamIfEmpty(this IFlurlRequest request, string name, string value)
        {
            if (!request.Url.QueryParams.Contains(name))
            {
                request.Url.SetQueryParam(name, value, isEncoded: false, nullValueHandling: Flurl.NullValueHandling.Remove);
            }
            return request;
        }
    }
}
