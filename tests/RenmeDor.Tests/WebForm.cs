using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace RenmeDor.Tests
{
    /// <summary>Posts a served page's form back as a browser would (__VIEWSTATE, __EVENTVALIDATION and the fields as the page shows them).</summary>
    public static class WebForm
    {
        /// <summary>What a browser posts for the form as it stands: hidden and text inputs, text areas (without the newline that starts them), checked boxes, the selected options of the lists.</summary>
        public static Dictionary<string, string> Fields(string html)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(html, "<input [^>]*>"))
            {
                string type = Attr(m.Value, "type") ?? "text", name = Attr(m.Value, "name");
                if (name != null && type != "submit" && type != "button" && (type != "checkbox" && type != "radio" || m.Value.Contains("checked")))
                    fields[name] = Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match m in Regex.Matches(html, "<textarea [^>]*name=\"([^\"]+)\"[^>]*>([^<]*)</textarea>"))
                fields[m.Groups[1].Value] = HttpUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "^\r?\n", ""));
            foreach (Match m in Regex.Matches(html, "(<select [^>]*>)(.*?)</select>", RegexOptions.Singleline))
            {
                string[] options = Regex.Matches(m.Groups[2].Value, "<option[^>]*>").Cast<Match>().Select(o => o.Value).ToArray();
                string selected = options.FirstOrDefault(o => o.Contains("selected")) ?? (m.Groups[1].Value.Contains("size=") ? null : options.FirstOrDefault());
                if (selected != null)
                    fields[Attr(m.Groups[1].Value, "name")] = Attr(selected, "value");
            }
            return fields;
        }

        /// <summary>Posts the form of html back to path with the button pressed and the fields changed (a null value leaves the field out).</summary>
        public static SiteResponse Post(SiteClient client, string path, string html, string button, params (string Name, string Value)[] changes)
        {
            Dictionary<string, string> fields = Fields(html);
            if (button != null)
                fields[button] = button;
            foreach (var (name, value) in changes)
                if (value == null) fields.Remove(name); else fields[name] = value;
            return client.PostForm(path, fields);
        }

        /// <summary>A checked box as the browser posts it: its name and its value attribute.</summary>
        public static (string Name, string Value) Check(string html, string name) =>
            (name, Attr(Regex.Match(html, "<input [^>]*name=\"" + Regex.Escape(name) + "\"[^>]*>").Value, "value") ?? "on");

        static string Attr(string tag, string name)
        {
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}
