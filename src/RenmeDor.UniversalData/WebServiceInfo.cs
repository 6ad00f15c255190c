using System;
using System.Collections.Generic;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// The settings of a web-service source, as the user typed them.
    /// </summary>
    [Serializable]
    public class WebServiceInfo
    {
        public Dictionary<string, string> Properties = new Dictionary<string, string>();

        public void CopyFrom(WebServiceInfo other)
        {
            Properties = new Dictionary<string, string>(other.Properties);
        }
    }
}
