using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The paging and hierarchy settings of a grid part, kept before an export changes them.
    /// </summary>
    public class AnalyzerBackupParam
    {
        private static readonly string[] Names = { "ColumnsPerPage", "RowsPerPage", "LeadingSpace", "BreakHierarchy" };
        private readonly object[] values = new object[Names.Length];

        public AnalyzerBackupParam(ObjectProxy proxy)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                values[i] = proxy[Names[i]];
            }
        }

        public void Save(DashboardComponent component)
        {
            Save(new ObjectProxy(component));
        }

        /// <summary>
        /// Writes the kept settings back (those the part has).
        /// </summary>
        public void Save(ObjectProxy proxy)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                if (values[i] != null)
                {
                    proxy[Names[i]] = values[i];
                }
            }
        }
    }
}
