/*
 * Each analysis fills a setting's instances from one MDX query: the primary measure on columns and
 * the children of the primary attribute on rows. When the date hierarchy has a year level and a
 * positive range, the query is sliced to the last years. The members are then split around their
 * average value. Render runs no query and only lists the instances the last analysis left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.AnalysisServices.AdomdClient;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Template.Insight;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// The business insights of a report on one cube: each looks at a measure by the members of an
    /// attribute (over the last years of a time hierarchy) and finds the members above and below
    /// their average.
    /// </summary>
    [Serializable]
    public class BusinessInsight : CubeBasedComponent
    {
        public List<InsightSetting> Insights = new List<InsightSetting>();

        /// <summary>
        /// Analyses the insight of that id again (all of them for Guid.Empty).
        /// </summary>
        public void UpdateInsight(Guid id)
        {
            foreach (InsightSetting setting in Insights.Where(i => id == Guid.Empty || i.Id == id))
            {
                Analyze(setting);
            }
        }

        private void Analyze(InsightSetting setting)
        {
            // Clearing comes first, so a setting that cannot be analysed shows no old results.
            setting.Instances.Clear();
            if (setting.PrimaryMeasure == string.Empty || setting.PrimaryAttribute == string.Empty || CubeName == string.Empty)
            {
                return;
            }
            // The doubled braces give MDX set braces. Closing brackets in the measure name are
            // doubled, while the attribute and cube names are inserted as given.
            string mdx = string.Format("SELECT {{[Measures].[{0}]}} ON COLUMNS, {1}.CHILDREN ON ROWS FROM [{2}]", setting.PrimaryMeasure.Replace("]", "]]"), setting.PrimaryAttribute, CubeName);
            // This takes the first TimeYear level among the dimensions named like the date
            // hierarchy. If no such level is found, the query has no slicer.
            Level year = setting.Date == null ? null : LoadCubeSchema().Dimensions.Cast<RenmeDor.Adapter.StdInterface.Dimension>().Where(d => d.Name == setting.Date.Hierarchy)
                .SelectMany(d => d.Levels).FirstOrDefault(l => l.LevelType == Level.LevelTypes.TimeYear);
            if (year != null && setting.Date.Range > 0)
            {
                // TAIL keeps the last N year members, so Range 3 aggregates the measure over the
                // three latest years.
                mdx += string.Format(" WHERE (TAIL({0}.MEMBERS, {1}))", year.Name, setting.Date.Range);
            }
            CellSet cs;
            using (SharedConnection sc = new SharedConnection(DataSourceId, CatalogName))
            {
                cs = sc.ExecuteCellSet(mdx);
            }
            // Rows with an empty cell are dropped and count neither in the average nor in either
            // list. The remaining rows are sorted largest first.
            List<InsightDetail> details = Enumerable.Range(0, cs.Axes[1].Set.Tuples.Count).Where(r => cs.Cells[0, r].Value != null).Select(r => new InsightDetail
            {
                Value = Convert.ToDouble(cs.Cells[0, r].Value),
                Members = { new InsightMember { Caption = cs.Axes[1].Set.Tuples[r].Members[0].Caption, UniqueName = cs.Axes[1].Set.Tuples[r].Members[0].UniqueName } }
            }).OrderByDescending(d => d.Value).ToList();
            // For example, values 60, 20 and 10 average 30, so 60 goes above and 20 and 10 go
            // below. A value equal to the average counts as above.
            double average = details.Count == 0 ? 0 : details.Average(d => d.Value);
            setting.Instances.Add(new InsightInstance { Caption = "Above average", Details = details.Where(d => d.Value >= average).ToList() });
            setting.Instances.Add(new InsightInstance { Caption = "Below average", Details = details.Where(d => d.Value < average).ToList() });
        }

        public override string Render()
        {
            StringBuilder html = new StringBuilder().AppendFormat("<div id=\"{0}\" class=\"part insights\"><div class=\"caption\">{1}</div><ul>", ClientId, HttpUtility.HtmlEncode(Caption));
            foreach (InsightSetting setting in Insights)
            {
                html.AppendFormat("<li>{0}", HttpUtility.HtmlEncode(setting.Name));
                foreach (InsightInstance instance in setting.Instances)
                {
                    // Captions appear comma-separated, in descending value order, as the analysis
                    // sorted them.
                    html.AppendFormat("<div>{0}: {1}</div>", HttpUtility.HtmlEncode(instance.Caption), HttpUtility.HtmlEncode(string.Join(", ", instance.Details.SelectMany(d => d.Members).Select(m => m.Caption))));
                }
                html.Append("</li>");
            }
            return html.Append("</ul></div>").ToString();
        }
    }
}
