namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// How a custom group's value is computed from its members' values.
    /// </summary>
    public enum GroupAggregation
    {
        Sum,
        Average,
        Min,
        Max,
        Count
    }
}
