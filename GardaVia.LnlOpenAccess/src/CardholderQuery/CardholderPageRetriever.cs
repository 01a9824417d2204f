/*
 * Streams cardholder records from the cardholders endpoint as an async sequence of page lists.
 * GetPages fetches the first page at call time to learn total_pages, then on enumeration yields
 * that page and starts StartQueuePopulation, which launches one fetch task per remaining page,
 * throttled by a semaphore. Each task puts a success or failure item on a shared concurrent queue,
 * and StartYieldTask drains that queue into the stream while items remain or _populationRunning is
 * true. The queue, flag and throttler are instance fields shared by these methods, and each
 * GetPages call replaces the throttler.
 */
using System.Threading.Tasks;
using log4net;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using Dasync.Collections;
using GardaVia.LnlOpenAccess.CardholderQuery.Models;
using System.Collections.Concurrent;
using Flurl;
using Newtonsoft.Json;
using System;
using Timer = System.Timers.Timer;
using GardaVia.LnlOpenAccess.CardholderQuery;
using System.Linq;

namespace GardaVia.LnlOpenAccess.CardholderQuery
{
    public class CardholderPageRetriever
    {
        private readonly OAContext _context;
        /// <summary>
        /// Fetch tasks add finished pages here in completion order, and the yield loop takes them
        /// off.
        /// </summary>
        private readonly ConcurrentQueue<QueueItem> _queue = new ConcurrentQueue<QueueItem>();
        /// <summary>
        /// Volatile because fetch tasks clear it while the yield loop reads it on another thread;
        /// the yield loop stops only when this is false and the queue is empty.
        /// </summary>
        private volatile bool _populationRunning = false;
        /// <summary>
        /// Caps how many page fetches are in flight; created in GetPages, so it is null until
        /// GetPages runs.
        /// </summary>
        private SemaphoreSlim _throttler;

        public CardholderPageRetriever(OAContext context)
        {
            _context = context;
        }

       
        /// <summary>
        /// Sets PageNumber on the caller's options object to 1, so that value stays after the call,
        /// and reads only the paging metadata from the first page response.
        /// </summary>
        public async Task<PagingMetadata> GetPageCountsAsync(OpenAccessQueryOptions queryOptions, CardholderQueryOptions cardholderQueryOptions, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            queryOptions.PageNumber = 1;
            var uri = GetQueryUri(_context.ApiAddress, queryOptions, cardholderQueryOptions);
            var resultStr = await _context.WebClient.Get(uri).ConfigureAwait(false);
            var pageMetadata = JsonConvert.DeserializeObject<PagingMetadata>(resultStr);
            return pageMetadata;
        }

        public IAsyncEnumerable<List<Cardholder>> GetPages(OpenAccessQueryOptions queryOptions, 
            CardholderQueryOptions cardholderQueryOptions, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            //Only enable multithreaded retrieval if no additional order by is specified
            var maxConcurrency = String.IsNullOrEmpty(queryOptions.OrderByString)
                ? cardholderQueryOptions.MaxConcurrency
                : 1;

            _throttler = new SemaphoreSlim(maxConcurrency);
            
            var uri = GetQueryUri(_context.ApiAddress, queryOptions, cardholderQueryOptions);
            // The first request runs synchronously when GetPages is called, not when the sequence
            // is enumerated; Task.Run makes the blocking wait happen on a thread-pool task rather
            // than the caller's context.
            var resultStr = Task.Run(() => _context.WebClient.Get(uri)).GetAwaiter().GetResult();
            var resultSet = OaDeserializer.Parse<Cardholder>(resultStr);
            
            var endPage = resultSet.total_pages;
            // EndPage counts pages from StartPage, not an absolute page number. For example,
            // StartPage 1 and EndPage 3 give last page 3 when total_pages is 10. EndPage of zero,
            // null, or at least total_pages keeps every page. The last page is never past
            // total_pages.
            if (queryOptions.EndPage != null && queryOptions.EndPage > 0 && queryOptions.EndPage < resultSet.total_pages)
            {
                endPage = Math.Min(queryOptions.StartPage + queryOptions.EndPage.Value - 1, resultSet.total_pages);
            }

            // The body runs only when the sequence is enumerated, so later page requests start
            // then.
            return new AsyncEnumerable<List<Cardholder>>(async yield =>
            {
                // The first page is handed out before any other page is requested.
                await yield.ReturnAsync(resultSet.item_list);
                
                // The returned task is not awaited, so fetching runs in the background while
                // StartYieldTask drains the queue; with first page 1 and endPage 3, pages 2 and 3
                // are fetched.
                StartQueuePopulation
                (
                    queryOptions, cardholderQueryOptions,
                    resultSet.page_number + 1, endPage,
                    cancellationToken
                );
                await StartYieldTask(yield, cancellationToken);
            });
        }

