/*
 * A dictionary cache in which each entry expires a fixed span after it was last added. Expired
 * entries are removed lazily when Get reaches them, so Count can include entries that have expired
 * but were not yet read.
 */
using System;
using System.Collections.Generic;

namespace GardaVia.Caching
{
    public class ExpiringCache<TKey, TValue>
        where TValue : class
    {
        private Dictionary<TKey, CacheItem<TValue>> _cache = new Dictionary<TKey, CacheItem<TValue>>();

        public int Count => _cache.Count;

        public TimeSpan ExpirationTime { get; private set; }

        public ExpiringCache(TimeSpan expirationTime)
        {
            ExpirationTime = expirationTime;
        }

        /// <summary>
        /// Retrieves an item from the cache and if it's expired, removes it from the cache and
        /// returns null.
        /// </summary>
        public TValue Get(TKey key)
        {
            if (_cache.ContainsKey(key))
            {
                var result = _cache[key];
                // Uses local DateTime.Now. An entry added at 10:00 with a 5-minute span is
                // returned until just before 10:05 and is removed by the first Get at or after
                // that time.
                if (result.ExpirationTime > DateTime.Now)
                {
                    return result.Value;
                }
                _cache.Remove(key);
            }
            return null;
        }

        public void Add(TKey key, TValue value)
        {
            var item = new CacheItem<TValue>();
            item.Value = value;
            item.ExpirationTime = DateTime.Now.Add(ExpirationTime);
            // The indexer overwrites an existing key, which also resets its expiry.
            _cache[key] = item;
        }

        public void Remove(TKey key)
        {
            if (_cache.ContainsKey(key))
            {
                _cache.Remove(key);
            }
        }

        public void Clear()
        {
            _cache.Clear();
        }        
    }
}
