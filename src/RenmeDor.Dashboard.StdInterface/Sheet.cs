using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A tab of a dashboard.
    /// </summary>
    [Serializable]
    public class Sheet
    {
        public int Id;
        public string Name = string.Empty;
        public int Color = 0xffffff;
        public bool Active;
        public bool RuntimeVisible = true;
        public bool SkipFromExportAll;
        /// <summary>The sheet's own export options, or null for the report's.</summary>
        public ExportOptions ExportSettings;

        /// <summary>
        /// The dashboard of the sheet (set when the dashboard is initialized).
        /// </summary>
        [NonSerialized] public DashboardContainer Container;

        /// <summary>
        /// The sheet as JSON for the user service: its id and name, and with includeComponents the
        /// JSON of its parts.
        /// </summary>
        public JToken ToJson(bool includeComponents)
        {
            JObject json = new JObject { { "Id", Id }, { "Name", Name } };
            if (includeComponents)
            {
                json.Add("Components", new JArray(Container.GetComponentsInSheet(this).Select(c => c.ToJson())));
            }
            return json;
        }
    }
}
