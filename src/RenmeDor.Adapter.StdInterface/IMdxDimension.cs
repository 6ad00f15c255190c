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
    }
}
