/*
 * Holds the data source id, catalog and cube name that say where a component reads, with a check
 * for the value that has none of them set.
 */
namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// The cube a dashboard component reads: data source, database (catalog) and cube.
    /// </summary>
    public struct ComponentDataSource
    {
        public static readonly ComponentDataSource Empty = new ComponentDataSource();

        public int DataSourceId;
        public string CatalogName;
        public string DataObjectName;

        public ComponentDataSource(int dataSourceId, string catalogName, string dataObjectName)
        {
            DataSourceId = dataSourceId;
            CatalogName = catalogName;
            DataObjectName = dataObjectName;
        }

        public bool IsEmpty
        {
            // Null and empty names count alike, so Empty and a value built as (0, "", "") both
            // report empty.
            get { return DataSourceId == 0 && string.IsNullOrEmpty(CatalogName) && string.IsNullOrEmpty(DataObjectName); }
        }
    }
}
