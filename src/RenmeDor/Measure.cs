/*
 * Holds a serializable copy of a measure's display settings: number formatting taken from a
 * NumberFormatInfo, plus font and colors taken from a web Style. The constructor captures these
 * values. The instance Apply writes them back onto a style, a format and an owner object's
 * properties, set by name. The static Apply does the same from a format panel and a font panel; it
 * reads the owner's InnerStyle and Format properties and sets HasFont or HasFormat on it. Every
 * path chooses the format group the same way: percentage first, then a non-empty currency symbol,
 * else the plain number group.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using RenmeDor.Adapter.StdInterface;
using System.Globalization;
using System.Drawing;
using UIControls;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Dashboard;
using System.Web.Hosting;
using RenmeDor.WebUI.Common;

namespace RenmeDor
{
    [Serializable]
    public class Measure
    {
        public string Name;
        public string CurrencySymbol;
        public float BaseNumber;
        public string BaseUnit;
        public int DecimalDigits;
        public string NullValue;
        public string InfinityValue;
        /// <summary>
        /// This index comes from whichever group was chosen, so its meaning depends on that group;
        /// percent, currency and number negative patterns are numbered separately.
        /// </summary>
        public int NegPattern;
        /// <summary>
        /// Grouping is reduced to on or off. Apply restores it as a single group size of 3 or 0, so
        /// sizes such as {3,2} come back as {3}.
        /// </summary>
        public bool GroupDigits;
        public bool ShowAsPercentage;
        public bool AutoWrap;
        public DisplayFormat DispFormat;

        // style
        public string FontName;
        public FontUnit FontSize;
        public bool Bold;
        public bool Italic;
        /// <summary>
        /// Colors are kept as HTML color strings made by ColorTranslator.ToHtml and turned back
        /// into colors with FromHtml in Apply.
        /// </summary>
        public string ForeColor;
        public string BackColor;

        public Measure(string name, Style style, NumberFormatInfo format, float baseNumber, string baseUnit, string nullValue, string infinityValue, bool showAsPercent, bool autoWrap, DisplayFormat dispFormat)
        {
            this.Name = name;
            this.ShowAsPercentage = showAsPercent;
            CurrencySymbol = format.CurrencySymbol;
            NullValue = nullValue;
            InfinityValue = infinityValue;
            BaseNumber = baseNumber;
            BaseUnit = baseUnit;
            this.AutoWrap = autoWrap;
            this.DispFormat = dispFormat;

            // Example: with showAsPercent false and CurrencySymbol "$", the currency branch runs
            // and DecimalDigits comes from CurrencyDecimalDigits.
            if (showAsPercent)
            {
                DecimalDigits = format.PercentDecimalDigits;
                NegPattern = format.PercentNegativePattern;
                // Grouping counts as off only when the sizes are exactly {0}. {3}, {3,2} and an
                // empty array all count as on.
                GroupDigits = (format.PercentGroupSizes.Length != 1 || format.PercentGroupSizes[0] != 0);
            }
            else if (!CurrencySymbol.Equals(string.Empty))
            {
                DecimalDigits = format.CurrencyDecimalDigits;
                NegPattern = format.CurrencyNegativePattern;
                GroupDigits = (format.CurrencyGroupSizes.Length != 1 || format.CurrencyGroupSizes[0] != 0);
            }
            else
            {
                DecimalDigits = format.NumberDecimalDigits;
                NegPattern = format.NumberNegativePattern;
                GroupDigits = (format.NumberGroupSizes.Length != 1 || format.NumberGroupSizes[0] != 0);
            }

            // style must be non-null. Its font values are copied, so later changes to style do not
            // reach this instance.
            FontName = style.Font.Name;
            FontSize = style.Font.Size;
            Bold = style.Font.Bold;
            Italic = style.Font.Italic;
            ForeColor = System.Drawing.ColorTranslator.ToHtml(style.ForeColor);
            BackColor = System.Drawing.ColorTranslator.ToHtml(style.BackColor);
        }

        public void Apply(object owner, Style style, NumberFormatInfo nfi)
        {
            DashboardComponent.GetCurrentNumberFormat(false);
            style.Font.Name = FontName;
            style.Font.Size = FontSize;
            style.Font.Bold = Bold;
            style.Font.Italic = Italic;
            style.ForeColor = System.Drawing.ColorTranslator.FromHtml(ForeColor);
            style.BackColor = System.Drawing.ColorTranslator.FromHtml(BackColor);
            nfi.CurrencySymbol = CurrencySymbol;
            // These settings live on the owner, not in nfi, so they are set by property name
            // through Utility.
            Utility.SetPropertyValue(owner, "ShowAsPercentage", ShowAsPercentage);
            Utility.SetPropertyValue(owner, "NullValue", NullValue);
            Utility.SetPropertyValue(owner, "InfinityValue", InfinityValue);
            Utility.SetPropertyValue(owner, "BaseNumber", BaseNumber);
            Utility.SetPropertyValue(owner, "BaseUnit", BaseUnit);
            Utility.SetPropertyValue(owner, "AutoWrap", this.AutoWrap);
            // Uses the constructor's branch order, so each value goes back into the group it came
            // from.
            if (ShowAsPercentage)
            {
                nfi.PercentDecimalDigits = DecimalDigits;
                nfi.PercentNegativePattern = NegPattern;
                nfi.PercentGroupSizes = new int[] { GroupDigits ? 3 : 0 };
            }
            else if (!CurrencySymbol.Equals(string.Empty))
            {
                nfi.CurrencyDecimalDigits = DecimalDigits;
                nfi.CurrencyNegativePattern = NegPattern;
                nfi.CurrencyGroupSizes = new int[] { GroupDigits ? 3 : 0 };
            }
            else
            {
                nfi.NumberDecimalDigits = DecimalDigits;
                nfi.NumberNegativePattern = NegPattern;
                nfi.NumberGroupSizes = new int[] { GroupDigits ? 3 : 0 };
            }
        }

        public static void Apply(object owner, ASMeasureFormat format, FontPanel font)
        {
            // The owner must expose InnerStyle as a Style and Format as a NumberFormatInfo, or
            // these casts throw.
            Style style = (Style)Utility.GetPropertyValue(owner, "InnerStyle");
            var nfi = (NumberFormatInfo)Utility.GetPropertyValue(owner, "Format");
            DashboardComponent.GetCurrentNumberFormat(false);
            // A null font or a null format skips that half, so a caller can apply fonts alone or
            // number settings alone. HasFont and HasFormat are set only for the half that was
            // applied.
            if (font != null)
            {
                style.Font.Name = font.FontName;
                style.Font.Size = font.FontSize;
                style.Font.Bold = font.Bold;
                style.Font.Italic = font.Italic;
                style.ForeColor = System.Drawing.ColorTranslator.FromHtml(font.ForeColor);
                style.BackColor = System.Drawing.ColorTranslator.FromHtml(font.BackColor);

                Utility.SetPropertyValue(owner, "HasFont", true);
            }

            if (format != null)
            {
                nfi.CurrencySymbol = format.CurrencySymbol;
                Utility.SetPropertyValue(owner, "ShowAsPercentage", format.Percentage);
                Utility.SetPropertyValue(owner, "NullValue", format.NullValue);
                Utility.SetPropertyValue(owner, "InfinityValue", format.InfinityValue);
                // Unlike the instance Apply, this path also copies FormatString to the owner.
                Utility.SetPropertyValue(owner, "FormatString", format.FormatString);
                Utility.SetPropertyValue(owner, "BaseNumber", format.BaseNumber);
                Utility.SetPropertyValue(owner, "BaseUnit", format.BaseUnit);
                Utility.SetPropertyValue(owner, "AutoWrap", format.AutoWrap);
                if (format.Percentage)
                {
                    nfi.PercentDecimalDigits = format.DecimalDigits;
                    nfi.PercentNegativePattern = format.NegativePattern;
                    nfi.PercentGroupSizes = new int[] { format.GroupDigits ? 3 : 0 };
                }
                else if (!format.CurrencySymbol.Equals(string.Empty))
                {
                    nfi.CurrencyDecimalDigits = format.DecimalDigits;
                    nfi.CurrencyNegativePattern = format.NegativePattern;
                    nfi.CurrencyGroupSizes = new int[] { format.GroupDigits ? 3 : 0 };
                }
                else
                {
                    nfi.NumberDecimalDigits = format.DecimalDigits;
                    nfi.NumberNegativePattern = format.NegativePattern;
                    nfi.NumberGroupSizes = new int[] { format.GroupDigits ? 3 : 0 };
                }

                Utility.SetPropertyValue(owner, "HasFormat", true);
            }
        }


        bool IsGroupDigits(int[] groupSizes)
        {
            return (groupSizes.Length != 1 || groupSizes[0] != 0);
        }

        static void SetGroupSizesFromGroupDigits(int[] groupSizes, bool isGroupDigits)
        {
            groupSizes = new int[] { isGroupDigits ? 3 : 0 };
        }
    }
}
