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

        /// <summary>
        /// A tabular model; kept as the database's TabularMode, which the cube's queries read.
        /// </summary>
        public bool IsTabularMode
        {
            get { return Database.TabularMode; }
            set { Database.TabularMode = value; }
        }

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

        /// <summary>Processing takes all rows rather than those the column filters keep.</summary>
        public bool ProcessAllData = true;

        /// <summary>The language of the names of the time dimensions.</summary>
        public int DateLanguage;
    }
}
