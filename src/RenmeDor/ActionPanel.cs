/*
 * Abstract dialog page whose subclasses must supply the dashboard component, the row and column
 * MDX members, and the data source id, catalog and cube name to act on.
 */
using RenmeDor;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor
{
    public abstract class ActionPanel : DialogPage
    {
        public abstract DashboardComponent Component { get; }
        public abstract IMdxMember RowMember { get; }
        public abstract IMdxMember ColumnMember { get; }
        public abstract int DataSourceId { get; }
        public abstract string CatalogName { get; }
        public abstract string CubeName { get; }
    }
}
