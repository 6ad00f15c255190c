/*
 * Reads the template list from the JSON config each time Templates is read, then replaces each
 * template's Name and Description, which the file holds as resource keys, with their text in the
 * lister's language. Read alone returns the untranslated entries, which the registry filters by
 * the Insight flag.
 */
using System.IO;
using System.Web;
using Newtonsoft.Json;

namespace RenmeDor.Template
{
    /// <summary>
    /// The report templates of ~/dashboard/templates/configs/templates.json, their names and
    /// descriptions in a language (resource keys of the ReportTemplate resources).
    /// </summary>
    public class TemplateLister
    {
        public const string ConfigFile = "~/dashboard/templates/configs/templates.json";

        public class TemplateConfig
        {
            public string Id { get; set; }
            public float Category { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Type { get; set; }

            /// <summary>
            /// The template can also make business insights.
            /// </summary>
            public bool Insight { get; set; }
        }

        private readonly string _language;

        public TemplateLister(string language)
        {
            _language = language;
        }

        public TemplateConfig[] Templates
        {
            get
            {
                // Read runs on every get, so each call returns new objects, and changes made to
                // them are not kept.
                TemplateConfig[] templates = Read();
                global::UIControls.LanguageProcessor2 lp = new global::UIControls.LanguageProcessor2
                {
                    CurrentLanguage = _language,
                    UserControlName = "ReportTemplate",
                    OverridePath = @"\dashboard\templates\"
                };
                lp.BindResource();
                foreach (TemplateConfig t in templates)
                {
                    // Each key is looked up separately, so a template can have a translated name
                    // and an untranslated description.
                    t.Name = lp.GetResource(t.Name);
                    t.Description = lp.GetResource(t.Description);
                }
                return templates;
            }
        }

        internal static TemplateConfig[] Read()
        {
            // MapPath needs a current HTTP request, and the file must hold a JSON array of objects
            // with TemplateConfig's properties.
            return JsonConvert.DeserializeObject<TemplateConfig[]>(File.ReadAllText(HttpContext.Current.Server.MapPath(ConfigFile)));
        }
    }
}
