using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A dimension of a part's query: a hierarchy of the cube ("Product.Category") or the
    /// measures ("Measures"), with its levels and the members it is filtered to.
    /// </summary>
    [Serializable]
    public class MdxDimension : IMdxDimension, ICloneable
    {
        public List<string> FilterMembers = new List<string>();
        public List<IMdxCreateMember> CalculatedMembers = new List<IMdxCreateMember>();

        public MdxDimension()
        {
            Levels = new MdxLevelCollection();
        }

        /// <summary>
        /// The query dimension of a schema hierarchy, one level per level of the hierarchy.
        /// </summary>
        public MdxDimension(Dimension schema) : this()
        {
            Name = schema.Name;
            Caption = schema.Caption;
            FullName = "[" + schema.Name.Replace(".", "].[") + "]";
            foreach (Level l in schema.Levels)
            {
                string name = l.Name.Substring(l.Name.LastIndexOf(".[") + 2).TrimEnd(']');
                Levels.Add(new MdxLevel { Name = name, Caption = l.Caption, Dimension = this });
            }
        }

        public string Name { get; set; }

        public string FullName { get; set; }

        public string Caption { get; set; }

        public MdxLevelCollection Levels { get; private set; }

        public IEnumerable<IMdxCreateMember> CreateMembers
        {
            get { return CalculatedMembers; }
        }

        public ICollection SelectableMembers
        {
            get { return new string[0]; }
        }

        public ICollection SelectedMembers
        {
            get { return FilterMembers; }
        }

        public ICollection SlicedMembers
        {
            get { return FilterMembers; }
        }

        public bool IsSingleFilter { get; set; }

        public int FilteredLevel { get; set; }

        public void ClearFilter()
        {
            FilterMembers.Clear();
            IsSingleFilter = false;
        }

        /// <summary>
        /// A deep copy: levels, their groups and the filter.
        /// </summary>
        public object Clone()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// A level of a query dimension with the custom groups defined on it.
    /// </summary>
    [Serializable]
    public class MdxLevel : IMdxLevel
    {
        private readonly List<IGroupItem> groupItems = new List<IGroupItem>();
        private readonly Hashtable groupHashes = new Hashtable();

        public string Name { get; set; }

        public string Caption { get; set; }

        public bool IsRealMeasure { get; set; }

        public IMdxCreateMember LinkedCreateMember { get; set; }

        public IMdxDimension Dimension { get; set; }

        public IList<IGroupItem> GroupItems
        {
            get { return groupItems; }
        }

        public Hashtable GroupHashes
        {
            get { return groupHashes; }
        }

        public string FullName { get; set; }
    }

    /// <summary>
    /// A member of a query dimension's level.
    /// </summary>
    [Serializable]
    public class MdxMember : IMdxMember
    {
        public string UniqueName = string.Empty;

        public IMdxLevel Level { get; set; }
    }
}
