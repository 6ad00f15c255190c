/*
 * Abstract dialog page that exposes the block object being configured.
 */
namespace RenmeDor
{
	public abstract class BlockSetting : DialogPageV2
	{
        public abstract object Block{get;}
	}
}
