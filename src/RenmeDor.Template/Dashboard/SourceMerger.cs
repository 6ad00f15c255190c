using RenmeDor.Template.Client;
using RenmeDor.WebUI.WebParts.OLAP;

namespace RenmeDor.Template.Dashboard
{
    /// <summary>
    /// Brings the catalog's drill selection into a table built by a template: the selected measure
    /// joins the table's measures when it is not among them.
    /// </summary>
    public class SourceMerger
    {
        private readonly PivotTable _table;
        private readonly ClientSelection _selection;

        public SourceMerger(PivotTable table, ClientSelection selection)
        {
            _table = table;
            _selection = selection;
        }

        public void Merge()
        {
            Analyzer analyzer = (Analyzer)_table.Instance;
            string measure = _selection.Measure.StartsWith("[") ? _selection.Measure : "[Measures].[" + _selection.Measure + "]";
            if (!analyzer.Measures.Contains(measure))
            {
                analyzer.Measures.Add(measure);
                analyzer.Refresh();
            }
        }
    }
}
