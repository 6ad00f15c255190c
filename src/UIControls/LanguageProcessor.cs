using System.IO;
using System.Web.UI;

namespace UIControls
{
    /// <summary>
    /// Translates a page: each control whose id is a resource key of the page's language file
    /// (~/language/{CurrentLanguage}/{page name}.xml, as LanguageProcessor2 reads it) shows that text.
    /// </summary>
    public class LanguageProcessor
    {
        public Page RuntimePage { get; set; }

        public string CurrentLanguage { get; set; }

        public void LoadLanguageProfile()
        {
            LanguageProcessor2 texts = new LanguageProcessor2();
            texts.UserControlName = Path.GetFileNameWithoutExtension(RuntimePage.Request.Path);
            texts.CurrentLanguage = CurrentLanguage;
            texts.BindResource();
            Translate(RuntimePage, texts);
        }

        private static void Translate(Control control, LanguageProcessor2 texts)
        {
            foreach (Control child in control.Controls)
            {
                string text = child.ID == null ? null : texts.GetResource(child.ID);
                if (text != null && text != child.ID && child is ITextControl)
                {
                    ((ITextControl)child).Text = text;
                }
                else if (text != null && text != child.ID && child is System.Web.UI.WebControls.IButtonControl)
                {
                    ((System.Web.UI.WebControls.IButtonControl)child).Text = text;
                }
                Translate(child, texts);
            }
        }
    }
}
