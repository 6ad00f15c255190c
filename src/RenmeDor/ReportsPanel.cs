using System.Web;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// Summary description for ReportsPanel.
    /// </summary>
    public abstract class ReportsPanel : DialogPage
    {
        /// <summary>
        /// Each panel supplies the component it edits.
        /// </summary>
        public abstract DashboardComponent Component { get; }
    }
}
