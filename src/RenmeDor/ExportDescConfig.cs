namespace RenmeDor
{
    /// <summary>
    /// The site's export settings.
    /// </summary>
    public class ExportDescConfig
    {
        private static readonly ExportDescConfig _current = new ExportDescConfig();

        public static ExportDescConfig Current
        {
            get { return _current; }
        }
    }
}
