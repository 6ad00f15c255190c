namespace UIControls
{
    /// <summary>
    /// The localized texts of one user control (resource set) in one language.
    /// </summary>
    public interface ILanguageResource
    {
        string UserControlName { get; set; }

        string CurrentLanguage { get; set; }

        /// <summary>
        /// Loads the texts of UserControlName in CurrentLanguage.
        /// </summary>
        void BindResource();

        /// <summary>
        /// The text of the key; the key itself when the resource set has none.
        /// </summary>
        string GetResource(string key);
    }
}
