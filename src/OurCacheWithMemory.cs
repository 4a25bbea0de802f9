using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using log4net;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Security;
using Microsoft.Practices.EnterpriseLibrary.Security.Cryptography;
using System.Windows.Forms;
using Velneto.RISr2.Lib.LogWriter;
using Velneto.RISr2.Lib.util;
using Velneto.RISr2.Lib;
using System.Configuration;
using CacheImplementation;

#region CacheKeyFileImporter
namespace CacheImplementation
{
	public class CacheKeyFileImporter
	{
		//
		// security configuration keys
		//
		private const string SECURITYKEYFILE = "cache.key";
		private const string KEYIMPORTFILE = "cache_key.txt";
		private const string KEYIMPORTFILE_PW = "KEY_IMPORT_PASSWORD_PLACEHOLDER";

		public CacheKeyFileImporter()
		{
		}


		/// <returns>true for success</returns>
		public bool ApplicationSecuredWithSpecifiedPath(string applicationLocation, bool updateCurrentApplicationsConfig)
		{
			// Niave method - we may want to verify more or less about the key    
			bool bSecured = false;

            // strip off the application name
            string path = applicationLocation;
            // Trims back to the last backslash, e.g. "C:\App\x.exe" gives "C:\App\". Without any
            // backslash the string shrinks to empty and Remove throws.
            while (!path.EndsWith(@"\"))
                path = path.Remove(path.Length-1);

            // build the full file paths
            string keyImportFile = path + KEYIMPORTFILE;
            string targetFile = path + SECURITYKEYFILE;

            // if we need to do the import
            if (!File.Exists(targetFile))
            {
                ProtectedKey key;
                using (FileStream keyImportStream = File.Open(keyImportFile, FileMode.Open, FileAccess.Read))
                    key = KeyManager.RestoreKey(keyImportStream, KEYIMPORTFILE_PW, DataProtectionScope.LocalMachine);

                // open the file for writing     
                using (FileStream fileStream = File.Open(targetFile, FileMode.Create))
                {
                    // and write the key to the file
                    KeyManager.Write(fileStream, key);
                }
            }

            // build the application config file
            string filePath = "";
            // True uses the config beside applicationLocation, e.g. "x.exe" gives "x.exe.config".
            // False uses a fixed config name in the same folder.
            if (updateCurrentApplicationsConfig)
                filePath = applicationLocation + ".config";
            else
                filePath = path + "Lanvirio RIS.exe.config";

            // if it doesn't exist, skip it
            if (File.Exists(filePath))
			{
				byte[] configBytes = Encoding.UTF8.GetBytes(File.ReadAllText(filePath, Encoding.UTF8));
		
				XmlDocument xDoc = new XmlDocument();
				using (MemoryStream oMemoryStream = new MemoryStream(configBytes))
				{
					oMemoryStream.Flush();
					oMemoryStream.Position = 0;
					xDoc.Load(oMemoryStream);
				}

				// The config must contain this element with a protectedKeyFilename attribute, or
				// the next line throws.
				XmlNode securityCryptographyConfigurationNode = xDoc.SelectSingleNode("/*/securityCryptographyConfiguration/symmetricCryptoProviders/add");
				string filename = securityCryptographyConfigurationNode.Attributes["protectedKeyFilename"].Value;

                // The config is rewritten only when it points somewhere else.
                if (filename != targetFile)
				{
                    securityCryptographyConfigurationNode.Attributes["protectedKeyFilename"].Value = targetFile;
					xDoc.Save(filePath);
				}
		 
				// Reports false when the config file is absent, even if the key was imported.
				bSecured = true;
			}

			return bSecured;
		}

		/// <returns>true for success</returns>
		public bool ApplicationSecured(string startupPath)
		{
            return ApplicationSecuredWithSpecifiedPath(startupPath, true);
		}

	}
}
#endregion CacheKeyFileImporter
#region HoldObjectInMemory
namespace CacheImplementation
{
    /// <summary>
    /// Holds strong references to objects in three-minute expiry buckets so they stay reachable
    /// until their bucket expires. Durations are capped at 3000 minutes.
    /// </summary>
    public class HoldObjectInMemory
    {
        static Hashtable ObjectsByExpiryTimeStamp = new Hashtable();
        static Hashtable whichLongTheObjectIsAlreadyIn = new Hashtable();
        public static void HoldObject(int minutes, object obj)
        {
            if (obj == null)
            {
                return;
            }
            // The cap keeps Now plus minutes far below DateTime.MaxValue, which the rounding below
            // cannot handle.
            if (minutes > 3000)
            {
                minutes = 3000;
            }
            long originalExpiaryDate = long.MinValue;



            // Now is refreshed at most every 0.8 seconds, measured with Stopwatch ticks against
            // Frequency, so bucket positions may use a time up to that old.
            long sinceNowWasSet = Stopwatch.GetTimestamp() - Ticks;
            if (sinceNowWasSet > 0.8 * Stopwatch.Frequency)
            {
                Ticks = Stopwatch.GetTimestamp();
                Now = DateTime.Now;
            }


            // Locks the caller's object first, then the table. Release takes only the table lock.
            lock (obj)
            {
                lock (ObjectsByExpiryTimeStamp)
                {
                    if (whichLongTheObjectIsAlreadyIn.ContainsKey(obj))
                    {
                        originalExpiaryDate = (long)whichLongTheObjectIsAlreadyIn[obj];
                    }

                    // switch days?
                    if (Now.Day != Today.Day)
                    {
                        Today = DateTime.Today;
                        BaseDate = Today.AddDays(-1);// base date is yesterday at midnight.
                    }

                    // to avoid looking through too many expify times - we round up to every three minutes.
                    // So to get that we figure out anyway many minutes from BaseDate and then round up (three minutes)
                    // Be careful about MAx values - becasuse DateTime.Max and dateTime.MaxValue break this.
                    TimeSpan sinceBaseDate = Now.AddMinutes(minutes).Subtract(BaseDate);
                    int mm = (int)sinceBaseDate.TotalMinutes;
                    // Rounds mm up to the next multiple of three, so objects share one bucket per
                    // three minutes. For example 2881 becomes 2883, and 2883 stays 2883. A day has
                    // 1440 minutes, a multiple of three, so the grid does not shift when BaseDate
                    // moves to a new midnight.
                    mm += (3 - mm % 3) % 3;

                    DateTime position = BaseDate.AddMinutes(mm);
                    // Returning here also skips the purge pass below.
                    if (originalExpiaryDate == position.Ticks)
                    {
                        // system recaches objects all the time.
                        // so if we round and it is already there - just return
                        return;
                    }

                    if (originalExpiaryDate != long.MinValue)
                    {
                        whichLongTheObjectIsAlreadyIn.Remove(obj);
                        Hashtable objList = (Hashtable)ObjectsByExpiryTimeStamp[originalExpiaryDate];
                        objList.Remove(obj); // delete it there - we are adding it in now at the correct time.
                    }
                    // create or set for this timestamp.
                    if (minutes > 0)
                    {
                        // Bucket keys are absolute ticks, not offsets from BaseDate, so moving
                        // BaseDate never invalidates stored entries. A zero or negative duration
                        // skips this block, leaving the object removed, which works as a release.
                        whichLongTheObjectIsAlreadyIn[obj] = position.Ticks;
                        if (!ObjectsByExpiryTimeStamp.ContainsKey(position.Ticks))
                        {
                            ObjectsByExpiryTimeStamp[position.Ticks] = new Hashtable();
                        }
                        ((Hashtable)ObjectsByExpiryTimeStamp[position.Ticks])[obj] = string.Empty;
                    }

                    long n = Now.Ticks;
                    List<long> datesToRemove = new List<long>();
                    foreach (long time in ObjectsByExpiryTimeStamp.Keys)
                    {
                        Hashtable ht = (Hashtable)ObjectsByExpiryTimeStamp[time];

                        // Drops buckets whose time has passed and empty ones left by Release. Keys
                        // are collected first because a Hashtable cannot change while it is being
                        // enumerated. Expired objects stay referenced until some later HoldObject
                        // call runs this pass.
                        if (ht.Count == 0 || time < n)
                        {
                            // get rid of the inworking
                            foreach (object data in ht.Keys)
                            {
                                whichLongTheObjectIsAlreadyIn.Remove(data);
                            }
                            datesToRemove.Add(time);
                        }
                    }
                    foreach (long time in datesToRemove)
                    {
                        ObjectsByExpiryTimeStamp.Remove(time);
                    }
                }
            } // finish lock every thng because there is a problem in the keys when they are removed and another thread adds this object in with a new key at the same time
        }

