using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The query dimensions of one axis of a query.
    /// </summary>
    public class MdxCollection
    {
        public MdxCollection(params IMdxDimension[] dimensions)
        {
            Dimensions = new List<IMdxDimension>(dimensions);
        }

        public List<IMdxDimension> Dimensions { get; private set; }

        public int Count
        {
            get { return Dimensions.Count; }
        }
    }
}
