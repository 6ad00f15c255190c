/*
 * Fills an Infragistics UltraWebTree with nodes taken from a cube schema. Root folder nodes for
 * measures and dimensions, plus a user-defined members root when a dashboard component is
 * supplied, are filled by the Enum methods. Build and the Build...Only methods pick the flat path
 * (EnumMeasures/EnumDimensions) when the schema's runtime type name contains "SqlAs", and the
 * hierarchy and display-folder path otherwise. Every node added by these methods except
 * display-folder nodes carries a Tag code ("M", "D", "L", "MS", "DS", "UDS", "UD", or prefixed
 * forms such as "M:name") that marks its kind. Nodes are only ever appended to the shared _tree,
 * so repeated Build calls add further roots.
 */
using System;
using System.Collections;
using UIControls;
using Infragistics.WebUI.UltraWebNavigator;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor {
    /// <summary>
    /// Build a tree based on universe schema object.
    /// This class is used in report designers, dashboard designers, etc.
    /// </summary>
    public class SchemaTree {
        /// <summary>
        /// Target control; the root builders and EnumKPIs append to its top level and never clear
        /// it.
        /// </summary>
        private UltraWebTree _tree;
        private CubeSchema _schema;
        /// <summary>
        /// Optional; when null, Build adds no user-defined root and EnumCustomMeasures is not
        /// called.
        /// </summary>
        private DashboardComponent _source;
        /// <summary>
        /// Supplies the localized captions of the root nodes through GetResource.
        /// </summary>
        private ILanguageResource _languageProcessor;

        /// <summary>
        /// Constructor with ultra web tree control and cube schema object.
        /// </summary>
        /// <param name="tree"></param>
        /// <param name="schema"></param>
        /// <param name="source"></param>
        public SchemaTree(UltraWebTree tree, CubeSchema schema, DashboardComponent source, ILanguageResource lp) {
            _tree = tree;
            _schema = schema;
            _source = source;
            _languageProcessor = lp;
        }
        /// <summary>
        /// Sets the resource control name and language and calls BindResource before storing lp, so
        /// the root captions are read from that bound resource set.
        /// </summary>
        public SchemaTree(UltraWebTree tree, CubeSchema schema, DashboardComponent source, ILanguageResource lp,String currentLanguage) {
            _tree = tree;
            _schema = schema;
            _source = source;
            lp.UserControlName = "ASCustomMdxMeasure";
            lp.CurrentLanguage = currentLanguage;
            lp.BindResource();
            _languageProcessor = lp;
        }

        /// <summary>
        /// Flat path: adds one node per measure name in schema order, with no sorting and the plain
        /// tag "M".
        /// </summary>
        private void EnumMeasures(Node parentNode, string imageDir) {
            // With a non-empty imageDir the icon sits directly under imageDir, unlike the other
            // icons, which sit under imageDir/designer. For example, "img/x" gives
            // "img/x/measure.svg".
            string imgUrl = imageDir.Equals(string.Empty) ? "../../../images/measure.svg" : imageDir + "/measure.svg";

            foreach (string memberName in _schema.Measures) {
                Node node = new Node();
                node.Text = memberName;
                node.ImageUrl = imgUrl;
                node.Tag = "M";
                parentNode.Nodes.Add(node);
            }
        }

        /// <summary>
        /// Flat path: adds each dimension, then its levels beneath it; with attrOnly set,
        /// dimensions whose IsAttribute is false are skipped along with their levels.
        /// </summary>
        private void EnumDimensions(Node parentNode, bool attrOnly = false) {
            foreach (Dimension dim in _schema.Dimensions) {
                if (attrOnly && !dim.IsAttribute)
                    continue;

                Node node = new Node();
                node.Text = dim.Name;
                node.ImageUrl = "../../../images/dimension.svg";
                node.Tag = "D";
                parentNode.Nodes.Add(node);

                for (int i = 0; i < dim.Levels.Count; i++) {
                    Node lvlNode = new Node();
                    lvlNode.Text = dim.Levels[i].Name;
                    // The icon follows the level's position, so the third level (i = 2) gets
                    // l3.gif.
                    lvlNode.ImageUrl = string.Format("../../../images/designer/l{0}.gif", i + 1);
                    lvlNode.Tag = "L";
                    node.Nodes.Add(lvlNode);
                }
            }
        }

        /// <summary>
        /// Builds containers first, then places each measure in the first container that matches,
        /// then sorts inside the containers.
        /// </summary>
        private void EnumYukonMeasures(Node parentNode, string imageDir) {
            // Maps display-folder names to their nodes; Hashtable.Add throws if the same folder
            // name appears twice.
            System.Collections.Hashtable ht = new System.Collections.Hashtable();
            foreach (String folderName in _schema.MeasureDisplayFolders) {
                if (!folderName.Equals(string.Empty)) {
                    Node node = new Node();
                    node.Text = folderName;
                    node.ImageUrl = (imageDir.Equals(string.Empty) ? "../../../images/designer/dispfolder.gif" : imageDir + "/designer/dispfolder.gif");
                    parentNode.Nodes.Add(node);
                    ht.Add(folderName, node);
                }
            }

            System.Collections.Hashtable measureGroupsHt = new System.Collections.Hashtable();
            // Measure groups become containers only when no non-empty display folder exists;
            // otherwise measureGroupsHt stays empty and every group lookup below returns null.
            if (ht.Count == 0) {
                foreach (String groupName in _schema.MeasureGroups) {
                    if (!groupName.Equals(string.Empty)) {
                        Node node = new Node();
                        node.Text = groupName;
                        node.ImageUrl = (imageDir.Equals(string.Empty) ? "../../../images/measuregroup.svg" : imageDir + "/measuregroup.svg");
                        parentNode.Nodes.Add(node);
                        measureGroupsHt.Add(groupName, node);
                    }
                }
            }

            // Sorts the containers before any measures are added, so measures left at the parent
            // level are appended after them and are not re-sorted at that level.
            parentNode.Nodes.Sort(false, false);
            IComparer myComparer = new MeasureComparer();
            // Orders measures by caption, so measures added directly under the parent, which the
            // later sorts leave alone, still appear in caption order.
            _schema.MeasureObjects.Sort(myComparer);
            foreach (RenmeDor.Adapter.StdInterface.Measure member in _schema.MeasureObjects) {
                Node node = new Node();
                node.Text = member.Caption;
                node.Tag = string.Format("M:{0}", member.Name);
                node.ImageUrl = (imageDir.Equals(string.Empty) ? string.Format("../../../images/designer/{0}", member.Icon) : string.Format("{0}/designer/{1}", imageDir, member.Icon));
                // A Hashtable indexer returns null for a missing key, so a measure falls back from
                // its display folder to its group and then to the parent node.
                Node displayNode = (Node)ht[member.DisplayFolder];
                Node measureGroupNode = (Node)measureGroupsHt[member.GroupName];
                if (displayNode != null)
                    displayNode.Nodes.Add(node);
                else if (measureGroupNode != null)
                    measureGroupNode.Nodes.Add(node);
                else
                    parentNode.Nodes.Add(node);
            }

            // Sorts each container's children; measure nodes under the parent have no children, so
            // this does nothing for them.
            foreach (Node node in parentNode.Nodes)
                node.Nodes.Sort(false, false);
        }
        /// <summary>
        /// Adds KPI nodes at the tree's top level rather than under a root, tagging each with the
        /// bare KPI name.
        /// </summary>
        public void EnumKPIs() {
            foreach (KPI kpiMember in _schema.KPIs.Values) {
                Node node = new Node();
                node.Text = kpiMember.Caption;
                node.Tag = kpiMember.Name;
                node.ImageUrl = "../../../images/kpi.svg";
                _tree.Nodes.Add(node);
            }

            // Sorts the whole top level, which also reorders any root nodes added before this
            // call.
            _tree.Nodes.Sort(false, false);
        }

        /// <summary>
        /// Hierarchy path: one node per hierarchy, then folder nodes, then dimensions, each placed
        /// in its display folder or directly under the hierarchy, then their levels.
        /// </summary>
        private void EnumYukonDimensions(Node parentNode, bool attrOnly = false) {
            foreach (Hierarchy hierarchy in _schema.Hierarchies) {
                Node node = new Node();
                node.Text = hierarchy.Caption;
                node.Tag = string.Format("D:{0}", hierarchy.Name);
                node.ImageUrl = "../../../images/dimension.svg";
                parentNode.Nodes.Add(node);

                string[] displayFolders = hierarchy.DisplayFolders;
                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                foreach (string folder in displayFolders) {
                    Node folderNode = new Node();
                    folderNode.Text = folder;
                    folderNode.ImageUrl = "../../../images/folder.svg";
                    node.Nodes.Add(folderNode);
                    // A hierarchy listing the same folder twice makes Hashtable.Add throw.
                    ht.Add(folder, folderNode);
                }

                foreach (Dimension dim in hierarchy.Dimensions) {
                    if (attrOnly && !dim.IsAttribute) {
                        continue;
                    }

                    Node dimNode = new Node();
                    dimNode.Text = dim.Caption;
                    dimNode.Tag = string.Format("D:{0}", dim.Name);
                    dimNode.ImageUrl = "../../../images/designer/" + dim.Icon;
                    Node displayNode = (Node)ht[dim.DisplayFolder];

                    if (displayNode != null) {
                        displayNode.Nodes.Add(dimNode);
                        // Re-sorts the folder's children each time a dimension is added.
                        displayNode.Nodes.Sort(false, false);
                    } else
                        node.Nodes.Add(dimNode);

                    // Level icons are numbered in enumeration order before the sort below, so the
                    // second level keeps l2.gif even if sorting moves it.
                    int lvlIdx = 1;
                    foreach (Level lvlObj in dim.Levels) {
                        Node lvlNode = new Node();
                        lvlNode.Text = lvlObj.Caption;
                        lvlNode.Tag = string.Format("L:{0}", lvlObj.Name);
                        lvlNode.ImageUrl = string.Format("../../../images/designer/l{0}.gif", lvlIdx++);
                        dimNode.Nodes.Add(lvlNode);
                    }

                    dimNode.Nodes.Sort(false, false);
                }

                // Sorts the hierarchy's direct children, which include both folder nodes and
                // dimensions placed outside folders.
                node.Nodes.Sort(false, false);
            }
        }

        /// <summary>
        /// Builds a time-only view with no level nodes and no sorting. Hierarchies are kept only
        /// when they have a KeyAttribute and a time dimension with a level other than TimeYear.
        /// </summary>
        private void EnumYukonTimeDimensions(Node parentNode) {
            foreach (Hierarchy hierarchy in _schema.Hierarchies) {
                //Display only time hierarchy with keyattribute
                if (String.IsNullOrEmpty(hierarchy.KeyAttribute))
                    continue;

                // Uses the same test as the level count below, so every hierarchy that passes gets
                // at least one dimension node.
                if (!ContainsTimeChildren(hierarchy))
                    continue;

                Node node = new Node();
                node.Text = hierarchy.Caption;
                node.Tag = string.Format("D:{0}", hierarchy.Name);
                node.ImageUrl = "../../../images/dimension.svg";
                parentNode.Nodes.Add(node);

                // Folder nodes are created for every display folder, so a folder can stay empty
                // when it holds no qualifying time dimension.
                string[] displayFolders = hierarchy.DisplayFolders;
                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                foreach (string folder in displayFolders) {
                    Node folderNode = new Node();
                    folderNode.Text = folder;
                    folderNode.ImageUrl = "../../../images/folder.svg";
                    node.Nodes.Add(folderNode);
                    ht.Add(folder, folderNode);
                }

                foreach (Dimension dim in hierarchy.Dimensions) {
                    // Only time-typed dimensions are listed; attribute and other dimensions are
                    // dropped here.
                    if (dim.DimensionType != Dimension.DimensionTypes.Time)
                        continue;

                    // Counts non-year levels, so a time dimension whose levels are all TimeYear
                    // is left out.
                    int timeLevelCount = 0;
                    foreach (Level lvlObj in dim.Levels) {
                        if (lvlObj.LevelType != Level.LevelTypes.TimeYear) {
                            timeLevelCount++;
                        }
                    }
                    if (timeLevelCount == 0)
                        continue;

                    Node dimNode = new Node();
                    dimNode.Text = dim.Caption;
                    dimNode.Tag = string.Format("D:{0}", dim.Name);
                    dimNode.ImageUrl = "../../../images/designer/" + dim.Icon;
                    // Placed in its display folder if one matches; otherwise it goes directly
                    // under the hierarchy, with no sorting in either case.
                    Node displayNode = (Node)ht[dim.DisplayFolder];

                    if (displayNode != null) {
                        displayNode.Nodes.Add(dimNode);
                    } else
                        node.Nodes.Add(dimNode);
                }
            }
        }

        /// <summary>
        /// Returns true on the first time-typed dimension that has any level other than TimeYear,
        /// and false for a hierarchy with no dimensions.
        /// </summary>
        private bool ContainsTimeChildren(Hierarchy hierarchy) {
            // The loop stops at the first qualifying level; a time dimension with no levels never
            // matches.
            foreach (Dimension dim in hierarchy.Dimensions) {
                if (dim.DimensionType != Dimension.DimensionTypes.Time)
                    continue;

                foreach (Level lvlObj in dim.Levels) {
                    if (lvlObj.LevelType != Level.LevelTypes.TimeYear) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the calculated members of the source's "Measures" dimension under parentNode with
        /// tag "UD"; needs _source to be non-null, which Build checks before calling.
        /// </summary>
        private void EnumCustomMeasures(Node parentNode) {
            ObjectProxy sourceProxy = new ObjectProxy(_source);
            // FindDimension is invoked by name through ObjectProxy; a null result adds nothing,
            // while a result of another type makes the cast throw.
            IMdxDimension measuresDim = (IMdxDimension)sourceProxy.Invoke("FindDimension", new object[] { "Measures" });
            if (measuresDim != null) {
                foreach (IMdxCreateMember member in measuresDim.CreateMembers) {
                    Node node = new Node();
                    node.Text = member.Name;
                    node.ImageUrl = "../../../images/designer/calc.gif";
                    node.Tag = "UD";
                    parentNode.Nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// With an empty imageDir, the default relative folder icon is used.
        /// </summary>
        private Node AddMeasuresRoot(string imageDir) {
            Node measuresNode = new Node();
            measuresNode.Text = _languageProcessor.GetResource("_measures");
            measuresNode.ImageUrl = (imageDir.Equals(string.Empty) ? "../../../images/designer/folder.svg" : string.Format("{0}/designer/folder.svg", imageDir));
            measuresNode.Tag = "MS";
            _tree.Nodes.Add(measuresNode);
            return measuresNode;
        }

        /// <summary>
        /// Unlike the measures root, this root always uses the default icon path.
        /// </summary>
        private Node AddDimensionsRoot() {
            Node dimsNode = new Node();
            dimsNode.Text = _languageProcessor.GetResource("_dims");
            dimsNode.ImageUrl = "../../../images/designer/folder.svg";
            dimsNode.Tag = "DS";
            _tree.Nodes.Add(dimsNode);
            return dimsNode;
        }

        /// <summary>
        /// Build the whole tree
        /// </summary>
        public void Build() {
            Node measuresNode = AddMeasuresRoot(string.Empty);
            Node dimnsNode = AddDimensionsRoot();
            Node udmsNode = null;
            if (_source != null) {
                udmsNode = new Node();
                udmsNode.Text = _languageProcessor.GetResource("_udf");
                udmsNode.ImageUrl = "../../../images/designer/folder.svg";
                udmsNode.Tag = "UDS";
                _tree.Nodes.Add(udmsNode);
            }

            // A type named, for example, "SqlAsCubeSchema" takes the flat path; any other schema
            // type takes the hierarchy path.
            if (_schema.GetType().Name.IndexOf("SqlAs") >= 0) {
                EnumMeasures(measuresNode, string.Empty);
                EnumDimensions(dimnsNode);
            } else {
                EnumYukonMeasures(measuresNode, string.Empty);
                EnumYukonDimensions(dimnsNode);
            }

            if (_source != null)
                EnumCustomMeasures(udmsNode);

            measuresNode.Expand(false);
            dimnsNode.Expand(false);

            if (udmsNode != null)
                udmsNode.Expand(false);
        }

        /// <summary>
        /// Build measures only
        /// </summary>
        /// <param name="imageDir"></param>
        public void BuildMeasuresOnly(string imageDir) {
            // imageDir reaches both the root and its measure icons; unlike the other builders,
            // this one does not expand the root.
            Node measuresNode = AddMeasuresRoot(imageDir);

            if (_schema.GetType().Name.IndexOf("SqlAs") >= 0)
                EnumMeasures(measuresNode, imageDir);
            else
                EnumYukonMeasures(measuresNode, imageDir);
        }

        /// <summary>
        /// attrOnly is passed on to either path to leave out dimensions whose IsAttribute is false.
        /// </summary>
        public void BuildDimensionOnly(bool attrOnly = false) {
            Node dimnsNode = AddDimensionsRoot();

            if (_schema.GetType().Name.IndexOf("SqlAs") >= 0)
                EnumDimensions(dimnsNode, attrOnly);
            else
                EnumYukonDimensions(dimnsNode, attrOnly);

            dimnsNode.Expand(false);
        }

        /// <summary>
        /// Always uses the hierarchy-based time view, whatever the schema's type.
        /// </summary>
        public void BuildTimeDimensionOnly() {
            Node dimnsNode = AddDimensionsRoot();

            EnumYukonTimeDimensions(dimnsNode);

            dimnsNode.Expand(false);
        }

        /// <summary>
        /// Orders measures by Caption with string.CompareTo; a null argument compares equal to
        /// anything.
        /// </summary>
        public class MeasureComparer : IComparer {
            int IComparer.Compare(Object x, Object y) {
                if (x != null && y != null) {
                    var memberX = (RenmeDor.Adapter.StdInterface.Measure)x;
                    var memberY = (RenmeDor.Adapter.StdInterface.Measure)y;
                    return memberX.Caption.CompareTo(memberY.Caption);
                } else {
                    return 0;
                }

            }
        }

    }
}
