namespace AnalyzerMobile.Web
{
    /// <summary>
    /// A page of the mobile site: it knows the client device and translates its terms.
    /// </summary>
    public interface IBasePage
    {
        DeviceInfo Device { get; }

        string Translate(string key);
    }
}
