/*
 * Checks CacheKeyFileImporter.ApplicationSecured in a new temporary folder per test. Each folder
 * holds a key archive, cache_key.txt, written by the stub KeyManager under the importer's private
 * passphrase, and optionally an App.exe.config that names a symmetric provider. With a config, the
 * tests expect success, a machine-scope protected key in cache.key and protectedKeyFilename
 * pointing at it. Without one, they expect failure, and an existing cache.key must be left alone.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using CacheImplementation;
using Microsoft.Practices.EnterpriseLibrary.Security.Cryptography;
using Xunit;

public class CacheKeyFileImporterTests
{
    static readonly byte[] Key = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

    // an application folder holding the exported key file; returns the application's path, with \ separators
    static string Application(bool withConfig)
    {
        string dir = Path.Combine(Path.GetTempPath(), "importer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The passphrase is read by reflection from the private static KEYIMPORTFILE_PW. If that
        // field is renamed, GetField returns null and this line throws NullReferenceException.
        string passphrase = (string)typeof(CacheKeyFileImporter).GetField("KEYIMPORTFILE_PW", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        using (FileStream archive = File.Create(Path.Combine(dir, "cache_key.txt")))
            KeyManager.ArchiveKey(archive, Key, passphrase);
        if (withConfig)
            File.WriteAllText(Path.Combine(dir, "App.exe.config"), "<configuration><securityCryptographyConfiguration><symmetricCryptoProviders>"
                + "<add name=\"cache\" protectedKeyFilename=\"old.key\" /></symmetricCryptoProviders></securityCryptographyConfiguration></configuration>");
        // The importer is handed a backslash path; InFolder converts it back to '/' before taking
        // its directory.
        return dir.Replace('/', '\\') + "\\App.exe";
    }

    static string InFolder(string appPath, string name)
    {
        return Path.Combine(Path.GetDirectoryName(appPath.Replace('\\', '/')), name);
    }

    [Fact]
    public void ImportsKeyAndPointsConfigAtIt()
    {
        string app = Application(true);
        Assert.True(new CacheKeyFileImporter().ApplicationSecured(app));

        byte[] protectedKey = File.ReadAllBytes(InFolder(app, "cache.key"));
        // Unprotecting at LocalMachine scope must give back the original 16 bytes.
        Assert.Equal(Key, ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.LocalMachine));
        XmlDocument config = new XmlDocument();
        config.Load(InFolder(app, "App.exe.config"));
        string named = config.SelectSingleNode("//symmetricCryptoProviders/add").Attributes["protectedKeyFilename"].Value;
        // Only the ending is checked, so any path that ends in \cache.key passes.
        Assert.EndsWith("\\cache.key", named);
    }

    [Fact]
    public void WithoutConfigFails()
    {
        Assert.False(new CacheKeyFileImporter().ApplicationSecured(Application(false)));
    }

    [Fact]
    public void ExistingKeyIsKept()
    {
        string app = Application(true);
        // A one-byte key file that is not what the importer would write. The test expects it to
        // stay unchanged while the call still reports success.
        File.WriteAllBytes(InFolder(app, "cache.key"), new byte[] { 42 });
        Assert.True(new CacheKeyFileImporter().ApplicationSecured(app));
        Assert.Equal(new byte[] { 42 }, File.ReadAllBytes(InFolder(app, "cache.key")));
    }
}
