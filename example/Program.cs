/*
 * Opens the cache for the server URL given as the first argument, then applies each later argument
 * in order as a removal (-KEY) or a store (KEY=VALUE). It waits for the background encrypted
 * writes and then lists every key.
 */
using System;
using CacheImplementation;
using Velneto.RISr2.Datastore;

namespace CacheExample
{
    /// <summary>
    /// Opens the cache for a server url, stores each KEY=VALUE, removes each -KEY,
    /// and prints every key the cache holds with its value.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: bash example/run SERVER_URL [KEY=VALUE ...] [-KEY ...]");
                return 1;
            }
            // Init has to run before the cache is used, because it selects the slot that is
            // printed on the next line.
            SimpleCache cache = SimpleCache.Init(args[0]);
            Console.WriteLine("cache slot: " + OurCacheManager.CurentCacheName);
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    cache.Remove(args[i].Substring(1));
                }
                else
                {
                    // The split is made at the first '=', so "a=b=c" stores key "a" with value
                    // "b=c".
                    int equals = args[i].IndexOf('=');
                    cache[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
                }
            }
            // Waits for the writes queued by the loop to finish, so the listing reads back the
            // values that were just stored.
            EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();

            foreach (object key in cache.GetAllKeys())
            {
                string value = Convert.ToString(cache[key]);
                // Long values are shown only by their length: a 600-character value prints as "600
                // characters".
                Console.WriteLine(key + ": " + (value.Length > 60 ? value.Length + " characters" : value));
            }
            return 0;
        }
    }
}
