/*
 * Abstract dialog page for editing one single value of a gauge item, exposing the item, the value
 * and its index.
 */
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Adapter.StdInterface.Analytics;

namespace RenmeDor
{
	public abstract class SingleValueEditorForm : DialogPageV2
	{
        public abstract IGaugeItem GaugeItem { get; }
        public abstract ISingleValue Value { get; }
        public abstract int ValueIndex { get; }
	}
}
