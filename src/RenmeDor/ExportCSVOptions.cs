/*
 * Holds CSV export settings and round-trips them through a query string: the NameValueCollection
 * constructor reads the same short keys that toURL writes.
 */
using System.Text;
using System.Collections.Specialized;
using System.Web;

namespace RenmeDor
{
	public class ExportCSVOptions
	{
        public bool IncludeColumnHeader;
        public bool IncludeColumnHierarchy;
        public bool IncludeRowHierarchy;
		public string Delimeter = ",";
		public string Qualifier = "\"";
		public bool CellHierarchical = true;
        public string EffectiveUserName = string.Empty;

        public ExportCSVOptions()	{	}

		/// <summary>
		/// Absent keys keep the field defaults; for the flags, any value other than "1" reads as
		/// false.
		/// </summary>
		public ExportCSVOptions(NameValueCollection q) 
		{
			if (q["d"]!=null)
				Delimeter = q["d"];
			if (q["q"]!=null)
				Qualifier = q["q"];
            if (q["ich"] != null)
				IncludeColumnHeader = q["ich"]=="1";
            if (q["chy"] != null)
				IncludeColumnHierarchy = q["chy"]=="1";
			if (q["rhy"]!=null)
				IncludeRowHierarchy = q["rhy"] == "1";
			if (q["ch"]!=null)
				CellHierarchical = q["ch"] == "1";
            if (q["eu"] != null)
                EffectiveUserName = q["eu"];
        }

        /// <summary>
        /// Output starts with "&amp;" so it can be appended to an existing query; default options
        /// give &amp;d=%2c&amp;q=%22&amp;ich=0&amp;chy=0&amp;rhy=0&amp;ch=1&amp;eu= with the empty
        /// user name encoded as nothing.
        /// </summary>
        public string toURL() 
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("&d=" + HttpUtility.UrlEncode(this.Delimeter));
            buf.Append("&q=" + HttpUtility.UrlEncode(this.Qualifier));
            buf.Append("&ich=" + (this.IncludeColumnHeader ? "1" : "0"));
            buf.Append("&chy=" + (this.IncludeColumnHierarchy ? "1" : "0"));
            buf.Append("&rhy=" + (this.IncludeRowHierarchy ? "1" : "0"));
            buf.Append("&ch=" + (this.CellHierarchical ? "1" : "0"));
            buf.Append("&eu=" + HttpUtility.UrlEncode(this.EffectiveUserName));
            return buf.ToString();
        }
	}
}
