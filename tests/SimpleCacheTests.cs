/*
 * Tests SimpleCache through its indexer, GetData, Add, Remove, the flushes and startup logging.
 * Each test starts with Fresh, which finishes pending writes, clears every slot and opens a new
 * server URL, so no test sees another test's entries. Reopen switches to another URL and back, so
 * values are read after the cache has been reinitialized. Large values are written in the
 * background, so checks on the store wait first, and Slow supplies a value whose write is likely
 * still running when it is removed or flushed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using CacheImplementation;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using Velneto.RISr2.Datastore;
using Xunit;

public class SimpleCacheTests
{
    // empties every cache slot of the test profile, then opens the cache for a new server URL
    internal static SimpleCache Fresh(out string url)
    {
        Assert.StartsWith(Path.GetTempPath(), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        // Waiting first keeps a write left over from an earlier test from recreating a file after
        // the clear.
        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        OurCacheManager.ClearAllCache();
        url = NewUrl();
        return SimpleCache.Init(url);
    }

    internal static string NewUrl()
    {
        // The "N" format gives 32 hex digits without dashes, so each call yields a new host name
        // and therefore a new slot.
        return "http://" + Guid.NewGuid().ToString("N") + "/";
    }

    // opens the cache for another server and then again for this one
    static SimpleCache Reopen(string url)
    {
        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        SimpleCache.Init(NewUrl());
        return SimpleCache.Init(url);
    }

    // a value whose background write takes a while
    static List<string> Slow()
    {
        // The list holds 100000 strings, "0" through "99999".
        return Enumerable.Range(0, 100000).Select(i => i.ToString()).ToList();
    }

    static DataSet People()
    {
        DataSet ds = new DataSet("people");
        DataTable table = ds.Tables.Add("person");
        table.Columns.Add("name");
        table.Rows.Add("Ada");
        // AcceptChanges leaves the row with no pending changes when the set is cached.
        table.AcceptChanges();
        return ds;
    }

    [Fact]
    public void ValuesReadBackAfterReopening()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        DateTime when = new DateTime(2020, 1, 2, 3, 4, 5);
        string large = new string('L', SimpleCache.MAX_SMALL_OBJECT_SIZE);
        cache["short"] = "hello";
        cache["when"] = when;
        cache["large"] = large;
        // Reading a key that was never stored must not disturb the values around it.
        cache.GetData("unused");
        cache["people"] = People();

        cache = Reopen(url);
        Assert.Equal("hello", cache.GetData("short"));
        Assert.Equal(when, cache["when"]);
        Assert.Equal(large, cache["large"]);
        Assert.Equal("Ada", ((DataSet)cache["people"]).Tables["person"].Rows[0]["name"]);
    }

    [Fact]
    public void TiersFollowSizeAndSuffixAndNullRemoves()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        cache["k499"] = new string('s', SimpleCache.MAX_SMALL_OBJECT_SIZE - 1);
        cache["k500"] = new string('s', SimpleCache.MAX_SMALL_OBJECT_SIZE);
        string lookup = new string('r', 600);
        cache["codes" + SimpleCache.R2I_CACHE_SUFFIX] = lookup;
        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        // Together with the next line, this puts the boundary at MAX_SMALL_OBJECT_SIZE itself: a
        // value one character shorter stays out of the encrypted store, and one of exactly that
        // length goes in.
        Assert.False(EncryptedDataStore.Exists("k499"));
        Assert.True(EncryptedDataStore.Exists("k500"));
        // A key with R2I_CACHE_SUFFIX must return the very same instance, and the next line shows
        // it gets no encrypted file despite its 600 characters.
        Assert.Same(lookup, cache["codes" + SimpleCache.R2I_CACHE_SUFFIX]);
        Assert.False(EncryptedDataStore.Exists("codes" + SimpleCache.R2I_CACHE_SUFFIX));

        // Assigning null acts as a removal.
        cache["k500"] = null;
        Assert.False(cache.Contains("k500"));
        Assert.Null(cache["k500"]);
    }

    [Fact]
    public void AddKeepsEqualValueAndReplacesOther()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        string first = "value";
        cache.Add("added", first);
        // The new string is equal to the first but is a distinct instance; the Same check below
        // shows that Add kept the original.
        cache.Add("added", new string("value".ToCharArray()));
        Assert.Same(first, cache["added"]);
        cache.Add("added", "other");
        Assert.Equal("other", cache["added"]);
        // A null key must be ignored without throwing.
        cache.Add(null, "ignored");
    }

    [Fact]
    public void EnterpriseEntriesAndFlushes()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        // The expiry is one hour ahead, so the entry cannot lapse during the test.
        cache.Add("timed", "entry", CacheItemPriority.Normal, null, new AbsoluteTime(DateTime.Now.AddHours(1)));
        cache["small"] = "kept";
        cache["large"] = new string('L', 600);
        Assert.True(cache.Contains("timed"));
        Assert.Equal("entry", cache["timed"]);

        // This flush must drop the entry added through the Enterprise overload but keep both the
        // small and the large indexer values.
        cache.FlushIsolatedStorageOnly();
        Assert.False(cache.Contains("timed"));
        Assert.Null(cache["timed"]);
        Assert.Equal("kept", cache["small"]);
        Assert.Equal(600, ((string)cache["large"]).Length);

        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        cache["unwritten"] = Slow();
        // Flushes while Slow's write is probably still running; afterwards neither it nor any
        // other value may remain, and the large value's file must be gone.
        cache.Flush();
        Assert.Null(cache["unwritten"]);
        Assert.Null(cache["small"]);
        Assert.Null(cache["large"]);
        Assert.False(EncryptedDataStore.Exists("large"));
    }

    [Fact]
    public void RemoveAndListKeys()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        cache["gone-small"] = "a";
        cache["gone-large"] = new string('L', 600);
        cache["pre-a"] = "a";
        cache["pre-b"] = new string('B', 600);
        cache["pre-keep"] = "k";
        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        // Superset lets GetAllKeys return other keys too; only these five must be among them.
        Assert.Superset(new HashSet<object> { "gone-small", "gone-large", "pre-a", "pre-b", "pre-keep" }, new HashSet<object>(cache.GetAllKeys().ToArray()));

        cache.Remove("gone-small");
        cache.Remove("gone-large");
        // The second argument names a key to spare, so pre-a and pre-b go while pre-keep stays.
        cache.RemoveAllThatStartWith("pre-", "pre-keep");
        Assert.False(cache.Contains("gone-large"));
        cache["gone-unwritten"] = Slow();
        // Removed while its write is likely still pending, yet reopening must not bring it back.
        cache.Remove("gone-unwritten");
        cache = Reopen(url);
        Assert.Null(cache["gone-unwritten"]);
        Assert.Null(cache["gone-small"]);
        Assert.Null(cache["gone-large"]);
        Assert.Null(cache["pre-a"]);
        Assert.Null(cache["pre-b"]);
        Assert.Equal("k", cache["pre-keep"]);
    }

    [Fact]
    public void StartupKeysAreWrittenOnce()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        cache["first"] = "1";
        Assert.Equal("1", cache["first"]);
        cache.GetData("second");
        cache.WriteStartupAccessData();
        cache.GetData("third");
        // The second call must not add "third", so the stored list stays exactly what the first
        // call wrote.
        cache.WriteStartupAccessData();

        // The accessed keys are kept under this cache key as a List<object>.
        List<object> keys = (List<object>)cache["typical-STARTUP_OBJECTS"];
        Assert.Equal(new object[] { "first", "second" }, keys.ToArray());
    }

    [Fact]
    public void StartedLogIsWrittenByTheFirstReadAfter1500Seconds()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        FieldInfo start = typeof(SimpleCache).GetField("DtStart", BindingFlags.NonPublic | BindingFlags.Static);
        SimpleCache.StartStartupLog();
        try
        {
            cache.GetData("early");
            // Moving the start back 1501 seconds puts the "late" read past 1500 seconds, so that
            // read writes the log, and the log holds only "early".
            start.SetValue(null, ((DateTime)start.GetValue(null)).AddSeconds(-1501)); // 1501 seconds pass
            cache.GetData("late");
        }
        finally
        {
            // Restores a start time that no later read can be 1500 seconds past.
            start.SetValue(null, DateTime.MaxValue);
        }
        Assert.Equal(new object[] { "early" }, ((List<object>)cache["typical-STARTUP_OBJECTS"]).ToArray());
    }

    [Fact]
    public void CachedDataSetRejectsEditsUntilReplaced()
    {
        string url;
        SimpleCache cache = Fresh(out url);
        DataSet old = People();
        cache["guarded"] = old;
        // Editing a DataSet that is stored in the cache must throw, with a message starting
        // "Developers exception".
        Exception edit = Assert.ThrowsAny<Exception>(() => old.Tables[0].Rows[0]["name"] = "Bob");
        Assert.StartsWith("Developers exception", edit.Message);

        cache["guarded"] = People();
        // Once the set has been replaced and pending writes have finished, the old set accepts
        // edits again.
        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        old.Tables[0].Rows[0]["name"] = "Bob";
        Assert.Equal("Bob", old.Tables[0].Rows[0]["name"]);
    }
}
