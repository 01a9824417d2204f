/*
 * Runs LINQ expressions over cardholders against the cardholders endpoint. Each path turns the
 * expression into OpenAccess query options with QueryTranslator. GetPagingMetadataAsync and
 * ExecuteAsync hand those options to CardholderPageRetriever, and ExecuteAsync flattens its page
 * lists into single cardholders. Execute<T> is the blocking path: it fetches the first page,
 * parses it through reflection into the element type, then returns one item or fetches the
 * remaining pages in parallel and joins them in page order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GardaVia.LnlOpenAccess.CardholderQuery.Models;
using GardaVia.PacsCmn.Attributes;
using Dasync.Collections;
using GardaVia.LnlOpenAccess;
using log4net;
using Newtonsoft.Json;
using Flurl;

namespace GardaVia.LnlOpenAccess.CardholderQuery
{
    public class CardholderQueryLinqContext
    {
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        internal static object Execute(Expression expression, bool isEnumerable, OAContext context, int pageSize)
        {
            return new object();
        }

        internal static async Task<PagingMetadata> GetPagingMetadataAsync
        (
            Expression expression,
            OAContext context,
            CardholderQueryOptions queryOptions,
            int pageSize,
            CancellationToken cancellationToken
        )
        {
            // The page size is passed to the translator here, while Execute<T> applies it after
            // translating.
            var baseOptions = new QueryTranslator().Translate(expression, pageSize);
            var retriever = new CardholderPageRetriever(context);
            var pageMetadata = await retriever.GetPageCountsAsync(baseOptions, queryOptions, cancellationToken).ConfigureAwait(false);
            return pageMetadata;
        }
        
        /// <summary>
        /// The as cast gives an IAsyncEnumerable&lt;T&gt; only when the Cardholder sequence can be
        /// treated as one, which holds when T is Cardholder; otherwise the result is null.
        /// </summary>
        internal static IAsyncEnumerable<T> ExecuteAsync<T>
        (
            Expression expression, 
            OAContext context, 
            CardholderQueryOptions queryOptions,
            int pageSize,
            CancellationToken cancellationToken
        )
        {
            var baseQueryOptions = new QueryTranslator().Translate(expression, pageSize);
            return new AsyncEnumerable<Cardholder>(async yield =>
            {
                // A new retriever is made on each enumeration, so repeated enumerations do not
                // share its queue or running flag.
                var retriever = new CardholderPageRetriever(context);
                var pages = retriever.GetPages(baseQueryOptions, queryOptions, cancellationToken)
                    .GetAsyncEnumerator(cancellationToken);
                try
                {
                    while (await pages.MoveNextAsync())
                    {
                        foreach (var cardholder in pages.Current)
                        {
                            await yield.ReturnAsync(cardholder);
                        }
                    }
                }
                finally
                {
                    // Disposes the page enumerator even when the consumer stops early or a page
                    // fails.
                    await pages.DisposeAsync();
                }
            }) as IAsyncEnumerable<T>;
        }
      
        /// <summary>
        /// For enumerable results T must be a generic type whose first type argument is the element
        /// type, such as List&lt;X&gt;; otherwise T is the element type itself.
        /// </summary>
        internal static T Execute<T>
        (
            Expression expression,
            bool isEnumerable,
            OAContext context, 
            CardholderQueryOptions queryOptions,
            int pageSize
        )
        {
            var baseOptions = new QueryTranslator().Translate(expression);
            // A query returning a single item keeps the page size the translator chose.
            if (baseOptions.PageSize != pageSize && !baseOptions.ReturnSingle)
            {
                baseOptions.PageSize = pageSize;
            }
            
            Type elementType = null;
            if (isEnumerable)
            {
                elementType = typeof(T).GenericTypeArguments[0];
            }
            else
            {
                elementType = typeof(T);
            }

            // Interfaces and abstract types are swapped for the concrete type registered with
            // OaClassMapper so the parser can create instances.
            if (elementType.IsInterface || elementType.IsAbstract)
            {
                elementType = OaClassMapper.GetPacsInterfaceImplementationType(elementType);
            }
                
            var className = LnlClass.GetLnlClass(elementType);

            //We need to get first page to determine the total page count
            var uri = GetQueryUri(context.ApiAddress, baseOptions, queryOptions);
            // Blocks on the first page; total_pages and page_number come from this response.
            var resultStr = context.WebClient.Get(uri).Result;


            //convert T to Cardholder / Access Level / etc.
            var mi = typeof(OaDeserializer).GetMethod("Parse");
            var genMethod = mi.MakeGenericMethod(elementType);
            var parseRes = genMethod.Invoke(null, new object[] {resultStr});
            var resType = parseRes.GetType();
            var firstPageItems = resType.GetProperty("item_list").GetValue(parseRes);
            if (!isEnumerable)
            {
                // With AllowNullReturn an empty first page yields default, otherwise First throws
                // on an empty page.
                if (baseOptions.AllowNullReturn)
                {
                    return ((IEnumerable<T>) firstPageItems).FirstOrDefault();
                }

                return ((IEnumerable<T>) firstPageItems).First();
            }


            //Because of Lnl limitation of 100 item max per page, we need to
            //retrieve subsequent pages in a multithreaded / parallel fashion
            //to minimize total retrieval time
            var totalPages = (int) resType.GetProperty("total_pages").GetValue(parseRes);
            var currentPageNum = (int) resType.GetProperty("page_number").GetValue(parseRes);
            
            //Create a collection to aggregate the results
            var listType = typeof(List<>).MakeGenericType(elementType);
            // The result list is seeded with the first page's items, so later pages are appended
            // after them.
            var destLst = Activator.CreateInstance(listType, new object[] {firstPageItems});
            var addRangeMethod = listType.GetMethod("AddRange");
            // Each later page's items are kept by page number and appended in page order below.
            var pageItemLists = new object[totalPages + 1];
            
            //Thread out the remaining pages
            Parallel.For(currentPageNum+1, totalPages+1,
                new ParallelOptions() {MaxDegreeOfParallelism = 4}, p =>
                {
                    // Each iteration builds its own options with its own PageNumber, so parallel
                    // requests never share a page number.
                    var pageOptions = new OpenAccessQueryOptions
                    {
                        AllowNullReturn = baseOptions.AllowNullReturn,
                        FilterString = baseOptions.FilterString,
                        OrderByString = baseOptions.OrderByString,
                        PageNumber = p,
                        PageSize = baseOptions.PageSize,
                        ReturnSingle = baseOptions.ReturnSingle
                    };
                    // Later pages query the cardholders endpoint with the same cardholder options
                    // as the first page.
                    var queryUrl = GetQueryUri(context.ApiAddress, pageOptions, queryOptions);
                    var res = context.WebClient.Get(queryUrl).Result;
                    var parsedPage = genMethod.Invoke(null, new object[] {res});
                    var pageItemList = resType.GetProperty("item_list").GetValue(parsedPage);
                    pageItemLists[p] = pageItemList;
                });
            // Appending by index keeps page order no matter which request finished first.
            for (var p = currentPageNum + 1; p <= totalPages; p++)
            {
                addRangeMethod.Invoke(destLst, new object[] {pageItemLists[p]});
            }
            
            // The cast works when T is List of the element type or a type that list converts to.
            return (T) destLst;
        }

        private static Url GetQueryUri(string baseUri, OpenAccessQueryOptions baseOptions, CardholderQueryOptions cardholderQueryOptions)
        {
            var cardHoldersUri = baseUri.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.CARDHOLDERS), false);

            return cardHoldersUri.AddQueryOptions(baseOptions).AddCardholderOptions(cardholderQueryOptions);
        }

        /// <summary>
        /// Sets PageNumber on the shared options under a caller-supplied lock, so the URL is built
        /// for this call's page before another caller changes it.
        /// </summary>
        private static async Task<string> GetNextPageAsync(Object qryLock, OAContext context, OpenAccessQueryOptions baseOptions, CardholderQueryOptions cardholderQueryOptions ,
            int pageNumber, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Url uri;
            lock (qryLock)
            {
                baseOptions.PageNumber = pageNumber;
                uri = GetQueryUri(context.ApiAddress, baseOptions, cardholderQueryOptions);
            }

            var retVal = await context.WebClient.Get(uri).ConfigureAwait(false);
            return retVal;
        }
    }
}
