/*
 * Abstract dialog page for a gauge item's status value; unlike the single-value form, its value is
 * settable.
 */
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Adapter.StdInterface.Analytics;

namespace RenmeDor
{
	public abstract class StatusEditorForm : RenmeDor.DialogPageV2
	{
        public abstract IGaugeItem GaugeItem { get; }
        public abstract IStatusValue Value { get; set; }
        public abstract int ValueIndex { get; }
	}
}
