using System.Web.UI;

namespace RenmeDor.WebUI.Common
{
    /// <summary>
    /// Picks a font: name, size in points, bold, italic and the HTML colours of text and background.
    /// </summary>
    public class FontPanel : Control
    {
        public string FontName { get; set; }

        public int FontSize { get; set; }

        public bool Bold { get; set; }

        public bool Italic { get; set; }

        public string ForeColor { get; set; }

        public string BackColor { get; set; }
    }
}
