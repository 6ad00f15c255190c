/*
 * Answers the chart UI's ajax calls. ProcessRequest reads the client's JSON object and switches on
 * its command: catalog selection is stored in session, category and chart lists are read from JSON
 * config files, translated and returned. Any other command that has a templateName is passed to a
 * template processor class found by reflection. Every handler sets the shared _resp field, which
 * is rendered once at the end, and any exception is turned into a serialized ServerException
 * response instead.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Reflection;

using RenmeDor.Essential;
using AnalyzerMobile.Web.Essential;
using RenmeDor.UIFramework;
using RenmeDor.Template;
using RenmeDor.Adapter.StdInterface;

using UIControls;

using Newtonsoft.Json;

public class PivotChartUIHandler : AjaxBaseHandler
{

    #region Json
    public class CategoriesJson
    {
        public Category[] Categories { get; set; }
    }

    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; } 
    }

    public class ChartsJson
    {
        public Chart[] Charts { get; set; }
    }

    public class Chart
    {
        public string Id { get; set; }
        public int Category { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int DefaultOrder { get; set; }
    }
    #endregion

    /// <summary>
    /// Response built by whichever command ran; stays null when no command matched, and then
    /// nothing is rendered.
    /// </summary>
    AjaxResponse _resp;

    UIControls.LanguageProcessor2 _language;
    UIControls.LanguageProcessor2 Language
    {
        get
        {
            if (_language == null)
            {
                _language = new UIControls.LanguageProcessor2();
                _language.CurrentLanguage = (string)System.Web.HttpContext.Current.Session["CurrentLanguage"];
                _language.ResourceIdAttrName = "Id";
                _language.ResourceTextAttrName = "Text";
                _language.ResourceTagName = "Control";
                _language.OverrideFilename = string.Format("\\uchart\\uchart.{0}.xml", _language.CurrentLanguage);
                _language.BindResource();
            }
            return _language;
        }
    }

    public const string CubesKey = "__template_catalog_cubes";
    public const string InfoKey = "__template_catalog_info";

    #region Ajax infrastructure
    // This is list of the commands that can be served right away. The other ones are routed based on the templateName attribute
    /*
      "initcatalog"    - stores the client's catalog selection in session
      "listcategories" - request list of chart categories
      "listtemplates"  - request list of chart templates
       */

    /*
     * Implement ProcessRequest which serves calls from the client
     * 
     * Called from base.ProcessRequest() of the ajax infrastructure
    */
    public override void ProcessRequest(HttpContext context)
    {
        // An exception from any step replaces any earlier response with a JSON error, so the
        // client always gets a body when something fails.
        try
        {
            InternalProcessRequest(context);
        }
        catch(Exception x)
        {
            _resp = new AjaxResponse(ContentType.json, Serialize(new ServerException(x)));
        }
        if (_resp != null)
            _resp.Render(Response);
    } 
    #endregion

    #region Jumper to commandss
    private void InternalProcessRequest(HttpContext context)
    {
        // Runs first so the client object is parsed before its command is read below.
        base.ProcessRequest(context);

        if (HasClientObject && ClientObject.HasProperty("command"))
        {
            switch((string)ClientObject["command"])
            {
                case "initcatalog":
                    InitCatalog();
                    break;
                case "listcategories":
                    ListCategories();
                    break;
                case "listtemplates":
                    ListTemplates();
                    break;
                default:
                    if (ClientObject.HasProperty("templateName")) // Route the message to out analytical instance on server
                        _resp = RouteRequest(ClientObject);
                    break;
            }
        }
    }

    // Create analytical template instance and dispatch the particular command to it
    private AjaxResponse RouteRequest(DynamicObject request) 
    {
        BaseTemplateProcessor tmpltInstance = null;

        // Dynamic create of the template instance
        Assembly asm = Assembly.Load(new AssemblyName("RenmeDor.Template"));
        if (asm != null)
        {
            // The client's templateName picks the type, so "Pie" loads
            // RenmeDor.Template.PieTemplateProcessor; the lookup ignores case and throws if the type
            // is absent.
            string typeName = string.Format("RenmeDor.Template.{0}TemplateProcessor", 
                        request.GetString("templateName"));
            // The type needs a public parameterless constructor, and the cast throws if it does
            // not derive from BaseTemplateProcessor.
            tmpltInstance = (BaseTemplateProcessor)Activator.CreateInstance(asm.GetType(typeName, true, true));

            // Ask template instance to process the command and provide (or not) the response
            return tmpltInstance.Dispatch(request);
        }


        return AjaxResponse.Empty;
    }
    #endregion

    #region Data
    /// <summary>
    /// Wraps the JSON in a CDATA section inside a json element; reference loops are skipped instead
    /// of throwing.
    /// </summary>
    private string ToJson(object  obj)
    {
        var sb = new StringBuilder();
        sb.Append("<json><![CDATA[");
        sb.Append(JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None,
            new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }));
        sb.Append("]]></json>");
        return sb.ToString();
    }

    private void ListCategories()
    {
        // The file path is resolved from the application root on every call; the file is read
        // fresh each time.
        using (StreamReader r = File.OpenText(HttpContext.Current.Server.MapPath("~/uchart/scripts/configs/categories.json")))
        {
            var jserializer = new JsonSerializer();
            var cats = (CategoriesJson)jserializer.Deserialize(r, typeof(CategoriesJson));
            
            foreach (var cat in cats.Categories)
                Translate(cat);

            // Only the array is sent, not the wrapping object.
            _resp = new AjaxResponse(ContentType.json, ToJson(cats.Categories));
        }
    }

    /// <summary>
    /// Keeps the original name when no translation exists, so an untranslated category still shows
    /// its config name.
    /// </summary>
    private void Translate(Category cat)
    {
        string val = Language.GetResource(cat.Name);
        if (!string.IsNullOrEmpty(val))
            cat.Name = val;
    }

    private void ListTemplates()
    {
        using (StreamReader r = File.OpenText(HttpContext.Current.Server.MapPath(
            "~/uchart/scripts/configs/charts.json")))
        {
            var jserializer = new JsonSerializer();
            var charts = (ChartsJson)jserializer.Deserialize(r, typeof(ChartsJson));

            foreach (var chart in charts.Charts)
            {
                var val = Language.GetResource(chart.Name);
                if (!string.IsNullOrEmpty(val))
                    chart.Name = val;
            }
            // Charts with Type 2 are left out of the list; translation still runs over all of
            // them.
            _resp = new AjaxResponse(ContentType.json, ToJson(charts.Charts.Where(c => c.Type != 2)));
        }
    }
    #endregion

    #region Catalog info
    public class ClientCube
    {
        public string SrcId { get; set; }
        public string Database { get; set; }
        public string Cube { get; set; }

        /// <summary>
        /// Joins the three fields with commas, for example "5,Sales,Budget".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0},{1},{2}", SrcId, Database, Cube);
        }
    }

    /* Process the catalog request, store the client's catalog selection in session
     */
    void InitCatalog()
    {
        // Cleared first so a failed deserialize below leaves no stale selection behind; an empty
        // info string stores null.
        Session[InfoKey] = null;
        string clInfo = ClientObject.GetString("info");
        Session[InfoKey] = string.IsNullOrEmpty(clInfo) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<RenmeDor.Template.Client.ClientSelection>(clInfo);
    }
    #endregion

}
