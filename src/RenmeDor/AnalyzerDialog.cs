/*
 * Base class for analysis dialog pages that reach a dashboard component through reflection instead
 * of typed calls. FindDimension looks up a dimension by name. FindMeasure and GetMeasureNames
 * build on it by asking for the dimension called Measures. The remaining methods pass a
 * restructure, a chart-refresh flag or a log step to the component by member name.
 */
using Microsoft.AnalysisServices.AdomdClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using UIControls;

namespace RenmeDor
{
    public class AnalyzerDialog : DialogPage
    {
        protected IMdxDimension FindDimension(DashboardComponent component, string name)
        {
            // A null component gives null instead of an exception, so FindMeasure returns null and
            // GetMeasureNames returns an empty array.
            if (component == null)
                return null;
            object result = Utility.InvokeMethod(component, component.GetType(), "FindDimension", new object[] { name });
            return result == null ? null : (IMdxDimension)result;
        }

        protected IMdxLevel FindMeasure(DashboardComponent component, string name)
        {
            IMdxDimension m_dim = FindDimension(component, "Measures");
            return m_dim == null ? null : m_dim.Levels[name];
        }

        protected string[] GetMeasureNames(DashboardComponent component)
        {
            List<string> mNames = new List<string>();
            IMdxDimension m_dim = FindDimension(component, "Measures");
            if (m_dim != null)
            {
                foreach (IMdxLevel l in m_dim.Levels)
                {
                    // Levels not flagged as real measures are left out of the list.
                    if (l.IsRealMeasure)
                        mNames.Add(l.Name);
                }
            }
            return mNames.ToArray();
        }

        protected void Restructure(DashboardComponent component, bool refreshMembers)
        {
            // This method has no null check, so component must be non-null here.
            Utility.InvokeMethod(component, component.GetType(), "Restructure", new object[] { refreshMembers });
        }

        protected void RefreshCharts(DashboardComponent component)
        {
            Utility.SetPropertyValue(component, component.GetType(), "RefreshCharts", true);
        }

        protected void LogStep(DashboardComponent component, string descKey)
        {
            Utility.InvokeMethod(component, "LogStep", new object[] { descKey });
        }
    }
}