        private Task StartQueuePopulation
        (
            OpenAccessQueryOptions queryOptions,
            CardholderQueryOptions cardholderQueryOptions,
            int pageStart, int pageEnd, 
            CancellationToken cancellationToken
        )
        {
            // Set before the task starts so the yield loop cannot see an empty queue with the flag
            // still false and stop early.
            _populationRunning = true;
            return Task.Run(async () =>
            {
                // Starts one below pageStart so that a count equal to pageEnd means every page
                // arrived; for pages 2 to 5 it starts at 1 and four successes bring it to 5.
                var pagesReceived = pageStart - 1;
                var exceptionFound = false;
                // An empty range leaves nothing to fetch, so the flag is cleared here and the
                // yield loop ends once the first page is out.
                if (pageStart > pageEnd)
                {
                    _populationRunning = false;
                }
                
                for (var page = pageStart; page <= pageEnd; page++)
                {
                    // After a failure no further pages are scheduled; pages already in flight
                    // still finish.
                    if (exceptionFound)
                    {
                        break;
                    }
                    
                    // Blocks the loop until a slot frees, so at most maxConcurrency page requests
                    // run at once.
                    await _throttler.WaitAsync(cancellationToken);
                    {
                        // Each task captures its own copy of the page number, not the loop
                        // variable.
                        var localPage = page;
                        // The task is started and not awaited; its result reaches the consumer
                        // only through the queue.
                        Task.Run(async () =>
                        {
                            try
                            {
                                var resultStr = await GetPageJsonAsync(_context, queryOptions, cardholderQueryOptions, localPage,
                                    cancellationToken);
                                var resultSet = OaDeserializer.Parse<Cardholder>(resultStr);
                                // Pages go on the queue in the order their requests finish, which
                                // matches page order only when the concurrency is 1.
                                _queue.Enqueue(QueueItem.Success(resultSet.item_list, localPage));
                                Interlocked.Increment(ref pagesReceived);
                                
                                //Don't want to buffer more than the specified concurrency
                                //attempt to control the ordering of return by stalling new request
                                while (_queue.Count >= cardholderQueryOptions.MaxConcurrency)
                                {
                                    await Task.Delay(10, cancellationToken);
                                }
                            }
                            catch (Exception e)
                            {
                                // Only the first failure is queued, so the consumer sees one
                                // PageRetrievalException.
                                if (!exceptionFound)
                                {
                                    var pre = new PageRetrievalException($"Error caught populating page queue, page [{localPage}]", e);
                                    _queue.Enqueue(QueueItem.Fail(pre, localPage));
                                    exceptionFound = true;
                                }

                                return;
                            }
                            finally
                            {
                                // Released after the wait loop above, so a slot stays held while
                                // the queue is full; this is what holds back new requests.
                                _throttler.Release();
                            }

                            // Population counts as finished once the received count reaches
                            // pageEnd. A failed page never increments the count, but the yield
                            // loop throws on the Fail item first. Only the false is written, so a
                            // task that read an older count cannot set the flag back to true.
                            if (Volatile.Read(ref pagesReceived) >= pageEnd) _populationRunning = false;
                        }, cancellationToken);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Pumps queued pages into the async stream, rethrowing a failure item's exception, which
        /// ends the enumeration with that PageRetrievalException.
        /// </summary>
        private Task StartYieldTask
        (
            AsyncEnumerator<List<Cardholder>>.Yield yield, 
            CancellationToken cancellationToken
        )
        {
            return Task.Run(async () =>
            {
                while (_queue.Count > 0 || _populationRunning)
                {
                    if (_queue.TryDequeue(out var queueItem))
                    {
                        if (queueItem.PageSuccess)
                        {
                            await yield.ReturnAsync(queueItem.Cardholders).ConfigureAwait(false);
                        }
                        else throw queueItem.Exception;
                    }
                    else
                    {
                        // Polls every 10 ms while fetches are still running and nothing is queued.
                        await Task.Delay(10,cancellationToken).ConfigureAwait(false);
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// One page fetch outcome: either the page's cardholders or the exception that stopped
        /// retrieval.
        /// </summary>
        private class QueueItem
        {
            internal int Page { get; private set; }
            internal bool PageSuccess { get; private set; } 
            internal List<Cardholder> Cardholders { get; private set; }
            internal Exception Exception { get; private set; }

            internal static QueueItem Success(List<Cardholder> cardholders, int page)
            {
                return new QueueItem{ Cardholders = cardholders, Page = page, PageSuccess = true};
            }
            
            internal static QueueItem Fail(Exception ex, int page)
            {
                return new QueueItem{Exception = ex, Page = page, PageSuccess = false};
            }
        }


        /// <summary>
        /// Locks on the shared options object because concurrent tasks each set PageNumber on it;
        /// the URL built inside the lock carries this task's page even if another task changes
        /// PageNumber right after.
        /// </summary>
        private static async Task<string> GetPageJsonAsync(OAContext context, OpenAccessQueryOptions baseOptions,
            CardholderQueryOptions cardholderQueryOptions,int pageNumber, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Url uri;
            lock (baseOptions)
            {
                baseOptions.PageNumber = pageNumber;
                uri = GetQueryUri(context.ApiAddress, baseOptions, cardholderQueryOptions);
            }

            var retVal = await context.WebClient.Get(uri).ConfigureAwait(false);
            return retVal;
        }

        /// <summary>
        /// Appends the cardholders path to the API address, then adds the general query options and
        /// the cardholder-specific options as query parameters.
        /// </summary>
        private static Url GetQueryUri(string baseUri, OpenAccessQueryOptions baseOptions, CardholderQueryOptions cardholderQueryOptions)
        {
            var cardHoldersUri = baseUri.AppendPathSegment(OAUriConstants.GetFlurlUrl(OAUriConstants.CARDHOLDERS), false);

            return cardHoldersUri.AddQueryOptions(baseOptions).AddCardholderOptions(cardholderQueryOptions);
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
    }
}
