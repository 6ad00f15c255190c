using RenmeDor.UIFramework.FilterInterface;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The criteria tree of a dimension filter; it makes the criterion of each node.
    /// </summary>
    public interface IMdxFilterTree
    {
        IMdxFilterNodeCriterion CreateNodeCriterion(NodeCriterion criterion, string first, string second);
    }

    /// <summary>
    /// The criterion of a filter tree node with its operands.
    /// </summary>
    public interface IMdxFilterNodeCriterion
    {
        NodeCriterion Criterion { get; set; }

        string First { get; set; }

        string Second { get; set; }
    }
}
