using System.Collections.Generic;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// The rows a row sits among (a sheet's or a column's), as a list of rows is taken.
    /// </summary>
    public class ContainerRowCollection
    {
        private readonly List<ContainerRow> _rows;

        private ContainerRowCollection(List<ContainerRow> rows)
        {
            _rows = rows;
        }

        public static implicit operator ContainerRowCollection(List<ContainerRow> rows)
        {
            return new ContainerRowCollection(rows);
        }

        public int Count
        {
            get { return _rows.Count; }
        }

        public ContainerRow this[int index]
        {
            get { return _rows[index]; }
        }

        public int IndexOf(ContainerRow row)
        {
            return _rows.IndexOf(row);
        }
    }
}
