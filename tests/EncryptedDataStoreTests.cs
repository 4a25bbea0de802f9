/*
 * Exercises EncryptedDataStore directly. Stored writes a 650-character value (13 characters
 * repeated 50 times) and waits for the background write. The tests then read the value back, find
 * its .cshdat file under the cache base path and check that the plaintext is absent. They also
 * remove and empty the store, confirm that a long key still round-trips and that an unknown key
 * reads as null.
 */
using System;
using System.IO;
using System.Linq;
using CacheImplementation;
using Velneto.RISr2.Datastore;
using Xunit;

public class EncryptedDataStoreTests
{
    static string Stored(string key)
    {
        string value = string.Concat(Enumerable.Repeat("secret-value-", 50));
        EncryptedDataStore.StoreEncFile(key, value, SimpleCache.MAX_SMALL_OBJECT_SIZE);
        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        return value;
    }

    [Fact]
    public void StoredValueReadsBackEncryptedAndIsRemoved()
    {
        string value = Stored("eds-plain");
        long size;
        Assert.Equal(value, EncryptedDataStore.ReadEncFile("eds-plain", out size));
        Assert.True(EncryptedDataStore.Exists("eds-plain"));
        // Single() fails on zero or several matches, so the key must map to exactly one file named
        // after it.
        string file = Directory.GetFiles(OurCacheManager.GetBasePath(), "eds-plain.cshdat", SearchOption.AllDirectories).Single();
        Assert.DoesNotContain("secret-value", File.ReadAllText(file));

        EncryptedDataStore.Remove("eds-plain");
        Assert.False(EncryptedDataStore.Exists("eds-plain"));
        Stored("eds-emptied");
        // EmptyCache must report true and also delete entries written after the earlier Remove.
        Assert.True(EncryptedDataStore.EmptyCache());
        Assert.False(EncryptedDataStore.Exists("eds-emptied"));
    }

    [Fact]
    public void LongKeyRoundTripsAndMissingKeyIsNull()
    {
        string key = "eds-long-key-" + string.Concat(Enumerable.Repeat("ABCDEF", 10));
        string value = Stored(key);
        long size;
        Assert.Equal(value, EncryptedDataStore.ReadEncFile(key, out size));
        Assert.Null(EncryptedDataStore.ReadEncFile("eds-missing", out size));
    }
}
