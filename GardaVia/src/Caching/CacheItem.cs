/*
 * Pairs a cached value with the absolute time at which it stops being valid.
 */
using System;

namespace GardaVia.Caching
{
    public class CacheItem<TValue>
        where TValue : class
    {
        public TValue Value { get; set; }
        public DateTime ExpirationTime { get; set; }
    }
}
