using System;
using System.Collections.Generic;
using System.Linq;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The levels of a query dimension, by position or by name.
    /// </summary>
    [Serializable]
    public class MdxLevelCollection : List<IMdxLevel>
    {
        public IMdxLevel this[string name]
        {
            get { return this.FirstOrDefault(l => l.Name == name); }
        }
    }
}
