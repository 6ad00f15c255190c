/*
 * Dialog page base whose subclasses must expose the dashboard component they work with.
 */
using RenmeDor.Dashboard.StdInterface;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace RenmeDor
{
    public abstract class HistoryPanel : DialogPage
    {
        public abstract DashboardComponent Component
        {
            get;
        }
    }
}
