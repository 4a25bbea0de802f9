/*
 * Covers how OurCacheManager assigns cache slots and clears them. The first test opens the cache
 * for three new server URLs and expects slots R2ICache0, R2ICache1 and R2ICache2 in that order.
 * Reopening the first URL must return slot 0 with its value intact and no "Server url changed"
 * output. The second test plants canary files in and around the XDG folders, writes a large value
 * so a .cshdat file exists, and expects ClearAllCache to delete all such files but no canary.
 */
using System;
using System.IO;
using CacheImplementation;
using Velneto.RISr2.Datastore;
using Xunit;

public class OurCacheManagerTests
{
    [Fact]
    public void EachServerTakesABlankSlotAndFindsItAgain()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            string first;
            // Fresh clears every slot first, which is why numbering starts again at 0.
            SimpleCache cache = SimpleCacheTests.Fresh(out first);
            Assert.Equal("R2ICache0", OurCacheManager.CurentCacheName);
            cache["mine"] = "first's";
            SimpleCache.Init(SimpleCacheTests.NewUrl());
            Assert.Equal("R2ICache1", OurCacheManager.CurentCacheName);
            SimpleCache.Init(SimpleCacheTests.NewUrl());
            Assert.Equal("R2ICache2", OurCacheManager.CurentCacheName);

            cache = SimpleCache.Init(first);
            Assert.Equal("R2ICache0", OurCacheManager.CurentCacheName);
            Assert.Equal("first's", cache["mine"]);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.DoesNotContain("Server url changed", output.ToString());
    }

    [Fact]
    public void ClearAllCacheStaysInsideIsolatedStorage()
    {
        string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Refuses to run unless the data folder is under the temp path, because ClearAllCache
        // deletes files there.
        Assert.StartsWith(Path.GetTempPath(), dataHome);
        // The third canary sits in the parent of the data folder, just outside it.
        string[] canaries = { Path.Combine(dataHome, "canary"), Path.Combine(configHome, "canary"), Path.Combine(Path.GetDirectoryName(dataHome), "canary") };
        foreach (string canary in canaries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(canary));
            File.WriteAllText(canary, "alive");
        }
        SimpleCache.Init(SimpleCacheTests.NewUrl())["large"] = new string('L', 600);
        EncryptedDataStore.WaitUntilAllCacheWritingIsFinished();
        Assert.NotEmpty(Directory.GetFiles(OurCacheManager.GetBasePath(), "*.cshdat", SearchOption.AllDirectories));

        OurCacheManager.ClearAllCache();
        Assert.Empty(Directory.GetFiles(OurCacheManager.GetBasePath(), "*.cshdat", SearchOption.AllDirectories));
        foreach (string canary in canaries)
            Assert.True(File.Exists(canary), canary);
    }
}
