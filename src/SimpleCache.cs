using Velneto.RISr2.Datastore;
using log4net;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;
using System.Threading;
using System.Xml.Serialization;

namespace CacheImplementation
{
    /// <summary>
    /// Process-wide cache. Each key lives in one tier: a never-expire dictionary for short strings
    /// and DateTimes, otherwise the enterprise cache plus the encrypted file store, with weak
    /// references used for quick repeat reads. Public members take the static lock; the private
    /// overloads with skipLock true assume the caller already holds it.
    /// </summary>
    public class SimpleCache
    {
        //--ensures that only 1 thread can modify Cache at a time
        static ReaderWriterLockSlim lck = new ReaderWriterLockSlim();

        /* R2I_CACHE_SUFFIX is defined here ONLY (not in ACC) so that the methods that start with "Get" don't need to call ACC. Leave it here */
        public const string R2I_CACHE_SUFFIX = "r2ilookup";
        /// <summary>
        /// The limit counts string length in characters. A 499-character string goes to the
        /// never-expire dictionary, and a 500-character string goes to the enterprise cache and
        /// file store.
        /// </summary>
        public const int MAX_SMALL_OBJECT_SIZE = 500; // strings shorter that this will go in same cache

        private CacheManager wCache = null;

        /*
         * The following dictionary is used to hold items (but not in M$ cache)
         *  to increase performance and to provide items never expire
         *  Since this class was not originally designed for such, the design
         *  makes this dictionary operate without too much modification of the existing code base
         */
        static public decimal FileSchema = 0;
        /// <summary>
        /// The dictionary is static and keyed by the original object rather than its string form.
        /// It is shared by every instance, so Init has to clear it when it swaps in a new instance.
        /// </summary>
        static Dictionary<object, WeakReference> itemsThatShouldBeInMemory = new Dictionary<object, WeakReference>();
        Dictionary<string, object> memCacheForObjectsThatNeverExpire = new Dictionary<string, object>();



        /// <summary>
        /// Values added through the five-argument Add are copied here, so Get can answer for up to
        /// 50 seconds without reading the enterprise cache.
        /// </summary>
        Hashtable inMemoryCopyOfMSCache = new Hashtable();
        Dictionary<string, DateTime> lastObjectAccess = new Dictionary<string, DateTime>();

        /* Developer code ONLY - used to identify what objects are accessed during startup */
        Hashtable prevRequests = new Hashtable();
        object prevRequestsLock = new object();
        static Hashtable prevListen = new Hashtable();
        /// <summary>
        /// Until StartStartupLog changes this, DateTime.Now minus MaxValue is negative, so
        /// LogStartupAccess never reaches its 1500-second write-out.
        /// </summary>
        static DateTime DtStart = DateTime.MaxValue;//--initialized to max so that nothing is logged until we are at startup

        // *******************************
        //  
        //  for references
        //  http://www.codeproject.com/Articles/502338/Caching-in-Net-with-Enterprise-Library-Caching-App
        //  http://www.simple-talk.com/dotnet/.net-framework/the-patterns-&-practices-enterprise-library-for-.net-framework-4.0-reviewed/#WhatsnewintheEntLib
        // 
        // 
        //  http://social.msdn.microsoft.com/Forums/en-US/d1f620d9-ce4f-400b-b5ec-bc4aed062b05/app-config-file-change-with-council-manager-from-visual-studio-2008-to-2010-?forum=entlib
        //
        //  http://entlib.codeplex.com/workitem/6553817
        //        
        // *****************************/

        /// <summary>
        /// This contains returns if the cache or encrypted file datastore has this index
        /// </summary>
        /// <param name="key">matching wCache.Add(index)parameter</param>
        /// <returns></returns>
        bool Contains(object key, bool skipLock)
        {
            // This branch is for callers that do not hold the lock, and it delegates to the public
            // overload, which takes a read lock. Callers that already hold any mode of lck must
            // pass true, because the lock is non-recursive by default and would throw.
            if (!skipLock)
                return Contains(key);

            // Without an enterprise cache (before Init), every tier reports absent, including the
            // file store.
            if (wCache == null)
                return false;
            if (memCacheForObjectsThatNeverExpire.ContainsKey(key.ToString()))
                return true;

            bool wContains = false;

            // An entry whose weak reference has been collected counts as absent here. The lookup
            // then falls through to the enterprise cache and the file store.
            if (itemsThatShouldBeInMemory.ContainsKey(key))
            {
                if (itemsThatShouldBeInMemory[key].IsAlive)
                {
                    wContains = true;
                }
            }
            if (!wContains)
                wContains = wCache.Contains(key.ToString());
            if (!wContains)
                wContains = EncryptedDataStore.Exists(key);
            return wContains;
        }

