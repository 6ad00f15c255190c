using System;
using System.Collections.Generic;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A row of a sheet of the dashboard; its columns hold the components.
    /// </summary>
    [Serializable]
    public class ContainerRow
    {
        public int SheetId;
        public List<ContainerColumn> Columns = new List<ContainerColumn>();
        public DashboardContainer Container;
        public int Height;
    }

    /// <summary>
    /// A place of the dashboard that holds one component.
    /// </summary>
    [Serializable]
    public class ContainerColumn
    {
        public string Id = string.Empty;
        public DashboardComponent InnerComponent;
        public ContainerRow Row;
        public int Width;
    }
}
