/*
 * Builds a quarterly performance dashboard from a settings dialog. On first load it fills the
 * measure list, a time list limited to non-attribute time dimensions that have a day level, and a
 * caption-sorted list of the remaining regular dimensions. CreateReport then lays out a pivot
 * table with the chosen dimension on rows, the time dimension as slicer and the chosen measure.
 * When the year and day levels and the measure resolve, it fills the MDX templates held in the
 * fields with String.Format to add last-year, target, rate and day-count members, red alerts and
 * three charts, then renders the dashboard and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Drawing;

using RenmeDor.Adapter.StdInterface;
using RenmeDor.Common;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Template.Dashboard;
using Level = RenmeDor.Adapter.StdInterface.Level;
using Dimension = RenmeDor.Adapter.StdInterface.Dimension;
using PivotTable = RenmeDor.Template.Dashboard.PivotTable;

public class dashboard_templates_templates_QuarterlyPerformance_Settings : TemplateBasePage
{
    protected Label Label1;
    protected DropDownList ddlMeasure;
    protected Label Label2;
    protected DropDownList ddlTarget;
    protected Label lblRelatedTo;
    protected DropDownList ddlAttribute;
    protected Label lblTime;
    protected DropDownList ddlTime;
    protected HtmlInputButton btnCreate;
    protected HtmlInputButton btnBack;
    protected HtmlInputButton btnCancel;
    protected UIControls.LanguageProcessor2 Language;
    protected Label lblDialogCaption;
    protected HtmlForm form1;

    /// <summary>
    /// Placeholders are {0} time dimension, {1} day level caption, {2} year level caption, {3}
    /// measure full name; on a day-level member it pairs the measure with the member before the
    /// day's parent, otherwise with the member before the last member of the year level.
    /// </summary>
    private string _lastYearMdx =
        @"IIF(
    [{0}].CurrentMember.Level IS  [{0}].[{1}],
    ([{0}].CurrentMember.Parent.PrevMember, {3}),
    (Tail([{0}].[{2}].Members,1).Item(0).PrevMember, {3})
)";

    /// <summary>
    /// {0} is the last-year member and {1} the selected target factor, so last year's total is
    /// spread over four quarters and scaled, e.g. 400 / 4 * 1.1 = 110.
    /// </summary>
    private string _targetMdx = @"[{0}] / 4 * {1}";

    /// <summary>
    /// Takes the date value of the current member's last grandchild and rounds its month down to
    /// the quarter's first month, e.g. August: Int((8 - 1) / 3) * 3 + 1 = 7, giving 1 July.
    /// </summary>
    private string _firstDayMdx = 
@"DateSerial
(  
    Year([{0}].CURRENTMEMBER.LastChild.LastChild.MEMBERVALUE),
    Int((Month([{0}].CURRENTMEMBER.LastChild.LastChild.MEMBERVALUE) - 1) / 3) * 3 + 1,
    1
)";

    /// <summary>
    /// The latest date under the current time member, used as the last day with data.
    /// </summary>
    private string _lastDataMdx = @"[{0}].CURRENTMEMBER.LastChild.LastChild.MEMBERVALUE";

    /// <summary>
    /// Day 0 makes DateSerial roll back to the end of the previous month, e.g. August gives month
    /// 10, day 0, which is 30 September; for November, month 13 day 0 yields 31 December.
    /// </summary>
    private string _lastDayMdx = 
@"DateSerial
(
    Year([{0}].CURRENTMEMBER.LastChild.LastChild.MEMBERVALUE),
    Int((Month([{0}].CURRENTMEMBER.LastChild.LastChild.MEMBERVALUE) - 1) / 3) * 3 + 4,
    0
)";

    /// <summary>
    /// Same measure on the preceding member at the current time level, i.e. the prior period.
    /// </summary>
    private string _prevMdx = "([{0}].CurrentMember.PrevMember,{1})";

    /// <summary>
    /// Same period one year earlier; {1} is the year level caption.
    /// </summary>
    private string _spLastYear = "(ParallelPeriod([{0}].[{1}], 1, [{0}].CurrentMember), {2})";

    /// <summary>
    /// Hides the base member to expose the current request's profile under its concrete type.
    /// </summary>
    protected new System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)HttpContext.Current.Profile; }
    }

    protected new ASP.global_asax ApplicationInstance
    {
        get { return (ASP.global_asax)HttpContext.Current.ApplicationInstance; }
    }

    /// <summary>
    /// Runs only on the first request, so the lists are not rebuilt and selections survive
    /// postbacks.
    /// </summary>
    protected override void DoNonPostBackActions()
    {
        foreach (string measure in Schema.Measures)
        {
            ddlMeasure.Items.Add(measure);
        }

        var listItems = new List<ListItem>();
        foreach (Dimension dimension in Schema.Dimensions)
        {
            // Time attribute dimensions fall to the else branch but are excluded there too, so
            // they appear in neither list.
            if(dimension.DimensionType == Dimension.DimensionTypes.Time && (dimension.IsAttribute == false))
            {
                if (dimension.ContainsType(Level.LevelTypes.TimeDay))
                {
                    ddlTime.Items.Add(new ListItem(dimension.Caption, dimension.Name));
                }
            }
            else
            {
                if(dimension.DimensionType != Dimension.DimensionTypes.Time && dimension.DimensionType != Dimension.DimensionTypes.Fasttrack)
                {
                    listItems.Add(new ListItem(dimension.Caption, dimension.Name));
                }
            }
        }
        
        // Non-time dimensions are collected first so they can be added sorted by caption rather
        // than schema order.
        ddlAttribute.Items.AddRange(listItems.OrderBy(item => item.Text).ToArray());

        // When opened from a drill, the measure already in the selection is preselected.
        if (IsDrilled)
        {
            ddlMeasure.SelectedValue = Selection.Measure;
        }
    }

    /// <summary>
    /// Translates the three selections into a one-slicer, one-row, one-measure layout; CreateReport
    /// uses the same object both for source processing and for axis setup.
    /// </summary>
    private RenmeDor.OEMServices.PivotTable GetPivotTableSettings()
    {
        string time = ddlTime.SelectedValue;
        string measure = ddlMeasure.SelectedValue;

        RenmeDor.OEMServices.PivotTable pt = new RenmeDor.OEMServices.PivotTable();

        pt.Slicer = new RenmeDor.OEMServices.Dimension[] 
            { 
                new RenmeDor.OEMServices.Dimension(time, RenmeDor.OEMServices.DimensionTypes.Regular) 
            };

        pt.Rows = new RenmeDor.OEMServices.Dimension[] 
            { 
                new RenmeDor.OEMServices.Dimension(ddlAttribute.SelectedValue, RenmeDor.OEMServices.DimensionTypes.Regular) 
            };

        pt.Measures = new RenmeDor.OEMServices.Measure[] 
            { 
                new RenmeDor.OEMServices.Measure(measure) 
            };

        return pt;
    }

    protected override void CreateReport()
    {
        string time = ddlTime.SelectedValue;
        string measure = ddlMeasure.SelectedValue;

        Dashboard dashboard = new Dashboard(GetContainer(""), GOC);
        // Wraps the dashboard's default Analyzer component, captioned with the translated template
        // name.
        PivotTable pivotTable = new PivotTable((CubeBasedComponent)dashboard.GetDefaultComponent("Analyzer", "", Translation["_templateName"]));

        if (pivotTable != null && pivotTable.InitializeCube(DataSourceId, DatabaseName, CubeName))
        {
            RenmeDor.OEMServices.PivotTable pt = GetPivotTableSettings();
            // The merger may be null; when present it is merged only after the axes are
            // initialized from the same settings.
            SourceMerger merger = ProcessSource(dashboard, pivotTable, pt, true);

            pivotTable.Caption = Translation["_tableTitle"];
            pivotTable.InitializeAxes(pt.ToParameter());

            if (merger != null)
                merger.Merge();

            // Quick filter on the time dimension starting at its day level index, with
            // int.MaxValue as the upper bound.
            pivotTable.EnableQuickFilter(time, GetLevelIndex(time, Level.LevelTypes.TimeDay), int.MaxValue);

            IMdxLevel measureComponent = pivotTable.GetMeasureByName(measure);
            Level timeYear = GetLevelByType(time, Level.LevelTypes.TimeYear);
            Level timeDay = GetLevelByType(time, Level.LevelTypes.TimeDay);

            // Without the measure or either level none of the calculated members, alerts or charts
            // are added, and the table is refreshed with the base layout only.
            if(measureComponent != null && timeYear != null && timeDay != null)
            {
                IMdxUserDefinedMember lastYear = pivotTable.AddMdxCalculation(Translation["_lastYear"], String.Format(_lastYearMdx, time, timeDay.Caption, timeYear.Caption, measureComponent.FullName), "", "", 10, true);
                // Depends on lastYear's generated name, so it must be created after it; ach
                // likewise needs target.
                IMdxUserDefinedMember target = pivotTable.AddMdxCalculation(Translation["_target"], String.Format(_targetMdx, lastYear.Name, ddlTarget.SelectedValue), "", "", 10, true);
                IMdxFormulaMember ach = pivotTable.AddSimpleCalculation(Translation["_achRate"], measureComponent.Name, target.Name, "/", true, false, 0, "");

                IMdxUserDefinedMember firstDay = pivotTable.AddMdxCalculation(Translation["_firstDay"], String.Format(_firstDayMdx, time), "", "", 10, false);
                IMdxUserDefinedMember lastDataDay = pivotTable.AddMdxCalculation(Translation["_lastDataDay"], String.Format(_lastDataMdx, time), "", "", 10, false);
                IMdxUserDefinedMember lastDay = pivotTable.AddMdxCalculation(Translation["_lastDay"], String.Format(_lastDayMdx, time), "", "", 10, false);

                // Day counts are differences of the date members created just above, so those
                // three must exist first.
                IMdxFormulaMember totalDays = pivotTable.AddSimpleCalculation(Translation["_totalDays"], lastDay.Name, firstDay.Name, "-", false, true, 1, "+");
                IMdxFormulaMember daysPassed = pivotTable.AddSimpleCalculation(Translation["_daysPassed"], lastDataDay.Name, firstDay.Name, "-", false, true, 1, "+");

                // Share of the quarter already elapsed, e.g. 46 of 92 days gives 0.5; it is the
                // benchmark every rate below is compared with.
                IMdxFormulaMember achTarget = pivotTable.AddSimpleCalculation(Translation["_achTarget"], daysPassed.Name, totalDays.Name, "/", true, false, 0, "");

                IMdxUserDefinedMember sply = pivotTable.AddMdxCalculation(Translation["_sply"], String.Format(_spLastYear, time, timeYear.Caption, measureComponent.FullName), "", "", 10, true);
                // Achievement against the same period last year, measure divided by sply.
                IMdxFormulaMember achRateLastYear = pivotTable.AddSimpleCalculation(Translation["_achRateLY"], measureComponent.Name, sply.Name, "/", true, false, 0, "");

                IMdxUserDefinedMember prev = pivotTable.AddMdxCalculation(Translation["_prev"], String.Format(_prevMdx, time, measureComponent.FullName), "", "", 10, true);
                // Achievement against the previous period, measure divided by prev.
                IMdxFormulaMember prevRate = pivotTable.AddSimpleCalculation(Translation["_prevAchRate"], measureComponent.Name, prev.Name, "/", true, false, 0, "");

                // Day counts and the four rates get different SetStyle arguments, the rates with
                // true and 2.
                pivotTable.SetStyle("", false, 0, totalDays, daysPassed);
                pivotTable.SetStyle("", true, 2, ach, achTarget, achRateLastYear, prevRate);

                // Fixes the column order of the measure itself and all thirteen calculated
                // members.
                pivotTable.ReorderMeasures(lastYear, measureComponent, target, ach, achTarget, sply, achRateLastYear, prev, prevRate, firstDay, lastDataDay, lastDay, totalDays, daysPassed);

                // Each rate is shown red when it trails the elapsed-time share.
                pivotTable.AddSimpleAlert("Neg1", ach.Name, "<", achTarget.Name, Color.FromArgb(255, 0, 0));
                pivotTable.AddSimpleAlert("Neg2", achRateLastYear.Name, "<", achTarget.Name, Color.FromArgb(255, 0, 0));
                pivotTable.AddSimpleAlert("Neg3", prevRate.Name, "<", achTarget.Name, Color.FromArgb(255, 0, 0));

                // Each chart shows one rate as bars with achTarget overlaid as a green line, so
                // progress reads against time elapsed.
                PivotChart chart1 = dashboard.CreateChart(pivotTable, PivotChart.ChartTypes.Bar, Dashboard.ColumnPosition.Column3, Translation["_chart1Title"], false, true, false, true, null, false);
                chart1.ShowLegend = true;
                chart1.LegendPosition = "top";
                chart1.ChangeMeasure(ach.Name, achTarget.Name);
                chart1.ChangeMeasureChartType(achTarget.Name, "line", true, true, "green");
                chart1.SetTypedAttribute(0, "rotateValues=1");

                PivotChart chart2 = dashboard.CreateChart(pivotTable, PivotChart.ChartTypes.Bar, Dashboard.ColumnPosition.Column2, Translation["_chart2Title"], false, true, false, true, null, false);
                chart2.ShowLegend = true;
                chart2.LegendPosition = "top";
                chart2.ChangeMeasure(achRateLastYear.Name, achTarget.Name);
                chart2.ChangeMeasureChartType(achTarget.Name, "line", true, true, "green");
                chart2.SetTypedAttribute(0, "rotateValues=1");

                // Unlike the other two, this chart is given chart2's instance as an argument.
                PivotChart chart3 = dashboard.CreateChart(pivotTable, PivotChart.ChartTypes.Bar, Dashboard.ColumnPosition.Column3, Translation["_chart3Title"], false, true, false, true, chart2.Instance, false);
                chart3.ShowLegend = true;
                chart3.LegendPosition = "top";
                chart3.ChangeMeasure(prevRate.Name, achTarget.Name);
                chart3.ChangeMeasureChartType(achTarget.Name, "line", true, true, "green");
                chart3.SetTypedAttribute(0, "rotateValues=1");
            }

            // Refreshes whether or not the calculated members were added.
            pivotTable.Refresh();
        }

        // Ensure unused sheets are removed
        dashboard.DeleteUnusedSheets(null);

        // Force the dashboard to be resized to correspond to the size of its content
        dashboard.Instance.ResetSize();
            
        // Store the generated report and display the dashboard
        RenderDashboard();

        // Close schema tree (if open) and dialog box
        CloseSchemaTree();
        CloseDialog(100);
    }
}
