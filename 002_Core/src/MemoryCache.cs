/*
 * Keeps objects in one process-wide static dictionary keyed by string, each stamped with the time
 * it was stored. Entries older than an hour are purged only when GetItemFromCache runs, which
 * scans the whole store first. Adding under an existing key replaces the entry and restarts its
 * clock.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    public class MemoryCache
    {
        private const int CacheLifetimeMinutes = 60; // In minutes
        private static readonly Dictionary<string, MemoryCacheItem> MemoryCacheStore = new Dictionary<string, MemoryCacheItem>();

        /// <summary>
        /// Checks presence without purging, so it can report an entry that the next
        /// GetItemFromCache call would expire and miss.
        /// </summary>
        public static bool ItemIsCached(string key)
        {
            return (MemoryCacheStore.ContainsKey(key));
        }

        public static bool GetItemFromCache(string key, out object item)
        {
            RemoveExpiredItems();

            if (MemoryCacheStore.ContainsKey(key))
            {
                item = MemoryCacheStore[key].CacheItem;
                return true;
            }
            
            item = null;
            return false;
        }

        public static object AddItemToCache(string key, object item)
        {
            // Dictionary.Add throws on a duplicate key, so any old entry is removed first; this
            // also resets the timestamp for that key.
            RemoveItemFromCache(key);
            MemoryCacheStore.Add(key, new MemoryCacheItem(item));
            return item;
        }
        
        private static void RemoveExpiredItems()
        {
            // Keys are gathered first because removing from the dictionary while enumerating its
            // Keys would throw.
            List<String> itemsToBeRemoved = new List<string>();
            foreach (String key in MemoryCacheStore.Keys)
            {
                // An item cached 61 minutes ago is past the 60-minute limit and removed; one
                // cached 59 minutes ago stays.
                if (MemoryCacheStore[key].CacheTime.AddMinutes(CacheLifetimeMinutes) < DateTime.Now)
                {
                    itemsToBeRemoved.Add(key);
                }
            }

            foreach (String key in itemsToBeRemoved)
            {
                RemoveItemFromCache(key);
            }
        }

        private static void RemoveItemFromCache(string key)
        {
            if (MemoryCacheStore.ContainsKey(key))
            {
                MemoryCacheStore.Remove(key);
            }
        }
    }

    public class MemoryCacheItem
    {
        public object CacheItem;
        public DateTime CacheTime;

        public MemoryCacheItem(object item)
        {
            CacheItem = item;
            CacheTime = DateTime.Now;
        }
    }
}
