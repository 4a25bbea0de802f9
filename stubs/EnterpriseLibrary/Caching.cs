// Stand-in for the Enterprise Library caching block: an in-memory, thread-safe cache per name,
// with only the members that this library calls. Written from its callers, not from the block.
using System;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    public enum CacheItemPriority
    {
        Normal
    }

    public interface ICacheItemRefreshAction
    {
    }

    public static class CacheFactory
    {
        static Dictionary<string, CacheManager> managers = new Dictionary<string, CacheManager>();

        /// <summary>
        /// Creates an empty manager for any name on first request and then returns that same one,
        /// whereas the Enterprise Library builds its managers from configuration.
        /// </summary>
        public static CacheManager GetCacheManager(string name)
        {
            lock (managers)
            {
                CacheManager manager;
                if (!managers.TryGetValue(name, out manager))
                {
                    manager = new CacheManager();
                    managers[name] = manager;
                }
                return manager;
            }
        }
    }

    public class CacheManager
    {
        Dictionary<string, KeyValuePair<object, AbsoluteTime>> items = new Dictionary<string, KeyValuePair<object, AbsoluteTime>>();

        /// <summary>
        /// Priority and refresh action are ignored here, so no item is ever scavenged or refreshed,
        /// unlike the library.
        /// </summary>
        public void Add(string key, object value, CacheItemPriority priority, ICacheItemRefreshAction refreshAction, AbsoluteTime expiration)
        {
            lock (items)
            {
                items[key] = new KeyValuePair<object, AbsoluteTime>(value, expiration);
            }
        }

        public bool Contains(string key)
        {
            lock (items)
            {
                KeyValuePair<object, AbsoluteTime> item;
                if (!items.TryGetValue(key, out item))
                    return false;
                // Expiry is checked only when an item is looked up, and the stub has no background
                // sweep.
                if (item.Value != null && item.Value.HasExpired())
                {
                    items.Remove(key);
                    return false;
                }
                return true;
            }
        }

        public object this[string key]
        {
            get
            {
                lock (items)
                {
                    return Contains(key) ? items[key].Key : null;
                }
            }
        }

        public void Remove(string key)
        {
            lock (items)
            {
                items.Remove(key);
            }
        }

        public void Flush()
        {
            lock (items)
            {
                items.Clear();
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    public class AbsoluteTime
    {
        DateTime absoluteExpirationTime;

        public AbsoluteTime(DateTime absoluteTime)
        {
            absoluteExpirationTime = absoluteTime;
        }

        internal bool HasExpired()
        {
            return DateTime.Now >= absoluteExpirationTime;
        }
    }
}
