namespace RenmeDor
{
    /// <summary>
    /// A licence row: one server of the site, where its peers reach it.
    /// </summary>
    public class LicenseInfoDb
    {
        public string ServerName = string.Empty;
        public string Port = string.Empty;
        public string VirtualDir = string.Empty;
    }
}
