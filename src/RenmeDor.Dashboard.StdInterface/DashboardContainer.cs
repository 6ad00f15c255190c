using System;
using System.Collections;
using System.Collections.Generic;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// The dashboard of an open report: its columns, components and rendered output.
    /// </summary>
    public class DashboardContainer
    {
        public Guid Id = Guid.NewGuid();
        public List<DashboardComponent> ComponentsInContainer = new List<DashboardComponent>();
        public List<ContainerColumn> ColumnsInContainer = new List<ContainerColumn>();
        public Hashtable BinarySnapshots = new Hashtable();
        public Hashtable BinaryBag = new Hashtable();
        public Hashtable ImageMaps = new Hashtable();
        public Hashtable RegisteredHtml = new Hashtable();
        public object Report;
        public bool OpenAsBookmark;
        public string[] ReportFilter;
        public int CurrentSheetId;
        public List<Sheet> Sheets = new List<Sheet>();
        public Device Device = new Device();
        public bool SnapshotMode;
        public bool PrintMode;
        public bool MobileView;
        public DateTime log_exportReport = DateTime.MinValue;
        public int log_exportTime;
        public int log_exportSize;

        public IEnumerable<DashboardComponent> ComponentsInCurrentSheet
        {
            get { return ComponentsInContainer; }
        }

        public int ComponentCount
        {
            get { return ComponentsInContainer.Count; }
        }

        public void Initialize()
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }

        public ContainerColumn FindColumnById(string id)
        {
            throw new NotImplementedException();
        }

        public ContainerColumn FindByInnerComponentClientId(string clientId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The cubes the components read.
        /// </summary>
        public IEnumerable<ComponentDataSource> CompDataSrcsInContainer
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Queries the cubes again for every component.
        /// </summary>
        public void ReloadData()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The HTML of one sheet laid out for a mobile screen of that size.
        /// </summary>
        public string RenderMobileReport(int sheetId, int width, int height)
        {
            throw new NotImplementedException();
        }

        public void ZoomPart(string componentId, int index, double value)
        {
            throw new NotImplementedException();
        }

        public void ZoomPartDirectly(string componentId, int index, double value)
        {
            throw new NotImplementedException();
        }
    }
}
