/*
 * Extends CachedDictionary with a System.Timers.Timer that reloads the whole dictionary on a fixed
 * interval, 15 minutes unless one is given. Reloads run on a thread-pool thread and share the base
 * class lock with readers.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;

namespace GardaVia.Caching
{
    public class TimedCachedDictionary<TKey, TValue>
        : CachedDictionary<TKey, TValue>
    {
        public TimeSpan CacheTimeSpan { get; }
        private System.Timers.Timer _refreshTimer;
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public TimedCachedDictionary(Func<Dictionary<TKey, TValue>> dataLoader, TimeSpan cacheTimeSpan)
            : base(dataLoader)
        {
            CacheTimeSpan = cacheTimeSpan;

            StartCacheTimer();
        }

        public TimedCachedDictionary(Func<Dictionary<TKey, TValue>> dataLoader)
            : base(dataLoader)
        {
            log.Info("TimedCacheDictionary start without a TimeSpan, setting to default of 15 minutes.");
            CacheTimeSpan = TimeSpan.FromMinutes(15);

            StartCacheTimer();
        }

        private void StartCacheTimer()
        {
            // The interval is the span in milliseconds, so 15 minutes gives 900000.
            // System.Timers.Timer rejects zero or negative intervals. AutoReset makes the timer
            // fire repeatedly.
            _refreshTimer = new System.Timers.Timer(CacheTimeSpan.TotalMilliseconds);
            _refreshTimer.Elapsed += RefreshTimerOnElapsed;
            _refreshTimer.AutoReset = true;
            _refreshTimer.Start();
        }

        private void RefreshTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("Refreshing dictionary cache due to timer. [" + typeof(TKey).Name + "] -> [" + typeof(TValue).Name + "]");
            // System.Timers.Timer suppresses exceptions thrown from Elapsed handlers, so a failed
            // reload keeps the old data without reporting the error.
            RefreshCache();
        }
    }
}
