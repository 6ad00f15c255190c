using System;
using System.Web.UI;

namespace UIControls
{
    /// <summary>
    /// Translates the controls of a page into its language.
    /// </summary>
    public class LanguageProcessor
    {
        public Page RuntimePage { get; set; }

        public string CurrentLanguage { get; set; }

        public void LoadLanguageProfile()
        {
            throw new NotImplementedException();
        }
    }
}
