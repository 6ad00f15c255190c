using System;
using System.Collections.Generic;
using System.Linq;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// Shows the source of a cell dropped on it: the cell's members and the measures' values there.
    /// </summary>
    [Serializable]
    public class SourceViewer : CubeBasedComponent
    {
        public List<string> Members = new List<string>();

        /// <summary>
        /// Takes the cell "dataSourceId:database:cube:member,member…" (unique names; a measure
        /// among them picks it, else every measure shows).
        /// </summary>
        public void OnCellDropped(string cell)
        {
            string[] p = cell.Split(':');
            DataSourceId = int.Parse(p[0]);
            CatalogName = p[1];
            CubeName = p[2];
            Members = p[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).ToList();
        }

        public override string Render()
        {
            if (CubeName == string.Empty)
            {
                return base.Render();
            }
            List<string> measures = Members.Where(m => m.StartsWith("[Measures]")).ToList();
            return CubeHtml.Values(this, "source", measures.Count > 0 ? measures : new List<string> { "[Measures].Members" }, Members.Except(measures));
        }
    }
}
