using System;
using System.Linq;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// A data package's definition as the repository keeps it (serialized): its Analysis Services
    /// database and where its staging database is (Relay).
    /// </summary>
    [Serializable]
    public class DataPackageDef
    {
        public AnalysisDatabase Database = new AnalysisDatabase();
        public bool IsTabularMode;
        public int DataSourceId;
        public bool Processed;
        public string LastErrorMessage;
        public SqlInfo Relay = new SqlInfo();
        public BaseAdapter Adapter;

        /// <summary>
        /// The repository id of the package, set when the package is loaded or written.
        /// </summary>
        internal int PackageId;

        /// <summary>
        /// When the cube was last processed.
        /// </summary>
        internal DateTime LastProcessed;

        /// <summary>
        /// Tells the deployed cube its drillthrough columns (Database.Cube's lists); true when it took
        /// them, so the definition is to be saved.
        /// </summary>
        public bool UpdateDrillthroughAction()
        {
            return Database.SetDrillthrough(Database.Cube.DrillthroughAttributes, Database.Cube.DrillthroughMeasures);
        }
    }
}
