namespace RenmeDor.UIFramework.FilterInterface
{
    /// <summary>
    /// How a node of a filter tree compares the members with its operands.
    /// </summary>
    public enum NodeCriterion
    {
        None,
        Equal,
        NotEqual,
        Greater,
        GreaterOrEqual,
        Less,
        LessOrEqual,
        Between,
        NotBetween,
        BeginsWith,
        EndsWith,
        Contains,
        Top,
        Bottom
    }
}
