using System;
using System.Web;

namespace AnalyzerMobile.Web
{
    /// <summary>
    /// The kind of client device and browser, read from the user agent of the request that creates it.
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        public DeviceInfo()
        {
            string agent = HttpContext.Current.Request.UserAgent ?? string.Empty;
            Apple = agent.Contains("iPhone") || agent.Contains("iPad") || agent.Contains("iPod");
            MSIE = agent.Contains("MSIE") || agent.Contains("Trident/");
            Firefox = agent.Contains("Firefox");
        }

        /// <summary>
        /// An iPhone, iPad or iPod.
        /// </summary>
        public bool Apple { get; private set; }

        public bool MSIE { get; private set; }

        public bool Firefox { get; private set; }
    }
}
