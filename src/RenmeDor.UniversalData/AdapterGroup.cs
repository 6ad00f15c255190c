using System;
using System.Collections.Generic;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// One source of a package (an adapter) and the tables taken from it.
    /// </summary>
    [Serializable]
    public class AdapterGroup
    {
        public BaseAdapter Adapter;
        public List<DbEntity> Entities = new List<DbEntity>();

        public DbEntity FindEntity(string name)
        {
            return Entities.Find(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Takes out of the list the tables this group holds already.
        /// </summary>
        public void RemoveDuplicate(List<DbEntity> entities)
        {
            entities.RemoveAll(e => Entities.Exists(mine => mine.IsSameSource(e)));
        }
    }
}