        /// <summary>
        /// This contains returns if the cache or encrypted file datastore has this index
        /// </summary>
        /// <param name="key">matching wCache.Add(index)parameter</param>
        /// <returns></returns>
        public bool Contains(object key)
        {
            lck.EnterReadLock();
            try
            {
                return Contains(key, true);
            }
            finally
            {
                lck.ExitReadLock();
            }
        }

        /// <summary>
        /// Removes all entries with this key
        /// </summary>
        /// <param name="key">matching wCache.Add(index, value)index parameter</param>
        void Remove(object key, bool skipLock)
        {
            // If skipLock is false, Remove(key) runs under its own write lock, and then execution
            // continues here and does the same work again without the lock. Because of this, the
            // early return that Contains and Get have does not hold in this method.
            if (!skipLock)
                Remove(key);
            if (wCache == null)
                return;
            if (inMemoryCopyOfMSCache.ContainsKey(key.ToString()))
            {
                inMemoryCopyOfMSCache.Remove(key.ToString());
                lastObjectAccess.Remove(key.ToString());
            }
            if (wCache.Contains(key.ToString()))
                wCache.Remove(key.ToString());
            if (itemsThatShouldBeInMemory.ContainsKey(key))
            {
                itemsThatShouldBeInMemory.Remove(key);
            }
            if (EncryptedDataStore.Exists(key))
                EncryptedDataStore.Remove(key);

            // The never-expire entry is cleared last, through UpdateMemCache with null, so that
            // the persisted "memCache.NeverExpire" file is rewritten without this key.
            if (memCacheForObjectsThatNeverExpire.ContainsKey(key.ToString()))
            {
                UpdateMemCache(key, null);
            }
        }


        /// <summary>
        /// Removes all entries with this key
        /// </summary>
        /// <param name="key">matching wCache.Add(index, value)index parameter</param>
        public void Remove(object key)
        {
            lck.EnterWriteLock();
            try
            {
                Remove(key, true);
            }
            finally
            {
                lck.ExitWriteLock();
            }
        }

        /// <summary>
        /// If it is flushed, color scheme goes away.  Index Color schemes do not need to be restored because they are always stored.
        /// </summary>
        public void FlushIsolatedStorageOnly()
        {
            lck.EnterWriteLock();
            try
            {
                if (wCache != null)
                {
                    // The enterprise-cache tiers are cleared, but the never-expire dictionary and
                    // the encrypted file store are kept, so their values survive this flush.
                    inMemoryCopyOfMSCache = new Hashtable();
                    lastObjectAccess = new Dictionary<string, DateTime>();
                    wCache.Flush();
                    itemsThatShouldBeInMemory.Clear();
                }
            }
            finally
            {
                lck.ExitWriteLock();
            }
        }

        /// <summary>
        /// If it is flushed, color scheme goes away.  Index Color schemes do not need to be restored because they are always stored.
        /// </summary>
        public void Flush()
        {
            lck.EnterWriteLock();
            try
            {
                inMemoryCopyOfMSCache = new Hashtable();
                lastObjectAccess = new Dictionary<string, DateTime>();
                // Unlike FlushIsolatedStorageOnly, this has no wCache null check, so calling it
                // before Init throws NullReferenceException. The lock is still released in that
                // case.
                wCache.Flush();
                itemsThatShouldBeInMemory.Clear();
                memCacheForObjectsThatNeverExpire.Clear();
                EncryptedDataStore.EmptyCache();
            }
            finally
            {
                lck.ExitWriteLock();
            }
        }

        /// <summary>
        /// Allows easy access of data from the cache.<para />
        /// returns null if index not found
        /// </summary>
        /// <param name="index">object used as index</param>
        /// <returns></returns>
        object Get(object index, bool skipLock)
        {
            if (!skipLock)
                return Get(index);
            if (wCache == null)
                return null;
            if (index == null)
                return null;
            // Every lookup, including misses, is recorded for the startup list, even before the
            // value is known to exist.
            LogStartupAccess(index);
            if (memCacheForObjectsThatNeverExpire.ContainsKey(index.ToString()))
                return memCacheForObjectsThatNeverExpire[index.ToString()];//--will be null if strings with same key get stored in isolated storage


