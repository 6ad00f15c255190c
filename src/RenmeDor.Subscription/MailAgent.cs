/*
 * Handles one posted delivery per request. OnLoad signs in, opens the report, builds export
 * options, splits the recipients into one unfiltered group and one address per filter, and calls
 * Deliver for each. Deliver adds inline HTML and attachments per format and sends the message. An
 * exception ends the request with its message, after any earlier deliveries were already sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.Subscription
{
    /// <summary>
    /// subscription/MailAgent.aspx: delivers a subscription as TriggerSubscription posts it. The report
    /// goes to the recipients inline (isPartsInLine), attached whole (isAttachReport) or a part a file
    /// (isPartsSeparately) in the attachmentFormat; each filter's recipient gets a copy with that
    /// filter. The answer is exactly "OK", or the error text.
    /// </summary>
    public class MailAgent : ServicePage
    {
        /// <summary>
        /// The options that a "load…=1" field takes from the report's stored options.
        /// </summary>
        private static readonly string[][] ReportOptions =
        {
            new[] { "loadPaper", "PdfPaper" }, new[] { "loadPdfLayout", "PdfLayout" }, new[] { "loadPdfMarginTop", "PdfMarginTop" },
            new[] { "loadPdfMarginLeft", "PdfMarginLeft" }, new[] { "loadPdfMarginRight", "PdfMarginRight" }, new[] { "loadPdfMarginBottom", "PdfMarginBottom" },
            new[] { "loadAddLeadingSpace", "LeadingSpace" }, new[] { "loadIncludeFilter", "IncludeFilter" }, new[] { "loadIsHierarchical", "IsHierarchical" },
            new[] { "loadIsDashboard", "IsDashboard" }, new[] { "loadIsCurrentPage", "IsCurrentPage" }, new[] { "loadImageDPI", "ImageDPI" },
            new[] { "loadIsFormatCellAsNumber", "IsFormatCellAsNumber" }, new[] { "loadExternalFilter", "ExternalFilter" },
            new[] { "loadIsExportExcelMHTML", "IsExportExcelMHTML" }, new[] { "loadIsExportExcelNoImage", "IsExportExcelNoImage" },
            new[] { "loadIsExportExpandAllRow", "IsExportExpandAllRow" }, new[] { "loadIsExportExpandAllColumn", "IsExportExpandAllColumn" }
        };

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DashboardContainer container = null;
            try
            {
                SignIn();
                container = OpenReport(int.Parse(Request.Form["reportid"]));
                ExportOptions options = new ExportOptions(Request.Form);
                ExportOptions stored = new ExportOptions(container);
                // A load flag must be exactly "1". For each one set, the named option is copied
                // from the report's stored options over the posted value. The name must be a
                // public field of ExportOptions; otherwise GetField returns null and the request
                // answers with the exception text.
                foreach (string[] option in ReportOptions.Where(o => Request.Form[o[0]] == "1"))
                {
                    FieldInfo field = typeof(ExportOptions).GetField(option[1]);
                    field.SetValue(options, field.GetValue(stored));
                }
                // Unless useSheetId parses as true, ExportSheetId becomes -1, which Deliver treats
                // as every sheet.
                if (!Flag("useSheetId"))
                {
                    options.ExportSheetId = -1;
                }

                // Filter addresses match case-insensitively. A repeated e{i} address keeps the
                // last f{i} filter, and a missing e{i} throws on the null key.
                Dictionary<string, string> filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int count;
                // An absent or non-numeric filterCount leaves count at 0, so there are no filters.
                int.TryParse(Request.Form["filterCount"], out count);
                for (int i = 0; i < count; i++)
                {
                    filters[Request.Form["e" + i]] = Request.Form["f" + i];
                }
                // Example: recipients "a@x; b@x,c@x" with e0 "B@X" sends a@x and c@x one message
                // and B@X its own filtered copy. A filter address gets mail even when it is not in
                // recipients.
                string[] others = (Request.Form["recipients"] ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(r => r.Trim()).Where(r => !filters.ContainsKey(r)).ToArray();
                if (others.Length > 0)
                {
                    Deliver(container, options, string.Join(";", others));
                }
                foreach (KeyValuePair<string, string> filter in filters)
                {
                    Deliver(container, new ExportOptions(options) { ExternalFilter = filter.Value }, filter.Key);
                }
                // Reached only when every delivery succeeded.
                AnswerText("OK");
            }
            catch (Exception ex)
            {
                AnswerText(ex.Message);
            }
            finally
            {
                // container is still null here if SignIn, the reportid parse or OpenReport threw.
                CloseReport(container);
            }
        }

        private bool Flag(string field)
        {
            bool value;
            // Only "true" in any letter case passes; "1" or a missing field reads as false, unlike
            // the load flags.
            return bool.TryParse(Request.Form[field], out value) && value;
        }

        private void Deliver(DashboardContainer container, ExportOptions options, string recipients)
        {
            using (MailMessage message = ReportMail.Message(Request.Form["fromEmail"], Request.Form["fromDisplay"], recipients, Request.Form["subject"], Request.Form["body"]))
            {
                ReportMail mail = new ReportMail(this, container, options);
                string name = string.IsNullOrEmpty(Request.Form["attachFileName"]) ? "Report" : Request.Form["attachFileName"];
                if (Flag("isPartsInLine"))
                {
                    // Inline parts replace the posted body with the report HTML.
                    message.Body = mail.Html();
                    message.IsBodyHtml = true;
                }
                string format = Request.Form["attachmentFormat"];
                List<ExportAgent.Type> types = new List<ExportAgent.Type>();
                // "PDF" gives only PDF, "Excel" only Excel, and any other value, including none,
                // gives both, Excel first.
                if (format != "PDF")
                {
                    types.Add(ExportAgent.Type.EXCEL);
                }
                if (format != "Excel")
                {
                    types.Add(ExportAgent.Type.PDF);
                }
                foreach (ExportAgent.Type type in types)
                {
                    if (Flag("isAttachReport"))
                    {
                        // A null column id stands for the whole report.
                        mail.Attach(message, type, null, name);
                    }
                    if (Flag("isPartsSeparately"))
                    {
                        // Each column with a component on the chosen sheet, or on any sheet when
                        // ExportSheetId is -1, becomes its own attachment, named from the base
                        // name and the component name.
                        foreach (ContainerColumn column in container.ColumnsInContainer.Where(c => c.InnerComponent != null
                            && (options.ExportSheetId == -1 || c.Row.SheetId == options.ExportSheetId)))
                        {
                            mail.Attach(message, type, column.Id, name + "-" + column.InnerComponent.Name);
                        }
                    }
                }
                ReportMail.Send(message);
            }
        }
    }
}
