/*
 * Describes which data source, database and cube a dashboard component reads, copied from the
 * dashboard's own ComponentDataSource into a serializable result.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// The cube a report component reads, as the OEM services show it.
    /// </summary>
    public class ComponentDataSource : BaseState
    {
        public ComponentDataSource()
        {
        }

        /// <summary>
        /// Maps CatalogName to DatabaseName and DataObjectName to CubeName.
        /// </summary>
        public ComponentDataSource(RenmeDor.Dashboard.StdInterface.ComponentDataSource cds)
        {
            DataSourceId = cds.DataSourceId;
            DatabaseName = cds.CatalogName;
            CubeName = cds.DataObjectName;
        }

        public ComponentDataSource(Exception e)
            : base(e)
        {
        }

        public int DataSourceId { get; set; }

        public string DatabaseName { get; set; }

        public string CubeName { get; set; }

        /// <summary>
        /// For example, DataSourceId 3, database "Db" and cube "Cube" give "3/Db/Cube".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}/{1}/{2}", DataSourceId, DatabaseName, CubeName);
        }
    }
}
