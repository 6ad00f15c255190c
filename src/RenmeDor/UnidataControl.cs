/*
 * Base user control for data package dialogs. It reads the package being edited from the
 * "CurrentPackage" session entry, which UnidataPage sets, and exposes that package's definition
 * and adapter. Each one returns null when anything earlier in that chain is missing.
 * LoadProperties(hostForm) stores the host and then calls the parameterless hook that subclasses
 * override. Name checks go to the hosting UnidataPage.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.OleDb;

using Infragistics.WebUI.UltraWebTab;

using RenmeDor;
using RenmeDor.UniversalData;
using RenmeDor.DataLayer;
using RenmeDor.OEMObjectModel;
using RenmeDor.UniversalData.Adapter;

using UIControls.WebListbar;
using UIControls.WebTree;
using RenmeDor.UniversalData.Adapter.AnalysisServices;
using RenmeDor.Essential;

using RenmeDor.Adapter.StdInterface;
using Enumerable = System.Linq.Enumerable;
using XmlDocument = System.Xml.XmlDocument;

public class UnidataControl : BaseUserControlV2
{
    #region Protected Properties

    protected string Action
    {
        // Returns the lowercased "action" query value; a missing value throws a
        // NullReferenceException.
        get { return this.Request.QueryString["action"].ToLower(); }
    }

    protected DataPackage Package
    {
        get
        {
            return (DataPackage)this.Session["CurrentPackage"];
        }
    }

    protected DataPackageDef Definition
    {
        get
        {
            if (this.Package == null)
            {
                return null;
            }

            return (DataPackageDef)this.Package.PackageDef;
        }
    }

    /// <summary>
    /// Each property reads session state again, so Package is looked up several times per call.
    /// </summary>
    protected BaseAdapter Adapter
    {
        get
        {
            if (this.Package == null)
            {
                return null;
            }

            if (this.Definition == null)
            {
                return null;
            }

            return this.Definition.Adapter;
        }
    }

    #endregion

    #region Public Method

    public virtual void LoadProperties()
    {
    }

    public override void LoadProperties(DialogPageV2 hostForm)
    {
        this.HostForm = hostForm;

        // The host is stored first, so overrides can use HostForm.
        this.LoadProperties();
    }

    /// <summary>
    /// Works only when hosted by a UnidataPage; any other page throws.
    /// </summary>
    protected bool CheckName(string name)
    {
        if (this.Page != null && this.Page is UnidataPage)
        {
            return ((UnidataPage)this.Page).CheckName(name);
        }

        throw new Exception("Method not supported");
    }

    /// <summary>
    /// Like CheckName, this throws unless the host page is a UnidataPage.
    /// </summary>
    protected string GetSafeName(string name)
    {
        if (this.Page != null && this.Page is UnidataPage)
        {
            return ((UnidataPage)this.Page).GetSafeName(name);
        }

        throw new Exception("Method not supported");
    }

    #endregion
}
