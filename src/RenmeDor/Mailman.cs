/*
 * Signs in, opens the report named by the posted reportid, turns the form into export options and
 * a mail message, then fills the body and attachments by the posted flags and sends it. Every
 * outcome ends in one text answer: "OK" after sending, or the message of whatever exception any
 * step throws, including form values that fail to parse. The report is closed in finally on both
 * outcomes.
 */
using System;
using System.Net.Mail;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// services/Mailman.aspx: mails the posted report (its sheet sheetIndex, or all sheets for -1) to
    /// the recipients, attached as the format FMT asks (an AttachmentType) unless isAttachReport is
    /// False, its parts in the body when isPartsInLine is True, and answers "OK" or the error text.
    /// </summary>
    public class Mailman : ServicePage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DashboardContainer container = null;
            try
            {
                SignIn();
                container = OpenReport(int.Parse(Request.Form["reportid"]));
                ExportOptions options = new ExportOptions(Request.Form);
                int sheetIndex;
                int.TryParse(Request.Form["sheetIndex"], out sheetIndex);
                // TryParse leaves 0 for a missing or unreadable sheetIndex, so that picks the
                // first sheet; -1 or an index past the end (5 with 3 sheets) gives -1, all sheets.
                options.ExportSheetId = sheetIndex >= 0 && sheetIndex < container.Sheets.Count ? container.Sheets[sheetIndex].Id : -1;
                string name = string.IsNullOrEmpty(Request.Form["attachFileName"]) ? "Report" : Request.Form["attachFileName"];
                using (MailMessage message = ReportMail.Message(Request.Form["fromEmail"], Request.Form["fromDisplay"], Request.Form["recipients"], Request.Form["subject"], Request.Form["body"]))
                {
                    ReportMail mail = new ReportMail(this, container, options);
                    if (Request.Form["isPartsInLine"] == bool.TrueString)
                    {
                        message.Body = mail.Html();
                        message.IsBodyHtml = true;
                    }
                    // A missing FMT counts as 0; a non-numeric one throws and is answered as error
                    // text.
                    AttachmentType type = (AttachmentType)int.Parse(Request.Form["FMT"] ?? "0");
                    // Only the exact text "False" skips attaching; a missing value attaches.
                    if (Request.Form["isAttachReport"] != bool.FalseString)
                    {
                        if (type == AttachmentType.MHT)
                        {
                            mail.AttachMht(message, name);
                        }
                        // ExcelPDF passes both this test and the next, so the message gets two
                        // attachments.
                        if (type == AttachmentType.Excel || type == AttachmentType.ExcelPDF)
                        {
                            mail.Attach(message, ExportAgent.Type.EXCEL, null, name);
                        }
                        if (type == AttachmentType.PDF || type == AttachmentType.ExcelPDF)
                        {
                            mail.Attach(message, ExportAgent.Type.PDF, null, name);
                        }
                    }
                    ReportMail.Send(message);
                }
                AnswerText("OK");
            }
            catch (Exception ex)
            {
                AnswerText(ex.Message);
            }
            finally
            {
                CloseReport(container);
            }
        }
    }
}
