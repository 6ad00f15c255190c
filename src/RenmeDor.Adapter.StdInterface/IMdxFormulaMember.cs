namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A calculated member made of a simple formula of two members; Name is its name.
    /// </summary>
    public interface IMdxFormulaMember
    {
        string Name { get; }
    }
}
