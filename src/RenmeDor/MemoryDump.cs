/*
 * Builds a JSON snapshot of in-process state for diagnostics. Export gathers four sections: the
 * sorted application cache entries, then the session, async task and request tracker exports.
 * DumpObject turns each known type into a small summary object (ids, lengths, counts) instead of
 * its full contents, and recurses through DumpDictionary for nested hashtables, so the JSON
 * nesting mirrors the object graph. DumpList and DumpDictionary clear the lists handed to them
 * once converted. A failure while summarizing one object is written into that object's JSON rather
 * than stopping the dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenmeDor.DataLayer;
using System.Collections;
using Newtonsoft.Json.Linq;
using RenmeDor.Dashboard.StdInterface;
using System.Xml;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor
{
    public class MemoryDump
    {
        /// <summary>
        /// Returns null for null; otherwise "Type" is always the first property. Branches are
        /// tested in order and only the first match applies; unrecognised types yield just the type
        /// name. For example, 5 gives {"Type":"Int32","Value":5} and "abc" gives
        /// {"Type":"String","Length":3}, never the string's text.
        /// </summary>
        private JObject DumpObject(object o)
        {
            if (o == null)
                return null;
            JObject obj = new JObject();
            obj.Add("Type", o.GetType().Name);
            // On an exception, properties added before the failure stay, and Error and StackTrace
            // are appended to the same object.
            try
            {
                if (o is int)
                {
                    int num = (int)o;
                    obj.Add("Value", num);
                }
                else if (o is string)
                {
                    string n = (string)o;
                    obj.Add("Length", n.Length);
                }
                else if (o is bool)
                {
                    bool b = (bool)o;
                    obj.Add("Value", b);
                }
                else if (o is byte[])
                {
                    byte[] b = (byte[])o;
                    obj.Add("Length", b.Length);
                }
                else if (o is XmlDocument)
                {
                    XmlDocument x = (XmlDocument)o;
                    obj.Add("Length", x.OuterXml.Length);
                }
                else if (o is UserProfile)
                {
                    UserProfile p = (UserProfile)o;
                    obj.Add("Id", p.Id);
                    obj.Add("Company", p.Company);
                    obj.Add("UserName", p.UserName);
                    obj.Add("Description", p.Description);
                }
                else if (o is UserSession)
                {
                    UserSession s = (UserSession)o;
                    obj.Add("Id", s.SessionId);
                    if (s.TempInstances != null)
                    {
                        // DumpList clears the list it receives after converting it.
                        List<string> arr = MemoryDumpTool.GetList(s.TempInstances);
                        obj.Add("TempInstances", DumpList(arr));
                    }
                    if (s.Designers != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(s.Designers);
                        obj.Add("Designers", DumpDictionary(arr));
                    }
                    if (s.Reports != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(s.Reports);
                        obj.Add("Reports", DumpDictionary(arr));
                    }
                    if (s.AdditionalCubes != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(s.AdditionalCubes);
                        obj.Add("AdditionalCubes", DumpDictionary(arr));
                    }
                    if (s.DesignerUIState != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(s.DesignerUIState);
                        obj.Add("DesignerUIState", DumpDictionary(arr));
                    }
                }
                else if (o is Report)
                {
                    Report r = (Report)o;
                    obj.Add("Id", r.Id);
                    obj.Add("Name", r.Name);
                    obj.Add("CompanyId", r.CompanyId);
                    if (r.Definition != null)
                        obj.Add("DefinitionLength", r.Definition.Length);
                    if (r.Container != null)
                        obj.Add("Container", DumpObject(r.Container));
                }
                else if (o is DashboardContainer)
                {
                    DashboardContainer d = (DashboardContainer)o;
                    // The count goes through DumpObject, so it appears as a nested object carrying
                    // its type rather than as a bare value.
                    obj.Add("ComponentCount", DumpObject(d.ComponentCount));

                    if (d.BinarySnapshots != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(d.BinarySnapshots);
                        obj.Add("BinarySnapshots", DumpDictionary(arr));
                    }
                    if (d.BinaryBag != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(d.BinaryBag);
                        obj.Add("BinaryBag", DumpDictionary(arr));
                    }
                    if (d.ImageMaps != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(d.ImageMaps);
                        obj.Add("ImageMaps", DumpDictionary(arr));
                    }
                    if (d.RegisteredHtml != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(d.RegisteredHtml);
                        obj.Add("RegisteredHtml", DumpDictionary(arr));
                    }

                    // The array is attached before it is filled, so if enumerating the components
                    // throws, the components dumped so far still appear next to the Error entry.
                    JArray components = new JArray();
                    obj.Add("ComponentsInContainer", components);
                    foreach (DashboardComponent c in d.ComponentsInContainer)
                    {
                        components.Add(DumpObject(c));
                    }
                }
                else if (o is DashboardComponent)
                {
                    DashboardComponent c = (DashboardComponent)o;
                    obj.Add("Name", c.Name);
                    obj.Add("Caption", c.Caption);
                    // Reached only for objects that are also DashboardComponent, because this test
                    // sits inside that branch.
                    if (o is CubeBasedComponent)
                    {
                        CubeBasedComponent cc = (CubeBasedComponent)o;
                        if (cc.Filters != null)
                            foreach (IMdxDimension dim in cc.Filters)
                            {
                                // The counts are summed over the filter dimensions.
                                obj["SelectableMembers"] = ((int?)obj["SelectableMembers"] ?? 0) + dim.SelectableMembers.Count;
                                // The indexer is used instead of Add because Add would throw on
                                // the second dimension; with filter dimensions of 10 and 4
                                // selectable members the result is 14, and with no filters these
                                // keys are absent.
                                obj["SelectedMembers"] = ((int?)obj["SelectedMembers"] ?? 0) + dim.SelectedMembers.Count;
                                obj["SlicedMembers"] = ((int?)obj["SlicedMembers"] ?? 0) + dim.SlicedMembers.Count;
                            }
                    }
                }
                else if (o is GlobalCache)
                {
                    GlobalCache gc = (GlobalCache)o;
                    if (gc.TempInstances != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(gc.TempInstances);
                        obj.Add("TempInstances", DumpDictionary(arr));
                    }
                    if (gc.Profiles != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(gc.Profiles);
                        obj.Add("Profiles", DumpDictionary(arr));
                    }
                    if (gc.DataSources != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(gc.DataSources);
                        obj.Add("DataSources", DumpDictionary(arr));
                    }
                    if (gc.Folders != null)
                    {
                        var arr = MemoryDumpTool.GetHashtable(gc.Folders);
                        obj.Add("Folders", DumpDictionary(arr));
                    }
                }
                else if (o is Hashtable)
                {
                    // Hashtables get both an entry count and the dumped entries under Array.
                    var arr = MemoryDumpTool.GetHashtable((Hashtable)o);
                    obj.Add("Count", arr.Count);
                    obj.Add("Array", DumpDictionary(arr));
                }
            }
            catch (Exception ex)
            {
                obj.Add("Error", ex.Message);
                obj.Add("StackTrace", ex.StackTrace);
            }
            return obj;
        }

        /// <summary>
        /// Each string becomes {"Value": s}; the passed list is emptied after conversion.
        /// </summary>
        private JArray DumpList(List<String> list)
        {
            JArray arr = new JArray();
            foreach (string o in list)
            {
                JObject obj = new JObject();
                obj.Add("Value", o);
                arr.Add(obj);
            }
            list.Clear();
            return arr;
        }

        /// <summary>
        /// Keys are written via ToString; a Value property is added only when the entry value is
        /// non-null and DumpObject returns an object. Values that are hashtables or known
        /// containers recurse back through DumpObject.
        /// </summary>
        private JArray DumpDictionary(List<DictionaryEntry> list)
        {
            JArray arr = new JArray();
            foreach (DictionaryEntry entry in list)
            {
                JObject obj = new JObject();
                obj.Add("Key", entry.Key.ToString());
                if (entry.Value != null)
                {
                    JObject so = DumpObject(entry.Value);
                    if (so != null)
                        obj.Add("Value", so);
                }
                arr.Add(obj);
            }
            list.Clear();
            return arr;
        }

        private JArray ExportCache()
        {
            List<DictionaryEntry> cache = MemoryDumpTool.GetCache();
            // Sorting with the comparer from MemoryDumpTool fixes the order of cache entries in
            // the output.
            cache.Sort(MemoryDumpTool.GetComparer());
            return DumpDictionary(cache);
        }

        private JArray ExportSessions()
        {
            return SessionTracker.GetInstance().Export();
        }

        private JArray ExportAsyncTask()
        {
            return AsyncTaskTracker.GetInstance().Export();
        }

        private JArray ExportRequest()
        {
            return RequestTracker.GetInstance().Export();
        }

        public string Export()
        {
            JObject obj = new JObject {
                {"Cache", ExportCache()},
                {"Sessions", ExportSessions()},
                {"Tasks", ExportAsyncTask()},
                {"Requests", ExportRequest()}
            };
            // Newtonsoft's JObject.ToString() produces indented JSON with keys in the order Cache,
            // Sessions, Tasks, Requests.
            return obj.ToString();
        }
    }
}