        public static void Release(object obj)
        {
            if (obj == null)
            {
                return;
            }

            object key = whichLongTheObjectIsAlreadyIn[obj];
            if (key != null)
            {
                lock (ObjectsByExpiryTimeStamp)
                {
                    whichLongTheObjectIsAlreadyIn.Remove(obj);
                    // Bucket keys were stored as long, and the boxed long read above compares
                    // equal to them.
                    Hashtable ht = (Hashtable)ObjectsByExpiryTimeStamp[key];
                    if (ht != null)
                    {
                        ht.Remove(obj);
                        while (ht.ContainsKey(obj)) ht.Remove(obj);
                    }
                }
            }
        }

        static DateTime Today = DateTime.Today;
        static DateTime BaseDate = DateTime.Today.AddDays(-1);// base date is yesterday at midnight.
        static DateTime Now = DateTime.Now;
        static long Ticks = Stopwatch.GetTimestamp();
    }
}
#endregion HoldObjectInMemory
#region OurCacheManager
namespace CacheImplementation
{
    public class OurCacheManager
    {
        public static string CurentCacheName = "";
        static CacheManager mCache = null;
        // gets the cachemanager pointer to use just temp within lanvirio - you add 2 other caches to this app.cofnig file
        public static CacheManager GetInstance(string url) // use this to get the cache manager.. microsoft said we should store the cachemanager in a singleton.
        {
            // The app name and version are part of the key, so a new build never matches a slot
            // bound by an older one and takes a slot of its own. The url is lower-cased before it
            // is compared to the stored one.
            url = GetVersionString() + (url?.ToLower() ?? string.Empty);
            lock (OurLock)
            {
                // Only one manager is held at a time. A different url drops it and the slot lookup
                // runs again.
                if(mCache != null && url != mStrPrevUrl)
                {
                    mCache = null;
                }
                if (url == null)
                {
                    return null;
                }
                if (mCache == null)
                {
                    try
                    {
                        mCache = GetCacheByUrl(url);
                        if (mCache == null)
                        {
                            Console.WriteLine("Server url changed, clearing one of the existing server caches.");
                            // All three slots are bound to other urls, so a random slot from 0 to
                            // 2 is wiped and rebound to this url.
                            mCache = TakeRandomCache(url);
                        }
                    }
                    catch (Exception)
                    {
                        // someone corrupted the file system cache..
                        // remove the others... this will break them in other threads - but they will figure it out later...
                        IsolatedStorageFile store = IsolatedStorageFile.GetStore(GetIsolatedStorageScope(), null, null);
                        // Reads the store root through a non-public property, then deletes two
                        // levels above it recursively, which removes every store under that
                        // folder. One retry follows; a second failure propagates to the caller.
                        PropertyInfo propInfo = store.GetType().GetProperty("RootDirectory", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
                            ?? store.GetType().GetProperty("Root", BindingFlags.NonPublic | BindingFlags.Instance); // Mono names it Root
                        string path = propInfo.GetValue(store, null) as string;
                        Directory.Delete(path + "..\\..\\", true);
                        mCache = GetCacheByUrl(url);
                    }
                    mStrPrevUrl = url;
                }
                if (mCache == null)
                {
                    // The hidden TopMost form is only an owner, so the message shows above other
                    // windows. Restart is requested and null is still returned to this caller.
                    var form = new System.Windows.Forms.Form { TopMost = true };

                    MessageBox.Show(form, "Cache has changed.  Application must restart");
                    System.Windows.Forms.Application.Restart();
                }
                return mCache;
            }
        }

        /// <summary>
        /// Getting a handle to the files we store in.  The main goal is to get the DisplayPreferences to follow
        /// the user in roaming profiles. 
        /// 
        /// This method returns a handle to the location were the files should be placed.
        /// 
        /// This method will always return a used scoped location.  The then obtional roaming dircetory is added based on the 
        /// value of a app config file entry.  If that app config file entry is not present, or is false, then the file are not added
        /// to the domain scoping because we are ignoring roaming.
        /// 
        /// If the app config enty exists and is true, then the roaming directory is added to the scoping.
        /// </summary>
        /// <returns></returns>
        public static IsolatedStorageScope GetIsolatedStorageScope()
        {
            IsolatedStorageScope isolatedStorageScope;
            if (IgnoreRoaming())
            {
                isolatedStorageScope = IsolatedStorageScope.User | IsolatedStorageScope.Assembly;
            }
            else
            {
                isolatedStorageScope = IsolatedStorageScope.User | IsolatedStorageScope.Assembly | IsolatedStorageScope.Roaming;
            }

            return isolatedStorageScope;
        }

        private static bool IgnoreRoaming()
        {
            // Read once per process. Only a value that Boolean.TryParse reads as true enables it,
            // and the result is also pushed to FolderHelper so other code follows the same choice.
            if (!ignoreRoaming.HasValue)
            {
                // Check the configuration
                string ignore = ConfigurationManager.AppSettings["IgnoreRoamingCache"];
                bool ignoreValue;
                if (!String.IsNullOrEmpty(ignore) && Boolean.TryParse(ignore, out ignoreValue) && ignoreValue)
                {
                    // If true, ignore Roaming
                    ignoreRoaming = true;
                }
                else
                {
                    // Otherwise false.
                    ignoreRoaming = false;
                }
                FolderHelper.IgnoreRoaming = ignoreRoaming.Value;
            }

            return ignoreRoaming.Value;
        }

        public static void ClearAllCache()
        {
            // this is all because of IsolatedStorage - we needed to kill its files.
            ClearAllCache(GetBasePath()); // This deletes the domain/assembly/roaming path
            // Additionally, clear the old domain/assembly path - it might still hang around, and we
            // might end up writing to it!
            ClearAllCache(GetOldBasePath()); // This deletes the domain/asssembly path
        }

        public static void ClearAllCache(string cacheDir)
        {
            if (Directory.Exists(cacheDir) == false)
            {
                return;
            }
            string origdir = Directory.GetCurrentDirectory();
            try
            {
                // Changes the process-wide current directory, which other threads see until the
                // finally block restores it. Files two levels above cacheDir, in all subfolders,
                // are deleted. Names ending in "info.cshdat" are kept, and so are the directories.
                Directory.SetCurrentDirectory(cacheDir + "..\\..\\");
                foreach (string s in Directory.GetFiles(".", "*.*", System.IO.SearchOption.AllDirectories))
                {
                    // The slot url files end in ".CacheUrl.cshdat", so they are deleted here and
                    // every slot counts as free afterwards.
                    if (!s.ToLower().EndsWith("info.cshdat"))  // We already cleared the cache info (user GUID - mixing it up will result in strange behavior)
                    {
                        try
                        {
                            File.Delete(s);
                        }
                        catch 
                        {
                            // Who cares?
                        }
                    }
                }

                // don't delete the directories - because if we pretend to ourselfs that it exists and it doesn't we don't know it..
            }
            finally
            {
                Directory.SetCurrentDirectory(origdir);
            }
        }

        // Returns base path of cache that does not use Roaming
        public static string GetOldBasePath()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForDomain();
            PropertyInfo propInfo = store.GetType().GetProperty("RootDirectory", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            // An empty result makes ClearAllCache return at its Directory.Exists check.
            if (propInfo == null)
                return ""; // Mono has no RootDirectory and keeps no older per-domain store to clear
            string path = propInfo.GetValue(store, null) as string;
            path = path + ("..\\..\\");
            return path;
        }

        static string basePath = "";
        // Returns base path
        public static string GetBasePath()
        {
            // Computed once per process. The roaming choice made at that time stays fixed.
            if (basePath == "")
            {
                var scope = OurCacheManager.GetIsolatedStorageScope();

                IsolatedStorageFile store = IsolatedStorageFile.GetStore(scope, null, null);
                PropertyInfo propInfo = store.GetType().GetProperty("RootDirectory", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
                    ?? store.GetType().GetProperty("Root", BindingFlags.NonPublic | BindingFlags.Instance); // Mono names it Root
                string path = propInfo.GetValue(store, null) as string;
                basePath = path;
            }
            return basePath;
        }

        static string mStrPrevUrl = "";
        static object OurLock = new object();

        private static CacheManager TakeRandomCache(string url)
        {
            Random r = new Random((int)DateTime.Now.Ticks);
            int i = r.Next(3);
            mCache = CacheFactory.GetCacheManager("R2ICache" + i.ToString());
            CurentCacheName = "R2ICache" + i.ToString();
            // Relative path, resolved against the current directory.
            if (File.Exists(CurentCacheName + ".cache"))
            {
                File.Delete(CurentCacheName + ".cache");
            }

            // The slot is emptied in three places, the manager, its encrypted folder and its url
            // file, before the new url is bound to it.
            mCache.Flush();
            EmptyCurrentEncryptedCache();
            OurSetCacheURL(mCache, url);
            return mCache;
        }

        private static void EmptyCurrentEncryptedCache()
        {
            string fullpath = GetBasePath() + "\\" + CurentCacheName + "\\";
            if (Directory.Exists(fullpath))
            {
                Directory.Delete(fullpath, true);
            }
        }

        public static string GetVersionString()
        {
            try
            {
                // GetEntryAssembly() returns incorrectly application exe in debug mode for VSTO,
                // so the executing assembly gives the true current version.
                return string.Format("App:{0}.Version:{1}", Application.ProductName, Assembly.GetExecutingAssembly().GetName().Version);
            }
            catch
            {
                // Keeps the cache key buildable when the product name or version cannot be read.
                return "na";
            }

        }
        // loop throught the caches we have and see if the current one is the one we want
        private static CacheManager GetCacheByUrl(string bstrUrl)
        {
            // Three fixed slots, R2ICache0 to R2ICache2, matching the Next(3) range in
            // TakeRandomCache. A slot without a url file is claimed at once. This also sets mCache
            // and CurentCacheName as side effects.
            for (int i = 0; i < 3; i++)
            {
                CurentCacheName = "R2ICache" + i.ToString();
                mCache = CacheFactory.GetCacheManager("R2ICache" + i);
                if (mCache != null)
                {
                    object strCachedUrl = OurGetCacheURL(mCache);
                    if (strCachedUrl == null)
                    {
                        OurSetCacheURL(mCache, bstrUrl);    //new cache blank, use it
                        return mCache;
                    }
                    // Ordinal, case-sensitive comparison against the stored text.
                    if (bstrUrl.Equals(strCachedUrl))
                    {
                        return mCache;
                    }
                }
            }
            return null;
        }
        private static void OurSetCacheURL(CacheManager mCache, string url)
        {
            string cacheurlfile = GetBasePath() + CurentCacheName + ".CacheUrl.cshdat";
            if (File.Exists(cacheurlfile))
            {
                File.Delete(cacheurlfile);
            }

            // A failed write is retried once after two seconds. A second failure propagates.
            try
            {
                File.WriteAllText(cacheurlfile, url);
            }
            catch (Exception)
            {
                Thread.Sleep(2000);
                if (File.Exists(cacheurlfile))
                {
                    File.Delete(cacheurlfile);
                }
                File.WriteAllText(cacheurlfile, url);
            }

        }
        private static object OurGetCacheURL(CacheManager mCache)
        {
            string cacheurlfile = GetBasePath() + CurentCacheName + ".CacheUrl.cshdat";
            // No file means the slot is unbound and GetCacheByUrl treats it as free.
            if (File.Exists(cacheurlfile))
            {
                return File.ReadAllText(cacheurlfile);
            }
            else
                return null;
        }

        private static bool? ignoreRoaming;
    }
}
#endregion OurCacheManager
#region EncryptedDataStore
namespace Velneto.RISr2.Datastore
{
    public class EncryptedDataStore
    {
        #region Members

