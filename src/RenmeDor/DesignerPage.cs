/*
 * Serves the report designer's first request and opens its report. OnLoad impersonates, answers
 * 401 to an expired session, and on a first load fills the data menu and then has OpenReport
 * produce the report. OpenReport takes one of three paths: an OEM instance from GOC.TempInstances,
 * a new report when DesignMode holds, or a stored report that is loaded and checked for
 * permission. The report's container is then bound to the page, initialized and rendered into
 * Dashboard. Two hidden fields carry the container and report ids to the client.
 */
using System;
using System.Data.OleDb;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.DataLayer;

namespace RenmeDor
{
    /// <summary>
    /// The report designer (~/dashboard/designer.aspx): the data menu (data source, database, cube,
    /// perspective) and the dashboard of the report it opens (action=open&amp;reportid=…, an OEM
    /// instanceid=…) or starts (action=create), registered in the session for the request
    /// processor's commands.
    /// </summary>
    public partial class DesignerPage : CDSProvider
    {
        /// <summary>
        /// These four overrides give the base class the page's own drop-downs, which it fills as
        /// the data menu.
        /// </summary>
        protected override System.Web.UI.WebControls.DropDownList DataSourceDropDown
        {
            get { return DataSources; }
        }

        protected override System.Web.UI.WebControls.DropDownList DatabaseDropDown
        {
            get { return Databases; }
        }

        protected override System.Web.UI.WebControls.DropDownList CubeDropDown
        {
            get { return Cubes; }
        }

        protected override System.Web.UI.WebControls.DropDownList PerspectiveDropDown
        {
            get { return Perspectives; }
        }

        /// <summary>
        /// A new "Designer" resource binder is built for each lookup.
        /// </summary>
        protected override string Translate(string key)
        {
            return CreateResourceBinder("Designer").GetResource(key);
        }

        protected override void OnLoad(EventArgs e)
        {
            DoImpersonate();
            // The response ends with 401 before base.OnLoad runs, so no menu or report is built
            // for an expired session.
            if (SessionExpired)
            {
                Response.StatusCode = 401;
                Response.End();
                return;
            }
            base.OnLoad(e);
            // Postbacks return here, so the menu and the dashboard are built only on the first
            // load.
            if (IsPostBack)
            {
                return;
            }
            // Separate try blocks let the report still open when the data menu fails. If both
            // steps fail, the report's error replaces the menu's in ErrorMessage.
            try
            {
                PrepareDataMenu();
            }
            catch (Exception ex)
            {
                ErrorMessage.Text = ex.Message;
            }
            try
            {
                Report report = OpenReport();
                DashboardContainer container = report.Container;
                // ReportId and ActivePage are set before Initialize. ContainerId and OpenReportId
                // then carry both ids to the client.
                ReportId = report.Id;
                container.ActivePage = this;
                container.Initialize();
                ContainerId.Value = container.Id.ToString();
                OpenReportId.Value = report.Id.ToString();
                Dashboard.Text = container.Render(false);
            }
            catch (Exception ex)
            {
                ErrorMessage.Text = ex.Message;
            }
        }

        /// <summary>
        /// The OEM instance, the stored report the user may open, or a new report whose part reads
        /// the cube chosen in the data menu.
        /// </summary>
        private Report OpenReport()
        {
            string instanceId = Request.QueryString["instanceid"];
            if (!string.IsNullOrEmpty(instanceId))
            {
                // An unknown instance id throws, and OnLoad shows the message.
                TempInstance ti = (TempInstance)GOC.TempInstances[instanceId];
                if (ti == null)
                {
                    throw new Exception("Report instance not found.");
                }
                return ti.Report;
            }
            // The binder is set before Load, so stored types resolve through
            // DeserializationBinder.
            Report report = new Report { Binder = new DeserializationBinder() };
            if (DesignMode)
            {
                report.Id = AllocUniqueId();
                report.Name = "New Report";
                // With no folderid the value 0 is passed to MapFolderId.
                report.ParentId = ReportHelper.MapFolderId(int.Parse(Request.QueryString["folderid"] ?? "0"));
                report.OwnerId = report.ModifiedId = CurrentSession.Profile.Id;
                report.Inherited = GOC.SiteConfiguration.DefaultInherited;
                report.NewCreated = true;
                report.Container = NewContainer(report);
                // The cube comes from the menu PrepareDataMenu filled earlier in this request.
                // With no cube selected, the new report starts without one.
                if (Cubes.SelectedItem != null)
                {
                    report.Container.DefaultComponent.Invoke("InitializeCube", int.Parse(DataSources.SelectedValue), Databases.SelectedValue, Cubes.SelectedValue);
                }
                return report;
            }
            using (OleDbConnection cn = AllocConnection())
            {
                report.Connection = cn;
                report.Id = int.Parse(Request.QueryString["reportid"]);
                if (!report.Load())
                {
                    throw new Exception("The report does not exist.");
                }
                // Access is granted to the owner, to full control, or to an Execute permission of
                // Yes. Anyone else gets an exception.
                if (report.OwnerId != CurrentSession.Profile.Id && !IsFullControl
                    && GOC.GetUserPermissions(CurrentSession.Profile, report.Id, typeof(Report), cn).Execute != PermissionState.Yes)
                {
                    throw new Exception("Access denied: Incorrect permission.");
                }
            }
            // A stored report without a container gets a new one. Report is set again so the
            // loaded container points back to this report object.
            if (report.Container == null)
            {
                report.Container = NewContainer(report);
            }
            report.Container.Report = report;
            return report;
        }

        private static DashboardContainer NewContainer(Report report)
        {
            DashboardContainer container = new DashboardContainer();
            container.Report = report;
            // The default Analyzer component is named after the report. For a new report that is
            // "New Report", because the name is set before this call.
            container.GetDefaultComponent("Analyzer", report.Name, report.Name);
            return container;
        }
    }
}
