namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Interface languages; the values are the stored language ids (PreferedLanguage).
    /// </summary>
    public enum SystemLanguages
    {
        English,
        TraditionalChinese,
        SimplifiedChinese,
        Japanese,
        French,
        German
    }
}
