/*
 * Base page for report-template dialogs. OnLoad reads the container, data source, cube and insight
 * values from the query string. Page_Load then loads the cube schema and translations and routes
 * to a first-load hook, or on postback to report or insight creation or a derived-class action.
 * Schema, time and connection work is delegated to a TemplateCoreService created in OnLoad, so
 * those helpers only work after OnLoad has run. Results reach the browser as script calls that
 * rerender, reload or close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.OEMServices.ReportTemplate;
using System.Web;
using RenmeDor.Template;
using RenmeDor;
using System.Web.UI.WebControls;
using RenmeDor.OEMServices;
using AnalyzerMobile.Web.Globalization;
using CubeLogic = RenmeDor.Template.Logics.CubeLogic;
using Template = RenmeDor.Template;
using Dashboard = RenmeDor.Dashboard;
using RenmeDor.Dashboard.StdInterface;
using Infragistics.WebUI.UltraWebNavigator;
using UIControls;
using Infragistics.WebUI.UltraWebTab;
using RenmeDor.Adapter;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Data;
using RenmeDor.Dashboard.Snapshot;
using RenmeDor.OEMObjectModel;
using System.Data.OleDb;
using RenmeDor.DataLayer;
using RenmeDor.DataLayer.CRUDProvider;
using Newtonsoft.Json.Linq;
using ITemplate = RenmeDor.Template.ITemplate;
using Dimension = RenmeDor.Adapter.StdInterface.Dimension;

public class TemplateBasePage : NewUIBasePage, ITemplate
{
    public string CubesKey { get { return "__template_catalog_cubes"; } }
    public string InfoKey { get { return "__template_catalog_info"; } }

    protected virtual string ServerTemplateName { get { return string.Empty; } }

    public string ContainerId { get; set; }
    public int DataSourceId { get; set; }
    public string DatabaseName { get; set; }
    public string CubeName { get; set; }
    public CubeSchema Schema { get { return _schema; } }
    public int DataPackageId { get; set; }
    public bool IsNewReport { get; set; }
    public bool IsInsight { get; set; }
    public Guid InsightId { get; set; }
    public int InsightInstanceId { get; set; }
    public Template.Insight.InsightSetting CurrentInsight { get; set; }

    private TemplateCoreService _coreService;
    private CubeSchema _schema;

    /// <summary>
    /// Reads the session entry on every access; IsDrilled is true whenever any selection is stored
    /// under InfoKey.
    /// </summary>
    public RenmeDor.Template.Client.ClientSelection Selection { get { return (Template.Client.ClientSelection)Session[InfoKey]; } }
    public bool IsDrilled { get { return Selection != null; } }
    protected LanguageProcessor2 Translation { get; set; }

    protected override string CaptionSize { get { return "1.5em"; } }
    protected override string ClientClass { get { return "Settings"; } }
    protected override ClientInitDataType InitDataType { get { return ClientInitDataType.JSON; } }
    protected override string[] ScriptsToInclude { get { return new string[] { "@tbase", "dialog" }; } }

    protected override void OnLoad(EventArgs e)
    {
        _coreService = new TemplateCoreService(this);
        ContainerId = Request.QueryString["containerId"];
        // IsNewReport is optional like the values below (false when missing): the chart catalog
        // is opened without it.
        IsNewReport = bool.TryParse(Request.QueryString["IsNewReport"], out bool isNewReport) && isNewReport;

        bool isInsight;
        // Unlike IsNewReport, a missing or unparsable value leaves IsInsight unchanged instead of
        // setting it to false.
        if (bool.TryParse(Request.QueryString["isInsight"], out isInsight))
            this.IsInsight = isInsight;

        var insightId = Request.QueryString["insightId"];
        if (!string.IsNullOrEmpty(insightId))
        {
            Guid iid;
            if (Guid.TryParse(insightId, out iid))
                InsightId = iid;
        }

        // A present but non-numeric instanceId sets -1, which FilterByInsight treats as no
        // instance. A missing one leaves the default 0, which does select instance 0.
        var iiid = Request.QueryString["instanceId"];
        if (!string.IsNullOrEmpty(iiid))
        {
            int iidnum;
            if (int.TryParse(iiid, out iidnum))
                this.InsightInstanceId = iidnum;
            else
                this.InsightInstanceId = -1;
        }

        // Database and cube names are read only when a data source id is present, so without it
        // all three stay unset.
        var dsid = Request.QueryString["dataSourceId"];
        if (!string.IsNullOrEmpty(dsid))
        {
            DataSourceId = int.Parse(dsid);
            DatabaseName = Request.QueryString["databaseName"];
            CubeName = Request.QueryString["cubeName"];
        }
        // base.OnLoad runs last, so the Load event it raises, and Page_Load with it, already sees
        // every property set above.
        base.OnLoad(e);
    }

    protected virtual void Page_Load(object sender, EventArgs e)
    {
        LoadResources();
        // Called only for its side effect of registering the client postback function that the
        // dialog scripts post back through.
        ClientScript.GetPostBackEventReference(this, string.Empty);
        LoadTranslation();

        var lbl = (Label)this.FindControl("lblDialogCaption");
        if (lbl != null)
            this.DialogCaption = lbl.Text;

        if (!IsPostBack)
        {
            DoNonPostBackActions();
        }
        else
        {
            // The argument "Create" starts insight or report creation depending on IsInsight. Any
            // other non-empty argument goes to DoPostBackActions, and an empty one does nothing.
            var args = Request[postEventArgumentID];
            if (!string.IsNullOrEmpty(args))
            {
                if (args == "Create")
                {
                    if (IsInsight)
                        CreateInsight();
                    else DispatchCreateReport();
                }
                else DoPostBackActions(args);
            }
        }
    }

    /// <summary>
    /// Runs CreateReport on a RequestWorker that carries the current context, and keeps calling
    /// Join until it returns true or the browser disconnects. On disconnect the worker is killed,
    /// the container's last sheet is deleted and the response ends. Otherwise an exception the
    /// worker recorded is rethrown here on the request thread.
    /// </summary>
    private void DispatchCreateReport()
    {
        var rw = new RequestWorker(CreateReport, HttpContext.Current);
        rw.Start();
        do
        {
        }
        while (!rw.Join() && Response.IsClientConnected);

        if (!Response.IsClientConnected)
        {
            rw.Kill();
            DeleteLastSheet();
            Response.End();
        }

        if (rw.LastException != null) throw rw.LastException;
    }

    protected virtual void LoadResources()
    {
        _schema = LoadCubeSchema();
    }

    protected virtual void LoadTranslation()
    {
        Translation = (LanguageProcessor2)this.FindControl("Language");
        if (Translation != null)
        {
            Translation.RuntimePage = this;
            Translation.Combined = true;
            Translation.ResourceTagName = "Control";
            Translation.ResourceIdAttrName = "Id";
            Translation.ResourceTextAttrName = "Text";
            Translation.Cached = false;
            Translation.OverrideName = "language";
            var pathComponents = this.AppRelativeVirtualPath.Split('/');
            // Example: AppRelativeVirtualPath "~/a/b/Page.aspx" splits into "~", "a", "b",
            // "Page.aspx", so the second-to-last part "b" gives OverridePath
            // dashboard\templates\templates\b\.
            Translation.OverridePath = @"dashboard\templates\templates" + @"\" + pathComponents[pathComponents.Length - 2] + @"\";
            Translation.CurrentLanguage = this.CurrentLanguage;
            Translation.LoadLanguageProfile();
            Translation.BindResource();
        }
    }

    protected override void IncludeScript(string script, bool isSameFolder)
    {
        if (script.StartsWith("@"))
        {
            // "@tbase" becomes "../../scripts/tbase.js" plus ScriptToken. Replace swaps every "@"
            // in the name, not only the leading one; the "#" branch below works the same way.
            script = script.Replace("@", "../../scripts/") + ".js" + ScriptToken;
            base.IncludeScript(script, false);
        }
        else if (script.StartsWith("#"))
        {
            script = script.Replace("#", RelativePath + "uifrwkjs/") + ".js" + ScriptToken;
            base.IncludeScript(script, false);
        }
        else base.IncludeScript(script, isSameFolder);
    }

    #region Insight

    /// <summary>
    /// Looks up the designer container in the user session by containerId and returns the component
    /// of the column named by the "partid" query value. Returns null when either id is empty or the
    /// container or column isn't found.
    /// </summary>
    protected RenmeDor.Dashboard.StdInterface.DashboardComponent GetInsightComponent(string containerId)
    {
        var partId = Request.QueryString["partid"];
        if (!string.IsNullOrEmpty(containerId) && !string.IsNullOrEmpty(partId))
        {
            var container = (DashboardContainer)CurrentSession.Designers[new Guid(containerId)];
            if (container != null)
            {
                var column = container.FindColumnById(partId);
                if (column != null)
                {
                    return column.InnerComponent;
                }

            }
        }

        return null;
    }

    protected Template.Insight.InsightSetting GetInsightSetting(string containerId)
    {
        if (InsightId != Guid.Empty)
        {
            var dcom = GetInsightComponent(containerId);
            if (dcom != null)
            {
                // The component's "Insights" entry holds the setting list; Find returns the
                // setting whose Id equals InsightId, or null.
                var settings = (List<Template.Insight.InsightSetting>)dcom["Insights"];
                if (settings != null)
                {
                    return settings.Find(s => s.Id == InsightId);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Nothing is loaded without an InsightId. When this page is not itself the insight dialog, the
    /// container id is read from "srcContainerId", and after the loader applies the setting,
    /// CreateReport runs directly on this thread.
    /// </summary>
    protected void LoadInsight(Action<Template.Insight.InsightSetting> loader)
    {
        if (InsightId != Guid.Empty)
        {
            var isNewPopin = !IsInsight;
            var containerId = Request.QueryString[isNewPopin ? "srcContainerId" : "containerId"];
            var setting = GetInsightSetting(containerId);
            if (setting != null)
            {
                CurrentInsight = setting;
                loader(setting);
                if (isNewPopin)
                    CreateReport();
            }
        }
    }

    /// <summary>
    /// Keeps only the second dotted part of the attribute and date hierarchy names. Example:
    /// measure Sales, attribute "Product.Category", date "Time.Year", range 3 gives "(T)Sales,
    /// Category and the last 3 years of Year", where T is the translated template name. With no
    /// date, dateName is empty and the first form ends in "Category and ".
    /// </summary>
    private string GetName(Template.Insight.InsightSetting setting)
    {
        var attrName = setting.PrimaryAttribute;
        var dateName = setting.Date != null ? setting.Date.Hierarchy : "";
        var attrLevel = attrName.Split('.');
        if (attrLevel.Length >= 2) attrName = attrLevel[1];
        var dates = dateName.Split('.');
        if (dates.Length >= 2) dateName = dates[1];
        return setting.Date == null || setting.Date.Range == -1
            ? string.Format("({0}){1}, {2} and {3}", Translation["_templateName"], setting.PrimaryMeasure, attrName, dateName)
            : string.Format("({0}){1}, {2} and the last {4} years of {3}", Translation["_templateName"], setting.PrimaryMeasure, attrName, dateName, setting.Date.Range);
    }

    /// <summary>
    /// Finds or creates the insight component for this page's cube. It then makes a new setting
    /// when there is no InsightId, or else takes the matching one, and it updates, names and (if
    /// new) adds that setting before the component refreshes it. Only a new insight resets the
    /// dashboard size. The dialog is closed in every case, even when nothing matched.
    /// </summary>
    private void CreateInsight()
    {
        var dashboard = new Template.Dashboard.Dashboard(GetContainer(), GOC);
        var ins = GetInsight(dashboard);
        if (ins != null)
        {
            var isNew = false;
            var list = (List<Template.Insight.InsightSetting>)ins.Instance["Insights"];
            Template.Insight.InsightSetting setting;
            if (InsightId == Guid.Empty)
            {
                isNew = true;
                setting = new Template.Insight.InsightSetting();
            }
            else setting = list.Find(s => s.Id == InsightId);
            if (setting != null)
            {
                UpdateInsightSetting(setting);
                setting.Name = GetName(setting);
                if (InsightId == Guid.Empty)
                    list.Add(setting);
                ins.Instance.Invoke("UpdateInsight", setting.Id);
                if (isNew) dashboard.Instance.ResetSize();
                RenderDashboard();
            }
        }

        CloseDialog(100);
    }

    protected virtual void UpdateInsightSetting(Template.Insight.InsightSetting setting)
    {

    }

    /// <summary>
    /// Acts only when there is a current insight and a non-negative instance index. Every member of
    /// every detail of that instance becomes a (caption, unique name) pair, and the attribute is
    /// filtered to those pairs.
    /// </summary>
    protected void FilterByInsight(Template.Dashboard.PivotTable table, string attrName)
    {
        if (CurrentInsight != null && InsightInstanceId >= 0)
        {
            var instance = CurrentInsight.Instances[InsightInstanceId];
            if (instance != null && instance.Details.Count > 0)
            {
                var tuples = instance.Details.SelectMany(d => d.Members.Select(m => new Tuple<string, string>(m.Caption, m.UniqueName))).ToArray();
                table.FilterAttribute(attrName, tuples);
            }
        }
    }

    #endregion

    #region Core Functions Delegation

    protected CubeSchema LoadCubeSchema()
    {
        return _coreService.LoadCubeSchema();
    }

    protected int GetLevelIndex(string dimName, Level.LevelTypes levelType)
    {
        return _coreService.GetLevelIndex(dimName, levelType);
    }

    protected Level GetLevelByType(string dimName, Level.LevelTypes levelType)
    {
        return _coreService.GetLevelByType(dimName, levelType);
    }

    protected void FilterTime(Template.Dashboard.PivotTable table, string timeHierarchy, Level.LevelTypes levelType, bool includeLastPeriod, int range)
    {
        _coreService.FilterTime(table, timeHierarchy, levelType, includeLastPeriod, range);
    }

    /// <summary>
    /// Prefers a dimension whose first level is MonthOfYear and whose name starts with the
    /// hierarchy's first part, for example "Date" from "Date.Calendar". Failing that, it takes one
    /// named exactly "Date.Month of Year". Returns null if neither exists.
    /// </summary>
    protected Dimension GetMonthAttribute(string timeHierarchy)
    {
        var dimName = timeHierarchy.Split('.')[0];
        var attrs = Schema.Dimensions.Cast<Dimension>().ToList();
        var att = attrs.Find(d => d.Levels[0].LevelType == Level.LevelTypes.MonthOfYear && d.Name.StartsWith(dimName));
        if (att == null)
        {
            var monthName = string.Format("{0}.Month of Year", dimName);
            att = attrs.Find(d => d.Name == monthName);
        }
        return att;
    }

    protected List<Dimension> GetSiblingAttributes(string timeHierarchy)
    {
        var dimName = timeHierarchy.Split('.')[0];
        return Schema.Dimensions.Cast<Dimension>().Where(d => d.Name.StartsWith(dimName)).ToList();
    }

    protected Template.Dashboard.SourceMerger ProcessSource(Template.Dashboard.Dashboard dashboard, Template.Dashboard.PivotTable table, RenmeDor.OEMServices.PivotTable settings, bool clearSelection = true)
    {
        return _coreService.ProcessSource(dashboard, table, settings, clearSelection);
    }

    protected void ClearSelection()
    {
        HttpContext.Current.Session[CubesKey] = null;
        HttpContext.Current.Session[InfoKey] = null;
    }

    /// <summary>
    /// Brackets are stripped only when the name both starts and ends with one, and then every
    /// bracket goes, so "[A].[B]" becomes "A.B".
    /// </summary>
    protected string Trim(string name)
    {
        if (name.StartsWith("[") && name.EndsWith("]"))
            return name.Replace("[", "").Replace("]", "");
        else return name;
    }

    #endregion

    protected virtual void CreateReport()
    {
    }

    protected virtual void DoPostBackActions(string ea)
    {
    }

    protected virtual void DoNonPostBackActions()
    {
    }

    /// <summary>
    /// The doubled braces are format escapes. The client object of type ClientClass is created on
    /// window load, and init receives ServerTemplateName only if the client defines init.
    /// </summary>
    protected override string GetInitScript()
    {
        return string.Format(
            @"function window_onload() {{ client = new {0}(); if (typeof client.init !== 'undefined') {{ client.init('{1}'); }} }}",
            ClientClass, ServerTemplateName);
    }

    protected void RenderDashboard()
    {
        ExecuteScript(@"req_sendRequest('renderDashboard', __containerId, dashboardReloaded);");
    }

    protected void ReloadDashboard(bool reloadData = false, bool configLayout = false)
    {
        ExecuteScript(string.Format("reloadDashboard({0}, {1});", reloadData ? "true" : "false", configLayout ? "true" : "false"));
    }

    protected void CloseSchemaTree()
    {
        ExecuteScript(@"var tlb = getToolbarById('tlbSchema'); if (tlb) { var item = getToolItemById(tlb, 'SchemaTree'); if (item && item.getAttribute('down') === 'True') { switchItemDown(item); closeSchemaTree(); }};");
    }

    protected void CloseDialog(int delay = 100)
    {
        // Internet Explorer closes the dialog after delay milliseconds via setTimeout; other
        // browsers close it at once.
        ExecuteScript(string.Format(@"if (global.device.internetExplorer) setTimeout(function() {{ client.closeDialog(); }}, {0}); else client.closeDialog();", delay));
    }

    protected Dashboard.StdInterface.DashboardContainer GetContainer(string containerId = "")
    {
        return _coreService.GetContainer(containerId);
    }

    protected void DeleteLastSheet()
    {
        var container = this.GetContainer();
        if (container != null)
            container.DeleteLastSheet();
    }

    protected Template.Dashboard.BusinessInsight GetInsight(Template.Dashboard.Dashboard db)
    {
        // An existing BusinessInsight is reused only if its data source, catalog and cube all
        // match this page's. Otherwise a default one named "Insight of <cube>" is created and
        // bound to them.
        var ci = db.ListComponents("BusinessInsight").Select(c => (CubeBasedComponent)c).ToList().Find(c => c.DataSourceId == DataSourceId && c.CatalogName == DatabaseName && c.CubeName == CubeName);
        Template.Dashboard.BusinessInsight ins;
        if (ci == null)
        {
            ins = new Template.Dashboard.BusinessInsight((CubeBasedComponent)db.GetDefaultComponent("BusinessInsight", string.Format("Insight of {0}", CubeName), ""));
            ins.Instance.DataSourceId = DataSourceId;
            ins.Instance.CatalogName = DatabaseName;
            ins.Instance.CubeName = CubeName;
        }
        else ins = new Template.Dashboard.BusinessInsight(ci);
        return ins;
    }

    protected string GetLastMonth(Dashboard.StdInterface.SharedConnection sc, string time, bool includeLast)
    {
        return _coreService.GetLastMonth(sc, time, includeLast);
    }

    protected Tuple<string, string>[] GetYears(Dashboard.StdInterface.SharedConnection sc, string time, int range)
    {
        return _coreService.GetYears(sc, time, range);
    }

    protected Tuple<string, string>[] GetMonths(Dashboard.StdInterface.SharedConnection sc, string attribute, string lastMonth)
    {
        return _coreService.GetMonths(sc, attribute, lastMonth);
    }

}
