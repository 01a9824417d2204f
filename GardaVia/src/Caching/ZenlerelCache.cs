/*
 * Wraps the process-wide MemoryCache.Default and stores items under string keys with a sliding
 * expiry. It can call back with the key when an item expires. Each constructor call makes the new
 * object the static Instance. One policy object and one callback field are shared by every AddItem
 * call.
 */
using System;
using System.Runtime.Caching;

namespace GardaVia.Caching
{
    public delegate void onItemExpired(string key);

    public class ZenlerelCache
    {
        public static ZenlerelCache Instance { get; private set; }

        private ObjectCache _cache;
        private readonly TimeSpan _defaultExpirationTime = new TimeSpan(0, 15, 0);
        private readonly string _defaultItemKey = "defaultKey";
        private TimeSpan _expirationTime;
        private CacheItemPolicy _cachePolicy;

        public TimeSpan ExpirationTime
        {
            get => _expirationTime;
            set => _expirationTime = value;
        }

        private onItemExpired _itemExpiredDel;

        public ZenlerelCache()
        {
            _cache = MemoryCache.Default;

            _cachePolicy = new CacheItemPolicy();

            // Set the global reference for this class
            Instance = this;
        }

        /// <summary>
        /// Added a new item to cache
        /// </summary>
        /// <param name="item">Actual Item cached</param>
        public void AddItem(object item, int secondsToExpire = 900, string key = "defaultKey", onItemExpired expiredCallback = null)
        {
            // The shared policy changes on every call. Once any callback has been set, later
            // AddItem calls without one still attach the removal handler, and every expired item
            // reports to the most recently supplied callback. The default 900 seconds is 15
            // minutes.
            _cachePolicy.SlidingExpiration = new TimeSpan(0, 0, secondsToExpire);
            if (expiredCallback != null)
            {
                _itemExpiredDel = expiredCallback;
                _cachePolicy.RemovedCallback = itemRemovedHandler;
            }
            // Set replaces any item already stored under the key, which defaults to "defaultKey".
            _cache.Set(key, item, _cachePolicy);
        }

        private void itemRemovedHandler(CacheEntryRemovedArguments arguments)
        {
            if (_itemExpiredDel != null && _itemExpiredDel.GetInvocationList() != null &&
                _itemExpiredDel.GetInvocationList().Length != 0)
            {
                string key = arguments.CacheItem.Key;
                CacheEntryRemovedReason reason = arguments.RemovedReason;
                // Only expiry invokes the delegate. Removal by replacement, explicit removal or
                // memory pressure is ignored.
                if (reason == CacheEntryRemovedReason.Expired)
                    _itemExpiredDel.Invoke(key);
            }
        }

        public Object GetItem(string key)
        {
            return _cache.Get(key);
        }
    }
}
