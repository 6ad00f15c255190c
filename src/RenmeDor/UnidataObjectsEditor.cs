using System;
using System.Web;
using System.Web.UI.WebControls;

namespace RenmeDor
{
    /// <summary>
    /// Edits the Analysis Services objects of the page's package (its database and cube, by key): the
    /// key typed is looked up and the name typed checked through the hosting page.
    /// </summary>
    public class UnidataObjectsEditor : UnidataCollectionEditor
    {
        protected TextBox txtKey;
        protected Literal Found;
        protected Button btnFind;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            btnFind.Click += delegate
            {
                UnidataItem item = FindItemByKey(txtKey.Text);
                Found.Text = item == null ? "none" : HttpUtility.HtmlEncode(item.Object.Name + " " + CheckName(item.Object.Name) + " " + GetSafeName(item.Object.Name + "?"));
            };
            EditingCollection.Clear();
            EditingCollection.Add(new UnidataItem(false, "database", ((UniversalData.DataPackageDef)Package.PackageDef).Database));
            EditingCollection.Add(new UnidataItem(false, "cube", ((UniversalData.DataPackageDef)Package.PackageDef).Database.Cube));
        }
    }
}