            #region START can we find object in memory?

            /* This is high-performance code intended to keep the smallest objects & the most used objects in memory */
            if (itemsThatShouldBeInMemory.ContainsKey(index))
            {
                WeakReference weakRef = itemsThatShouldBeInMemory[index];
                if (weakRef.IsAlive)
                {
                    // A weak-reference hit is logged a second time. Because prevRequests skips
                    // duplicate keys, this has no further effect.
                    LogStartupAccess(index);

                    return weakRef.Target;
                }
            }

            // if the cache was refresh in less than 50 seconds do return the object
            // from the memory cache. This will not work if we store the
            // object in IsolatedStorage, since that object will be removed and then readded every 50 seconds
            if (lastObjectAccess.ContainsKey(index.ToString()))
            {
                DateTime objLastAccessed = lastObjectAccess[index.ToString()];
                TimeSpan ts = DateTime.Now.Subtract(objLastAccessed);
                // Example: a value read 49.9 seconds ago comes from the in-memory copy, and one
                // read 50 seconds ago goes back to the enterprise cache. The copy is looked up by
                // the raw index object, while the timestamp uses the string key, so a non-string
                // index that has a timestamp can return null here.
                if (ts.TotalSeconds < 50)
                {
                    return inMemoryCopyOfMSCache[index];
                }
            }
            #endregion END can we find object in memory?

            object t = null;
            if (wCache.Contains(index.ToString()))
            {
                t = wCache[index.ToString()];
                // The timestamp is written under the upgradeable lock, which one Get holds at a time.
                lastObjectAccess[index.ToString()] = DateTime.Now;
                #region LISTEN FOR LOCAL CHANGES
                /* LISTEN FOR POSSIBLE CACHE CHANGES */
                if (t != null)
                {
                    ListenForChanges(index, t);

                    return t;
                }
                #endregion LISTEN FOR LOCAL CHANGES

            }
            if (EncryptedDataStore.Exists(index))
            {
                long size = 0;

                t = EncryptedDataStore.ReadEncFile(index, out size);
                // A value read back from the file store is pushed into the in-memory tiers, so
                // later reads skip the file.
                StoreInIsolatedStorage(index, t);
            }


            return t;
        }

        /// <summary>
        /// Allows easy access of data from the cache.<para />
        /// returns null if index not found
        /// </summary>
        /// <param name="index">object used as index</param>
        /// <returns></returns>
        object Get(object index)
        {
            // Upgradeable, as in Add: a read also writes the shared tiers and may store the startup list.
            lck.EnterUpgradeableReadLock();
            try
            {
                return Get(index, true);
            }
            finally
            {
                lck.ExitUpgradeableReadLock();
            }
        }


        /// <summary>
        /// Second Indexer @brief The ACC suite has cache to improve speed and stored in IsolatedStorage to maintain data between sessions. 
        /// When the smallest of data is accessed, it is stored in memory in the first indexer.  
        /// To associate Color Schemes with IndexObjects, all object types are kept in isolated storage in xml files.<para />The reason for this separation 
        /// is that the owners of the indexing data need to be able to personalize their data.  
        /// iUsability has a special color scheme assigned and that color scheme should only be visible when that iUsability contains an IndexObject
        /// with a name of "iUsability" i.e. This should not be tied to the index, but rather the index name. 
        /// Since the index name is held with the IndexObject, an auxiliary data file is used to 
        /// store other IndexObject properties so that all IndexObject properties can be restored and associated with the color scheme.
        /// DataTables are stored less cleanly (sadly);
        /// In the case of DataTables, we keep a cache in memory of all tables loaded and also a cache of a 
        /// binary format which will be used instead of loading from the XML
        /// </summary>
        /// <param name="index">accession code to get the value assigned when stored.</param>
        /// <returns>
        /// null if not found
        /// </returns>
        public object this[object index]
        {
            get { return Get(index); }
            set { SetValue(index, value); }
        }

