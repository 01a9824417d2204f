/*
 * Holds a dictionary produced by a loader function behind a reader-writer lock. A lookup miss
 * triggers a full reload and a second lookup, so new keys appear without waiting for any scheduled
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GardaVia.Caching
{
    public class CachedDictionary<TKey, TValue>
    {
        private Dictionary<TKey, TValue> _cache;
        private readonly ReaderWriterLockSlim _rwLock;
        private readonly Func<Dictionary<TKey, TValue>> _dataLoader;

        public CachedDictionary(Func<Dictionary<TKey, TValue>> dataLoader)
        {
            _cache = new Dictionary<TKey, TValue>();
            _rwLock = new ReaderWriterLockSlim();
            _dataLoader = dataLoader;
            // Loads immediately, so the loader runs during construction, before any derived
            // constructor body.
            RefreshCache();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            _rwLock.EnterReadLock();
            try
            {
                if (_cache.TryGetValue(key, out value))
                    // Item is found in the cache, return it
                    return true;
            }
            finally
            {
                _rwLock.ExitReadLock();
            }

            // Item is not found in the cache, refresh the cache
            RefreshCache();

            // The read lock is released before RefreshCache takes the write lock, because
            // ReaderWriterLockSlim by default throws when a read lock is upgraded. Every miss
            // reloads everything, so repeated lookups of an absent key each call the loader.
            _rwLock.EnterReadLock();
            try
            {
                // Try fetching from cache again
                return _cache.TryGetValue(key, out value);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }

        public void RefreshCache()
        {
            _rwLock.EnterWriteLock();
            try
            {
                // If the loader throws, the exception reaches the caller after the finally
                // releases the lock, and the old contents stay in place.
                var loadedItems = _dataLoader();
                if (loadedItems != null)
                {
                    // A null result keeps the current contents. Otherwise the old dictionary is
                    // emptied and the field then points at the loader's own object, which is
                    // assigned, not copied into.
                    _cache.Clear();
                    _cache = loadedItems;
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }
    }
}
