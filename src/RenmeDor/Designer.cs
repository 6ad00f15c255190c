/*
 * Abstract designer page contract plus two static helpers that scan the components of a
 * container's current sheet by runtime type name: one picks a default component, the other flags
 * charts so their client script is set up again.
 */
namespace RenmeDor
{
    using RenmeDor.Dashboard.StdInterface;

    public abstract class Designer : BasePage 
	{
		public	abstract int ReportId 
		{
			get;
			set;
		}

		public abstract bool DesignMode
		{
			get;
		}

        public static void ReassignDefaultComponent(DashboardContainer container)
        {
            foreach (DashboardComponent c in container.ComponentsInCurrentSheet)
            {
                // Exact short type names are compared, so the first Analyzer, MetricsViewer or
                // ProcessDiagram in sheet order wins and subclasses with other names never match;
                // with none present DefaultComponent stays unchanged.
                if (c.GetType().Name == "Analyzer" || c.GetType().Name == "MetricsViewer" || c.GetType().Name == "ProcessDiagram")
                {
                    container.DefaultComponent = c;
                    break;
                }
            }
        }

        /// <summary>
        /// Go through every AnalyticChart in current workspace and set
        /// JustOpened = true; to initClientScript again.
        /// </summary>
        public static void InitCharts(DashboardContainer container)
        {
            foreach (DashboardComponent c in container.ComponentsInCurrentSheet)
            {
                if (c.GetType().Name.Equals("AnalyticChart"))
                {
                    Utility.SetPropertyValue(c, "JustOpened", true);
                }
            }
        }
	}
}
