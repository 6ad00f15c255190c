// Stand-in for Analysis Services: the cube data read from cubes.xml (databases, cubes, hierarchies,
// measures and facts), the model that the schema rowsets and the MDX evaluator of this folder use.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// A database of the cube data file.
    /// </summary>
    internal sealed class OlapDatabase
    {
        public string Name;
        public string Description;
        public List<OlapCube> Cubes = new List<OlapCube>();

        /// <summary>
        /// Reads the databases of a cube data document.
        /// </summary>
        public static List<OlapDatabase> Read(XDocument doc)
        {
            List<OlapDatabase> databases = new List<OlapDatabase>();
            foreach (XElement db in doc.Root.Elements("Database"))
            {
                OlapDatabase database = new OlapDatabase { Name = Attr(db, "Name"), Description = Attr(db, "Description") };
                foreach (XElement cube in db.Elements("Cube"))
                {
                    database.Cubes.Add(OlapCube.Read(db, cube));
                }
                databases.Add(database);
            }
            return databases;
        }

        internal static string Attr(XElement e, string name)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? string.Empty : a.Value;
        }
    }

    /// <summary>
    /// A cube: its hierarchies (one a dimension), measures and leaf facts.
    /// </summary>
    internal sealed class OlapCube
    {
        public string Name;
        public List<OlapHierarchy> Hierarchies = new List<OlapHierarchy>();
        public List<OlapMeasure> Measures = new List<OlapMeasure>();
        public List<OlapFact> Facts = new List<OlapFact>();
        public List<KeyValuePair<string, string>> Kpis = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The hierarchy of the named dimension, or null.
        /// </summary>
        public OlapHierarchy FindDimension(string name)
        {
            return Hierarchies.FirstOrDefault(h => string.Equals(h.Dimension, name, StringComparison.OrdinalIgnoreCase));
        }

        public OlapMeasure FindMeasure(string name)
        {
            return Measures.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a cube; its dimensions are its own Dimension elements and those of the database
        /// that its Dimensions attribute names.
        /// </summary>
        public static OlapCube Read(XElement db, XElement e)
        {
            OlapCube cube = new OlapCube { Name = OlapDatabase.Attr(e, "Name") };
            foreach (string dim in OlapDatabase.Attr(e, "Dimensions").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XElement de = db.Elements("Dimension").FirstOrDefault(d => OlapDatabase.Attr(d, "Name") == dim.Trim());
                if (de == null)
                {
                    throw new AdomdErrorResponseException(string.Format("The cube '{0}' names the dimension '{1}', which its database does not hold.", cube.Name, dim.Trim()));
                }
                cube.Hierarchies.Add(OlapHierarchy.Read(de));
            }
            foreach (XElement de in e.Elements("Dimension"))
            {
                cube.Hierarchies.Add(OlapHierarchy.Read(de));
            }
            foreach (XElement me in e.Elements("Measure"))
            {
                OlapMeasure measure = new OlapMeasure
                {
                    Name = OlapDatabase.Attr(me, "Name"),
                    Column = OlapDatabase.Attr(me, "Column"),
                    Aggregate = OlapDatabase.Attr(me, "Aggregate"),
                    FormatString = OlapDatabase.Attr(me, "FormatString")
                };
                measure.Member = new OlapMember { Name = measure.Name, UniqueName = "[Measures]." + OlapMember.Quote(measure.Name), Measure = measure };
                cube.Measures.Add(measure);
            }
            cube.Kpis.AddRange(e.Elements("Kpi").Select(k => new KeyValuePair<string, string>(OlapDatabase.Attr(k, "Name"), OlapDatabase.Attr(k, "Caption"))));
            foreach (XElement fe in e.Elements("Fact"))
            {
                OlapFact fact = new OlapFact { Values = new double?[cube.Measures.Count] };
                foreach (OlapHierarchy h in cube.Hierarchies)
                {
                    string name = OlapDatabase.Attr(fe, XmlConvert.EncodeLocalName(h.Dimension));
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    OlapMember m = h.Find(name);
                    if (m == null)
                    {
                        throw new AdomdErrorResponseException(string.Format("A fact of the cube '{0}' names the member '{1}', which the dimension '{2}' does not hold.", cube.Name, name, h.Dimension));
                    }
                    fact.Members[h] = m;
                }
                for (int i = 0; i < cube.Measures.Count; i++)
                {
                    string value = OlapDatabase.Attr(fe, cube.Measures[i].Column);
                    if (value.Length > 0)
                    {
                        fact.Values[i] = double.Parse(value, CultureInfo.InvariantCulture);
                    }
                }
                cube.Facts.Add(fact);
            }
            return cube;
        }
    }

    /// <summary>
    /// The one hierarchy of a dimension, with an All member on top.
    /// </summary>
    internal sealed class OlapHierarchy
    {
        public string Dimension;
        public string Name;
        public bool IsTime;
        public List<string> Levels = new List<string> { "(All)" };
        public List<string> LevelTypes = new List<string> { "All" };
        public OlapMember All;
        public List<OlapMember> Members = new List<OlapMember>();

        public string DimensionUniqueName { get { return OlapMember.Quote(Dimension); } }

        public string UniqueName { get { return DimensionUniqueName + "." + OlapMember.Quote(Name); } }

        public string LevelUniqueName(int depth)
        {
            return UniqueName + "." + OlapMember.Quote(Levels[depth]);
        }

        /// <summary>
        /// The member of that name, or null.
        /// </summary>
        public OlapMember Find(string name)
        {
            return Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static OlapHierarchy Read(XElement e)
        {
            OlapHierarchy h = new OlapHierarchy { Dimension = OlapDatabase.Attr(e, "Name") };
            h.Name = OlapDatabase.Attr(e, "Hierarchy").Length > 0 ? OlapDatabase.Attr(e, "Hierarchy") : h.Dimension;
            h.IsTime = OlapDatabase.Attr(e, "Type") == "Time";
            h.Levels.AddRange(e.Elements("Level").Select(l => OlapDatabase.Attr(l, "Name")));
            h.LevelTypes.AddRange(e.Elements("Level").Select(l => OlapDatabase.Attr(l, "Type")));
            h.All = new OlapMember { Name = "All", UniqueName = h.UniqueName + ".[All]", Hierarchy = h };
            h.Members.Add(h.All);
            h.AddChildren(h.All, e);
            return h;
        }

        private void AddChildren(OlapMember parent, XElement e)
        {
            foreach (XElement me in e.Elements("Member"))
            {
                string name = OlapDatabase.Attr(me, "Name");
                OlapMember m = new OlapMember { Name = name, UniqueName = UniqueName + ".&" + OlapMember.Quote(name), Depth = parent.Depth + 1, Parent = parent, Hierarchy = this };
                if (m.Depth >= Levels.Count)
                {
                    throw new AdomdErrorResponseException(string.Format("The member '{0}' of the dimension '{1}' lies below its last level.", name, Dimension));
                }
                parent.Children.Add(m);
                Members.Add(m);
                AddChildren(m, me);
            }
        }
    }

    /// <summary>
    /// A member of a hierarchy, or a measure (Hierarchy null, Measure set).
    /// </summary>
    internal sealed class OlapMember
    {
        public string Name;
        public string UniqueName;
        public int Depth;
        public OlapMember Parent;
        public List<OlapMember> Children = new List<OlapMember>();
        public OlapHierarchy Hierarchy;
        public OlapMeasure Measure;

        public string LevelName
        {
            get { return Hierarchy == null ? "[Measures].[MeasuresLevel]" : Hierarchy.LevelUniqueName(Depth); }
        }

        /// <summary>
        /// True when this member is m or one of its ancestors.
        /// </summary>
        public bool Covers(OlapMember m)
        {
            for (; m != null; m = m.Parent)
            {
                if (m == this)
                {
                    return true;
                }
            }
            return false;
        }

        public static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }

    /// <summary>
    /// A measure and the way its leaf values aggregate.
    /// </summary>
    internal sealed class OlapMeasure
    {
        public string Name;
        public string Column;
        public string Aggregate;
        public string FormatString;
        public OlapMember Member;

        /// <summary>
        /// The aggregate of the values; null when there are none.
        /// </summary>
        public double? Compute(List<double> values)
        {
            if (values.Count == 0)
            {
                return null;
            }
            switch (Aggregate.ToLowerInvariant())
            {
                case "average":
                case "avg":
                    return values.Average();
                case "count":
                    return values.Count;
                case "min":
                    return values.Min();
                case "max":
                    return values.Max();
                default:
                    return values.Sum();
            }
        }

        public string Format(double? value)
        {
            return value == null ? string.Empty : value.Value.ToString(FormatString.Length > 0 ? FormatString : "G", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A fact row: one member of each dimension and a value of each measure.
    /// </summary>
    internal sealed class OlapFact
    {
        public Dictionary<OlapHierarchy, OlapMember> Members = new Dictionary<OlapHierarchy, OlapMember>();
        public double?[] Values;
    }
}
