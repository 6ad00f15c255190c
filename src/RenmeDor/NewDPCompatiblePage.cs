/*
 * Loads the data packages named in the "packageid" query string into session state. It fills
 * CurrentPackages with all of them and CurrentPackage when only one is loaded. A single id without
 * "load=true" reuses the package already stored in session under that id. Otherwise a connection
 * is opened and each package is loaded through LoadPackage. It also has helpers that fill a
 * definition's relay connection settings and look up a data source's server name.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;

using RenmeDor.DataLayer;
using RenmeDor.UniversalData;
using RenmeDor.UniversalData.Adapter;
using RenmeDor.Essential;
using System.Data.SqlClient;
using RenmeDor;

public class NewDPCompatiblePage : NewDPBasePage
{
    /// <summary>
    /// Set only by LoadDataPackage. It stays false on the path that reuses a package from session.
    /// </summary>
    private bool _batchMode;

    /// <summary>
    /// Fills def.Relay either from the site's current database config or from the package config's
    /// own temp database settings. In the second case, integrated authentication is the opposite of
    /// SqlAuthentication. The config is returned for the caller's further use.
    /// </summary>
    protected DataPackageConfig AssignConnectionInfo(DataPackageDef def)
    {
        DataPackageConfig config = DataPackageConfig.GetCurrent();
        if (config.TempDatabase.UseDefault)
        {
            RenmeDor.DBConfig cd = GOC.SiteConfiguration.CurrentDatabaseConfig;
            def.Relay.ServerName = cd.ServerName;
            def.Relay.IntegratedAuthentication = cd.IsSSPI;
            def.Relay.Username = cd.UserId;
            def.Relay.Password = cd.Password;
        }
        else
        {
            def.Relay.ServerName = config.TempDatabase.ServerName;
            def.Relay.IntegratedAuthentication = !config.TempDatabase.SqlAuthentication;
            def.Relay.Username = config.TempDatabase.SqlAdmin;
            def.Relay.Password = config.TempDatabase.SqlPassword;
        }
        return config;
    }

    /// <summary>
    /// Uses the caller's connection as given and throws when the data source cannot be loaded.
    /// </summary>
    protected string GetServerName(OleDbConnection cn, int dataSourceId)
    {
        DataSource _ds = new DataSource();
        _ds.Connection = cn;
        _ds.Id = dataSourceId;
        if (_ds.Load())
            return _ds.ServerName;
        throw new Exception("Unable to load Data Source.");
    }

    #region Public Properties

    protected bool BatchMode
    {
        get
        {
            return _batchMode;
        }
    }

    protected DataPackage CurrentPackage
    {
        get
        {
            return (DataPackage)Session["CurrentPackage"];
        }

        set
        {
            Session["CurrentPackage"] = value;
        }
    }

    protected List<DataPackage> CurrentPackages
    {
        get
        {
            List<DataPackage> packages = (List<DataPackage>)Session["CurrentPackages"];
            if (packages == null)
            {
                packages = new List<DataPackage>();
                Session["CurrentPackages"] = packages;
            }

            return packages;
        }
    }

    protected string BatchKey
    {
        get
        {
            return "__PackagesToModify";
        }
    }

    private bool NeedLoading
    {
        get
        {
            string load = Request.QueryString["load"];
            // bool.Parse accepts only "true" or "false", ignoring case, so "load=1" throws a
            // FormatException.
            return !string.IsNullOrEmpty(load) && bool.Parse(load);
        }
    }

    protected List<int> PackageIds
    {
        get
        {
            // Ids are separated by semicolons, so "3;7" gives [3, 7]. A missing value throws, and
            // a trailing ";" leaves an empty part that makes int.Parse throw.
            string pid = Request.QueryString["packageid"];
            if (string.IsNullOrEmpty(pid))
            {
                throw new Exception("No package id.");
            }

            string[] ids = pid.Split(';');
            List<int> pkgIds = new List<int>();
            foreach (string id in ids)
            {
                pkgIds.Add(int.Parse(id));
            }

            return pkgIds;
        }
    }

    #endregion

    #region Public Methods

    protected void LoadDataPackage()
    {
        List<int> pkgIds = this.PackageIds;
        List<DataPackage> pkgs = this.CurrentPackages;
        // The session list is shared across requests, so it is cleared first to drop packages from
        // an earlier load.
        pkgs.Clear();
        if (pkgIds.Count == 1 && !this.NeedLoading)
        {
            // The session key is the id as text: id 42 reads Session["42"]. When nothing is stored
            // there, null becomes both CurrentPackage and the list entry.
            this.CurrentPackage = (DataPackage)Session[pkgIds[0].ToString()];
            pkgs.Add(this.CurrentPackage);
            return;
        }

        // Batch mode needs more than one id. A single id with "load=true" falls through to the
        // single load below.
        _batchMode = pkgIds.Count > 1;
        OleDbConnection cn = AllocConnection();
        try
        {
            cn.Open();

            if (_batchMode)
            {
                foreach (int pkgId in pkgIds)
                {
                    pkgs.Add(this.LoadPackage(cn, pkgId));
                }
                // CurrentPackage is left untouched in batch mode. The finally block still closes
                // the connection after this return.
                return;
            }

            this.CurrentPackage = this.LoadPackage(cn, pkgIds[0]);
            pkgs.Add(this.CurrentPackage);
        }
        finally
        {
            Utility.CloseConnection(cn);
        }
    }

    #endregion
}
