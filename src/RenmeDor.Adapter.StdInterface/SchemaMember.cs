using System;
using System.Collections;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A node of the schema tree: a measure, dimension, hierarchy, level, member or pattern. Schema
    /// objects carry their caption in Description and their name in Name; a cube member carries its
    /// name in Name and its unique name in Description.
    /// </summary>
    [Serializable]
    public class SchemaMember
    {
        public SchemaMemberType ClassType;
        public string ClassName = string.Empty;
        public string Description = string.Empty;
        public string Name = string.Empty;
        public string ParentName = string.Empty;
        public string Icon = string.Empty;
        public bool HasChildren;
        public string Hint = string.Empty;

        /// <summary>
        /// Extra flags of the node ("BadNode", "defaulthierarchy"); null when there are none.
        /// </summary>
        public Hashtable Properties;
    }
}
