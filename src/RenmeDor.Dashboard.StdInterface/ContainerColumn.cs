using System;
using System.Collections.Generic;
using System.Linq;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A row of a sheet of the dashboard (or of a column that holds rows); its columns hold the
    /// components.
    /// </summary>
    [Serializable]
    public class ContainerRow
    {
        public int SheetId;
        public List<ContainerColumn> Columns = new List<ContainerColumn>();
        public DashboardContainer Container;
        public string Id = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The column this row sits in; null for a row of the sheet.
        /// </summary>
        public ContainerColumn ParentColumn;

        public bool IsChildRow
        {
            get { return ParentColumn != null; }
        }

        /// <summary>
        /// The rows this row sits among: its column's, or the container's.
        /// </summary>
        internal List<ContainerRow> Siblings
        {
            get { return IsChildRow ? ParentColumn.ChildRows : Container.Rows; }
        }

        public void RemoveColumn(ContainerColumn column)
        {
            RemoveColumn(column, true);
        }

        /// <summary>
        /// Takes the column out of the row; with tidy an emptied row leaves its place and a row
        /// left with a single column of rows gives way to those rows.
        /// </summary>
        public void RemoveColumn(ContainerColumn column, bool tidy)
        {
            Columns.Remove(column);
            column.Row = null;
            if (tidy)
            {
                CheckSingleColumn();
            }
        }

        public void InsertColumn(ContainerColumn column)
        {
            InsertColumn(column, false);
        }

        public void InsertColumn(ContainerColumn column, bool before)
        {
            Columns.Insert(before ? 0 : Columns.Count, column);
            column.Row = this;
        }

        /// <summary>
        /// Places the column before or after the target column of the row.
        /// </summary>
        public void InsertColumn(ContainerColumn target, ContainerColumn column, bool before)
        {
            int index = Columns.IndexOf(target);
            Columns.Insert(index < 0 ? Columns.Count : before ? index : index + 1, column);
            column.Row = this;
        }

        public ContainerColumn NewColumn(ContainerColumn target)
        {
            return NewColumn(target, false);
        }

        /// <summary>
        /// A new empty column before or after the target column.
        /// </summary>
        public ContainerColumn NewColumn(ContainerColumn target, bool before)
        {
            ContainerColumn column = new ContainerColumn();
            InsertColumn(target, column, before);
            return column;
        }

        /// <summary>
        /// A sheet keeps at least one part: the row may lose a column unless it is the sheet's
        /// only row with a single column.
        /// </summary>
        public bool CanRemoveColumn()
        {
            return Columns.Count > 1 || IsChildRow || Container.Rows.Count(r => r.SheetId == SheetId) > 1;
        }

        /// <summary>
        /// An empty row leaves its place; a row whose single column holds rows gives way to them.
        /// </summary>
        public void CheckSingleColumn()
        {
            List<ContainerRow> siblings = Siblings;
            int index = siblings.IndexOf(this);
            if (Columns.Count == 0)
            {
                siblings.Remove(this);
                if (IsChildRow)
                {
                    ParentColumn.CheckSingleChildRow();
                }
            }
            else if (Columns.Count == 1 && Columns[0].HasChildRows && index >= 0)
            {
                List<ContainerRow> rows = Columns[0].ChildRows;
                siblings.RemoveAt(index);
                siblings.InsertRange(index, rows);
                foreach (ContainerRow row in rows)
                {
                    row.ParentColumn = ParentColumn;
                    row.SheetId = SheetId;
                }
            }
        }
        public int Height;
    }

    /// <summary>
    /// A place of the dashboard that holds one component, or rows of further places.
    /// </summary>
    [Serializable]
    public class ContainerColumn
    {
        public string Id = "c" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private DashboardComponent innerComponent;
        public ContainerRow Row;
        public List<ContainerRow> ChildRows = new List<ContainerRow>();

        /// <summary>
        /// The component placed here; it is told its place when set.
        /// </summary>
        public DashboardComponent InnerComponent
        {
            get { return innerComponent; }
            set
            {
                innerComponent = value;
                if (value != null)
                {
                    value.Owner = this;
                }
            }
        }

        public bool HasChildRows
        {
            get { return ChildRows.Count > 0; }
        }

        /// <summary>
        /// Makes the column hold rows: its component moves into a first row of its own (which is
        /// returned); a column that holds rows returns its first one.
        /// </summary>
        public ContainerRow CreateFirstChildRow()
        {
            if (!HasChildRows)
            {
                ContainerRow row = new ContainerRow { Container = Row.Container, ParentColumn = this };
                ContainerColumn inner = new ContainerColumn();
                row.InsertColumn(inner);
                inner.InnerComponent = InnerComponent;
                innerComponent = null;
                ChildRows.Add(row);
            }
            return ChildRows[0];
        }

        /// <summary>
        /// A new row of this column before or after the given one, with an empty column when asked.
        /// </summary>
        public ContainerRow NewRow(ContainerRow row, bool withColumn, bool before)
        {
            ContainerRow newRow = new ContainerRow { Container = Row.Container, ParentColumn = this };
            int index = ChildRows.IndexOf(row);
            ChildRows.Insert(index < 0 ? ChildRows.Count : before ? index : index + 1, newRow);
            if (withColumn)
            {
                newRow.InsertColumn(new ContainerColumn());
            }
            return newRow;
        }

        /// <summary>
        /// A column left with one row of one column takes that column's content back.
        /// </summary>
        public void CheckSingleChildRow()
        {
            if (ChildRows.Count == 1 && ChildRows[0].Columns.Count == 1)
            {
                ContainerColumn inner = ChildRows[0].Columns[0];
                ChildRows = inner.ChildRows;
                ChildRows.ForEach(r => r.ParentColumn = this);
                InnerComponent = inner.InnerComponent;
            }
        }
        public int Width;
    }
}
