using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;

namespace RenmeDor.Dashboard.Snapshot
{
    /// <summary>
    /// Inlines the image-library images (RenderImageFromLib.aspx references, in img src or, with
    /// cssUrl, in CSS url()) of an export page. The site holds no image library, so each is the
    /// blank placeholder image.
    /// </summary>
    public class RenderImageFromLib
    {
        private static readonly Lazy<string> Blank = new Lazy<string>(() =>
        {
            using (Bitmap image = new Bitmap(1, 1))
            using (MemoryStream png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
            }
        });

        private readonly Page page;
        private readonly bool cssUrl;

        public RenderImageFromLib(Page page)
            : this(page, false)
        {
        }

        public RenderImageFromLib(Page page, bool cssUrl)
        {
            this.page = page;
            this.cssUrl = cssUrl;
        }

        public string run(string html)
        {
            string before = cssUrl ? @"(?<=url\()" : @"(?<=src="")";
            return Regex.Replace(html, before + @"[^""')]*RenderImageFromLib\.aspx\?[^""')]*", m => Blank.Value, RegexOptions.IgnoreCase);
        }
    }
}
