/*
 * Exports a posted report, or one of its parts, and answers either the file or an error text.
 * OnLoad signs in, opens the report, builds the options from the posted fields, and has an
 * ExportAgent create the file in the chosen format. The finally block closes the agent and the
 * report even when the export throws.
 */
using System;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// services/FileExporter.aspx: exports the posted report (or its part partId) as pdf, excel,
    /// powerpoint or jpg with the posted options, and answers the file or the error text.
    /// </summary>
    public class FileExporter : ServicePage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            DashboardContainer container = null;
            ExportAgent agent = null;
            try
            {
                SignIn();
                // A missing or non-numeric reportid throws here and is answered as text by the
                // catch.
                container = OpenReport(int.Parse(Request.Form["reportid"]));
                ExportOptions options = new ExportOptions(Request.Form);
                if (options.UseReportOption)
                {
                    // The report's stored options replace the posted ones, but the posted
                    // effective user is kept.
                    options = new ExportOptions(container) { EffectiveUserName = options.EffectiveUserName };
                }
                agent = new ExportAgent(this, container, options, ExportType(Request.Form["format"]));
                // When no column matches partId, the raw posted value is passed to Create
                // unchanged, which may be null.
                ContainerColumn part = container.FindColumnById(Request.Form["partId"] ?? string.Empty);
                if (agent.Create(part == null ? Request.Form["partId"] : part.Id))
                {
                    AnswerFile(agent.FileStream.ToArray());
                }
                else
                {
                    AnswerText(agent.FullErrorMessage);
                }
            }
            catch (Exception ex)
            {
                AnswerText(ex.Message);
            }
            finally
            {
                // The agent is null when an earlier step threw before it was built.
                if (agent != null)
                {
                    agent.Close();
                }
                CloseReport(container);
            }
        }

        /// <summary>
        /// The export of a format name: pdf, excel, powerpoint or jpg.
        /// </summary>
        private static ExportAgent.Type ExportType(string format)
        {
            // The format is matched case-insensitively, so "PDF" works. A missing format becomes
            // empty and reaches the throw.
            switch ((format ?? string.Empty).ToLowerInvariant())
            {
                case "pdf":
                    return ExportAgent.Type.PDF;
                case "excel":
                    return ExportAgent.Type.EXCEL;
                case "powerpoint":
                    return ExportAgent.Type.PPT;
                case "jpg":
                    return ExportAgent.Type.JPG;
            }
            throw new Exception("Unknown export format: " + format);
        }
    }
}
