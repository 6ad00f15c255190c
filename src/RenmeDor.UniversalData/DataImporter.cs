using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    public delegate void ImportFinished();

    public enum ImporterStatus
    {
        Finished,
        Inititializing,
        Importing,
        Error
    }

    /// <summary>
    /// Copies the rows of a package's source tables into its staging database on a worker thread;
    /// callers poll it (XML-serialized) for its progress.
    /// </summary>
    public class DataImporter
    {
        public int PackageId;
        public string PackageName;
        public ImporterStatus Status = ImporterStatus.Inititializing;

        /// <summary>
        /// The state of processing the cube after the import; Finished when there is none to do.
        /// </summary>
        public ImporterStatus CubeStatus = ImporterStatus.Finished;

        public bool ErrorOCcurred;
        public string ErrorMessage;
        public string CubeException;
        public int TableCount;
        public int TablesImported;
        public long RowsImported;
        public string CurrentTable;

        /// <summary>
        /// Called when the import ends (also after an error); it then sets Status itself.
        /// </summary>
        [XmlIgnore]
        public ImportFinished OnImportFinished;

        private readonly DataPackageDefV2 _package;
        private readonly List<DbEntity> _tables;
        private readonly Action<DbEntity> _onTableImported;

        public DataImporter()
        {
        }

        internal DataImporter(DataPackageDefV2 package, List<DbEntity> tables, Action<DbEntity> onTableImported)
        {
            _package = package;
            _tables = tables;
            _onTableImported = onTableImported;
            TableCount = tables.Count;
        }

        /// <summary>
        /// Starts the import.
        /// </summary>
        public void Execute()
        {
            Thread worker = new Thread(Run);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Imports on the calling thread.
        /// </summary>
        internal void Run()
        {
            try
            {
                Status = ImporterStatus.Importing;
                _package.CreateTempDatabase();
                foreach (DbEntity table in _tables)
                {
                    CurrentTable = table.Name;
                    _package.ImportTable(table);
                    RowsImported += table.RowCount;
                    if (_onTableImported != null)
                    {
                        _onTableImported(table);
                    }
                    TablesImported++;
                }
                _package.NewlyImported = true;
            }
            catch (Exception ex)
            {
                ErrorOCcurred = true;
                ErrorMessage = _package.LastErrorMessage = ex.Message;
            }
            if (OnImportFinished != null)
            {
                OnImportFinished();
            }
            else
            {
                Status = ErrorOCcurred ? ImporterStatus.Error : ImporterStatus.Finished;
            }
        }
    }
}