        /// <summary>
        /// This call is used to store something to the cache.<para/>                                
        /// "ObjectInfo.DataDictionary.DataDictionaryTable" is used for passing DataTables and DataSets
        /// from the user Interface. (see below where looking for this accession code)
        /// </summary>
        /// <param name="index">the index being assigned</param>
        /// <param name="value">the object being stored. This object (if it is a DataTable) can be retrieved via the same index using the FillTable call with a User Interface</param>
        /// <seealso cref="StringCollection"/>
        /// <seealso cref="Velneto.CaptureContext.UI.FillTable(String,DataTable)method"/>
        /// <seealso cref="Velneto.CaptureContext.Interfaces.ProductContext.GlobalInputCCAppData"/>
        /// <seealso cref="SimpleCache.Get(object wIndex)"/>
        private void SetValue(object index, object value, bool skipLock)
        {
            // As in Remove, when skipLock is false this stores the value under the write lock and
            // then stores it again without the lock.
            if (!skipLock)
                SetValue(index, value);

            if (wCache == null)
                return;

            // Storing null deletes the key from every tier. Nothing new is stored.
            if (value == null)
            {
                //--if it exists with nulls from before then do clean it out
                if (Contains(index, true))
                {
                    Remove(index,true);
                }
            }
            if (value != null)
            {
                // Keys ending in R2I_CACHE_SUFFIX never go to the never-expire dictionary or the
                // encrypted file store. Those values live only in the in-memory tiers.
                if (((value is string && ((string)value).Length < MAX_SMALL_OBJECT_SIZE) || (value is DateTime)) &&
                    !index.ToString().EndsWith(R2I_CACHE_SUFFIX))
                {
                    UpdateMemCache(index, value);
                }
                else
                {
                    if (!index.ToString().EndsWith(R2I_CACHE_SUFFIX))
                    {
                        EncryptedDataStore.StoreEncFile(index, value, MAX_SMALL_OBJECT_SIZE);
                    }
                    // This clears any earlier never-expire entry so that the small-value tier
                    // cannot shadow the new large value in Get.
                    if (memCacheForObjectsThatNeverExpire.ContainsKey(index.ToString()))
                        UpdateMemCache(index, null);
                    StoreInIsolatedStorage(index, value);

                }

            }
        }

        /// <summary>
        /// This call is used to store something to the cache.<para/>                                
        /// "ObjectInfo.DataDictionary.DataDictionaryTable" is used for passing DataTables and DataSets
        /// from the user Interface. (see below where looking for this accession code)
        /// </summary>
        /// <param name="index">the index being assigned</param>
        /// <param name="value">the object being stored. This object (if it is a DataTable) can be retrieved via the same index using the FillTable call with a User Interface</param>
        /// <seealso cref="StringCollection"/>
        /// <seealso cref="Velneto.CaptureContext.UI.FillTable(String,DataTable)method"/>
        /// <seealso cref="Velneto.CaptureContext.Interfaces.ProductContext.GlobalInputCCAppData"/>
        /// <seealso cref="SimpleCache.Get(object wIndex)"/>
        void SetValue(object index, object value)
        {
            lck.EnterWriteLock();
            try
            {
                SetValue(index, value, true);
            }
            finally
            {
                lck.ExitWriteLock();
            }
        }

        /// <summary>
        /// Stores an object in the items that never expire
        /// </summary>
        /// <param name="index">string key</param>
        /// <param name="v">object to store (must be serializable)</param>
        private void UpdateMemCache(object index, object v)
        {
            try
            {
                if (wCache == null)
                    return;

                // A key moving into the never-expire dictionary is first removed from the other
                // tiers. That Remove also calls back here with null when the key is already in the
                // dictionary, and that call rewrites the persisted file. The catch only rethrows,
                // so exceptions propagate unchanged.
                if (wCache.Contains(index.ToString()) || EncryptedDataStore.Exists(index))
                    Remove(index, true);
            }
            catch
            {
                throw;
            }
            if (v == null && memCacheForObjectsThatNeverExpire.ContainsKey(index.ToString()))
                memCacheForObjectsThatNeverExpire.Remove(index.ToString());
            else if (v != null)
            {
                #region START Make Datatables more efficient to send
                // Binary remoting format is set on the caller's own DataSet or DataTable object,
                // not on a copy.
                if (v is DataSet)
                {
                    ((DataSet)v).RemotingFormat = SerializationFormat.Binary;
                }
                if (v is DataTable)
                {
                    ((DataTable)v).RemotingFormat = SerializationFormat.Binary;
                }
                #endregion END Make Datatables more efficient to send

                memCacheForObjectsThatNeverExpire[index.ToString()] = v;
                ListenForChanges(index, v);
            }
            // The whole dictionary is persisted on every change, including removals, so Init can
            // reload it. Every value must therefore be serializable by the file store.
            EncryptedDataStore.StoreEncFile("memCache.NeverExpire", memCacheForObjectsThatNeverExpire, -1);

        }

