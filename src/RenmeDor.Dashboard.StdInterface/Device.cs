namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// The client device a dashboard is rendered for.
    /// </summary>
    public class Device
    {
        public string UserAgent = string.Empty;
    }
}
