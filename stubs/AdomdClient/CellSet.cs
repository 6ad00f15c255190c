// Stand-in for the ADOMD.NET client of Analysis Services: the result of an MDX query (axes of
// tuples of members, and the cells), as the stand-in's evaluator (MdxEvaluator) computes it.

using System.Collections;
using System.Collections.Generic;

namespace Microsoft.AnalysisServices.AdomdClient
{
    /// <summary>
    /// The axes and cells of an MDX result.
    /// </summary>
    public sealed class CellSet
    {
        internal CellSet(List<Axis> axes, List<Cell> cells, int columnCount)
        {
            Axes = new AxisCollection(axes);
            Cells = new CellCollection(cells, columnCount);
        }

        public AxisCollection Axes { get; private set; }

        public CellCollection Cells { get; private set; }
    }

    /// <summary>
    /// The axes of a cell set: 0 the columns, 1 the rows.
    /// </summary>
    public sealed class AxisCollection : IEnumerable<Axis>
    {
        private readonly List<Axis> items;

        internal AxisCollection(List<Axis> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public Axis this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerator<Axis> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// An axis ("Axis0", "Axis1") and its set of tuples.
    /// </summary>
    public sealed class Axis
    {
        internal Axis(string name, List<Tuple> tuples)
        {
            Name = name;
            Set = new Set(tuples);
        }

        public string Name { get; private set; }

        public Set Set { get; private set; }
    }

    /// <summary>
    /// The tuples of an axis.
    /// </summary>
    public sealed class Set
    {
        internal Set(List<Tuple> tuples)
        {
            Tuples = new TupleCollection(tuples);
        }

        public TupleCollection Tuples { get; private set; }
    }

    /// <summary>
    /// The tuples of a set, in axis order.
    /// </summary>
    public sealed class TupleCollection : IEnumerable<Tuple>
    {
        private readonly List<Tuple> items;

        internal TupleCollection(List<Tuple> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public Tuple this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerator<Tuple> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// One position of an axis: a member of each hierarchy on the axis.
    /// </summary>
    public sealed class Tuple
    {
        internal Tuple(List<Member> members)
        {
            Members = new MemberCollection(members);
        }

        public MemberCollection Members { get; private set; }
    }

    /// <summary>
    /// The members of a tuple.
    /// </summary>
    public sealed class MemberCollection : IEnumerable<Member>
    {
        private readonly List<Member> items;

        internal MemberCollection(List<Member> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public Member this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerator<Member> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// A member (or measure) on an axis.
    /// </summary>
    public sealed class Member
    {
        internal Member(OlapMember m)
        {
            Name = m.Name;
            UniqueName = m.UniqueName;
            Caption = m.Name;
            LevelName = m.LevelName;
            LevelDepth = m.Depth;
            ChildCount = m.Children.Count;
        }

        public string Name { get; private set; }

        /// <summary>
        /// For example [Product].[Category].&amp;[Bikes] or [Measures].[Sales Amount].
        /// </summary>
        public string UniqueName { get; private set; }

        public string Caption { get; private set; }

        /// <summary>
        /// The unique name of the member's level, for example [Time].[Calendar].[Year].
        /// </summary>
        public string LevelName { get; private set; }

        /// <summary>
        /// 0 for the All member (and for measures), 1 for the first level below it, and so on.
        /// </summary>
        public int LevelDepth { get; private set; }

        public int ChildCount { get; private set; }
    }

    /// <summary>
    /// The cells of a cell set, by (column, row) or by ordinal = column + row * column count.
    /// </summary>
    public sealed class CellCollection
    {
        private readonly List<Cell> items;
        private readonly int columnCount;

        internal CellCollection(List<Cell> items, int columnCount)
        {
            this.items = items;
            this.columnCount = columnCount;
        }

        public Cell this[int ordinal]
        {
            get { return items[ordinal]; }
        }

        public Cell this[int column, int row]
        {
            get
            {
                if (column < 0 || column >= columnCount)
                {
                    throw new System.ArgumentOutOfRangeException("column");
                }
                return items[column + row * columnCount];
            }
        }
    }

    /// <summary>
    /// A cell: its value (null when empty) and its value in the measure's format.
    /// </summary>
    public sealed class Cell
    {
        internal Cell(object value, string formattedValue)
        {
            Value = value;
            FormattedValue = formattedValue;
        }

        public object Value { get; private set; }

        public string FormattedValue { get; private set; }
    }
}
