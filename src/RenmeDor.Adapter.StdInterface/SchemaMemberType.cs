namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The kind of a schema tree node, or of the node whose children are asked for.
    /// </summary>
    public enum SchemaMemberType
    {
        Other,
        Catalog,
        OLAPObject,
        Level,
        Member
    }
}
