using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A series chart: each series member shows its value (a measure's as bars) for the members of
    /// its series dimension.
    /// </summary>
    [Serializable]
    public class SeriesChart : CubeBasedComponent
    {
        public List<MdxSeriesMember> Series = new List<MdxSeriesMember>();
        public string SeriesHierarchy = string.Empty;

        /// <summary>
        /// An object dropped on the chart ("component:container:part:_:dataSourceId:database:cube:
        /// type:parent:name"), on the chart's cube or on a chart without one: a hierarchy (or
        /// attribute) becomes the series dimension of the members added after, a measure adds a
        /// member that shows it.
        /// </summary>
        public override bool ConsumeRequest(string command, string parameters)
        {
            string[] p = parameters.Split(':');
            if (p.Length < 10 || !command.StartsWith("append") || !UpdateCubeData(new[] { p[4], p[5], p[6] }))
            {
                return false;
            }
            if (p[7] == "measure")
            {
                MdxSeriesMember member = new MdxSeriesMember { Caption = p[9], SeriesDimension = SeriesHierarchy == string.Empty ? null : CreateDimension(SeriesHierarchy) };
                member.Value.Measure = p[9];
                Series.Add(member);
            }
            else
            {
                SeriesHierarchy = p[7] == "level" ? p[8] : p[9];
            }
            return true;
        }

        public override string Render()
        {
            if (Series.Count == 0)
            {
                return base.Render();
            }
            StringBuilder html = new StringBuilder().AppendFormat("<div id=\"{0}\" class=\"part series\"><div class=\"caption\">{1}</div>", ClientId, HttpUtility.HtmlEncode(Caption));
            foreach (MdxSeriesMember m in Series)
            {
                string value = m.Value.Type == ScorecardValueType.Measure ? m.Value.Measure : m.Value.Type == ScorecardValueType.KPI ? m.Value.KPI + " " + m.Value.KPIType : m.Value.MDX;
                html.AppendFormat("<div class=\"member {0}\">{1}: {2} by {3}", m.Size.ToString().ToLower(), HttpUtility.HtmlEncode(m.Caption), HttpUtility.HtmlEncode(value), m.SeriesDimension == null ? string.Empty : HttpUtility.HtmlEncode(m.SeriesDimension.FullName));
                if (m.Value.Type == ScorecardValueType.Measure && m.SeriesDimension != null)
                {
                    html.Append(CubeHtml.Bars(this, CubeHtml.MeasureName(m.Value.Measure), m.SeriesDimension.FullName + ".Children"));
                }
                html.Append("</div>");
            }
            return html.Append("</div>").ToString();
        }
    }
}
