using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;

namespace AnalyzerMobile.Web.UI
{
    /// <summary>
    /// The browsing list of the mobile site. A request names a command: "query" lists the members
    /// under a key, "search" the members found by a text, "remove" removes the members of
    /// comma-separated keys and lists the last queried key again. The callbacks supply the data;
    /// GetResult gives the list as HTML.
    /// </summary>
    public static class HierarchyList
    {
        private const string KeySessionName = "HierarchyList.Key";
        private const string ResultItemName = "HierarchyList.Result";

        public static HierarchyQueryCallback QueryHandler { get; set; }

        public static HierarchyQueryCallback SearchHandler { get; set; }

        public static HierarchyEditCallback EditHandler { get; set; }

        /// <summary>
        /// True when the request has no session or a session that has just begun (the previous one
        /// has ended).
        /// </summary>
        public static bool IsExpired
        {
            get { return HttpContext.Current.Session == null || HttpContext.Current.Session.IsNewSession; }
        }

        public static void ProcessRequest(string command, string parameters)
        {
            List<HierarchyMember> members;
            switch (command)
            {
                case "query":
                    members = QueryHandler(parameters);
                    HttpContext.Current.Session[KeySessionName] = parameters;
                    break;
                case "search":
                    members = SearchHandler(parameters ?? string.Empty);
                    break;
                case "remove":
                    string key = (string)HttpContext.Current.Session[KeySessionName];
                    if (key == null)
                    {
                        throw new Exception("session expired");
                    }
                    EditHandler((parameters ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
                    members = QueryHandler(key);
                    break;
                default:
                    throw new Exception("Unknown command: " + command);
            }
            HttpContext.Current.Items[ResultItemName] = members;
        }

        /// <summary>
        /// The members of the last command of this request as a list.
        /// </summary>
        public static string GetResult()
        {
            List<HierarchyMember> members = (List<HierarchyMember>)HttpContext.Current.Items[ResultItemName] ?? new List<HierarchyMember>();
            StringBuilder html = new StringBuilder("<ul class=\"hierarchylist\">");
            foreach (HierarchyMember m in members)
            {
                html.AppendFormat("<li class=\"{0}\" data-key=\"{1}\" data-action=\"{2}\"", m.IsLeaf ? "leaf" : "node",
                    HttpUtility.HtmlAttributeEncode(m.Key), m.ClickAction.ToString().ToLower());
                if (!m.BackgroundColor.IsEmpty)
                {
                    html.AppendFormat(" style=\"background-color:{0}\"", ColorTranslator.ToHtml(m.BackgroundColor));
                }
                if (m.ClickAction == MemberClickAction.Exec && !string.IsNullOrEmpty(m.ClientScript))
                {
                    html.AppendFormat(" onclick=\"{0}\"", HttpUtility.HtmlAttributeEncode(m.ClientScript));
                }
                html.AppendFormat(">{0}</li>", HttpUtility.HtmlEncode(m.Name));
            }
            return html.Append("</ul>").ToString();
        }
    }
}
