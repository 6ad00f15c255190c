using System.Web.UI;
using Newtonsoft.Json;

namespace AnalyzerMobile.Web.Globalization
{
    /// <summary>
    /// Hands the terms of a language file to the page's scripts as the object ClientLanguage.
    /// </summary>
    public class ClientLanguage : Control
    {
        private readonly LanguageProcessor _language;

        public ClientLanguage(LanguageProcessor language)
        {
            _language = language;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<script type=\"text/javascript\">var ClientLanguage = {0};</script>", JsonConvert.SerializeObject(_language.Terms, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }));
        }
    }
}
