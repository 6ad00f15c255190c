using System;
using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A cube dimension as the schema tree shows it: its attribute hierarchies (Dimensions), the
    /// display folders they sit in and its key attribute.
    /// </summary>
    [Serializable]
    public class Hierarchy
    {
        public string Name = string.Empty;
        public string Caption = string.Empty;
        public string KeyAttribute = string.Empty;
        public string[] DisplayFolders = new string[0];
        public List<Dimension> Dimensions = new List<Dimension>();
    }
}
