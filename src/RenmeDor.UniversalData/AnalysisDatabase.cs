using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using RenmeDor.Essential;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// A package's Analysis Services database and cube, on the server of the site's Analysis Services
    /// administration data source (the OLAP stand-in's cube data file).
    /// </summary>
    [Serializable]
    public class AnalysisDatabase : AnalysisObject
    {
        private static readonly object Sync = new object();

        public string ServerName = string.Empty;
        public AnalysisCube Cube = new AnalysisCube();

        /// <summary>
        /// The name the database has on the server.
        /// </summary>
        public string DatabaseName
        {
            get { return GetValidDatabaseName(Name); }
        }

        public string GetValidDatabaseName(string name)
        {
            return SSASString.GetSafeName(name);
        }

        public static bool Exists(string server, string database)
        {
            return FindDatabase(Load(server), database) != null;
        }

        /// <summary>
        /// Renames the database and its cube on the server as their OriginalName say they were renamed.
        /// </summary>
        public static void ApplyNameChanges(string server, AnalysisDatabase db)
        {
            Change(server, doc =>
            {
                XElement database = FindDatabase(doc, db.GetValidDatabaseName(string.IsNullOrEmpty(db.OriginalName) ? db.Name : db.OriginalName));
                if (database == null)
                {
                    return false;
                }
                database.SetAttributeValue("Name", db.DatabaseName);
                XElement cube = database.Elements("Cube").FirstOrDefault(c => (string)c.Attribute("Name") == (string.IsNullOrEmpty(db.Cube.OriginalName) ? db.Cube.Name : db.Cube.OriginalName));
                if (cube != null)
                {
                    cube.SetAttributeValue("Name", db.Cube.Name);
                }
                return true;
            });
        }

        /// <summary>
        /// Puts the database (replacing one of its name) on the server.
        /// </summary>
        internal void Deploy(XElement database)
        {
            Change(ServerName, doc =>
            {
                XElement old = FindDatabase(doc, DatabaseName);
                if (old != null)
                {
                    old.Remove();
                }
                doc.Root.Add(database);
                return true;
            });
        }

        /// <summary>
        /// Removes the database from the server, when it is there.
        /// </summary>
        internal void Delete()
        {
            Change(ServerName, doc =>
            {
                XElement database = FindDatabase(doc, DatabaseName);
                if (database != null)
                {
                    database.Remove();
                }
                return database != null;
            });
        }

        /// <summary>
        /// Sets the drillthrough columns of the deployed cube; false when the cube is not on the server.
        /// </summary>
        internal bool SetDrillthrough(IEnumerable<string> attributes, IEnumerable<string> measures)
        {
            bool found = false;
            Change(ServerName, doc =>
            {
                XElement database = FindDatabase(doc, DatabaseName);
                XElement cube = database == null ? null : database.Elements("Cube").FirstOrDefault(c => (string)c.Attribute("Name") == Cube.Name);
                if (cube == null)
                {
                    return false;
                }
                cube.Elements("Drillthrough").Remove();
                cube.AddFirst(new XElement("Drillthrough", new XAttribute("Attributes", string.Join(",", attributes)), new XAttribute("Measures", string.Join(",", measures))));
                return found = true;
            });
            return found;
        }

        private static XElement FindDatabase(XDocument doc, string name)
        {
            return doc.Root.Elements("Database").FirstOrDefault(d => string.Equals((string)d.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The server's cube data; the server must be one the OLAP client reaches.
        /// </summary>
        private static XDocument Load(string server)
        {
            using (AdomdConnection cn = new AdomdConnection("Data Source=" + server))
            {
                cn.Open();
            }
            return AdomdServer.Load();
        }

        private static void Change(string server, Func<XDocument, bool> change)
        {
            lock (Sync)
            {
                XDocument doc = Load(server);
                if (change(doc))
                {
                    AdomdServer.Save(doc);
                }
            }
        }
    }
}