        private static object lockObject = new object();
        public static bool SuppressReadLog = false;
        static Dictionary<string, int> countByFile = new Dictionary<string, int>();
        static List<object[]> theQueue = new List<object[]>();
        static Thread tBackgroundEncrypt = null;

        public static readonly ILog lookupLogger = Velneto.RISr2.Lib.LogWriter.LogManager.GetCachedLogger("Performance.Lookup");

        #endregion


        /// <summary>
        /// One lock object per path string. Entries are never removed.
        /// </summary>
        private static Dictionary<string, object> FileLockByKey = new Dictionary<string, object>();
        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "RtlZeroMemory")]
        static extern bool ZeroMemory(IntPtr Destination, int Length);


        /// <summary>
        /// Registers a lock object for every file under the slot folder, including subfolders.
        /// </summary>
        internal static void LoadAllEncryptedFileToList()
        {
            string folder = GetPath();
            LoadAllEncryptedFileToList(folder);
        }
        static void LoadAllEncryptedFileToList(string folder)
        {
            if (Directory.Exists(folder) == false)
                return;
            foreach (string s in Directory.GetFiles(folder))
            {
                lock (lockObject)
                {
                    if (FileLockByKey.ContainsKey(s) == false)
                    {
                        FileLockByKey[s] = new object();
                    }
                }
            }
            foreach (string s in Directory.GetDirectories(folder))
            {
                LoadAllEncryptedFileToList(s + "\\");
            }
        }