        /// <summary>
        /// stores to the M$ cache and the Encrypted cache
        /// </summary>
        /// <param name="index"></param>
        /// <param name="v"></param>
        private void StoreInIsolatedStorage(object index, object v)
        {
            if (wCache == null)
                return;
            #region START Hold Objects In Memory For Performance Improvement
            if (itemsThatShouldBeInMemory.ContainsKey(index))
            {
                WeakReference old = itemsThatShouldBeInMemory[index];

                // The weak reference is replaced only when the target is gone or is a different
                // object. Storing the same instance again keeps the existing reference.
                if (!old.IsAlive || old.Target != v)
                {
                    itemsThatShouldBeInMemory.Remove(index);
                    itemsThatShouldBeInMemory[index] = new WeakReference(v);
                }
            }
            else
            {
                itemsThatShouldBeInMemory[index] = new WeakReference(v);
            }

            object o = prevListen[index];
            WeakReference oldReference = o as WeakReference;
            if (oldReference != null && oldReference.IsAlive)
            {
                // The hold on the previously stored object for this key is released before the new
                // one is held, so each key keeps at most one object held.
                HoldObjectInMemory.Release(oldReference.Target);
            }
            // The key is matched case-insensitively. Keys containing "DDLBASED" are passed 15 to
            // HoldObject, and all other keys are passed 6.
            if (index.ToString().ToUpper().Contains("DDLBASED"))
                HoldObjectInMemory.HoldObject(15, v);
            else
                HoldObjectInMemory.HoldObject(6, v);
            ListenForChanges(index, v);
            // prevListen must be updated after ListenForChanges, because ListenForChanges compares
            // against the previous object stored under this key.
            prevListen[index] = new WeakReference(v);
            #endregion END Hold Objects In Memory For Performance Improvement
        }


        /// <summary>
        /// Stops listening for changes on the tables of the previously stored version of a DataSet,
        /// and listens on the tables of the DataSet being stored, so edits to them are rejected.
        /// </summary>
        /// <param name="index">cache key</param>
        /// <param name="value">the object being stored</param>
        private void ListenForChanges(object index, object value)
        {
            // This key is excluded from listener handling.
            if (index.ToString().Equals("ApplicationUser.PrevLogin"))
            {
            }
            else if (value is System.Data.DataSet)
            {
                DataSet wDataSet = (DataSet)value;
                object oldValue = prevListen[index];
                WeakReference oldReference = oldValue as WeakReference;
                if (oldReference != null && oldReference.IsAlive)
                {
                    DataSet oldDs = oldReference.Target as DataSet;

                    // The same DataSet stored again keeps its handlers.
                    if (oldDs != null && oldDs == wDataSet)
                        return;
                    if (oldDs != null)
                    {
                        // The previous DataSet under this key is let go and may be edited again.
                        foreach (DataTable dt in oldDs.Tables)
                        {
                            dt.RowChanging -= new DataRowChangeEventHandler(dt_RowChanging);
                            dt.RowDeleting -= new DataRowChangeEventHandler(dt_RowDeleting);
                            dt.TableClearing -= new DataTableClearEventHandler(dt_TableClearing);
                            dt.TableNewRow -= new DataTableNewRowEventHandler(dt_TableNewRow);
                        }
                    }
                }
                foreach (DataTable dt in wDataSet.Tables)
                {
                    dt.RowChanging += new DataRowChangeEventHandler(dt_RowChanging);
                    dt.RowDeleting += new DataRowChangeEventHandler(dt_RowDeleting);
                    dt.TableClearing += new DataTableClearEventHandler(dt_TableClearing);
                    dt.TableNewRow += new DataTableNewRowEventHandler(dt_TableNewRow);
                }
            }

        }

        void dt_TableNewRow(object sender, DataTableNewRowEventArgs e)
        {
            // These handlers throw to reject any edit to a cached table whose events they are
            // attached to.
            throw new Exception("Developers exception : " + e.Row.Table.TableName + ": row was added when it should not");
        }

