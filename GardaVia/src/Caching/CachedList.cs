/*
 * Holds a list produced by a loader behind a reader-writer lock. RefreshCache reloads it on
 * demand, and GetItems hands out snapshots.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GardaVia.Caching
{
    public class CachedList<T>
    {
        private List<T> _cache;
        private readonly ReaderWriterLockSlim _rwLock;
        private readonly Func<IEnumerable<T>> _dataLoader;

        public CachedList(Func<IEnumerable<T>> dataLoader)
        {
            _cache = new List<T>();
            _rwLock = new ReaderWriterLockSlim();
            _dataLoader = dataLoader;
            RefreshCache();
        }

        public List<T> GetItems()
        {
            _rwLock.EnterReadLock();
            try
            {
                // The copy is made under the read lock, so callers can enumerate or change it
                // while a refresh runs.
                return new List<T>(_cache);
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
                // A null result leaves the list unchanged. Unlike CachedDictionary, the loaded
                // items are copied into the existing list.
                var loadedItems = _dataLoader();
                if (loadedItems != null)
                {
                    _cache.Clear();
                    _cache.AddRange(loadedItems);
                }
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }
    }
}
