/*
 * Dialog page base that requires each subclass to supply its dashboard component through a
 * read-only property.
 */
using System.Web.UI.WebControls;
using System.Web.UI;
using RenmeDor.Dashboard.StdInterface;
using Infragistics.WebUI.UltraWebNavigator;
using RenmeDor.Dashboard;
using System.Web;

namespace RenmeDor
{
    public abstract class InfoPanel : DialogPage
    {
        public abstract DashboardComponent Component
        {
            get;
        }
    }
}
