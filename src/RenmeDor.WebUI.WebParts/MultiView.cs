using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.WebUI.WebParts
{
    /// <summary>
    /// A part that shows the parts of another sheet of its dashboard, one of its visible sheets at a time.
    /// </summary>
    [Serializable]
    public class MultiView : DashboardComponent
    {
        private List<int> visibleSheets = new List<int>();

        /// <summary>
        /// The ids of the sheets it can show, in order.
        /// </summary>
        public List<int> VisibleSheets
        {
            get { return visibleSheets; }
            set { visibleSheets = value; }
        }

        /// <summary>
        /// The id of the sheet it shows.
        /// </summary>
        public int CurrentSheet { get; set; }

        public override string Render()
        {
            StringBuilder html = new StringBuilder();
            html.AppendFormat("<div id=\"{0}\" class=\"part\"><div class=\"caption\">{1}</div>", ClientId, HttpUtility.HtmlEncode(Caption));
            Sheet sheet = Container == null ? null : Container.FindSheetById(CurrentSheet);
            if (sheet != null)
            {
                foreach (DashboardComponent part in Container.GetComponentsInSheet(sheet).Where(p => p != this))
                {
                    html.Append(part.Render());
                }
            }
            return html.Append("</div>").ToString();
        }
    }
}
