/*
 * Signs in, opens the posted report, and finds the part named by partId. It prefetches that part
 * for CSV and has the part build its CSV from the posted options. It answers the result as a UTF-8
 * file, or answers the error message as text.
 */
using System;
using System.Text;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// services/CSVExporter.aspx: answers the grid part partId of the posted report as CSV, written
    /// with the posted CSV options, or the error text.
    /// </summary>
    public class CSVExporter : ServicePage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DashboardContainer container = null;
            try
            {
                SignIn();
                container = OpenReport(int.Parse(Request.Form["reportid"]));
                string partId = Request.Form["partId"];
                ContainerColumn part = container.FindColumnById(partId);
                if (part == null || part.InnerComponent == null)
                {
                    throw new Exception("Part not found: " + partId);
                }
                ExportAgent.PrefetchCSVComponent(container, partId);
                string csv = (string)part.InnerComponent.Invoke("GetCSV", new ExportCSVOptions(Request.Form));
                AnswerFile(Encoding.UTF8.GetBytes(csv));
            }
            catch (Exception ex)
            {
                // When the exception has an inner one, that inner message is answered.
                AnswerText((ex.InnerException ?? ex).Message);
            }
            finally
            {
                // Runs on success and on failure; container is still null here if SignIn or
                // OpenReport threw.
                CloseReport(container);
            }
        }
    }
}
