/*
 * Reduces a bracketed two-part name to its second part, returning null or empty input unchanged.
 */
using System;
using System.Web;

namespace RenmeDor
{
	public class StringUtility
	{
        public static string extractMeasureName(string measureName)
        {
            if (measureName != null && measureName != "")
            {
                string[] names = measureName.Split(new string[] { "].[" }, StringSplitOptions.RemoveEmptyEntries);
                // "[Measures].[Sales]" splits into "[Measures" and "Sales]", giving Sales; a
                // one-part "[Sales]" keeps names[0] and gives "[Sales".
                measureName = (names.Length > 1 ? names[1] : names[0]).Replace("]", "");
            }

            return measureName;
        }
	}
}
