/*
 * Serves AJAX calls from the dashboard template UI. ProcessRequest runs the base processing and
 * then dispatches on the client object's "command" to a method that stores its reply in _resp. If
 * the command is unknown, the call is routed by "templateName" to a processor class loaded by
 * reflection, or by "jsData" to a dashboard part's component found in the session's designers. Any
 * exception becomes an error reply, and a null _resp means nothing is rendered. JSON replies are
 * wrapped in a json element as CDATA.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using RenmeDor.Template;
using Newtonsoft.Json;
using RenmeDor.UIFramework;
using RenmeDor.Dashboard.StdInterface;
using UIControls;
using System.IO;
using RenmeDor.Template.HandlerSupport;
using RenmeDor.Template.Insight.Templates;
using RenmeDor.Template.Insight;
using RenmeDor.Template.Client;
using RenmeDor.Template.JSTemplate;
using RenmeDor;

/// <summary>
/// Handles all requests to build a new template.
/// </summary>
public class TemplateHandler : AjaxBaseHandler, System.Web.SessionState.IReadOnlySessionState, System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Holds the reply for the current request, set by the command methods and rendered once at the
    /// end of ProcessRequest.
    /// </summary>
    private AjaxResponse _resp;
    private LanguageProcessor2 _language;

    /// <summary>
    /// Session keys under which InitCatalog stores the client's cube list and selection.
    /// </summary>
    public const string CubesKey = "__template_catalog_cubes";
    public const string InfoKey = "__template_catalog_info";

    /// <summary>
    /// Created on first use, bound to the session's CurrentLanguage and to the ReportTemplate
    /// resources under the dashboard templates path.
    /// </summary>
    private LanguageProcessor2 Language
    {
        get
        {
            if (_language == null)
            {
                _language = new LanguageProcessor2();
                _language.CurrentLanguage = (string)HttpContext.Current.Session["CurrentLanguage"];
                _language.UserControlName = "ReportTemplate";
                _language.OverridePath = @"\dashboard\templates\";
                _language.BindResource();
            }

            return _language;
        }
    }

    public override void ProcessRequest(HttpContext context)
    {
        try
        {
            base.ProcessRequest(context);

            // Cleared before dispatch so that only a reply produced by this call gets rendered.
            _resp = null;
            InternalProcessRequest(context);
        }
        catch (Exception ex)
        {
            // Exceptions from the base processing or from any command are turned into a serialized
            // error reply instead of propagating.
            _resp = new AjaxResponse(ContentType.ErrorMessage, Serialize(new ServerException(ex)));
        }

        // Commands that set no reply, such as initcatalog, write nothing to the response.
        if (_resp != null) _resp.Render(this.Response);
    }

    private void InternalProcessRequest(HttpContext context)
    {
        if (HasClientObject && ClientObject.HasProperty("command"))
        {
            string command = (string)ClientObject["command"];

            switch (command)
            {
                // Each case returns, so a known command wins over the templateName and jsData
                // routes.
                case "initcatalog": InitCatalog(); return;
                case "listcategories": ListCategories(); return;
                case "listtemplates": ListTemplates(); return;
                case "listinsights": ListInsights(); return;
                case "deleteinsight": DeleteInsight(); return;
                case "reanalyzeinsights": ReanalyzeInsights(); return;
                case "createreport": CreateReport(); return;
            }

            // templateName is checked before jsData, so a request that carries both goes to the
            // template processor.
            if (ClientObject.HasProperty("templateName"))
            {
                _resp = RouteTemplateRequest(ClientObject);
            }
            else if (ClientObject.HasProperty("jsData"))
            {
                _resp = RouteSubsystemRequest(ClientObject);
            }
        }
    }

    private AjaxResponse RouteTemplateRequest(RenmeDor.Essential.DynamicObject request)
    {
        System.Reflection.Assembly template = System.Reflection.Assembly.Load("RenmeDor.Template");

        if (template != null)
        {
            // The processor type is built from the client-supplied name, e.g. "Chart" gives
            // RenmeDor.Template.ChartTemplateProcessor. Lookup ignores case and throws if
            // the type is not found.
            Type tmpType = template.GetType(string.Format("RenmeDor.Template.{0}TemplateProcessor", request.GetString("templateName")), true, true);
            // If the resolved type does not derive from BaseTemplateProcessor, this cast throws
            // and the caller gets an error reply.
            BaseTemplateProcessor proc = (BaseTemplateProcessor)Activator.CreateInstance(tmpType);

            return proc.Dispatch(request);
        }

        return AjaxResponse.Empty;
    }

    private AjaxResponse RouteSubsystemRequest(RenmeDor.Essential.DynamicObject request)
    {
        // props is a dynamic JSON object. A missing or malformed containerId makes the Guid
        // constructor throw, which ProcessRequest reports as an error.
        dynamic props = JsonConvert.DeserializeObject(ClientObject.GetString("jsData"));

        DashboardContainer GetContainer()
        {
            Guid containerId = new Guid((string)props.containerId);
            return (DashboardContainer)this.CurrentSession.Designers[containerId];
        }

        var container = GetContainer();
        if (container != null)
        {
            ContainerColumn col = container.FindColumnById((string)props.partId);
            if (col != null && col.InnerComponent != null)
            {
                // The component's string reply is wrapped as it is, without going through ToJson,
                // so it must already be JSON.
                string resp = col.InnerComponent.HandleJSClientRequest((string)request["command"], props);

                var sb = new StringBuilder();
                sb.Append("<json><![CDATA[");
                sb.Append(resp);
                sb.Append("]]></json>");

                // The same ContentType.ErrorMessage value used on the exception path also carries
                // the successful JSON replies here and in the list commands.
                return new AjaxResponse(ContentType.ErrorMessage, sb.ToString());
            }
        }

        // Reached when the container, the column or its inner component is missing.
        return new AjaxResponse(ContentType.ExceptionMessage, "Unable to route request.");
    }

    /// <summary>
    /// Wraps the serialized object in a json CDATA element. ReferenceLoopHandling.Ignore skips
    /// properties that point back to an object already being written, so cyclic object graphs do
    /// not throw.
    /// </summary>
    private string ToJson(object obj)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<json><![CDATA[");

        sb.Append(JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

        sb.Append("]]></json>");

        return sb.ToString();
    }

    private void ListCategories()
    {
        // Read categories config file
        string file = HttpContext.Current.Server.MapPath("~/dashboard/templates/configs/categories.json");
        // The file is read on every call, and a missing file throws, which ends in an error reply.
        using (StreamReader reader = File.OpenText(file))
        {
            JsonSerializer ser = new JsonSerializer();
            Category[] cats = (Category[])ser.Deserialize(reader, typeof(Category[]));

            // Search each category for localization keys
            foreach (Category cat in cats)
            {
                Translate(cat);
                // Only two levels are translated; categories nested deeper keep their names as
                // stored.
                if (cat.SubCategories != null && cat.SubCategories.Length > 0)
                {
                    foreach (Category subCat in cat.SubCategories)
                    {
                        Translate(subCat);
                    }
                }
            }

            _resp = new AjaxResponse(ContentType.ErrorMessage, ToJson(cats));
        }
    }

    /// <summary>
    /// Uses the category name as a resource key and keeps the original name when the lookup gives
    /// null or an empty string.
    /// </summary>
    private void Translate(Category cat)
    {
        string translated = Language.GetResource(cat.Name);
        if (!string.IsNullOrEmpty(translated)) cat.Name = translated;
    }

    private void ListTemplates()
    {
        // For insight requests, the templates listed in the session language are reduced to the
        // ids that TemplateRegistry reports as compatible.
        bool isInsight = ClientObject.GetBool("isInsight");
        string file = HttpContext.Current.Server.MapPath("~/dashboard/templates/configs/templates.json");

        var supportList = TemplateRegistry.CompatibleTemplates();

        TemplateLister.TemplateConfig[] configs = new TemplateLister((string)System.Web.HttpContext.Current.Session["CurrentLanguage"]).Templates;
        if (isInsight)
        {
            configs = configs.Where(t => supportList.Contains(t.Id)).ToArray();
        }

        _resp = new AjaxResponse(ContentType.ErrorMessage, ToJson(configs));
    }

    /// <summary>
    /// Shapes that categories.json and the template lists are deserialized into and serialized
    /// from.
    /// </summary>
    public class Category
    {
        public float Id { get; set; }
        public string Name { get; set; }
        public Category[] SubCategories { get; set; }
    }
    public class Template
    {
        public string Id { get; set; }
        public float Category { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// ToString joins the three fields with commas; SrcId "s1", Database "db" and Cube "c" give
    /// "s1,db,c".
    /// </summary>
    public class ClientCube
    {
        public string SrcId { get; set; }
        public string Database { get; set; }
        public string Cube { get; set; }
        public override string ToString()
        {
            return string.Format("{0},{1},{2}", SrcId, Database, Cube);
        }
    }

    /// <summary>
    /// Sets no reply, so the client gets an empty response. Both keys are cleared first, so if
    /// deserializing either string throws, no catalog data from an earlier call survives. An empty
    /// or missing string stores null.
    /// </summary>
    private void InitCatalog()
    {
        // Reset catalog data
        Session[CubesKey] = null;
        Session[InfoKey] = null;

        // Read client data
        string cubes = ClientObject.GetString("cubes");
        string info = ClientObject.GetString("info");

        Session[CubesKey] = !string.IsNullOrEmpty(cubes) ? JsonConvert.DeserializeObject<ClientCube[]>(cubes) : null;
        Session[InfoKey] = !string.IsNullOrEmpty(info) ? JsonConvert.DeserializeObject<ClientSelection>(info) : null;
    }

    /// <summary>
    /// Returns null when containerid is empty, the designer is not in the session, or no column has
    /// the part id. A containerid that is not a valid GUID throws instead.
    /// </summary>
    private DashboardComponent GetInsightComponent()
    {
        string containerId = ClientObject.GetString("containerid");
        string partId = ClientObject.GetString("partid");

        if (!string.IsNullOrEmpty(containerId))
        {
            DashboardContainer container = (DashboardContainer)this.CurrentSession.Designers[new Guid(containerId)];
            if (container != null)
            {
                ContainerColumn col = container.FindColumnById(partId);
                if (col != null)
                {
                    return col.InnerComponent;
                }
            }
        }

        return null;
    }

    private void ListInsights()
    {
        var comp = GetInsightComponent();
        if (comp != null)
        {
            _resp = new AjaxResponse(ContentType.ErrorMessage, ToJson(comp["Insights"]));
        }
        else
        {
            throw new Exception(Language.GetResource("_insight_missing_error"));
        }
    }

    private void ReanalyzeInsights()
    {
        // List, reanalyze and delete all report a missing component with the same localized error.
        var comp = GetInsightComponent();
        if (comp != null)
        {
            comp.Invoke("UpdateInsight", new object[] { Guid.Empty });
            _resp = new AjaxResponse(ContentType.ReturnSuccess);
        }
        else
        {
            throw new Exception(Language.GetResource("_insight_missing_error"));
        }
    }

    private void DeleteInsight()
    {
        var comp = GetInsightComponent();
        if (comp != null)
        {
            // The component's own list is changed in place. Guid.Parse throws FormatException for
            // a malformed insightid.
            var list = (List<InsightSetting>)comp["Insights"];
            var guid = Guid.Parse(ClientObject.GetString("insightid"));

            // Find returns the first insight with this id, and only that one is removed.
            var match = list.Find(i => i.Id == guid);
            if (match != null)
            {
                list.Remove(match);
                _resp = new AjaxResponse(ContentType.ReturnSuccess);
            }
            else
            {
                throw new Exception("Unable to delete Insight.");
            }
        }
        else
        {
            throw new Exception(Language.GetResource("_insight_missing_error"));
        }
    }

    private void CreateReport()
    {
        dynamic clientData = JsonConvert.DeserializeObject(ClientObject.GetString("clientData"));

        // Load the assembly from FS
        string appRoot = HttpContext.Current.Server.MapPath("~");
        // For id "Sales" and template "Trend", this gives
        // /dashboard/templates/templates/Sales/Trend.dll under the application root.
        string dllPath = string.Format(@"/dashboard/templates/templates/{0}/{1}.dll", clientData.id, clientData.template);

        // GetFullPath resolves relative segments such as "..", and any resolved path outside the
        // templates folder is rejected before it is loaded.
        string templatesRoot = Path.GetFullPath(appRoot + @"/dashboard/templates/templates/");
        string fullPath = Path.GetFullPath(appRoot + dllPath);
        if (!fullPath.StartsWith(templatesRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception(string.Format("Unable to find {0}{1}.", appRoot, dllPath));
        }

        System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFrom(fullPath);

        string nameSpace = "{0}.TemplateServer";
        // Looks up "{id}.TemplateServer", then the legacy "{id}.{template}TemplateServer".
        Type type = asm.GetType(string.Format(nameSpace, clientData.id, clientData.template));

        // Assembly.GetType with one argument returns null rather than throwing when the type is
        // absent, which is what triggers the legacy lookup.
        if (type == null)
        {
            nameSpace = "{0}.{1}TemplateServer"; // Legacy namespace
            type = asm.GetType(string.Format(nameSpace, clientData.id, clientData.template));
        }

        // At this point nameSpace holds the legacy format, so the message names the legacy type
        // name.
        if (type == null)
        {
            throw new Exception(string.Format("Unable to find {0}{1} or {2} is not defined in the assembly.",
                appRoot, dllPath, string.Format(nameSpace, clientData.id, clientData.template)));
        }

        // The server type must take the template id as its only constructor argument and derive
        // from JSTemplateServer, or this line throws.
        var svr = (JSTemplateServer)Activator.CreateInstance(type, new object[] { (string)clientData.id });
        // The report is built on the worker, while this thread waits and watches whether the
        // client is still connected.
        var worker = new RequestWorker(svr.CreateReport, HttpContext.Current);
        worker.Start();

        // Handle long running tasks
        do
        {
            // Each time Join returns false, the connection is checked. When the client is gone,
            // the worker is killed, the server aborted and the response ended; Response.End ends
            // the request by throwing ThreadAbortException, which is how the loop is left in that
            // case.
            bool finished = worker.Join();
            if (finished)
            {
                break;
            }
            else if (!Response.IsClientConnected)
            {
                worker.Kill();
                svr.Abort();
                Response.End();
            }
        } while (true);

        // An exception raised on the worker is rethrown here so that ProcessRequest turns it into
        // an error reply. On success no _resp is set, so ProcessRequest renders nothing more.
        if (worker.LastException != null)
            throw worker.LastException;
    }

    private delegate void AsyncDelegate(HttpContext context);
    private AsyncDelegate _delegate;
}
