namespace AnalyzerMobile.Web
{
    /// <summary>
    /// The content of the viewport meta tag: the page is as wide as the device and does not scale.
    /// </summary>
    public class Viewport
    {
        public override string ToString()
        {
            return "width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no";
        }
    }
}
