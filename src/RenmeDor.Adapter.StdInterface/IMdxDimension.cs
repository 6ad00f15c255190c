using System.Collections;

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
    }
}
