/*
 * Designer page base that fills a cascade of drop-down lists (data source, database, cube and
 * perspective) for choosing a cube. Subclasses must override the four list properties, which
 * otherwise throw. PrepareDataMenu drives the chain in order. LoadDataSources builds the permitted
 * source list on its own connection. LoadDatabases picks the first source that answers and returns
 * its open shared connection. LoadCubes and LoadPerspectives then reuse that connection and the
 * current selections before it is closed. Site configuration can pin a single source, database or
 * cube and disable the matching list.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using RenmeDor;
using RenmeDor.Adapter;
using RenmeDor.DataLayer;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Adapter.StdInterface.Analytics;
using RenmeDor.UniversalData;
using RenmeDor.UniversalData.Analytics;
using RenmeDor.UniversalData.Common;
using RenmeDor.UniversalData.Interface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Template;
using RenmeDor.OEMObjectModel;
using RenmeDor.UIFramework.CubeDesigner;
using AnalyzerExportInterface;

namespace RenmeDor
{
    public class CDSProvider : RenmeDor.Designer
    {
        /// <summary>
        /// Holds the lower-cased adapter type prefix of the last source LoadDatabases tried;
        /// PrepareDataMenu reads it to decide whether perspectives load. Empty until LoadDatabases
        /// runs.
        /// </summary>
        protected string datasrcType = String.Empty;

        public CDSProvider()
            :base()
        {

        }

        public override int ReportId
        {
            get
            {
                // Kept in ViewState so it survives postbacks; -1 means no report id was set.
                object obj = ViewState["ReportId"];
                if (obj != null)
                {
                    return (int)obj;
                }
                return -1;
            }
            set
            {
                ViewState["ReportId"] = value;
            }
        }

        public override bool DesignMode
        {
            get
            {
                // True only when the query string action is exactly create (case-sensitive); a
                // missing action gives false.
                object action = Request.QueryString["action"];
                if (action == null)
                {
                    return false;
                }
                return action.ToString().Equals("create");
            }
        }

        /// <summary>
        /// Data source drop down list.
        /// </summary>
        protected virtual DropDownList DataSourceDropDown
        {
            // Every Load method uses these lists, so a subclass that leaves one un-overridden
            // fails on first use.
            get
            {
                throw new NotImplementedException("Please assign DataSource DropDownList.");
            }
        }

        /// <summary>
        /// Databases drop down list.
        /// </summary>
        protected virtual DropDownList DatabaseDropDown
        {
            get
            {
                throw new NotImplementedException("Please assign Databsae DropDownList.");
            }
        }

        /// <summary>
        /// Cubes drop down list.
        /// </summary>
        protected virtual DropDownList CubeDropDown
        {
            get
            {
                throw new NotImplementedException("Please assign Cube DropDownList.");
            }
        }

        /// <summary>
        /// Perspectives drop down list.
        /// </summary>
        protected virtual DropDownList PerspectiveDropDown
        {
            get
            {
                throw new NotImplementedException("Please assign Perspective DropDownList.");
            }
        }

        /// <summary>
        /// Load data sources in drop down list.
        /// </summary>
        /// <returns>False if the drop down list is empty.</returns>
        protected bool LoadDataSources()
        {
            OleDbConnection cn = null;
            try
            {
                // Used only for listing sources and checking permissions, and closed in finally;
                // it is separate from the adapter connection LoadDatabases opens.
                cn = AllocConnection();

                // Each Triplet holds the source id in First, its display name in Second and its
                // owner id in Third.
                ArrayList dataSources = DataCenter.GetDataSources(cn, this.CurrentSession.Profile.Id);
                DataSourceDropDown.Items.Clear();
                foreach (Triplet dataSource in dataSources)
                {
                    int dataSourceId = (int)dataSource.First;
                    int dataSourceOwner = (int)dataSource.Third;
                    DataSource ds = DataCenter.GetDataSource(this, dataSourceId);

                    // Exclude available data sources in RecycleBin.
                    if (GOC.IsDescendFrom(dataSourceId, typeof(DataLayer.DataSource), Folder.RecycleBinId, cn))
                    {
                        continue;
                    }

                    // Filter out unauthorized datasources.
                    if (!this.IsReportAdmin && dataSourceOwner != this.CurrentSession.Profile.Id && !this.IsFullControl)
                    {
                        Permission p = GOC.GetUserPermissions(this.CurrentSession.Profile, dataSourceId, typeof(DataSource), cn);
                        // A source is kept if the user may execute it, or may write it while
                        // IsConfigFullControl is true; for example, Execute No with Write Yes and
                        // config full control false drops it.
                        if (p.Execute != PermissionState.Yes 
                            && ( p.Write != PermissionState.Yes || this.IsConfigFullControl == false ) )
                        {
                            continue;
                        }
                    }

                    DataSourceDropDown.Items.Add(new ListItem(dataSource.Second.ToString(), dataSource.First.ToString()));
                    // In single-data-source mode only the first permitted source is listed, and
                    // the user cannot change it.
                    if (GOC.SiteConfiguration.IsOneDataSource)
                    {
                        DataSourceDropDown.Enabled = false;
                        break;
                    }
                }

                // An empty list makes PrepareDataMenu throw the no-data-source error.
                if (DataSourceDropDown.Items.Count == 0)
                {
                    return false;
                }

                return true;
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }

        /// <summary>
        /// Load databases according to data source drop down.
        /// Return the adapter connection if any.
        /// </summary>
        protected SharedConnection LoadDatabases()
        {
            // With no sources there is no connection to return; PrepareDataMenu only calls here
            // after LoadDataSources returned true.
            if (DataSourceDropDown.Items.Count == 0)
            {
                return null;
            }

            bool success = false;
            Exception exLast = null;
            SharedConnection cnAdp = null;
            // Sources are tried in list order and the first that yields its database list wins; if
            // the first throws and the second succeeds, the second becomes selected and its
            // connection is returned.
            foreach (ListItem item in DataSourceDropDown.Items)
            {
                try
                {
                    int dataSourceId = Int32.Parse(item.Value);
                    DataSource dataSource = DataCenter.GetDataSource(this, dataSourceId);
                    AdapterRegistry adapter = DataCenter.GetAdapterRegistry(this, dataSource.SourceType);
                    datasrcType = adapter.TypenamePrefix.ToLower();

                    if (cnAdp == null)
                    {
                        cnAdp = new SharedConnection(dataSourceId, String.Empty);
                    }
                    else
                    {
                        // The previous source's connection is closed before it is replaced, so at
                        // most one shared connection is open at a time.
                        cnAdp.Close();
                        cnAdp = new SharedConnection(dataSourceId, String.Empty);
                    }
                    DatabaseDropDown.Items.Clear();
                    // With a fixed database name, the list shows only that name (or nothing if the
                    // server lacks it) and is disabled.
                    string fixedDBName = GOC.SiteConfiguration.FixedASDBName;
                    if (!string.IsNullOrEmpty(fixedDBName))
                    {
                        DatabaseDropDown.Enabled = false;
                    }

                    foreach (string databaseName in DataCenter.GetDatabases(cnAdp.Connection, this, dataSourceId))
                    {
                        // Only enables the fixed database if FixedASDBName is set. Else enables all databases.
                        if (string.IsNullOrEmpty(fixedDBName) || databaseName == fixedDBName)
                        {
                            DatabaseDropDown.Items.Add(new ListItem(databaseName, databaseName));
                        }
                    }

                    // Selecting the working source matters because LoadCubes and LoadPerspectives
                    // read DataSourceDropDown.SelectedValue.
                    DataSourceDropDown.SelectedIndex = DataSourceDropDown.Items.IndexOf(item);
                    success = true;
                    break;
                }
                catch (Exception ex)
                {
                    exLast = ex;
                }
            }

            // If every source failed, the last shared connection is closed and only the last error
            // is rethrown. If there were no failures to record, the result is simply returned.
            if (!success && exLast != null)
            {
                if (cnAdp != null)
                {
                    cnAdp.Close();
                }
                throw exLast;
            }

            // The caller owns the returned connection and must close it.
            return cnAdp;
        }

        /// <summary>
        /// Load cubes according to data source and database drop down.
        /// </summary>
        protected void LoadCubes(IDbConnection cn)
        {
            // Returns silently when an earlier list is empty, leaving the cube list unchanged.
            if (DataSourceDropDown.Items.Count == 0 || DatabaseDropDown.Items.Count == 0)
            {
                return;
            }

            CubeDropDown.Items.Clear();

            // Only enables the fixed cube if FixedCubeName is set. Else enables all cubes.
            string fixedCubeName = GOC.SiteConfiguration.FixedCubeName;
            // With a fixed cube name, the list is disabled and keeps only the cube whose value
            // matches it.
            if (!string.IsNullOrEmpty(fixedCubeName))
            {
                CubeDropDown.Enabled = false;
            }

            // Each cube array gives the display text at index 0 and the value at index 1; the
            // fixed-name match is made against the value.
            foreach (string[] cube in DataCenter.GetCubes(cn, this, Int32.Parse(DataSourceDropDown.SelectedValue), DatabaseDropDown.SelectedValue))
            {
                if (string.IsNullOrEmpty(fixedCubeName) || cube[1] == fixedCubeName)
                {
                    CubeDropDown.Items.Add(new ListItem(cube[0], cube[1]));
                }
            }
        }

        /// <summary>
        /// Base on the adapter object passed is, load perspectives from the source Cube.
        /// </summary>
        protected void LoadPerspectives(IDbConnection cn)
        {
            // Needs a selected source, database and cube, so it must run after LoadCubes;
            // otherwise the perspective list is left untouched.
            if (DataSourceDropDown.Items.Count == 0 || DatabaseDropDown.Items.Count == 0 || CubeDropDown.Items.Count == 0)
            {
                return;
            }
            string[][] perspectives = DataCenter.GetPerspectives(
                cn,
                this,
                Int32.Parse(DataSourceDropDown.SelectedValue),
                DatabaseDropDown.SelectedValue,
                CubeDropDown.SelectedValue);

            PerspectiveDropDown.Items.Clear();
            foreach (string[] perspective in perspectives)
            {
                // Perspective arrays use the same text-then-value layout as cubes.
                PerspectiveDropDown.Items.Add(new ListItem(perspective[0], perspective[1]));
            }
        }

        /// <summary>
        /// Prepare data menu.
        /// </summary>
        protected void PrepareDataMenu()
        {
            // When SiteConfiguration.SL equals 13, no list is loaded at all.
            if (GOC.SiteConfiguration.SL == 13)
            {
                return;
            }

            if (this.LoadDataSources())
            {
                SharedConnection cn = null;
                try
                {
                    // Cannot return null here: the source list is non-empty, so LoadDatabases
                    // either returns a connection or rethrows the last failure.
                    cn = this.LoadDatabases();

                    LoadCubes(cn.Connection);

                    // HardCode SSAS2005
                    if ( this.datasrcType.Equals("yukon") || this.datasrcType.Equals("denali")
                        || this.datasrcType.Equals("denalitab") || this.datasrcType.Equals("azure") )
                    {
                        // Reached only for adapter prefixes yukon, denali, denalitab or azure;
                        // other types leave the perspective list untouched.
                        LoadPerspectives(cn.Connection);
                    }
                }
                finally
                {
                    // Closes the shared connection even when cube or perspective loading throws.
                    if (cn != null)
                    {
                        cn.Close();
                    }
                }
            }
            else
            {
                // The message is the translated _noDataSrc key, which with the default Translate
                // is the key itself.
                throw new Exception(Translate("_noDataSrc"));
            }
        }

        /// <summary>
        /// Interface for translate calling, do nothing.
        /// </summary>
        protected virtual string Translate(string key)
        {
            // Returns the key unchanged by default; a subclass overrides it to supply localized
            // text.
            return key;
        }
    }
}
