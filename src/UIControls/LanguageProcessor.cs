using System.ComponentModel;
using System.Web.UI;

namespace UIControls
{
    /// <summary>
    /// The designer-made language component of a page or user control: it loads a resource set
    /// (by default the one named after the page) and labels the page's controls.
    /// </summary>
    public class LanguageProcessor : Component, ILanguageResource
    {
        private readonly LanguageProcessor2 _resources = new LanguageProcessor2();

        public LanguageProcessor()
        {
        }

        public LanguageProcessor(IContainer container)
        {
            container.Add(this);
        }

        public string CurrentLanguage { get; set; }

        public string UserControlName { get; set; }

        public Page RuntimePage { get; set; }

        public UserControl RuntimeUserControl { get; set; }

        /// <summary>
        /// Loads the texts and labels the controls of the runtime page.
        /// </summary>
        public void LoadLanguageProfile()
        {
            Prepare();
            _resources.RuntimePage = RuntimePage;
            _resources.LoadLanguageProfile();
        }

        public void BindResource()
        {
            Prepare();
            _resources.BindResource();
        }

        public string GetResource(string key)
        {
            return _resources.GetResource(key);
        }

        private void Prepare()
        {
            TemplateControl owner = (TemplateControl)RuntimeUserControl ?? RuntimePage;
            _resources.CurrentLanguage = CurrentLanguage;
            _resources.UserControlName = UserControlName ?? (owner == null ? null : System.IO.Path.GetFileNameWithoutExtension(owner.AppRelativeVirtualPath));
        }
    }
}
