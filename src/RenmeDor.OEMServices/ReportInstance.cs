using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A report opened on the server (a temp instance) for an OEM client.
    /// </summary>
    public class ReportInstance : BaseState
    {
        public ReportInstance()
        {
        }

        public ReportInstance(Exception e)
            : base(e)
        {
        }

        public ReportInstance(string id, int reportId)
        {
            Id = id;
            ReportId = reportId;
        }

        /// <summary>
        /// Key of the temp instance in GlobalCache.TempInstances.
        /// </summary>
        public string Id { get; set; }

        public int ReportId { get; set; }

        /// <summary>
        /// Client ids of the report's components.
        /// </summary>
        public string[] ComponentNames { get; set; }
    }
}
