/*
 * Runs a dashboard dialog that either changes the type of an existing chart part or creates a new
 * chart fed by an existing component. Page_Load reads containerId and partId from the query string
 * on every request, fills the sheet list on first load in create mode, and keeps the decoded args
 * in view state as SizeXml. On a "Select" postback, create mode picks a target column (beside,
 * above or below the source part, or in another or new sheet), places an AnalyticChart there,
 * links it with the source component and asks the client to re-render the dashboard. Choose mode
 * retypes the part's chart and asks the client to redraw just that part.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor;
using System.Drawing.Imaging;

public partial class dashboard_dialogs_chart_Catalog : TemplateBasePage
{
    /// <summary>
    /// Both ids are re-read from the query string on every request, postbacks included, and every
    /// container and part lookup below uses them.
    /// </summary>
    private string containerId = "";
    private string partId = "";

    protected override string[] ScriptsToInclude
    {
        get { return new string[] { "../../templates/scripts/tbase.js", "simplelist", "tileview", "multipage", "dialog" }; }
    }

    protected override string ClientClass
    {
        get { return "Catalog"; }
    }

    private bool IsCreate
    {
        get 
        {
            string mode = Request.QueryString["mode"];
            // Only the exact value "create" selects create mode; a missing or different mode means
            // choose mode.
            return !string.IsNullOrEmpty(mode) && mode == "create";
        }
    }

    protected override void Page_Load(object sender, EventArgs e)
    {
        containerId = Request.QueryString["containerId"];
        partId = Request.QueryString["partId"];

        base.Page_Load(sender, e);
        LoadLanguage( Language );

        txtSearch.Value = lblSearch.Text;
        // Filled only on first load, because view state keeps the dropdown items across postbacks
        // and adding them again would duplicate them.
        if (!IsPostBack) InitOptions();

        // Args overwrite SizeXml whenever present; without args the value kept from an earlier
        // request stays.
        if (Args != null) SizeXml = DecodedArgs;
    }

    private void InitOptions()
    {
        if (IsCreate)
        {
            DialogCaption = lblCaptionCreate.Text;

            // The options row with the sheet and position choices is shown only when creating.
            rowOptions.Style["display"] = "table-row";
            DashboardContainer container = GetContainer(containerId);
            if (container != null)
            {
                foreach (Sheet sheet in container.Sheets)
                    ddlSheets.Items.Add(new ListItem(sheet.Name, sheet.Id.ToString()));
                // The "-1" entry stands for a new sheet; CreateNewChart treats that value as a
                // request to insert one.
                ddlSheets.Items.Add(new ListItem(lblNewSheet.Text, "-1"));

                Sheet current = container.CurrentSheet;
                ddlSheets.SelectedIndex = ddlSheets.Items.IndexOf(ddlSheets.Items.FindByValue(current.Id.ToString()));
            }
        }
        else
        {
            DialogCaption = lblCaptionChoose.Text;
            rowOptions.Style["display"] = "none";
        }
    }

    protected override void LoadResources()
    {
    }

    protected override void LoadTranslation()
    {
    }

    private void ChooseChart()
    {
        DashboardContainer container = GetContainer(containerId);
        if (container != null)
        {
            ContainerColumn column = container.FindColumnById(partId);
            if (column != null)
            {
                DashboardComponent chart = column.InnerComponent;
                if (chart != null)
                {
                    SetChartType(chart);

                    // The client is first told to clear the chart's cached XML, then sent a redraw
                    // request for "containerId:partId", for example 'c1:p2'. The ids are
                    // JavaScript-string encoded because they sit inside single-quoted literals.
                    ExecuteScript(string.Format("_alc_clearCachedXml('{0}');", chart.ClientId));
                    string refreshScript = string.Format("req_sendRequest('redraw', '{0}:{1}', _dsb_partReloaded);", System.Web.HttpUtility.JavaScriptStringEncode(containerId), System.Web.HttpUtility.JavaScriptStringEncode(partId));
                    ExecuteScript(refreshScript);
                }
            }
        }
    }

    /// <summary>
    /// Only "Select" is handled. Create mode re-renders the whole dashboard, since rows, columns or
    /// a sheet may have been added. ChooseChart queues its own redraw scripts before the dialog
    /// closes.
    /// </summary>
    protected override void DoPostBackActions(string ea)
    {
        if (ea == "Select")
        {
            if (IsCreate)
            {
                CreateNewChart();
                CloseDialog(100);
                ExecuteScript( string.Format( "req_sendRequest('renderDashboard', '{0}', dashboardReloaded);", System.Web.HttpUtility.JavaScriptStringEncode( containerId ) ) );
            }
            else
            {
                ChooseChart();
                CloseDialog( 100 );
            }
        }
    }

    enum ChartPositions
    { Bottom, Top, Left, Right }

    private ChartPositions Position
    {
        get
        {
            // Checked in this order, so Bottom wins if several are checked; with none checked the
            // result is Right.
            if (rdoBottom.Checked)
                return ChartPositions.Bottom;
            else if (rdoTop.Checked)
                return ChartPositions.Top;
            else if (rdoLeft.Checked)
                return ChartPositions.Left;
            else if (rdoRight.Checked)
                return ChartPositions.Right;
            else
                return ChartPositions.Right;
        }
    }

    protected string Args
    {
        get { return Request["args"]; }
    }

    protected string DecodedArgs
    {
        get { return System.Web.HttpUtility.UrlDecode(Args); }
    }

    private string SizeXml
    {
        get
        {
            // Returns an empty string until a value has been stored.
            object ret = ViewState["SizeXml"];
            if (ret != null)
                return ret as string;
            else
                return string.Empty;
        }
        set
        {
            ViewState["SizeXml"] = value;
        }
    }

    /// <summary>
    /// Returns null when the container or column is not found, or when the column holds no
    /// component.
    /// </summary>
    protected DashboardComponent GetComponent(String containerId, String partId)
    {
        DashboardContainer container = GetContainer(containerId);
        if (container != null)
        {
            ContainerColumn column = container.FindColumnById(partId);
            if (column != null)
            {
                return column.InnerComponent;        
            }
        }
        return null;
    }

    /// <summary>
    /// Left and Right add a column in the same row next to the original, with true for Left.
    /// Position only yields the four listed values, so the default branch is not reached.
    /// </summary>
    private ContainerColumn CreateNewColumnForChart(ContainerColumn originalColumn)
    {
        switch (Position)
        {
            case ChartPositions.Left:
                return originalColumn.Row.NewColumn( originalColumn, true );
            case ChartPositions.Right:
                return originalColumn.Row.NewColumn( originalColumn, false );
            case ChartPositions.Bottom:
            case ChartPositions.Top:
                return CreateColumnAtTopOrBottom( originalColumn );
            default:
                return null;
        }
    }

    private ContainerColumn CreateColumnAtTopOrBottom( ContainerColumn originalColumn )
    {
        ContainerRow row = originalColumn.Row;
        // Nested rows use their parent column's child rows, so top and bottom neighbours are
        // looked up at the same nesting level.
        ContainerRowCollection rows = row.IsChildRow ? row.ParentColumn.ChildRows : row.Container.Rows;
        int rowIndex = rows.IndexOf( row );

        // At the edge in the chosen direction (first row for Top, last row for Bottom), a new row
        // is inserted on that side and its first column is used. Otherwise the chart is appended
        // after the last column of the neighbouring row. For example, with 3 rows and the original
        // at index 1, Top appends to row 0.
        if ((Position == ChartPositions.Top) && (rowIndex == 0)
            || (Position == ChartPositions.Bottom) && (rowIndex == rows.Count - 1))
            return ( row.IsChildRow ? row.ParentColumn.NewRow( row, true, Position == ChartPositions.Top ) : row.Container.NewRow( row, true, Position == ChartPositions.Top ) ).Columns[0];
        else
        {
            ContainerRow existingRow = rows[rowIndex + ( Position == ChartPositions.Top ? -1 : 1 )];
            ContainerColumn lastColumn = existingRow.Columns[existingRow.Columns.Count - 1];
            return existingRow.NewColumn( lastColumn, false );
        }
    }

    private ContainerColumn CreateNewChart()
    {
        DashboardContainer container = GetContainer(containerId);
        if (container != null)
        {
            // Without Beta the chart always goes to the current sheet. With Beta, the selected id
            // decides: the current sheet's id means current sheet, -1 means a new sheet, and any
            // other id means that sheet.
            bool createInCurrentSheet = true;
            int sheetId = -1;
            if (Beta)
            {
                sheetId = int.Parse(ddlSheets.SelectedValue);
                createInCurrentSheet = sheetId == container.CurrentSheet.Id;
            }

            if (createInCurrentSheet)
                return CreateNewChartInCurrentSheet(container);
            else
            {
                if (sheetId == -1)
                    return CreateNewChartInNewSheet(container);
                else
                    return CreateNewChartInSheet(container, sheetId);
            }
        }
        return null;
    }

    private ContainerColumn CreateNewChartInNewSheet(DashboardContainer container)
    {
        // The source component is looked up first and passed on as found, possibly null.
        DashboardComponent component = GetComponent(containerId, partId);
        container.InsertNewSheet(-1, null);

        return CreateChartInOtherSheet(container, component);
    }

    private ContainerColumn CreateNewChartInSheet(DashboardContainer container, int sheetId)
    {
        DashboardComponent component = GetComponent(containerId, partId);
        container.SwitchSheet(sheetId);

        // Unlike the new-sheet path, the maximized part is cancelled and the size XML applied
        // after switching to the target sheet.
        container.CancelMaximizedPart();
        container.UpdateSize(SizeXml, false, null);

        return CreateChartInOtherSheet(container, component);
    }

    private ContainerColumn CreateChartInOtherSheet(DashboardContainer container, DashboardComponent component)
    {
        // A fresh row is added and the chart goes into its first column. Null is returned if no
        // row or no column results.
        ContainerRow row = container.NewRow(true);
        if (row != null && row.Columns.Count > 0)
        {
            ContainerColumn firstColumn = row.Columns[0];
            CreateChartInstance(component, firstColumn);
            return firstColumn;
        }
        return null;
    }

    private ContainerColumn CreateNewChartInCurrentSheet(DashboardContainer container)
    {
        container.CancelMaximizedPart();
        container.UpdateSize(SizeXml, false, null);

        DashboardComponent component = GetComponent(containerId, partId);
        // The new column is placed relative to the column that owns the source component.
        ContainerColumn originalColumn = component.Owner;
        ContainerColumn column = CreateNewColumnForChart(originalColumn);
        CreateChartInstance( component, column );
        return column;
    }

    private int GetChartType( string chartType )
    {
        // Expects "prefix_name" and returns the name's index in the table below. For example,
        // "chart_pie" splits to ["chart","pie"] and gives 3. Values with a different number of
        // parts, or an unknown name, give 0.
        string[] chartTypes = chartType.Split('_');
        if (chartTypes.Length == 2)
        {
            int chartTypeIndex = Array.IndexOf<string>(new string[]  {
                "column",   //0
                "bar",      //1
                "line",     //2
                "pie",      //3
                "area",     //4
                "radar",    //5
                "point",    //6
                "bubble",   //7
                "xyscatter",//8
                "xyscatterbubble",//9                
                "pareto",   //10
                "",         //11
                "pyramid",  //12
                "funnel",   //13                
                "histogram",//14
                "boxplot",  //15                
                "stock",    //16
                "range",    //17
                "waterfall" //18
            }, chartTypes[1]);
            return chartTypeIndex >= 0 ? chartTypeIndex : 0;
        }

        return 0;
    }

    private DashboardComponent CreateChartInstance(DashboardComponent component, ContainerColumn column)
    {
        // If the registry is not found, nothing is created, the column is left unchanged and null
        // is returned.
        ComponentRegistry cr = GOC.SiteConfiguration.FindComponentRegistryByName( "AnalyticChart" );
        if (cr != null)
        {
            DashboardComponent chart = cr.CreateInstance() as DashboardComponent;
            column.InnerComponent = chart;
            // The chart is placed in the column, initialised, typed and given its source. The
            // source component is then told about the chart, so each side refers to the other.
            chart.New();

            SetChartType(chart);
            
            chart.Invoke( "SetSource", component );

            RenmeDor.ObjectProxy src = new ObjectProxy( component );
            src.Invoke( "RegisterChart", chart );
            return chart;
        }
        return null;
    }

    private void SetChartType(DashboardComponent chart)
    {
        // Values starting with "chart_" name built-in types. In create mode "chart_3DColumn" sets
        // Clustered, and other names are mapped to an index by GetChartType. Choose mode passes
        // the name part to ChangeChartType. Any other value goes whole to SetUChartType.
        string postBackData = PostBackData.Value;
        if (postBackData.StartsWith("chart_"))
        {
            if (IsCreate)
            {
                if (postBackData == "chart_3DColumn")
                {
                    chart["Clustered"] = true;
                }
                else
                {
                    chart.Invoke("SetChartType", GetChartType(postBackData));
                }
            }
            else
            {
                // The StartsWith check guarantees an underscore, so index 1 exists.
                chart.Invoke("ChangeChartType", postBackData.Split('_')[1]);
            }
        }
        else
        {
            chart.Invoke("SetUChartType", postBackData);
        }
    }
}
