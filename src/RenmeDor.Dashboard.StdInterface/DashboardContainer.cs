using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// The dashboard of an open report: its sheets, rows, columns, components and rendered output.
    /// A report's definition is the container serialized (Serialize/Deserialize).
    /// </summary>
    [Serializable]
    public class DashboardContainer
    {
        public Guid Id = Guid.NewGuid();
        public List<Sheet> Sheets = new List<Sheet>();
        public List<ContainerRow> Rows = new List<ContainerRow>();
        public DashboardComponent DefaultComponent;
        public string[] ReportFilter;
        public int CurrentSheetId;
        [NonSerialized] public Hashtable BinarySnapshots = new Hashtable();
        [NonSerialized] public Hashtable BinaryBag = new Hashtable();
        [NonSerialized] public Hashtable ImageMaps = new Hashtable();
        [NonSerialized] public Hashtable RegisteredHtml = new Hashtable();
        [NonSerialized] public object Report;
        [NonSerialized] public bool OpenAsBookmark;
        [NonSerialized] public Device Device = new Device();
        [NonSerialized] public bool SnapshotMode;
        [NonSerialized] public bool PrintMode;
        [NonSerialized] public bool MobileView;
        [NonSerialized] public DateTime log_exportReport = DateTime.MinValue;
        [NonSerialized] public int log_exportTime;
        [NonSerialized] public int log_exportSize;

        public DashboardContainer()
        {
            Sheets.Add(new Sheet { Id = 0, Name = "Sheet1" });
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            BinarySnapshots = new Hashtable();
            BinaryBag = new Hashtable();
            ImageMaps = new Hashtable();
            RegisteredHtml = new Hashtable();
            Device = new Device();
            log_exportReport = DateTime.MinValue;
        }

        public List<ContainerColumn> ColumnsInContainer
        {
            get { return Rows.SelectMany(r => r.Columns).ToList(); }
        }

        public List<DashboardComponent> ComponentsInContainer
        {
            get { return ColumnsInContainer.Where(c => c.InnerComponent != null).Select(c => c.InnerComponent).ToList(); }
        }

        public List<DashboardComponent> ComponentsInCurrentSheet
        {
            get { return GetComponentsInSheet(FindSheetById(CurrentSheetId)).ToList(); }
        }

        public int ComponentCount
        {
            get { return ComponentsInContainer.Count; }
        }

        /// <summary>
        /// Creates a component of that type in a new row of the current sheet and makes it the
        /// default component when there is none.
        /// </summary>
        public DashboardComponent GetDefaultComponent(string typeName, string name, string caption)
        {
            DashboardComponent component = ComponentRegistry.Create(typeName);
            int number = ComponentCount + 1;
            while (FindByInnerComponentClientId(typeName + number) != null)
            {
                number++;
            }
            component.ClientId = typeName + number;
            component.Name = string.IsNullOrEmpty(name) ? component.ClientId : name;
            component.Caption = caption;
            ContainerRow row = new ContainerRow { SheetId = CurrentSheetId, Container = this };
            ContainerColumn column = new ContainerColumn { Id = "col_" + component.ClientId, InnerComponent = component, Row = row };
            component.Owner = column;
            row.Columns.Add(column);
            Rows.Add(row);
            if (DefaultComponent == null)
            {
                DefaultComponent = component;
            }
            return component;
        }

        /// <summary>
        /// Links the parts to this container, registers it in the signed-in session (Designers by
        /// container id, Reports by report id) and lets each component prepare its data.
        /// </summary>
        public void Initialize()
        {
            UserSession session = UserSession.Current;
            if (session != null)
            {
                session.Designers[Id] = this;
                DataLayer.Report report = Report as DataLayer.Report;
                if (report != null)
                {
                    session.Reports[report.Id] = report;
                }
            }
            foreach (ContainerRow row in Rows)
            {
                row.Container = this;
                foreach (ContainerColumn column in row.Columns)
                {
                    column.Row = row;
                    if (column.InnerComponent != null)
                    {
                        column.InnerComponent.Owner = column;
                    }
                }
            }
            foreach (DashboardComponent component in ComponentsInContainer)
            {
                component.Initialize();
            }
            foreach (Sheet sheet in Sheets)
            {
                sheet.Container = this;
            }
        }

        public void Close()
        {
            foreach (DashboardComponent component in ComponentsInContainer)
            {
                component.Close();
            }
            BinaryBag.Clear();
            BinarySnapshots.Clear();
            ImageMaps.Clear();
            RegisteredHtml.Clear();
        }

        public ContainerColumn FindColumnById(string id)
        {
            return ColumnsInContainer.FirstOrDefault(c => c.Id == id);
        }

        public ContainerColumn FindByInnerComponentClientId(string clientId)
        {
            return ColumnsInContainer.FirstOrDefault(c => c.InnerComponent != null && c.InnerComponent.ClientId == clientId);
        }

        /// <summary>
        /// The component of that client id or id.
        /// </summary>
        public DashboardComponent FindComponent(string componentId)
        {
            return ComponentsInContainer.FirstOrDefault(c => c.ClientId == componentId || c.Id.ToString() == componentId);
        }

        public Sheet FindSheetById(int sheetId)
        {
            return Sheets.FirstOrDefault(s => s.Id == sheetId);
        }

        public IEnumerable<DashboardComponent> GetComponentsInSheet(Sheet sheet)
        {
            return Rows.Where(r => sheet != null && r.SheetId == sheet.Id).SelectMany(r => r.Columns)
                .Where(c => c.InnerComponent != null).Select(c => c.InnerComponent);
        }

        /// <summary>
        /// The distinct cubes the components read, as a snapshot that may be changed while it is read.
        /// </summary>
        public IEnumerable<ComponentDataSource> CompDataSrcsInContainer
        {
            get { return ComponentsInContainer.SelectMany(c => c.GetSources().Cast<ComponentDataSource>()).Distinct().ToList(); }
        }

        /// <summary>
        /// Queries the cubes again for every component.
        /// </summary>
        public void ReloadData()
        {
            foreach (DashboardComponent component in ComponentsInContainer)
            {
                component.Refresh();
            }
        }

        public MemoryStream Serialize()
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, this);
            stream.Position = 0;
            return stream;
        }

        public static DashboardContainer Deserialize(MemoryStream definition, SerializationBinder binder)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            if (binder != null)
            {
                formatter.Binder = binder;
            }
            definition.Position = 0;
            return (DashboardContainer)formatter.Deserialize(definition);
        }

        /// <summary>
        /// The HTML of one sheet laid out for a mobile screen of that size.
        /// </summary>
        public string RenderMobileReport(int sheetId, int width, int height)
        {
            return RenderMobileReport(sheetId, width, height, false);
        }

        /// <summary>
        /// The HTML of one sheet for a screen of that size (-1: the parts keep their own size): its
        /// rows one under the other, each part as wide as the screen, the rows sharing its height; a
        /// zoomed part keeps its zoom. The sheet becomes the current one. An export (forExport) gets
        /// the same layout; it sets its own export flags on the dashboard.
        /// </summary>
        public string RenderMobileReport(int sheetId, int width, int height, bool forExport)
        {
            Sheet sheet = FindSheetById(sheetId);
            if (sheet == null)
            {
                throw new Exception("Sheet not found.");
            }
            CurrentSheetId = sheetId;
            ClientWidth = width;
            ClientHeight = height;
            List<ContainerRow> rows = Rows.Where(r => r.SheetId == sheetId).ToList();
            StringBuilder html = new StringBuilder();
            html.AppendFormat("<div class=\"report\" id=\"{0}\" data-sheet=\"{1}\">", Id, sheetId);
            foreach (ContainerRow row in rows)
            {
                html.Append("<div class=\"row\">");
                foreach (ContainerColumn column in row.Columns.Where(c => c.InnerComponent != null))
                {
                    DashboardComponent component = column.InnerComponent;
                    component.LayoutWidth = component.ClientWidth = Math.Max(width, 0);
                    component.LayoutHeight = component.ClientHeight = Math.Max(height, 0) / rows.Count;
                    if (component.Zoom >= 0)
                    {
                        component.AdjustToZoomedSize();
                    }
                    html.Append(component.Render());
                }
                html.Append("</div>");
            }
            return html.Append("</div>").ToString();
        }

        /// <summary>
        /// Zooms the part of that column id to value times its zoom (1 when not zoomed) and renders
        /// it at that size, so that its images are in the bag; index: 0 zooms the width and
        /// height, 1 the width, 2 the height.
        /// </summary>
        public void ZoomPart(string componentId, int index, double value)
        {
            DashboardComponent component = FindColumnById(componentId).InnerComponent;
            ZoomPartDirectly(componentId, index, (component.Zoom < 0 ? 1 : component.Zoom) * value);
        }

        /// <summary>
        /// Sets the zoom of the part of that column id to value (index as for ZoomPart) and renders
        /// it at that size.
        /// </summary>
        public void ZoomPartDirectly(string componentId, int index, double value)
        {
            DashboardComponent component = FindColumnById(componentId).InnerComponent;
            component.Zoom = value;
            component.ZoomAxis = index;
            component.AdjustToZoomedSize();
            component.Render();
        }

        /// <summary>
        /// The bag's entries stay after the render handlers have served them.
        /// </summary>
        [NonSerialized] public bool KeepBinaryBagAlive;

        /// <summary>
        /// The size of the client screen the report was last laid out for.
        /// </summary>
        [NonSerialized] public int ClientWidth;
        [NonSerialized] public int ClientHeight;

        /// <summary>
        /// The component of that id.
        /// </summary>
        public DashboardComponent FindComponent(Guid componentId)
        {
            return ComponentsInContainer.FirstOrDefault(c => c.Id == componentId);
        }
    }
}
