using System;
using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// Orders schema nodes folders first, then by caption (Description) and name, ignoring case.
    /// </summary>
    public class SchemaMemberComparer : IComparer<SchemaMember>
    {
        private readonly bool descending;

        /// <param name="descending">True to reverse the order within folders and within the others.</param>
        public SchemaMemberComparer(bool descending)
        {
            this.descending = descending;
        }

        public int Compare(SchemaMember x, SchemaMember y)
        {
            int folders = IsFolder(y).CompareTo(IsFolder(x));
            if (folders != 0)
            {
                return folders;
            }
            int result = StringComparer.CurrentCultureIgnoreCase.Compare(x.Description, y.Description);
            if (result == 0)
            {
                result = StringComparer.CurrentCultureIgnoreCase.Compare(x.Name, y.Name);
            }
            return descending ? -result : result;
        }

        private static bool IsFolder(SchemaMember m)
        {
            return (m.ClassName ?? string.Empty).EndsWith("folder", StringComparison.OrdinalIgnoreCase)
                || (m.Icon ?? string.Empty).StartsWith("folder", StringComparison.OrdinalIgnoreCase)
                || (m.Icon ?? string.Empty).StartsWith("dispfolder", StringComparison.OrdinalIgnoreCase);
        }
    }
}
