using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// How a table's source columns differ from the table's: the columns added, removed and of
    /// another type; Conflicts names the fact view's columns that processing the changes removes.
    /// </summary>
    [Serializable]
    public class SchemaChanges
    {
        public string EntityName;
        public bool Changed;
        public List<string> Added = new List<string>();
        public List<string> Removed = new List<string>();
        public List<string> TypeChanged = new List<string>();
        public List<string> Conflicts = new List<string>();

        /// <summary>The source's columns as read.</summary>
        [XmlIgnore]
        public List<EntityColumn> NewColumns = new List<EntityColumn>();
    }

    /// <summary>
    /// The schema changes of the tables of one source (GroupIndex; -1 for a single table).
    /// </summary>
    public class GroupSchemaChanges
    {
        public int GroupIndex;
        public List<SchemaChanges> Changes = new List<SchemaChanges>();
    }
}
