/*
 * Abstract contract for a dialog that filters one dashboard dimension. Implementations report
 * where the filter lives (container and part ids, component) and which dimension and cube it
 * targets (data source id, catalog, cube). They also report whether it acts as a slicer and any
 * user calculated members, and they provide initialization, confirmation and resource lookup.
 */
using System.Collections;
using System.Collections.Generic;

using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// DimensionFilter provides interface from/to DimensionFilter ascx control.
    /// </summary>
    public abstract class DimensionFilter : AnalyzerDialog
    {
        public abstract string ContainerId { get; }
        public abstract string PartId { get; }
        public abstract string DimensionName { get; }
        public abstract bool IsSlicer { get; }
        public abstract DashboardComponent Component { get; }
        public abstract IMdxDimension Dimension { get; }
        public abstract Hashtable UserCalcMembers { get; }
        public abstract int DataSourceId { get; }
        public abstract string CatalogName { get; }
        public abstract string CubeName { get; }

        public abstract void ConfirmClick();
        public abstract string GetResource(string key);
        public abstract void InitFilter();
        public abstract Dictionary<string, string[]> GetFollowToSlicerSets();
    }
}
