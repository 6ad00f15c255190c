/*
 * Abstract contract for a user control that edits how a measure's numbers are shown: currency
 * symbol, scaling base and unit, decimals, text for null and infinite values, negative pattern,
 * format string, digit grouping, percentage and wrapping. Measure.Apply reads these values into a
 * component's format. It picks the percent, currency or number group from Percentage first, then
 * from whether CurrencySymbol is empty.
 */
using RenmeDor.WebUI.Common;
using System.Web.UI.WebControls;
using RenmeDor.Common;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using System.Web;

namespace RenmeDor
{
    public abstract class ASMeasureFormat : BaseUserControl
    {
        /// <summary>
        /// Must be non-null when Percentage is false, because Measure.Apply calls Equals on it in
        /// that case.
        /// </summary>
        public abstract string CurrencySymbol
        {
            get;set;
        }

        public abstract float BaseNumber
        {
            get;
            set;
        }

        public abstract string BaseUnit
        {
            get;
            set;
        }

        public abstract int DecimalDigits
        {
            get;
            set;
        }

        public abstract string NullValue
        {
            get;
            set;
        }

        public abstract string InfinityValue
        {
            get;
            set;
        }

        public abstract int NegativePattern
        {
            get;
            set;
        }

        public abstract string FormatString
        {
            get;
            set;
        }

        public abstract bool GroupDigits
        {
            get;
            set;
        }

        public abstract bool Percentage
        {
            get;
            set;
        }

        public abstract bool AutoWrap
        {
            get;
            set;
        }

        public abstract void LoadMeasureStyle(object measureStyle);
    }
}
