using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The font sizes a report can be shown in.
    /// </summary>
    public static class ReportFont
    {
        public enum FontSize
        {
            Default,
            Medium,
            Large
        }

        /// <summary>
        /// Shows the dashboard in that font size.
        /// </summary>
        public static void setContainerFont(DashboardContainer container, FontSize size)
        {
            container.FontSize = (int)size;
        }
    }
}
