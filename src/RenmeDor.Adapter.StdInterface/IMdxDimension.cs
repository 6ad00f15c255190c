using System.Collections;
using System.Collections.Generic;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A dimension of a cube query, with the members offered, chosen and sliced on.
    /// </summary>
    public interface IMdxDimension
    {
        ICollection SelectableMembers { get; }
        ICollection SelectedMembers { get; }
        ICollection SlicedMembers { get; }
        string Name { get; }
        string Caption { get; }
        MdxLevelCollection Levels { get; }
        IEnumerable<IMdxCreateMember> CreateMembers { get; }

        /// <summary>
        /// The bracketed unique name of the hierarchy ("[Product].[Category]").
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Whether the dimension filters on one member of its level FilteredLevel only.
        /// </summary>
        bool IsSingleFilter { get; set; }

        int FilteredLevel { get; set; }

        void ClearFilter();
    }
}
