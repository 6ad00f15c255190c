using System;
using System.Collections.Generic;

namespace RenmeDor.UniversalData.Adapter
{
    /// <summary>
    /// A web service as a source: one concrete adapter for each service (with its login control, a
    /// DataPackageWebServiceLogin) lists and reads the service's tables; this base keeps the connection
    /// settings. No such service is registered on this site.
    /// </summary>
    [Serializable]
    public abstract class WebServiceAdapter : BaseAdapter
    {
        public WebServiceInfo ServiceInfo = new WebServiceInfo();

        /// <summary>
        /// The settings the user typed, one "name=value" a line.
        /// </summary>
        public Dictionary<string, string> Text2Dict(string text)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (string line in (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return dict;
        }

        public void SaveProperties(Dictionary<string, string> properties)
        {
            ServiceInfo.Properties = new Dictionary<string, string>(properties);
        }

        /// <summary>
        /// Whether the user picks the service's data in an explorer page rather than a table list.
        /// </summary>
        public abstract bool UseExplorer();

        public abstract DbEntity[] ListTable();

        public abstract string PreviewTable(string table);

        public override void CopyRuntimeInfo(BaseAdapter adapter)
        {
            ServiceInfo.Properties = new Dictionary<string, string>(((WebServiceAdapter)adapter).ServiceInfo.Properties);
        }
    }
}
