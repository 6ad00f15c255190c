using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Threading;
using System.Runtime.InteropServices;

namespace RenmeDor
{
    /// <summary>
    /// Diagnostic helpers that copy shared collections without locking. If another thread changes a
    /// collection mid-copy, the copy is retried.
    /// </summary>
    public class MemoryDumpTool
    {
        private static DictionaryEntryComparer comparer;

        /// <summary>
        /// Returns one cached comparer instance, created on the first call.
        /// </summary>
        public static DictionaryEntryComparer GetComparer()
        {
            if (comparer == null)
            {
                comparer = new DictionaryEntryComparer();
            }
            return comparer;
        }

        

        /// <summary>
        /// Safely get a list of Cache entries.
        /// This is a simple non-locking solution - we just need to be prepared for an exception
        /// to be thrown when some other client modifieds the state of the collection.
        /// In this situation an exception will be thrown and we'll just have to retry, either
        /// until it works (and we get back our display-only enumerator) or until a thread maximum
        /// is exceeded.
        /// Unfortunately cannot retry in the helper class. Downside is 
        /// the retry code needs to be added to anywhere the Cache/Hastable is being read.
        /// </summary>
        /// <returns>A list of DictionaryEntry objects, or null when the enumeration failed.</returns>
        private static List<DictionaryEntry> SafeGetCache()
        {
            List<DictionaryEntry> cacheEntries = new List<DictionaryEntry>();

            // Must run on a request thread, because HttpContext.Current is read before the try
            // block.
            System.Web.Caching.Cache cache = HttpContext.Current.Cache;

            try
            {
                // Transverses through the cache list elements
                foreach (object entry in cache)
                {
                    // Enumerating the Cache yields DictionaryEntry values as object, hence the
                    // cast.
                    cacheEntries.Add((DictionaryEntry)entry);
                }
            }
            catch (Exception ex)
            {
                // Null, not a partial list, signals failure so the caller retries. An empty list
                // means the cache really was empty.
                cacheEntries.Clear();
                cacheEntries = null;
            }

            return cacheEntries;
        }

        /// <summary>
        /// Retry loop for helper class
        /// </summary>
        /// <returns></returns>
        public static List<DictionaryEntry> GetCache()
        {
            // Up to 16 attempts with 500 ms sleeps. A sleep follows every failure, including the
            // last, so giving up costs about 8 seconds (16 × 500 ms) before null is returned.
            for (int i = 0; i < 16; i++)
            {
                List<DictionaryEntry> result = SafeGetCache();
                if (result != null)
                {
                    return result;
                }
                Thread.Sleep(500);
            }

            return null;
        }


        /// <summary>
        /// Safely get a list of Hashtable entries.
        /// This is a simple non-locking solution - we just need to be prepared for an exception
        /// to be thrown when some other client modifieds the state of the collection.
        /// In this situation an exception will be thrown and we'll just have to retry, either
        /// until it works (and we get back our display-only enumerator) or until a thread maximum
        /// is exceeded.
        /// Unfortunately cannot retry in the helper class. Downside is 
        /// the retry code needs to be added to anywhere the Cache/Hastable is being read.
        /// </summary>
        /// <param name="h">The Hashtable to enumerate.</param>
        /// <returns>A list of DictionaryEntry objects, or null when the enumeration failed.</returns>
        private static List<DictionaryEntry> SafeGetHashtable(Hashtable h)
            {
            List<DictionaryEntry> entries = new List<DictionaryEntry>();

            try
                {
                // Transverses through the cache list elements
                foreach (object entry in h)
                    {
                    entries.Add((DictionaryEntry)entry);
                    }
                }
            catch (Exception ex)
                {
                // Same signal as for the cache: null means retry, and an empty list is a real
                // result.
                entries.Clear();
                entries = null;
                }

            return entries;
            }

        public static List<DictionaryEntry> GetHashtable(Hashtable h)
            {
            // Retry loop for helper class
            for (int i = 0; i < 16; i++)
                {
                // Same budget as GetCache: 16 tries, 500 ms apart, then null.
                List<DictionaryEntry> result = SafeGetHashtable(h);
                if (result != null)
                    {
                    return result;
                    }
                Thread.Sleep(500);
                }

            return null;
            }


        /// <summary>
        /// A concurrent change makes the List enumerator throw, and GetList retries. A null list
        /// also throws inside the try, so GetList uses its whole budget and returns null.
        /// </summary>
        private static List<string> SafeGetList(List<string> h)
            {
            List<string> entries = new List<string>();

            try
                {
                // Transverses through the cache list elements
                foreach (string entry in h)
                    {
                    entries.Add(entry);
                    }
                }
            catch (Exception ex)
                {
                entries.Clear();
                entries = null;
                }

            return entries;
            }

        public static List<string> GetList(List<string> l)
            {
            // Retry loop for helper class
            for (int i = 0; i < 16; i++)
                {
                List<string> result = SafeGetList(l);
                if (result != null)
                    {
                    return result;
                    }
                Thread.Sleep(500);
                }

            return null;
            }



        public class DictionaryEntryComparer : IComparer<DictionaryEntry>
        {
            /// <summary>
            /// Orders entries by the simple type name of their values, using culture-sensitive
            /// CompareTo. For example, "DataSet" sorts before "String". If either value is null,
            /// the pair counts as equal.
            /// </summary>
            public int Compare(DictionaryEntry a, DictionaryEntry b)
            {
                if (a.Value != null && b.Value != null)
                {
                    string aType = a.Value.GetType().Name;
                    string bType = b.Value.GetType().Name;
                    return aType.CompareTo(bType);
                }
                return 0;
            }
        }
    }
}
