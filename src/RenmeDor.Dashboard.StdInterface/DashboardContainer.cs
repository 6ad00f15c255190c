using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Web;
using System.Xml;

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
        [NonSerialized] public System.Web.UI.Page ActivePage;
        [NonSerialized] public bool LayoutMode;
        [NonSerialized] public bool Reloading;
        [NonSerialized] public int BrowserVersion;
        [NonSerialized] public bool TooltipVisible = true;
        [NonSerialized] public bool KeepBinaryBagAlive;
        [NonSerialized] public ArrayList RedrawingParts = new ArrayList();
        public bool AutoScaling;
        public int ClientWidth;
        public int ClientHeight;
        public bool ShowBorder = true;
        public int FontSize;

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
            TooltipVisible = true;
            RedrawingParts = new ArrayList();
        }

        public List<ContainerColumn> ColumnsInContainer
        {
            get { return AllColumns(Rows).ToList(); }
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
            Link(Rows, null);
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
            return ColumnsInContainer.FirstOrDefault(c => c.Id == id || "part" + c.Id == id);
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
            return AllColumns(Rows.Where(r => sheet != null && r.SheetId == sheet.Id))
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
        /// zoomed part keeps its zoom. An export (forExport) gets the same layout; it sets its own
        /// export flags on the dashboard.
        /// </summary>
        public string RenderMobileReport(int sheetId, int width, int height, bool forExport)
        {
            Sheet sheet = FindSheetById(sheetId);
            if (sheet == null)
            {
                throw new Exception("Sheet not found.");
            }
            if (width >= 0 && height >= 0)
            {
                ClientWidth = width;
                ClientHeight = height;
            }
            List<ContainerRow> rows = Rows.Where(r => r.SheetId == sheetId).ToList();
            StringBuilder html = new StringBuilder();
            html.AppendFormat("<div class=\"report\" id=\"{0}\" data-sheet=\"{1}\">", Id, sheetId);
            foreach (ContainerRow row in rows)
            {
                html.Append("<div class=\"row\">");
                foreach (ContainerColumn column in row.Columns.Where(c => c.InnerComponent != null))
                {
                    DashboardComponent component = column.InnerComponent;
                    component.LayoutWidth = component.ClientWidth = width < 0 ? component.ClientWidth : width;
                    component.LayoutHeight = component.ClientHeight = height < 0 ? component.ClientHeight : height / rows.Count;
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
        /// The component of that id.
        /// </summary>
        public DashboardComponent FindComponent(Guid componentId)
        {
            return ComponentsInContainer.FirstOrDefault(c => c.Id == componentId);
        }

        /// <summary>
        /// The columns of the rows and, depth first, of the rows their columns hold.
        /// </summary>
        private static IEnumerable<ContainerColumn> AllColumns(IEnumerable<ContainerRow> rows)
        {
            foreach (ContainerRow row in rows.ToList())
            {
                foreach (ContainerColumn column in row.Columns.ToList())
                {
                    yield return column;
                    foreach (ContainerColumn inner in AllColumns(column.ChildRows))
                    {
                        yield return inner;
                    }
                }
            }
        }

        private static IEnumerable<ContainerRow> AllRows(IEnumerable<ContainerRow> rows)
        {
            foreach (ContainerRow row in rows.ToList())
            {
                yield return row;
                foreach (ContainerRow inner in AllRows(row.Columns.SelectMany(c => c.ChildRows)))
                {
                    yield return inner;
                }
            }
        }

        private void Link(List<ContainerRow> rows, ContainerColumn parent)
        {
            foreach (ContainerRow row in rows)
            {
                row.Container = this;
                row.ParentColumn = parent;
                foreach (ContainerColumn column in row.Columns)
                {
                    column.Row = row;
                    if (column.InnerComponent != null)
                    {
                        column.InnerComponent.Owner = column;
                    }
                    Link(column.ChildRows, column);
                }
            }
        }

        /// <summary>
        /// The rows of the current sheet (not those that columns hold).
        /// </summary>
        private List<ContainerRow> RowsInCurrentSheet
        {
            get { return Rows.Where(r => r.SheetId == CurrentSheetId).ToList(); }
        }

        public List<ContainerColumn> ColumnsInCurrentSheet
        {
            get { return AllColumns(RowsInCurrentSheet).ToList(); }
        }

        public ContainerRow FindRowById(string id)
        {
            return AllRows(Rows).FirstOrDefault(r => r.Id == id);
        }

        /// <summary>
        /// A new row of the current sheet before or after the given one (at the end when it is not
        /// a row of the sheet), with an empty column when asked.
        /// </summary>
        public ContainerRow NewRow(ContainerRow row, bool withColumn, bool before)
        {
            ContainerRow newRow = new ContainerRow { SheetId = CurrentSheetId, Container = this };
            int index = Rows.IndexOf(row);
            Rows.Insert(index < 0 ? Rows.Count : before ? index : index + 1, newRow);
            if (withColumn)
            {
                newRow.InsertColumn(new ContainerColumn());
            }
            return newRow;
        }

        public ContainerRow NewRow(ContainerRow row, bool withColumn)
        {
            return NewRow(row, withColumn, false);
        }

        public ContainerRow NewRow(bool withColumn)
        {
            return NewRow(null, withColumn, false);
        }

        /// <summary>
        /// The current sheet as one row: its only row, or a new row whose single column holds the
        /// sheet's rows.
        /// </summary>
        public ContainerRow MoveRowsIntoNewSingleRow()
        {
            List<ContainerRow> rows = RowsInCurrentSheet;
            if (rows.Count == 1)
            {
                return rows[0];
            }
            int index = rows.Count == 0 ? Rows.Count : Rows.IndexOf(rows[0]);
            ContainerRow newRow = new ContainerRow { SheetId = CurrentSheetId, Container = this };
            ContainerColumn column = new ContainerColumn();
            newRow.InsertColumn(column);
            rows.ForEach(r => { Rows.Remove(r); r.ParentColumn = column; column.ChildRows.Add(r); });
            Rows.Insert(index, newRow);
            return newRow;
        }

        /// <summary>
        /// No part of the current sheet stays maximized.
        /// </summary>
        public void CancelMaximizedPart()
        {
            ComponentsInCurrentSheet.ForEach(c => c.Maximized = false);
        }

        public void SwitchBorder()
        {
            ShowBorder = !ShowBorder;
        }

        public bool SizeIsValid
        {
            get { return ClientWidth > 0 && ClientHeight > 0; }
        }

        public void ResetSize()
        {
            ClientWidth = 0;
            ClientHeight = 0;
        }

        /// <summary>
        /// Fits the dashboard to a new client size: the parts grow or shrink in proportion.
        /// </summary>
        public void Scale(int width, int height)
        {
            if (SizeIsValid)
            {
                foreach (DashboardComponent c in ComponentsInContainer)
                {
                    c.ClientWidth = c.ClientWidth * width / ClientWidth;
                    c.ClientHeight = c.ClientHeight * height / ClientHeight;
                }
            }
            ClientWidth = width;
            ClientHeight = height;
        }

        /// <summary>
        /// Takes the sizes the client measured: &lt;Size Width="" Height=""&gt; with a &lt;Part Id=""
        /// Width="" Height=""/&gt; for each part (by column id), URL-encoded (request validation
        /// refuses markup in the query). A value that is not such XML is left alone.
        /// </summary>
        public void UpdateSize(string sizeXml, bool resizeToPreferred, object exceptPart)
        {
            sizeXml = HttpUtility.UrlDecode(sizeXml ?? string.Empty);
            if (string.IsNullOrEmpty(sizeXml) || !sizeXml.TrimStart().StartsWith("<"))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(sizeXml);
            XmlElement root = doc.DocumentElement;
            ClientWidth = root.HasAttribute("Width") ? int.Parse(root.GetAttribute("Width")) : ClientWidth;
            ClientHeight = root.HasAttribute("Height") ? int.Parse(root.GetAttribute("Height")) : ClientHeight;
            foreach (XmlElement part in root.SelectNodes("Part"))
            {
                ContainerColumn column = FindColumnById(part.GetAttribute("Id"));
                if (column != null && column.InnerComponent != null && column.InnerComponent != exceptPart)
                {
                    column.InnerComponent.ClientWidth = int.Parse(part.GetAttribute("Width"));
                    column.InnerComponent.ClientHeight = int.Parse(part.GetAttribute("Height"));
                }
            }
        }

        /// <summary>
        /// Lays the current sheet out anew: &lt;Layout&gt; holds &lt;Row&gt;s of &lt;Column Id=""/&gt;s (by column id),
        /// a column may hold &lt;Row&gt;s; the sheet's columns not named keep their place in a last row.
        /// The layout comes URL-encoded.
        /// </summary>
        public void UpdateLayout(string layout)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(HttpUtility.UrlDecode(layout));
            List<ContainerColumn> columns = ColumnsInCurrentSheet.Where(c => !c.HasChildRows).ToList();
            List<ContainerRow> old = RowsInCurrentSheet;
            int index = old.Count == 0 ? Rows.Count : Rows.IndexOf(old[0]);
            old.ForEach(r => Rows.Remove(r));
            List<ContainerRow> rows = ReadLayout(doc.DocumentElement, columns);
            ContainerRow rest = new ContainerRow();
            columns.ForEach(c => rest.InsertColumn(c));
            if (rest.Columns.Count > 0)
            {
                rows.Add(rest);
            }
            rows.ForEach(r => r.SheetId = CurrentSheetId);
            Rows.InsertRange(index, rows);
            Link(Rows, null);
        }

        private static List<ContainerRow> ReadLayout(XmlElement parent, List<ContainerColumn> columns)
        {
            List<ContainerRow> rows = new List<ContainerRow>();
            foreach (XmlElement r in parent.SelectNodes("Row"))
            {
                ContainerRow row = new ContainerRow();
                foreach (XmlElement c in r.SelectNodes("Column"))
                {
                    ContainerColumn column = columns.FirstOrDefault(x => x.Id == c.GetAttribute("Id")) ?? new ContainerColumn();
                    columns.Remove(column);
                    column.ChildRows = ReadLayout(c, columns);
                    row.InsertColumn(column);
                }
                if (row.Columns.Count > 0)
                {
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Inserts a sheet at the index (at the end for -1) with the component as its part (an
        /// empty sheet for none), and shows it.
        /// </summary>
        public void InsertNewSheet(int index, DashboardComponent component)
        {
            Sheet sheet = new Sheet { Id = Sheets.Max(s => s.Id) + 1 };
            sheet.Name = "Sheet" + (sheet.Id + 1);
            Sheets.Insert(index < 0 ? Sheets.Count : Math.Min(index, Sheets.Count), sheet);
            CurrentSheetId = sheet.Id;
            if (component != null)
            {
                NewRow(true).Columns[0].InnerComponent = component;
                component.New();
            }
        }

        /// <summary>
        /// Deletes the sheet at the index with its parts (a report keeps its last sheet) and shows
        /// the sheet that takes its place.
        /// </summary>
        public void DeleteSheet(int index)
        {
            if (Sheets.Count < 2)
            {
                return;
            }
            Sheet sheet = Sheets[index];
            GetComponentsInSheet(sheet).ToList().ForEach(c => c.Delete(true));
            Rows.RemoveAll(r => r.SheetId == sheet.Id);
            Sheets.RemoveAt(index);
            if (CurrentSheetId == sheet.Id)
            {
                CurrentSheetId = Sheets[Math.Min(index, Sheets.Count - 1)].Id;
            }
        }

        public void RenameSheet(int index, string name)
        {
            Sheets[index].Name = name;
        }

        public void MoveSheet(int from, int to)
        {
            Sheet sheet = Sheets[from];
            Sheets.RemoveAt(from);
            Sheets.Insert(Math.Min(to, Sheets.Count), sheet);
        }

        public void ChangeSheetColor(int index, int color)
        {
            Sheets[index].Color = color;
        }

        /// <summary>
        /// Makes the sheet of that id the current one.
        /// </summary>
        public void SwitchSheet(int sheetId)
        {
            CurrentSheetId = sheetId;
            foreach (Sheet sheet in Sheets)
            {
                sheet.Active = sheet.Id == sheetId;
            }
        }

        /// <summary>
        /// The HTML of the current sheet: the sheet tabs and the rows of parts (only the maximized
        /// part when there is one); in layout mode the parts show their captions only.
        /// </summary>
        public string Render(bool printable)
        {
            StringBuilder html = new StringBuilder();
            html.AppendFormat("<div id=\"{0}\" class=\"dashboard{1}{2}\" style=\"font-size:{3}%{4}\">", Id, LayoutMode ? " layout" : string.Empty,
                ShowBorder ? " border" : string.Empty, 100 + 20 * FontSize, SizeIsValid ? string.Format(";width:{0}px;height:{1}px", ClientWidth, ClientHeight) : string.Empty);
            if (!printable)
            {
                html.Append("<ul class=\"sheets\">");
                for (int i = 0; i < Sheets.Count; i++)
                {
                    html.AppendFormat("<li data-index=\"{0}\" data-id=\"{4}\" class=\"sheet{1}\" style=\"background:#{2:x6}\">{3}</li>", i, Sheets[i].Id == CurrentSheetId ? " current" : string.Empty,
                        Sheets[i].Color, HttpUtility.HtmlEncode(Sheets[i].Name), Sheets[i].Id);
                }
                html.Append("</ul>");
            }
            DashboardComponent maximized = ComponentsInCurrentSheet.FirstOrDefault(c => c.Maximized);
            if (maximized != null)
            {
                RenderColumn(html, maximized.Owner);
            }
            else
            {
                RenderRows(html, RowsInCurrentSheet);
            }
            return html.Append("</div>").ToString();
        }

        private void RenderRows(StringBuilder html, List<ContainerRow> rows)
        {
            foreach (ContainerRow row in rows)
            {
                html.AppendFormat("<div id=\"{0}\" class=\"row\">", row.Id);
                row.Columns.ForEach(c => RenderColumn(html, c));
                html.Append("</div>");
            }
        }

        private void RenderColumn(StringBuilder html, ContainerColumn column)
        {
            DashboardComponent c = column.InnerComponent;
            html.AppendFormat("<div id=\"{0}\" class=\"column\"", column.Id);
            if (c != null)
            {
                html.AppendFormat(" data-group=\"{0}\"{1}", c.GroupId, c.SizeIsValid ? string.Format(" style=\"width:{0}px;height:{1}px\"", c.ClientWidth, c.ClientHeight) : string.Empty);
            }
            html.Append(">");
            if (c != null)
            {
                html.Append(LayoutMode ? c.RenderCaption() : c.Render());
            }
            RenderRows(html, column.ChildRows);
            html.Append("</div>");
        }

        /// <summary>
        /// A client id for a new part of that type: the type name and the first free number.
        /// </summary>
        public string AllocClientId(string typeName)
        {
            int number = 1;
            while (FindByInnerComponentClientId(typeName + number) != null)
            {
                number++;
            }
            return typeName + number;
        }

        // The export state (ExportAgent): the stored export options, the kind of export running and
        // the view settings it changes.
        public ExportOptions ExportSettings;
        [NonSerialized] public bool IsExportFromUI;
        [NonSerialized] public bool ExportPDF;
        [NonSerialized] public bool ExportEXCEL;
        [NonSerialized] public bool ExportSinglePart;
        [NonSerialized] public bool ExportDashboard;
        [NonSerialized] public bool ExportFormatCellAsNumber;
        [NonSerialized] public bool ExportExcelMHTML;
        [NonSerialized] public bool ExportExpandAllRow;
        [NonSerialized] public bool ExportExpandAllColumn;
        [NonSerialized] public bool IncludeFilter;
        [NonSerialized] public bool IsRuntime;
        [NonSerialized] public float ViewFontScale;
        [NonSerialized] public int FusionChartCount;

        /// <summary>
        /// Prepares the current sheet's parts before they query: each starts from its stored state.
        /// </summary>
        public void PreExecute()
        {
            foreach (DashboardComponent component in ComponentsInCurrentSheet)
            {
                component.Initialize();
            }
        }

        /// <summary>
        /// Tells the parts an export begins: their data is read again for it.
        /// </summary>
        public void NotifyComponentsBeforeExport()
        {
            ReloadData();
        }

        public Sheet CurrentSheet
        {
            get { return FindSheetById(CurrentSheetId); }
        }

        /// <summary>
        /// Deletes the last sheet with its parts (a report keeps its last sheet).
        /// </summary>
        public void DeleteLastSheet()
        {
            DeleteSheet(Sheets.Count - 1);
        }
    }
}
