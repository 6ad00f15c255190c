/*
 * Keeps a grid of members against six rights in a DataTable and draws it as an HTML table of check
 * boxes. On postback it sets every right of every row from whether that row's box came back. The
 * rows travel between requests in view state as XML. The page life cycle runs LoadViewState before
 * LoadPostData, so the rows already exist when LoadPostData reads them by index.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI;
using RenmeDor.DataLayer;

namespace RenmeDor.WebUI
{
    /// <summary>
    /// The permission grid of a catalog object: a row a member (Key, Name, Type "User", "Group" or
    /// "Role") with a check box a right (read, execute, export, write, write2, delete); the rows
    /// stay in the view state and the boxes posted back set the rights.
    /// </summary>
    public class PermissionConfig : Control, IPostBackDataHandler
    {
        /// <summary>
        /// The column names after Key, Name and Type, in order; rendering, post data and AddItem's
        /// parameters all follow this order.
        /// </summary>
        private static readonly string[] Rights = { "read", "execute", "export", "write", "write2", "delete" };
        private DataTable items;

        public DataTable Items
        {
            get
            {
                // Built on first use so that AddItem, LoadViewState and Render all find the same
                // typed columns.
                if (items == null)
                {
                    items = new DataTable("Items");
                    items.Columns.Add("Key", typeof(int));
                    items.Columns.Add("Name", typeof(string));
                    items.Columns.Add("Type", typeof(string));
                    foreach (string right in Rights)
                    {
                        items.Columns.Add(right, typeof(int));
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// Roles show their company's name before theirs.
        /// </summary>
        public bool IsShowCompanyName { get; set; }

        public void AddItem(object key, string name, string type, PermissionState read, PermissionState execute, PermissionState export, PermissionState write, PermissionState write2, PermissionState delete)
        {
            Items.Rows.Add(key, name, type, read, execute, export, write, write2, delete);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Without this, LoadPostData would not run, because no posted field carries the
            // control's UniqueID exactly.
            Page.RegisterRequiresPostBack(this);
        }

        protected override void LoadViewState(object savedState)
        {
            // Rows are cleared first so the rows read back from view state are not added after
            // rows already in the table.
            Items.Clear();
            Items.ReadXml(new StringReader((string)savedState));
        }

        protected override object SaveViewState()
        {
            StringWriter xml = new StringWriter();
            // The schema is written with the rows so that the column types come back as written.
            Items.WriteXml(xml, XmlWriteMode.WriteSchema);
            return xml.ToString();
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            for (int i = 0; i < Items.Rows.Count; i++)
            {
                foreach (string right in Rights)
                {
                    // Browsers post only checked boxes, so a missing field means No. Names pair a
                    // row by its index (UniqueID$2$read is row 2's read box), so the rows must
                    // keep the order they were rendered in.
                    Items.Rows[i][right] = postCollection[UniqueID + "$" + i + "$" + right] != null ? PermissionState.Yes : PermissionState.No;
                }
            }
            // Returning false means RaisePostDataChangedEvent is not called.
            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<table id=\"{0}\" class=\"permissions\"><tr><th>Name</th><th>Type</th>", ClientID);
            foreach (string right in Rights)
            {
                writer.Write("<th>{0}</th>", right);
            }
            writer.Write("</tr>");
            for (int i = 0; i < Items.Rows.Count; i++)
            {
                DataRow r = Items.Rows[i];
                writer.Write("<tr><td>{0}</td><td>{1}</td>", HttpUtility.HtmlEncode(r["Name"]), r["Type"]);
                foreach (string right in Rights)
                {
                    writer.Write("<td><input type=\"checkbox\" name=\"{0}${1}${2}\"{3}/></td>", UniqueID, i, right, (PermissionState)r[right] == PermissionState.Yes ? " checked=\"checked\"" : string.Empty);
                }
                writer.Write("</tr>");
            }
            writer.Write("</table>");
        }
    }
}