        void dt_TableClearing(object sender, DataTableClearEventArgs e)
        {
            throw new Exception("Developers exception : " + e.Table.TableName + ": cleared when it should not");
        }

        void dt_RowDeleting(object sender, DataRowChangeEventArgs e)
        {
            throw new Exception("Developers exception : " + e.Row.Table.TableName + ": row deleted when it should not");
        }

        void dt_RowChanging(object sender, DataRowChangeEventArgs e)
        {
            throw new Exception("Developers exception : " + e.Row.Table.TableName + ": row was modified when it should not");
        }

        /// <summary>
        /// This function is to be called when the application begins logging.
        /// The startup time is measured (in SimpleCache.LogStartupAccess) and when the
        /// startu time is greater than 1500 seconds the logged keys are written
        /// to cache with index: "typical-STARTUP_OBJECTS".
        /// </summary>
        public static void StartStartupLog()
        {
            if (DtStart == DateTime.MaxValue)//--can only run once after a reset
                DtStart = DateTime.Now;
        }

        /// <summary>
        /// While waiting for the cytologists to load Capture Context, we are keeping track
        /// of what is being loaded so that eventually we can preemptively load the cache
        /// so that when the application starts we have most of the data that we need
        /// </summary>
        /// <param name="index"></param>
        void LogStartupAccess(object index)
        {
            lock (prevRequestsLock)
            {
                // prevRequests becomes null once the list has been written. From then on, nothing
                // more is recorded until a new instance is created.
                if (prevRequests == null || EncryptedDataStore.SuppressReadLog)
                    return;
                // The startup list's own key must not be recorded, or writing the list would add
                // itself to it.
                if (index != null && index.ToString() == "typical-STARTUP_OBJECTS")//--if you make changes to this, you may need to make the same changes to ClearPersistanceOnDirtyFilesNow
                {
                    return;
                }
                TimeSpan ts = DateTime.Now.Subtract(DtStart);
                // After 1500 seconds (25 minutes) of logging, the collected keys are written out.
                // The current key is not added.
                if (ts.TotalSeconds > 1500)
                {
                    //--write what is in there and then set prevRequests = null so that no more stuff goes in
                    WriteStartupAccessData();
                    return;
                }
                if (!prevRequests.Contains(index))
                {
                    prevRequests.Add(index, "");
                }
            }
        }
        /// <summary>
        /// **Developer Only** method @brief Developer only to allow for forcing the log to 
        /// be written. This will turn off the typical-STARTUP_OBJECTS.  This is recommended
        /// when Capture Context cannot startup because a schema change of 
        /// how the OD data is kept.
        /// </summary>
        /// <seealso cref="CaptureCore.InitDefaultData.ClearPersistanceOnDirtyFilesNow"/>
        public void WriteStartupAccessData()
        {
            //this method bypasses the LogStartupAccess

            lock (prevRequestsLock)
            {
                if (prevRequests != null && prevRequests.Count > 0)
                {
                    // The keys are copied into a List, so the stored value does not share state
                    // with the Hashtable that is discarded next.
                    List<object> keys = new List<object>();
                    foreach (object key in prevRequests.Keys)
                    {
                        keys.Add(key);
                    }

                    // This goes through the indexer and takes the write lock. From LogStartupAccess
                    // inside Get or Add, that upgrades the upgradeable lock the caller holds.
                    this["typical-STARTUP_OBJECTS"] = keys;
                    // Setting this to null stops any further recording, both in LogStartupAccess
                    // and in repeated calls to this method.
                    prevRequests = null;
                    Console.WriteLine("Typical Startup Objects Stored");
                }
            }
        }

        static object OurLock = new Object();

