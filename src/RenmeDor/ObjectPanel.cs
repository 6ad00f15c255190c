/*
 * Requires dialog panels to expose the dashboard component they operate on.
 */
using System.Web;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    public abstract class ObjectPanel : DialogPage
    {
        public abstract DashboardComponent Component { get; }
    }
}
