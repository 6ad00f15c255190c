using System.Collections;
using System.Collections.Generic;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// What the new-package wizard does: make a package, import into an open one, or append a table
    /// to one of its sources.
    /// </summary>
    public enum InterMode
    {
        Create,
        Import,
        Append
    }

    /// <summary>
    /// The new-package wizard's state between its pages (kept in the session under its own id).
    /// </summary>
    public class IntermediateDefinition
    {
        public string AdapterId;
        public BaseAdapter Adapter;
        public InterMode Mode = InterMode.Create;
        public SqlInfo ServerInfo = new SqlInfo();

        /// <summary>
        /// Table previews by table name.
        /// </summary>
        public IDictionary Cache = new Hashtable();

        public List<DbEntity> Tables = new List<DbEntity>();
        public DataPackageDefV2 Package;
        public DataImporter Importer;
        public string SQLStatement;

        public bool ContainsEntity(DbEntity entity)
        {
            return Tables.Exists(t => t.IsSameSource(entity));
        }
    }
}
