using System;
using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A saved analysis pattern: the query dimensions it keeps (for a measure pattern, the first
    /// one holds the measures as its levels).
    /// </summary>
    [Serializable]
    public class Pattern
    {
        public List<IMdxDimension> Dimensions = new List<IMdxDimension>();
    }
}
