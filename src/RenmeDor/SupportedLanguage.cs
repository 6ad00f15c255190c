namespace RenmeDor
{
    /// <summary>
    /// A language of the site (table Languages): its culture code and locale id.
    /// </summary>
    public class SupportedLanguage
    {
        public int Id;
        public string Code = string.Empty;
        public int LocaleId;
        public string Name = string.Empty;

        public string Text
        {
            get { return Name; }
        }

        public short LangId
        {
            get { return (short)Id; }
        }
    }
}
