using Newtonsoft.Json;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Essential;
using RenmeDor.UIFramework;

namespace RenmeDor.Template
{
    /// <summary>
    /// The server side of the Quarterly Performance template (assembly RenmeDor.Template, reached
    /// by the template name "QuarterlyPerformance").
    /// </summary>
    public class QuarterlyPerformanceTemplateProcessor : BaseTemplateProcessor
    {
        /// <summary>
        /// The measures of the request's cube (dataSourceId, databaseName, cubeName), the ones
        /// the template's report can be built on.
        /// </summary>
        public AjaxResponse ListMeasures(DynamicObject request)
        {
            string database = request.GetString("databaseName");
            using (SharedConnection sc = new SharedConnection(int.Parse(request.GetString("dataSourceId")), database))
            {
                sc.Connection.Open();
                CubeSchema schema = new CubeSchema(sc.Connection, database, request.GetString("cubeName"));
                return new AjaxResponse(ContentType.json, "<json><![CDATA[" + JsonConvert.SerializeObject(schema.Measures) + "]]></json>");
            }
        }
    }
}