        static string prevUrlInstance = "";
        public static SimpleCache Init(string url)
        {
            lock (OurLock)
            {
                lck.EnterWriteLock();
                try
                {


                    // Calling Init again with the same url returns the existing instance
                    // unchanged. A new url flushes the old enterprise cache and replaces the
                    // instance, and references obtained earlier keep pointing at the old object.
                    if (!prevUrlInstance.Equals(url))
                    {
                        if (instance.wCache != null)
                        {
                            instance.wCache.Flush();
                            itemsThatShouldBeInMemory.Clear();
                            instance = new SimpleCache();
                        }
                        // On the first call, wCache is still null, so the static instance is
                        // reused and not replaced.
                        instance.wCache = OurCacheManager.GetInstance(url);
                        
                            //We shouldn't be reading anything off of the disk after this point (file all in memory)
                            EncryptedDataStore.LoadAllEncryptedFileToList();
                            long size;
                            object memCacheObj = EncryptedDataStore.ReadEncFile("memCache.NeverExpire", out size);
                            if (memCacheObj != null)
                            {
                                // Anything other than a Dictionary<string, object> is ignored, and
                                // the never-expire tier stays as it is.
                                if (memCacheObj is Dictionary<string, object>)
                                {
                                    instance.memCacheForObjectsThatNeverExpire = (Dictionary<string, object>)memCacheObj;
                                }
                            }
                        // prevUrlInstance is recorded only after a successful setup. If an
                        // exception is thrown above, the next call with the same url retries.
                        prevUrlInstance=url;                        
                    }

                    return instance;
                }
                finally
                {
                    lck.ExitWriteLock();
                }
            }
        }
        static SimpleCache instance = new SimpleCache();
        public static SimpleCache getInstance()
        {


            return instance;
        }

        public object GetData(string key)
        {
            return this[key];
        }

        /// <summary>
        /// if the object exists then this is ignored.
        /// Otherwise, this adds this to the cache and the isolated storage file
        /// </summary>
        /// <param name="key">key; for example ApplicationProperties</param>
        /// <param name="value">ApplicationProperties value</param>
        public void Add(object key, object value)
        {
            // A null key is ignored silently. The indexer would instead throw on index.ToString().
            if (key == null)
                return;
            try
            {
                // An upgradeable read lock allows the check and the write to happen as one step.
                // Only one thread can hold it at a time, so concurrent Add calls cannot both pass
                // the equality check.
                lck.EnterUpgradeableReadLock();
                object oldValue = Get(key, true);

                // The value is stored only when it differs by Equals. Storing a null value over an
                // existing key goes through SetValue and removes the key.
                if (oldValue != null && oldValue.Equals(value))
                    return;

                try
                {
                    lck.EnterWriteLock();

                    SetValue(key, value, true);
                }
                finally
                {
                    lck.ExitWriteLock();
                }
            }
            finally
            {
                lck.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// These entries go only to the enterprise cache and its in-memory copy, not to the
        /// encrypted file store. The object passed as p must be an ICacheItemRefreshAction or null,
        /// or the cast throws.
        /// </summary>
        public void Add(string wCacheID, object o, CacheItemPriority cacheItemPriority, object p, AbsoluteTime absoluteTime)
        {
            lck.EnterWriteLock();
            try
            {


                if (wCache == null)
                    return;
                wCache.Add(wCacheID, o, cacheItemPriority, (ICacheItemRefreshAction)p, absoluteTime);
                inMemoryCopyOfMSCache[wCacheID] = o;
                // Setting the timestamp lets Get serve the in-memory copy for the next 50 seconds.
                lastObjectAccess[wCacheID] = DateTime.Now;
            }
            finally
            {
                lck.ExitWriteLock();
            }
        }

        public ArrayList GetAllKeys()
        {
            var keys = new ArrayList(); 
            lck.EnterReadLock();
            try
            {
                
                    // The list holds never-expire keys and file-store keys. Entries only in the
                    // enterprise cache are not listed, and a key in both tiers can appear twice.
                    keys.AddRange(memCacheForObjectsThatNeverExpire.Keys);
                    keys.AddRange(EncryptedDataStore.GetAllKeys());
                return keys;
            }
            finally
            {
                lck.ExitReadLock();
            }
            
        }

        public void RemoveAllThatStartWith(string prefix, params object[] toExclude)
        {
            List<string> excluded = new List<string>();
            // Every excluded item must be a string, or the foreach cast throws
            // InvalidCastException.
            foreach (string excludedKey in toExclude)
            {
                excluded.Add(excludedKey);
            }
            // The keys are collected under a read lock that is released before the write lock is
            // taken. A key added in between is not removed.
            ArrayList all = GetAllKeys();
            lck.EnterWriteLock();
            try
            {
                foreach (var key in all)
                {
                    // A null key would throw at this ToString call, before the null check on the
                    // next line.
                    if (excluded.Contains(key.ToString()))
                        continue;
                    if (key != null && key.ToString().StartsWith(prefix))
                    {
                        Remove(key.ToString(),true);
                    }
                }
            }
            finally
            {
                lck.ExitWriteLock();
            }
        }
    }
}
