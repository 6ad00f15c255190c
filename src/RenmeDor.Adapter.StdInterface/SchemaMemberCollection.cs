using System;
using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// Schema tree nodes, in the order the reader lists them.
    /// </summary>
    [Serializable]
    public class SchemaMemberCollection : List<SchemaMember>
    {
    }
}