        private static string GetPath()
        {
            // The doubled separators are collapsed by CompressPath.
            string path = OurCacheManager.GetBasePath() + "\\" + OurCacheManager.CurentCacheName + "\\";
            path = CompressPath(path);

            if (Directory.Exists(path) == false)
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }


        public static bool EmptyCache()
        {
            bool rvalue = true;
            string path = GetPath();
            // Waiting first means no queued write lands after the deletes. Only top-level files
            // are removed, and false means at least one delete failed.
            WaitUntilAllCacheWritingIsFinished(); // a queued write would bring its file back

            foreach (string s in Directory.GetFiles(path))
            {
                try
                {
                    File.Delete(s);
                }
                catch
                {
                    rvalue = false;
                }
            }

            return rvalue;
        }


        public static bool Exists(object index)
        {
            string path = GetPath();
            string key = index.ToString().Length.ToString() + index;
            if (IsQueuedForWriting(path + index + ".cshdat"))
            {
                return true;
            }

            return File.Exists(CompressPath(path + index + ".cshdat"));
        }

        /// <summary>
        /// Encrypts an object and stores it on the cache.
        /// </summary>
        /// <param name="index">The 'key' of the object to store.</param>
        /// <param name="value">The object to store</param>
        /// <param name="maxSize"></param>
        public static bool StoreEncFile(object index, object value, long maxSize)
        {
            string path = GetPath();
            // The DES key is the index length followed by the index, e.g. "abc" gives "3abc".
            // GetKey keeps only the first 8 ASCII bytes and pads with zeros. ReadEncFile must
            // build the same string or the file cannot be decrypted.
            string key = index.ToString().Length.ToString() + index;
            try
            {
                // Returns true as soon as the item is queued. Serialization and write failures
                // happen later on the writer thread and are only logged.
                if (EncryptByteArray(value, path + index + ".cshdat", key))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads an object from the cache, and decrypts it to return the object.
        /// </summary>
        /// <param name="index">The 'key' of the object.</param>
        /// <returns>The object that was stored.</returns>
        public static object ReadEncFile(object index, out long size)
        {
            Stopwatch lenstopwatch = new Stopwatch();
            lenstopwatch.Start();
            string path = GetPath();
            // Must match the key formula in StoreEncFile.
            string key = index.ToString().Length.ToString() + index.ToString();
            size = 0;
            byte[] bytes = DecryptFile(path + index + ".cshdat", key);
            if(bytes != null)
            {
                size = bytes.Length;
            }
            // Returns null for a missing file or a failed decrypt or deserialize. size is the
            // decrypted byte count, or 0.
            if (bytes != null)
            {
                MemoryStream memStream = new MemoryStream(bytes);
                try
                {
                    BinaryFormatter binForm = new BinaryFormatter();
                    return binForm.Deserialize(memStream);
                }
                catch (Exception ex)
                {                    
                    lookupLogger.Error(string.Format("Exception occured during ReadEncFile.Deserialize. Exception: {0}", ex.ToString()));
                }
                finally
                {
                    memStream.Close();
                    memStream.Dispose();
                    lenstopwatch.Stop();
                    if (!SuppressReadLog)
                    {
                        // Logged only for reads slower than 5 ms.
                        if (lenstopwatch.ElapsedMilliseconds > 5)
                        {
                            System.Console.WriteLine("Read Disk " + index + "(" + lenstopwatch.ElapsedMilliseconds + ") ThreadId:" + Thread.CurrentThread.ManagedThreadId + " Time: " + System.DateTime.Now.ToLongTimeString());
                        }
                    }
                }
            }
            return null;
        }

        static bool EncryptByteArray(object value, string sOutputFilename, string sKey)
        {
            lock (countByFile)
            {
                if (!countByFile.ContainsKey(sOutputFilename))
                {
                    countByFile[sOutputFilename] = 0;
                }
                // The pending count is raised before the item is queued, so IsQueuedForWriting and
                // Exists report the file as present from this call onward, before anything is on
                // disk.
                countByFile[sOutputFilename] = countByFile[sOutputFilename] + 1;

                theQueue.Add(new object[] { value, sOutputFilename, sKey });
                if (tBackgroundEncrypt == null)
                {
                    tBackgroundEncrypt = new Thread(new ThreadStart(BackgroundEncrypt));
                    tBackgroundEncrypt.Start();
                }
            }
            return true;
        }

        static void BackgroundEncrypt()
        {
            
            try
            {
                while (theQueue.Count > 0)
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    MemoryStream memoryStream = new MemoryStream();
                    object[] items = theQueue[0];
                    object value = items[0];
                    try
                    {
                        // Sets the caller's DataSet or DataTable to binary remoting format before
                        // serialization.
                        if (value is DataSet)
                        {
                            ((DataSet)value).RemotingFormat = SerializationFormat.Binary;
                        }
                        else if (value is DataTable)
                        {
                            ((DataTable)value).RemotingFormat = SerializationFormat.Binary;
                        }

                        binaryFormatter.Serialize(memoryStream, value);
                        byte[] bytearrayinput = memoryStream.ToArray();
                        // Payloads of 500 bytes or less are never written. Any file already at
                        // that path is left untouched, and the pending count is still dropped
                        // below.
                        if(bytearrayinput.Length > 500)
                        {
                            DoEncryptByteArray(bytearrayinput, (string)items[1], (string)items[2]);
                        }
                    }
                    catch (Exception e)
                    {
                        lookupLogger.Error(string.Format("Exception occured during BackgroundEncrypt. Exception: {0}", e.ToString()));
                        System.Console.WriteLine("Unable to cache item " + (string)items[1]);
                        // A failed item deletes any file at its path, so an older version cannot
                        // be read back.
                        lock (GetLockObject((string)items[1]))
                        {
                            try
                            {
                                string fn = CompressPath((string)items[1]);
                                if (File.Exists(fn))
                                {
                                    File.Delete(fn);
                                }
                            }
                            catch
                            {
                            }
                        }

                        // leave the file lock for now
                    }
                    finally
                    {
                        memoryStream.Close();
                        memoryStream.Dispose();
                    }
                    lock (countByFile)
                    {
                        // A count of zero removes the entry, so IsQueuedForWriting turns false for
                        // that file.
                        countByFile[(string)items[1]] = countByFile[(string)items[1]] - 1;
                        if (!(countByFile[(string)items[1]] > 0))
                        {
                            countByFile.Remove((string)items[1]);
                        }
                        theQueue.RemoveAt(0);
                        // The writer clears its own reference under the same lock that
                        // EncryptByteArray takes to queue and to check for a writer. So a new item
                        // is either queued before this check and processed by this loop, or it
                        // sees null and starts a fresh thread.
                        if (theQueue.Count == 0)
                        {
                            tBackgroundEncrypt = null;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                lookupLogger.Error(string.Format("Exception occured during BackgroundEncrypt. Exception: {0}", e.ToString()));
            }
            finally
            {
                lock (countByFile)
                {
                    if (tBackgroundEncrypt == Thread.CurrentThread) // a writer started since then keeps its reference
                        tBackgroundEncrypt = null;
                }
            }
        }

        #region Encrypt Functions

        public static void WaitUntilAllCacheWritingIsFinished()
        {
            try {
                if (tBackgroundEncrypt != null) { tBackgroundEncrypt.Join(); }
            } catch (NullReferenceException) {
                // Catch the exceptions, otherwise called Delete Method will fail when invoked parallelly
                // When join is called, this background thread should not be null - 
                // This is a condition where tBackgroundEncrypt has a value, but by the time join is called, value is changed to null. Hence the NRE exception.
                // The result of this is deleting study from System (Both Gemini and Dicom) will error out. But no impact otherwise.
            }
        }

        private static bool DoEncryptByteArray(byte[] bytearrayinput, string sOutputFilename, string sKey)
        {

            lock (GetLockObject(sOutputFilename))
            {
                try
                {

                    // Queue counts and lock objects are keyed by the uncompressed path, while the
                    // disk is always touched through CompressPath. Callers must pass the same
                    // uncompressed form every time.
                    string compressedFilename = CompressPath(sOutputFilename);
                    FileStream fsEncrypted = new FileStream(compressedFilename, FileMode.Create,
                                                            FileAccess.Write);

                    using (fsEncrypted)
                    {
                        DESCryptoServiceProvider DES = new DESCryptoServiceProvider();

                        //Set the secret key for the DES algorithm
                        byte[] key = GetKey(sKey, DES);
                        DES.Key = key;

                        //Set the initialization vector for the DES algorithm
                        DES.IV = key;

                        //Create a DES encryptor from the key and IV.
                        ICryptoTransform desencrypt = DES.CreateEncryptor();

                        //Create DES stream for encryption
                        CryptoStream cryptostreamEncr = new CryptoStream(fsEncrypted, desencrypt,
                                                                          CryptoStreamMode.Write);

                        using (cryptostreamEncr)
                        {
                            cryptostreamEncr.Write(bytearrayinput, 0, bytearrayinput.Length);
                        }
                        desencrypt.Dispose();
                        DES.Clear();
                    }
                }
                catch (Exception ex)
                {
                    lookupLogger.Error(string.Format("Exception occured during DoEncryptByteArray for file ({0}). Exception: {1}", sOutputFilename, ex.ToString()));
                    return false;
                }
                return true;
            }
        }

        private static string CompressPath(string sOutputFilename)
        {
            Int32 lastSlash = sOutputFilename.LastIndexOf("\\");
            // Backs up over the trailing run of separators, so the loop copies the directory part
            // without its last separator. For example "C:\s\\R2ICache0\" becomes "C:\s\R2ICache0"
            // plus "\" plus an empty file name. The input must contain a backslash and be
            // non-empty, or the indexing throws.
            while (sOutputFilename[lastSlash] == '\\' && lastSlash > 0)
            {
                lastSlash--;
            }
            StringBuilder sb = new StringBuilder("");
            int lastEntryLen = 0;
            sb.Append(sOutputFilename[0]);
            for (int i = 1; i <= lastSlash; i++)
            {
                bool KeepChar = true;
                if (sOutputFilename[i] == '\\')
                {
                    if (i < lastSlash - 4
                        && sOutputFilename[i + 1] == '.'
                        && sOutputFilename[i + 2] == '.'
                        && sOutputFilename[i + 3] == '\\')
                    {
                        sb.Remove(lastEntryLen, i - sb.Length + 4);
                        i = i + 3;
                        KeepChar = false;
                    }
                    else if (sOutputFilename[i + 1] == '\\')
                    {
                        // A doubled separator is dropped here, so "\\" collapses to a single "\".
                        lastEntryLen = sb.Length;
                        KeepChar = false;
                    }
                    else
                    {
                        lastEntryLen = sb.Length;
                    }
                }
                if (KeepChar)
                {
                    sb.Append(sOutputFilename[i]);
                }
            }

            string fn = Path.GetFileName(sOutputFilename);
            // Names over 50 characters are shortened deterministically, so a store and a later
            // read of the same index reach the same file.
            if (fn.Length > 50)
            {
                fn = CompressFileName(fn);
            }

            return sb.Append(@"\").Append(fn).ToString();
        }

        private static string CompressFileName(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            fileName = fileName.Substring(0, fileName.Length - ext.Length);

            string Currbest = fileName;
            int currbestlen = fileName.Length;
            for (int k = 4; k < 10; k++)
            {

                string b = CompressString(fileName, 1);
                if (b.Length < currbestlen)
                {
                    currbestlen = b.Length;
                    Currbest = b;
                }
            }

            return Currbest + "." + ext;
        }

        private static string CompressString(string fileName, int p_2)
        {
            // Input is upper-cased so that lowercase letters can serve only as substitution codes,
            // starting at 'a'. Windows are 8 characters in the first round, 3 in the second and 2
            // after that. Rounds stop when nothing shrinks or the codes reach 'z'.
            string strToCompress = fileName.ToUpper();
            int previousLength = fileName.Length + 1;
            int Charcode = 'a';
            int round = 0;
            Dictionary<int, string> lookup = new Dictionary<int, string>();
            int slidingwindows = 8;

            // keep fixing the text until we can't compress it any more
            // using beter charcodes duplicates as we go
            while (previousLength > strToCompress.Length && Charcode < 'z')
            {
                if (round > 1)
                {
                    slidingwindows = 2;
                }
                else if (round > 0)
                {
                    slidingwindows = 3;
                }
                previousLength = strToCompress.Length;
                for (int sequencestart = 0; sequencestart < strToCompress.Length - slidingwindows; sequencestart++)
                {

                    string duplicate = strToCompress.Substring(sequencestart, slidingwindows);
                    if (strToCompress.IndexOf(duplicate, sequencestart + slidingwindows) > 0)
                    {
                        strToCompress = strToCompress.Replace(duplicate, ((char)(Charcode)).ToString());
                        lookup[Charcode] = duplicate;

                        Charcode++;
                    }
                }
                round++;
            }
            // round is 1 when the first round shortened nothing, so the original name is kept.
            if (round <= 1)
            {
                return fileName;
            }
            // Appends the expansion of each code in order of first use, so different names with
            // the same compressed body still differ.
            string addcode = GetUniqueLowerCaseLetters(strToCompress);
            for (int i = 0; i < addcode.Length; i++)
            {
                char c = addcode[i];
                strToCompress = strToCompress + GetUncompressed(c.ToString(), lookup);
            }
            return strToCompress;
        }

        private static string GetUncompressed(string item, Dictionary<int, string> lookup)
        {
            string ret = "";
            for (int i = 0; i < item.Length; i++)
            {
                char c = item[i];
                if (Char.IsLower(c))
                {
                    // Recursive because a code's text can contain codes assigned earlier.
                    ret += GetUncompressed(lookup[c], lookup);
                }
                else
                {
                    ret += c.ToString();
                }
            }
            return ret;
        }

        private static string GetUniqueLowerCaseLetters(string strToCompress)
        {
            string ret = "";
            for (int i = 0; i < strToCompress.Length; i++)
            {
                char c = strToCompress[i];
                if (Char.IsLower(c) && !ret.Contains(c.ToString()))
                {
                    ret += c.ToString();
                }
            }
            return ret;
        }

        #endregion

        #region Crypto functions

        private static byte[] GetKey(string sKey, DESCryptoServiceProvider DES)
        {
            byte[] bytes = ASCIIEncoding.ASCII.GetBytes(sKey);
            // DES.Key is 8 bytes. Longer key strings are cut at 8 and shorter ones are
            // zero-padded.
            byte[] outBytes = new byte[DES.Key.Length];
            for (int i = 0; i < outBytes.Length; i++)
            {
                if (i < bytes.Length)
                {
                    outBytes[i] = bytes[i];
                }
                else
                {
                    outBytes[i] = 0;
                }
            }
            return outBytes;
        }

        private static byte[] DecryptFile(string sInputFilename, string sKey)
        {
            // Readers wait until no queued write for this exact uncompressed path remains. If no
            // writer thread exists, one is started again under the queue lock, so the wait cannot
            // hang on an item left in the queue.
            while (IsQueuedForWriting(sInputFilename))
            {
                System.Console.WriteLine("Waiting for " + sInputFilename + " to finish writing to disk");
                Thread.Sleep(10);
                if (tBackgroundEncrypt == null)
                {
                    lock (countByFile)
                    {
                        if (tBackgroundEncrypt == null)
                        {
                            tBackgroundEncrypt = new Thread(new ThreadStart(BackgroundEncrypt));
                            tBackgroundEncrypt.Start();
                        }
                    }
                }
            }

            lock (GetLockObject(sInputFilename))
            {
                try
                {

                    sInputFilename = CompressPath(sInputFilename);
                    DESCryptoServiceProvider DES = new DESCryptoServiceProvider();

                    //Set the secret key for the DES algorithm
                    byte[] key = GetKey(sKey, DES);
                    DES.Key = key;

                    //Set the initialization vector for the DES algorithm
                    DES.IV = key;

                    //Create a file stream to read the encrypted file back
                    FileStream fsread = new FileStream(sInputFilename,
                                                       FileMode.Open,
                                                       FileAccess.Read);
                    using (fsread)
                    {

                        //Create a DES decryptor from the key and IV.
                        ICryptoTransform desdecrypt = DES.CreateDecryptor();

                        //Create crypto stream set to read and do a
                        //DES decryption transform on incoming bytes.
                        CryptoStream cryptostreamDecr = new CryptoStream(fsread,

                                                                         desdecrypt,
                                                                         CryptoStreamMode.Read);
                        using (cryptostreamDecr)
                        {
                            byte[] buffer = new byte[8192];
                            int read = 1;
                            MemoryStream msout = new MemoryStream();
                            using (msout)
                            {
                                while (read > 0)
                                {
                                    read = cryptostreamDecr.Read(buffer, 0, buffer.Length);
                                    if (read > 0)
                                    {
                                        msout.Write(buffer, 0, read);
                                    }
                                }
                                return msout.ToArray();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    lookupLogger.Error(string.Format("Exception occured during DecryptFile. Exception: {0}", ex.ToString()));
                    return null;
                }
            }
        }

        #endregion

        // the writer thread changes countByFile, so others read it under its lock
        private static bool IsQueuedForWriting(string filename)
        {
            lock (countByFile)
            {
                return countByFile.ContainsKey(filename);
            }
        }

        private static object GetLockObject(object key)
        {
            string skey = "";
            if (key != null)
            {
                // A null key shares the lock of the empty string.
                skey = key.ToString();
            }
            lock (lockObject)
            {
                if (FileLockByKey.ContainsKey(skey) == false)
                {
                    FileLockByKey[skey] = new object();
                }

                return FileLockByKey[skey];
            }
        }

        internal static void Remove(object key)
        {
            string path = GetPath();
            // Waits for every queued write first. File.Delete does not throw for a missing file.
            WaitUntilAllCacheWritingIsFinished(); // a queued write would bring the file back

            lock (GetLockObject(path + key + ".cshdat"))
            {
                string filename = CompressPath(path + key + ".cshdat");
                File.Delete(filename);
            }
        }

        internal static System.Collections.ICollection GetAllKeys()
        {
            System.Collections.ArrayList list = new System.Collections.ArrayList();
            string path = GetPath();
            foreach (string file in Directory.GetFiles(path))
            {
                string filename = Path.GetFileName(file);
                // Strips ".cshdat". Compressed names come back in their compressed form.
                filename = filename.Substring(0, filename.Length - 7);//".cshdat".length
                list.Add(filename);
            }
            return list;
        }
    }
}
#endregion EncryptedDataStore
