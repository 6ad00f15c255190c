// Stand-in for an Analysis Services server: its databases live in a cube data file (cubes.xml beside
// the assembly, or DataFile), read again whenever the file changes. Data packages write cubes here.

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// The cube data file that the stand-in server answers from.
    /// </summary>
    public static class AdomdServer
    {
        private static readonly object sync = new object();
        private static string loadedPath;
        private static DateTime loadedStamp;
        private static List<OlapDatabase> databases;

        /// <summary>
        /// The cube data file; null or empty means cubes.xml beside the assembly.
        /// </summary>
        public static string DataFile { get; set; }

        private static string FilePath
        {
            get
            {
                if (!string.IsNullOrEmpty(DataFile))
                {
                    return DataFile;
                }
                string folder = Path.GetDirectoryName(new Uri(typeof(AdomdConnection).Assembly.CodeBase).LocalPath);
                return Path.Combine(folder, "cubes.xml");
            }
        }

        /// <summary>
        /// Reads the cube data file.
        /// </summary>
        public static XDocument Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                throw new AdomdConnectionException(string.Format("A connection cannot be made: the cube data file '{0}' is missing.", path));
            }
            return XDocument.Load(path);
        }

        /// <summary>
        /// Writes the cube data file; the next query reads it again.
        /// </summary>
        public static void Save(XDocument doc)
        {
            lock (sync)
            {
                doc.Save(FilePath);
                databases = null;
            }
        }

        /// <summary>
        /// The databases of the file, read again when its path or time stamp changed.
        /// </summary>
        internal static List<OlapDatabase> Databases
        {
            get
            {
                lock (sync)
                {
                    string path = FilePath;
                    DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                    if (databases == null || path != loadedPath || stamp != loadedStamp)
                    {
                        databases = OlapDatabase.Read(Load());
                        loadedPath = path;
                        loadedStamp = stamp;
                    }
                    return databases;
                }
            }
        }
    }
}
