namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A calculated member that a query dimension defines.
    /// </summary>
    public interface IMdxCreateMember
    {
        string Name { get; }
    }
}
