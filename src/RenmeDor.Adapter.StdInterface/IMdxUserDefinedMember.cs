namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A calculated member a user wrote as MDX; Name is its name on its dimension.
    /// </summary>
    public interface IMdxUserDefinedMember
    {
        string Name { get; }
    }
}
