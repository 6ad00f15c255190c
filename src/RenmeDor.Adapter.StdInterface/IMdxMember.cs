namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A member of a query dimension's level.
    /// </summary>
    public interface IMdxMember
    {
        IMdxLevel Level { get; }
    }
}
