/*
 * Abstract dialog page exposing a gauge item together with its board part id and item id.
 */
namespace RenmeDor
{
	public abstract class GaugeSetting : DialogPageV2
	{
        public abstract RenmeDor.Adapter.StdInterface.Analytics.IGaugeItem GaugeItem { get; }
        public abstract string BoardPartId { get; }
        public abstract int GaugeItemId { get; }
	
	}
}
