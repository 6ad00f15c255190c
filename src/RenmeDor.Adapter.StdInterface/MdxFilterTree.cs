using System;
using RenmeDor.UIFramework.FilterInterface;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A dimension filter's criteria tree.
    /// </summary>
    [Serializable]
    public class MdxFilterTree : IMdxFilterTree
    {
        public IMdxFilterNodeCriterion CreateNodeCriterion(NodeCriterion criterion, string first, string second)
        {
            return new MdxFilterNodeCriterion { Criterion = criterion, First = first, Second = second };
        }
    }

    /// <summary>
    /// A criterion of a node of a filter tree.
    /// </summary>
    [Serializable]
    public class MdxFilterNodeCriterion : IMdxFilterNodeCriterion
    {
        public NodeCriterion Criterion { get; set; }

        public string First { get; set; }

        public string Second { get; set; }
    }
}
