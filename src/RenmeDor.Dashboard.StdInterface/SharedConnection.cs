using System;
using System.Data;
using Microsoft.AnalysisServices.AdomdClient;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.DataLayer;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A connection to the cube server of a repository data source, on one of its catalogs, with
    /// the schema reader of the source's adapter. The connection starts closed; the schema reader
    /// and ExecuteCellSet open it when needed, and Close (or Dispose) closes it.
    /// </summary>
    public class SharedConnection : IDisposable
    {
        /// <param name="catalogName">The catalog; empty means the data source's initial catalog.</param>
        public SharedConnection(int dataSourceId, string catalogName)
        {
            DataSource ds = LoadDataSource(dataSourceId);
            AdapterRegistry registry = (AdapterRegistry)GlobalCache.Current.SiteConfiguration.RegisteredAdapters[ds.SourceType.ToString()];
            if (registry == null)
            {
                throw new InvalidOperationException(string.Format("No adapter is registered for the source type {0} of the data source {1}.", ds.SourceType, dataSourceId));
            }
            SchemaReader = registry.AllocSchemaReader();
            string catalog = string.IsNullOrEmpty(catalogName) ? ds.InitialCatalog : catalogName;
            bool assertion = ds.CertType == CertificationType.CustomAssertion;
            ConnectionInfo = string.IsNullOrEmpty(ds.RefreshToken)
                ? SchemaReader.CreateConnectionInfo(ds.ServerName, catalog, ds.UserId, ds.Password, assertion)
                : SchemaReader.CreateConnectionInfo(ds.ServerName, catalog, ds.RefreshToken, assertion);
            Connection = new AdomdConnection(ConnectionInfo.ConnectionString);
        }

        public AdomdConnection Connection { get; private set; }

        public ConnectionInfo ConnectionInfo { get; private set; }

        public ISchemaReader SchemaReader { get; private set; }

        /// <summary>
        /// Runs an MDX statement on the connection, opening it when it is closed.
        /// </summary>
        public CellSet ExecuteCellSet(string mdx)
        {
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
            using (AdomdCommand cmd = new AdomdCommand(mdx, Connection))
            {
                return cmd.ExecuteCellSet();
            }
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The data source from the cache, loaded from the repository (and cached) when absent.
        /// </summary>
        private static DataSource LoadDataSource(int id)
        {
            DataSource ds = (DataSource)GlobalCache.Current.DataSources[id];
            if (ds != null)
            {
                return ds;
            }
            ds = new DataSource { Id = id, Connection = GlobalCache.Current.GetConnection() };
            try
            {
                if (!ds.Load())
                {
                    throw new InvalidOperationException(string.Format("The data source {0} does not exist.", id));
                }
            }
            finally
            {
                Utility.CloseConnection(ds.Connection);
            }
            GlobalCache.Current.DataSources[id] = ds;
            return ds;
        }
    }
}
