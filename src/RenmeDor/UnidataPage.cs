/*
 * Base page for data package screens. LoadDataPackage loads either the single package named by the
 * "packageid" query value or, in batch mode, the id list a subclass stores in session under
 * BatchKey. Results go into CurrentPackages and, for a single package, CurrentPackage. The page
 * also checks the application-wide processing list, tests whether a package exists and redirects
 * while keeping "frompage" and "action". It sets up relay connection details and exposes the SSAS
 * name helpers that UnidataControl calls.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Text;

using RenmeDor.DataLayer;
using RenmeDor.UniversalData;
using RenmeDor.Essential;
using RenmeDor;

public class UnidataPage : BasePage
{
    /// <summary>
    /// Set to true only by LoadDataPackage, when no "packageid" is given and BatchKey is non-empty.
    /// </summary>
    private bool _batchMode;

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

    /// <summary>
    /// An empty key turns batch mode off; subclasses return a session key to turn it on.
    /// </summary>
    protected virtual string BatchKey
    {
        get
        {
            return string.Empty;
        }
    }

    protected List<int> PackageIds
    {
        get
        {
            if (!string.IsNullOrEmpty(this.BatchKey))
            {
                // Gives null when nothing is stored under the key; LoadDataPackage then uses an
                // empty list.
                return (List<int>)Session[this.BatchKey];
            }

            return null;
        }
    }

    private List<int> ProcessingList
    {
        get
        {
            // Stored in application state, so it is shared by all sessions. Null means nothing is
            // currently being processed.
            return (List<int>)Application[DataPackageProcessor.ProcessingListKey];
        }
    }

    #endregion

    #region Public Methods

    protected bool IsProcessing(int id)
    {
        List<int> list = this.ProcessingList;
        return list != null && list.Contains(id);
    }

    /// <summary>
    /// Returns true at the first id found in the processing list; an empty ids list gives false.
    /// </summary>
    protected bool IsProcessing(List<int> ids)
    {
        List<int> list = this.ProcessingList;
        if (list != null)
        {
            foreach (int id in ids)
            {
                if (list.Contains(id))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Allocates its own connection for the check and closes it in finally, even when IsExists
    /// throws.
    /// </summary>
    protected bool IsExist(int id)
    {
        OleDbConnection cn = AllocConnection();
        try
        {
            DataPackage _pkg = new DataPackage();
            _pkg.Connection = cn;
            _pkg.Id = id;
            return _pkg.IsExists();
        }
        finally
        {
            Utility.CloseConnection(cn);
        }
    }

    protected void Redirect(string url)
    {
        Redirect(url, null);
    }

    /// <summary>
    /// Redirect("Edit.aspx", new[] { "step=2" }) goes to
    /// "Edit.aspx?frompage=&lt;FromPage&gt;&amp;action=&lt;Action&gt;&amp;step=2". Each extra entry
    /// must already be a "name=value" pair and is added as given.
    /// </summary>
    protected void Redirect(string url, string[] querystrings)
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendFormat("{0}?frompage={1}&action={2}", url, this.FromPage, this.Action);
        if (querystrings != null && querystrings.Length > 0)
        {
            foreach (string qs in querystrings)
            {
                builder.AppendFormat("&{0}", qs);
            }
        }
        Response.Redirect(builder.ToString());
    }

    protected void LoadDataPackage()
    {
        string pid = Request.QueryString["packageid"];
        // A "packageid" value always wins. Batch mode applies only when it is missing and a
        // BatchKey exists.
        if (string.IsNullOrEmpty(pid) && !string.IsNullOrEmpty(this.BatchKey))
        {
            _batchMode = true;
        }

        List<DataPackage> pkgs = this.CurrentPackages;
        // The session list is cleared so packages from an earlier request do not remain.
        pkgs.Clear();
        OleDbConnection cn = AllocConnection();
        try
        {
            cn.Open();

            if (_batchMode)
            {
                foreach (int pkgId in this.PackageIds ?? new List<int>())
                {
                    pkgs.Add(this.LoadPackage(cn, pkgId));
                }
                // CurrentPackage is not changed in batch mode.
                return;
            }                    

            // int.Parse throws when "packageid" is missing or not a whole number and batch mode is
            // off.
            this.CurrentPackage = this.LoadPackage(cn, int.Parse(pid));
            pkgs.Add(this.CurrentPackage);
        }
        finally
        {
            Utility.CloseConnection(cn);
        }
    }

    protected DataPackage LoadPackage(OleDbConnection cn, int id)
    {
        // The binder is assigned before Load so the load uses it. The package keeps the caller's
        // connection, which the caller closes.
        DataPackage package = new DataPackage();
        package.Connection = cn;
        package.Binder = new RenmeDor.DeserializationBinder();
        package.Id = id;
        package.Load();

        return package;
    }

    protected string GetServerName(OleDbConnection cn, int dataSourceId)
    {
        DataSource _ds = new DataSource();
        _ds.Connection = cn;
        _ds.Id = dataSourceId;
        if (_ds.Load())
            return _ds.ServerName;
        throw new Exception("Unable to load Data Source.");
    }

    /// <summary>
    /// Copies relay credentials from either the site database or the package config's temp
    /// database; SqlAuthentication is inverted into IntegratedAuthentication.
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
    /// Called by UnidataControl.CheckName and passed on to SSASString.
    /// </summary>
    public bool CheckName(string name)
    {
        return SSASString.CheckName(name);
    }

    public string GetSafeName(string name)
    {
        return SSASString.GetSafeName(name);
    }

    #endregion
}
