using System;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The options of a report export, sent to the exporter page as query fields.
    /// </summary>
    public class ExportOptions
    {
        public bool UseReportOption;
        public string EffectiveUserName = string.Empty;

        public ExportOptions()
        {
        }

        public ExportOptions(DashboardContainer container)
        {
            throw new NotImplementedException();
        }

        public string toURL()
        {
            throw new NotImplementedException();
        }
    }
}
