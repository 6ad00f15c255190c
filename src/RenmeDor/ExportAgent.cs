/*
 * Renders a dashboard container's sheets or a single part into HtmlPage objects and sends them to
 * a remote export service, which returns a PDF, Excel, PPT or JPG file as bytes. Create drives
 * each run: it takes a waiting-list ticket, calls Format, and hands the pages to Export, which
 * submits a job and leaves the returned bytes in FileStream. Format switches the container into
 * snapshot and export mode, saves the state it changes, and restores it through RestoreFormat in a
 * finally block, so the container goes back to its earlier state when rendering throws. Problems
 * are kept in _errorMessage or _exception, and each Create call ends by writing an ExportLog row.
 * While a run is active the agent is stored in the session under "Export_" plus the container id,
 * and Cancel releases the ticket, restores the container and cancels the remote job.
 */
using ComponentArt.Web.UI;
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RenmeDor;

namespace RenmeDor
{
    using System.Collections;
    using System.Collections.Generic;
    using RenmeDor.Dashboard.StdInterface;
    using System.Data.OleDb;
    using System.Drawing;
    using System.Drawing.Imaging;
    using RenmeDor.DataLayer;
    using RenmeDor.Dashboard.Snapshot;
    using RenmeDor.UniversalData.AnalysisServices;
    using RenmeDor.UniversalData;
    using Newtonsoft.Json;

    /// <summary>
    /// One instance serves one export of one container. Its private fields carry state between
    /// Format, RestoreFormat, Export, CancelRemote and Create during a single Create call.
    /// </summary>
    public class ExportAgent
    {
        /// <summary>
        /// Output formats. Format maps EXCEL to container.ExportEXCEL and maps PDF, PPT and JPG to
        /// container.ExportPDF, so the three non-Excel formats share the PDF rendering path.
        /// convertType maps EXCEL to the framework's XLS.
        /// </summary>
        public enum Type { PDF, EXCEL, PPT, JPG };
        /// <summary>
        /// Reads the whole file into an array sized from FileInfo.Length. The finally block closes
        /// the stream whether or not the read throws. A missing file makes FileInfo.Length throw,
        /// and that exception goes to the caller.
        /// </summary>
        public static byte[] LoadImageFromFile(string physical) {
            FileStream fs = null;
            try {
                System.IO.FileInfo fi = new System.IO.FileInfo(physical);
                byte[] temp = new byte[fi.Length];
                fs = fi.OpenRead();
                fs.Read(temp, 0, (int)fi.Length);
                return temp;
            }
            finally {
                if (fs != null) {
                    fs.Close();
                    fs = null;
                }
            }
        }

        /// <summary>
        /// Returns a PNG data URI in one of two forms: as a CSS value, such as
        /// url(data:image/png;base64,iVBO...), when toUrl is true, or as an HTML attribute,
        /// src="data:image/png;base64,...", when it is false. With toPng the bytes are decoded and
        /// re-encoded as PNG first, so input that isn't an image makes Image.FromStream throw.
        /// </summary>
        public static string ToBase64String(byte[] bytes,bool toPng,bool toUrl) {
            using (MemoryStream ms = new MemoryStream(bytes)) {
                if (toPng)
                {
                    using (MemoryStream ms2 = new MemoryStream())
                    using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms))
                    {
                        // The source stream ms is still open here because of the outer using.
                        // System.Drawing needs the stream an Image was loaded from to stay open
                        // while the image is used.
                        img.Save(ms2, System.Drawing.Imaging.ImageFormat.Png);
                        byte[] bytes2 = ms2.ToArray();
                        if(toUrl)
                            return @"url(data:image/png;base64," + Convert.ToBase64String(bytes2) + ")";
                        else
                            return @"src=""data:image/png;base64," + Convert.ToBase64String(bytes2) + "\"";
                    }
                }
                else {
                    // No conversion happens on this branch: the input bytes are encoded as they
                    // are, and the URI is still labelled image/png whatever their real format is.
                    byte[] bytes2 = ms.ToArray();
                    if (toUrl)
                        return @"url(data:image/png;base64," + Convert.ToBase64String(bytes2) + ")";
                    else
                        return @"src=""data:image/png;base64," + Convert.ToBase64String(bytes2) + "\"";
                }
            }
        }

        /// <summary>
        /// Short HTML form of the error, which CreateExportLog stores as the log message. It puts
        /// _errorMessage in a bold span, then the exception's and inner exception's message and
        /// stack trace, with newlines turned into &lt;br/&gt;, and keeps at most 255 characters.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (_errorMessage.Length > 0)
                {
                    sb.Append("<span style='font-size:14px;font-weight:bold'>" + _errorMessage + "</span><br/>");
                }
                if (this._exception != null)
                {
                    sb.Append("Message: " + this._exception.Message + "<br/>");
                    sb.Append("StackTrace: " + this._exception.StackTrace.Replace("\n", "<br/>") + "<br/>");
                    if (this._exception.InnerException != null)
                    {
                        Exception inner = this._exception.InnerException;
                        sb.Append("Inner Message: " + inner.Message + "<br/>");
                        sb.Append("Inner StackTrace: " + inner.StackTrace.Replace("\n", "<br/>") + "<br/>");
                    }
                }

                string temp = sb.ToString();
                // Cuts by character count. A 300-character result keeps its first 255 characters,
                // and any markup past that point is dropped.
                if (temp.Length > 255)
                {
                    temp = temp.Substring(0, 255);
                }
                return temp;
            }
        }
        /// <summary>
        /// Same content as ErrorMessage but as plain text with newline separators and no length
        /// cap. Use it where the whole stack trace is needed.
        /// </summary>
        public string FullErrorMessage
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (_errorMessage.Length > 0)
                {
                    sb.Append(_errorMessage);
                }

                if (this._exception != null)
                {
                    sb.Append("\nMessage: " + this._exception.Message + "\n");
                    sb.Append("StackTrace: " + this._exception.StackTrace + "\n");
                    if (this._exception.InnerException != null)
                    {
                        Exception inner = this._exception.InnerException;
                        sb.Append("Inner Message: " + inner.Message + "\n");
                        sb.Append("Inner StackTrace: " + inner.StackTrace + "\n");
                    }
                }

                return sb.ToString();
            }
        }
        /// <summary>
        /// An empty string means no error. Create resets it at the start of each run. Export passes
        /// it as the out argument of GetResult, so the service can write its own message straight
        /// into it.
        /// </summary>
        public string _errorMessage = string.Empty;
        /// <summary>
        /// Set only in Create's catch block. A non-null value adds the exception details to
        /// ErrorMessage and FullErrorMessage.
        /// </summary>
        private Exception _exception = null;
        /// <summary>
        /// Holds the exported file after a successful Create. It is null on failure or after
        /// Cancel, and Close disposes it and sets it back to null.
        /// </summary>
        public MemoryStream FileStream = null;
        /// <summary>
        /// Prepended to chart part HTML when the export is not in dashboard form. It lays out the
        /// .elTable legend rows inline and lets them wrap.
        /// </summary>
        public const string LEGEND_STYLE = "<style>.elTable{display:block} .elTable tr{display:inline-block;white-space:nowrap;margin:4px 4px;overflow:hidden} .elTable td{display:inline-block;font:12px tahoma;white-space: normal;}</style>";
        public Type type;
        /// <summary>
        /// The request page. The constructor accepts null, but Create and Cancel dereference
        /// page.Session, so an export run needs a non-null page.
        /// </summary>
        protected Page page;
        protected DashboardContainer container;
        /// <summary>
        /// Base options for the run. renderAll copies them and applies each sheet's overrides per
        /// sheet, so the defaults themselves are not changed by that step.
        /// </summary>
        public ExportOptions defaultOptions;
        public string ReportName;
        /// <summary>
        /// Copied into each HtmlPage by Create along with OwnerId and OwnerName. OwnerId is -1 for
        /// the web-service and subscription pages and in the constructor's catch block.
        /// </summary>
        public int ReportId = 0;
        public string OwnerName;
        public int OwnerId = 0;

        /// <summary>
        /// Id of the job pending on the export service, or -1 when there is none. PutJob sets it,
        /// and both Export, after GetResult, and Create's finally block reset it, so CancelRemote
        /// only targets a job that is still running.
        /// </summary>
        private int RemotingJobId = -1;
        /// <summary>
        /// Filled by ExportClient.GetInstance. CancelRemote uses it to reach the same service
        /// instance again through Activator.GetObject.
        /// </summary>
        private string RemotingConnectionString = null;
        /// <summary>
        /// True from the start of Format until RestoreFormat runs. Format's finally block and
        /// Cancel can both call RestoreFormat, and this flag makes only the first call restore
        /// anything.
        /// </summary>
        private bool inFormat = false;
        /// <summary>
        /// Sheet that was current before Format. -1 means Format did not get as far as recording
        /// it, so RestoreFormat skips SwitchSheet.
        /// </summary>
        private int oldSheetId = -1;
        private float oldFontScale = 1.0f;
        /// <summary>
        /// True when Format created BinarySnapshots itself. RestoreFormat then clears the table and
        /// sets it back to null, returning the container to having no table.
        /// </summary>
        private bool cleanBinarySnapShots = false;

        private bool backupLayoutMode = false;

        /// <summary>
        /// Analyzer, GroupTable and Scorecard parameters for every sheet, captured by
        /// backupAnalyzerParm in Format and written back by RestoreFormat.
        /// </summary>
        private System.Collections.Hashtable abps;
        /// <summary>
        /// container.ActivePage before Format replaced it with this agent's page.
        /// </summary>
        private Page bakPage = null;

        /// <summary>
        /// Reads the report name and id from container.Report outside the try block, so a failure
        /// there reaches the caller. Everything inside the try works out the owner, and any
        /// exception in it sets OwnerId to -1 and OwnerName to "(subscriptions)".
        /// </summary>
        public ExportAgent(Page page, DashboardContainer container, ExportOptions options,Type type)
        {
            this.type = type;
            this.container = container;
            this.page = page;
            this.ReportName = ((RenmeDor.DataLayer.Report)container.Report).Name;
            this.ReportId = ((RenmeDor.DataLayer.Report)container.Report).Id;
            try
            {
                this.container.IsExportFromUI = true;
                if (page != null)
                {
                    // Compares the runtime type name of the page, which for an ASP.NET page is its
                    // generated class name. The two service pages get OwnerId -1 and clear
                    // IsExportFromUI, which was set to true just before.
                    if(page.GetType().Name != null && page.GetType().Name.Equals("services_fileexporter_aspx"))
                    {
                        this.OwnerId = -1;
                        this.OwnerName = "(WebService)";
                        this.container.IsExportFromUI = false;
                    }
                    else if (page.GetType().Name != null && page.GetType().Name.Equals("subscription_mailagent_aspx"))
                    {
                        this.OwnerId = -1;
                        this.OwnerName = "(subscriptions)";
                        this.container.IsExportFromUI = false;
                    }
                    else
                    {
                        // The cast to BasePage throws for any other page type. The catch block
                        // then turns the exception into the subscriptions owner, and
                        // IsExportFromUI stays true.
                        this.OwnerId = ((BasePage)page).CurrentSession.Profile.Id;
                        UserProfile user = ((BasePage)page).GOC.GetUserProfile(this.OwnerId);
                        this.OwnerName = user == null ? string.Empty : user.UserName;
                    }
                }
            }
            catch (Exception)
            {
                this.OwnerId = -1;
                this.OwnerName = "(subscriptions)";
            }
            defaultOptions = options;
        }

        /// <summary>
        /// Prepares rendered HTML for the export service. It shortens relative paths, passes the
        /// HTML through the binary and image-library passes, and then inlines every byte[] entry
        /// from BinaryBag, BinarySnapshots (when present) and ImageMaps as data URIs. Both calls in
        /// this class pass snapshotMode as false.
        /// </summary>
        public string WriteBagToHTML(string html, bool snapshotMode)
        {
            // The path rewrites run first, so the later passes see the shortened forms, for
            // example src="RenderImageFromLib.aspx?..." instead of
            // src="../dashboard/RenderImageFromLib.aspx?...".
            html = html.Replace("src=\"../dashboard/RenderImageFromLib.aspx?", "src=\"RenderImageFromLib.aspx?");
            html = html.Replace("url(../dashboard/RenderImageFromLib.aspx?", "url(RenderImageFromLib.aspx?");
            html = html.Replace("url(../dashboard/RenderBinary.axd?", "url(RenderBinary.axd?");
            // Plain substring replacement: every "../images/" anywhere in the text becomes
            // "images/".
            html = html.Replace("../images/", "images/");

            html = new RenderBinarySizzer(container.BinaryBag).run(html);
            
            if (snapshotMode)
            {
                html = new RenderBinarySizzerTdBackground(container.BinaryBag).run(html);
            }

            // The RenderImageFromLib passes need a Page, so they are skipped when the agent was
            // built without one.
            if (page != null)
            {
                html = new RenderImageFromLib(page).run(html);
                html = new RenderImageFromLib(page, true).run(html);
            }
            // Bag order matters only when a file name occurs in more than one bag. The first bag
            // to replace a name wins, because after that the name is no longer in the text.
            html = WriteBagToHTML(container.BinaryBag, html);
            if (container.BinarySnapshots != null)
            {
                html = WriteBagToHTML(container.BinarySnapshots, html);
            }
            html = WriteBagToHTML(container.ImageMaps, html);
            return html;
        }

        /// <summary>
        /// For each byte[] value, the file-name part of its key is replaced everywhere in html by a
        /// PNG data URI. For example, the key "cache/ab12.png" gives the name "ab12.png", and each
        /// "ab12.png" becomes "data:image/png;base64,...". Values that are not byte[] are skipped.
        /// BagFinder runs on the HTML with that name before the replacement.
        /// </summary>
        protected string WriteBagToHTML(System.Collections.Hashtable hash, string html)
        {
            foreach (string key in hash.Keys)
            {
                Object o = hash[key];
                if (o is byte[])
                {
                    byte[] bin = (byte[])hash[key];
                    string newUrl = "data:image/png;base64," + Convert.ToBase64String(bin);
                    string name = System.IO.Path.GetFileName(key);

                    html = new BagFinder(name).run(html);
                    html = html.Replace(name, newUrl);
                }
            }
            return html;
        }

        /// <summary>
        /// Writes each page to
        /// "&lt;path&gt;&lt;report&gt;-&lt;sheet&gt;-&lt;part&gt;-&lt;index&gt;.html". This happens
        /// only when the report name contains "debug" (case-sensitive) and the Export.DebugOutput
        /// setting is non-empty. The path is joined by plain concatenation, so the setting needs
        /// its own trailing separator. All exceptions are swallowed, so debug output cannot stop an
        /// export.
        /// </summary>
        public static void DebugOutputHtml(string reportName,HtmlPage[] pages)
        {
            try
            {
                if (!reportName.Contains("debug")) { return; }
                string path = GetDebugOutputPath();
                if (path.Length > 0)
                {
                    // The running index keeps pages with the same report, sheet and part names
                    // from overwriting each other. For example, two pages named "sales
                    // debug-Q1-Chart" become files ending "-0.html" and "-1.html".
                    int i = 0;
                    foreach (HtmlPage hp in pages)
                    {
                        string name = hp.reportName + "-" + hp.sheetName + "-" + hp.partName;
                        string filepath = path + name + "-" + i + ".html";
                        try
                        {
                            if (System.IO.File.Exists(filepath))
                            {
                                System.IO.File.Delete(filepath);
                            }
                        }
                        catch{ }
                        WriteTextFile(filepath, hp.html);
                        i++;
                    }
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Writes the export result to "&lt;path&gt;&lt;report&gt;.&lt;type&gt;" under the same
        /// "debug" and setting conditions as DebugOutputHtml. Create calls it even when Export
        /// returned null. The resulting NullReferenceException is swallowed by the inner catch
        /// block.
        /// </summary>
        public static void DebugOutputBinary(string reportName, MemoryStream ms, string type)
        {
            try
            {
                if (!reportName.Contains("debug")) { return; }
                string path = GetDebugOutputPath();
                if (path.Length > 0)
                {
                    string filepath = path + reportName + "." + type;
                    try
                    {
                        if (System.IO.File.Exists(filepath))
                        {
                            System.IO.File.Delete(filepath);
                        }
                        using (FileStream file = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            // MemoryStream.WriteTo writes the whole buffer whatever the current
                            // position is. The Seek afterwards puts the position back at zero for
                            // whoever reads FileStream next.
                            ms.WriteTo(file);
                            ms.Seek(0, SeekOrigin.Begin);
                        }
                    }
                    catch{ }
                }
            }
            catch{ }
        }


        /// <summary>
        /// Cached once per process. A missing setting is stored as an empty string, so later calls
        /// don't read the configuration again and callers only need a Length check.
        /// </summary>
        private static string debugOutputPath = null;
        private static string GetDebugOutputPath()
        {
            if (debugOutputPath == null)
            {
                debugOutputPath = AppKeyReader.GetString("Export.DebugOutput");
                if (debugOutputPath == null)
                {
                    debugOutputPath = string.Empty;
                }
            }
            return debugOutputPath;
        }

        /// <summary>
        /// File.CreateText overwrites any existing file. WriteLine adds a trailing newline after
        /// the text.
        /// </summary>
        private static void WriteTextFile(string filePath, string text)
        {
            StreamWriter sw = File.CreateText(filePath);
            try
            {
                sw.WriteLine(text);
                sw.Flush();
            }
            finally
            {
                sw.Close();
                sw = null;
            }
        }

        /// <summary>
        /// Overwrites debugExport.html in the temporary folder on each call. There is no try block,
        /// so I/O errors reach the caller.
        /// </summary>
        public static void debugOutput(String text)
        {
            StreamWriter sw = File.CreateText(Path.GetTempPath()+"debugExport.html");
            try
            {
                sw.WriteLine(text);
                sw.Flush();
            }
            finally
            {
                sw.Close();
                sw = null;
            }
        }

        /// <summary>
        /// Maps the agent's format to the export framework's job type. Any value outside the four
        /// enum members falls back to XLS.
        /// </summary>
        private AnalyzerExportFramework.ExportJob.Type convertType(Type type)
        {
            switch (type)
            {
                case Type.PDF:
                    return AnalyzerExportFramework.ExportJob.Type.PDF;
                case Type.EXCEL:
                    return AnalyzerExportFramework.ExportJob.Type.XLS;
                case Type.PPT:
                    return AnalyzerExportFramework.ExportJob.Type.PPT;
                case Type.JPG:
                    return AnalyzerExportFramework.ExportJob.Type.JPG;
            }
            return AnalyzerExportFramework.ExportJob.Type.XLS;
        }

        /// <summary>
        /// Gives the extension of the debug output file and the Type column of the export log. An
        /// undefined format gives an empty string.
        /// </summary>
        private string GetTypeString()
        {
            switch (type)
            {
                case Type.PDF:
                    return "PDF";
                case Type.EXCEL:
                    return "XLS";
                case Type.PPT:
                    return "PPT";
                case Type.JPG:
                    return "JPG";
            }
            return "";
        }

        /// <summary>
        /// Builds one connection per configured export description, in configuration order. It
        /// returns null, not an empty array, when the configuration is missing or has no
        /// descriptions, and Export treats both cases as the service not being installed.
        /// </summary>
        private AnalyzerExportFramework.ExportConnection[] GetConnections()
        {
            AnalyzerExportFramework.ExportConnection[] cons = null;
            ExportDescConfig config = ExportDescConfig.Current;
            if (config != null && config.Descriptions.Count > 0)
            {
                cons = new AnalyzerExportFramework.ExportConnection[config.Descriptions.Count];
                for (int i = 0; i < config.Descriptions.Count; i++)
                {
                    ExportDesc desc = (ExportDesc)config.Descriptions[i];
                    cons[i] = new AnalyzerExportFramework.ExportConnection(desc.Server, desc.Port);
                }
            }
            return cons;
        }

        /// <summary>
        /// Builds one task per ready page and gets a service instance. If the service reports the
        /// expected internal version, it submits the job with the time still left and waits for the
        /// result. It returns the file as a MemoryStream, or null with _errorMessage set.
        /// ReadyHtmlPages is always null when this method returns normally.
        /// </summary>
        private MemoryStream Export(out string server, int passTime)
        {
            server = String.Empty;

            AnalyzerExportFramework.ExportTask[] tasks = new AnalyzerExportFramework.ExportTask[ReadyHtmlPages.Length];
            for (int i = 0; i < ReadyHtmlPages.Length; i++)
            {
                // Each page builds its own task. The debug path is passed along with it and is an
                // empty string when debug output is off.
                tasks[i] = ReadyHtmlPages[i].GetExportTask(GetDebugOutputPath());
            }

            AnalyzerExportFramework.ExportConnection[] cons = GetConnections();
            if (cons != null && cons.Length > 0)
            {
                // GetConnections only returns a non-empty array when ExportDescConfig.Current was
                // non-null, so config is expected to be set here.
                ExportDescConfig config = ExportDescConfig.Current; 
                foreach (AnalyzerExportFramework.ExportTask task in tasks)
                {
                    task.firstColumnAutoWidth = config.FirstColumnAutoWidth;
                }

                RemotingConnectionString = null;
                // server is set even when no instance is returned. The value "Unknown" selects the
                // generic retry message below, and any other value names the server in the
                // message.
                AnalyzerExportFramework.ExportRemoting re = AnalyzerExportFramework.ExportClient.GetInstance(cons, out server, out RemotingConnectionString);

                if (re != null)
                {
                    string internalVersion = re.GetInternalVersion();
                    // The version check is an exact string comparison. Any other string reported
                    // by the service gives the incompatibility message, and no job is submitted.
                    if (internalVersion.Equals("2021 Build 1"))
                    {
                        // The job gets the configured timeout minus the seconds already spent. For
                        // example, with a 300-second timeout and 40 seconds used, the timeout
                        // passed is 260.
                        RemotingJobId = re.PutJob(config.Timeout - passTime, convertType(type), tasks);
                        // Pages and tasks are cleared and dropped before the blocking GetResult
                        // call, so their HTML is not held for the length of the wait.
                        foreach (HtmlPage page in ReadyHtmlPages)
                        {
                            page.Clear();
                        }
                        foreach (AnalyzerExportFramework.ExportTask task in tasks)
                        {
                            task.Clear();
                        }
                        ReadyHtmlPages = null;
                        tasks = null;
                        // The wait limit here is the full config.Timeout, not the remaining time.
                        // Any message from the service is written straight into _errorMessage.
                        byte[] reportContent = re.GetResult(RemotingJobId, config.Timeout, out _errorMessage);
                        // Reset as soon as the result arrives, so a Cancel after this point does
                        // not try to cancel a finished job.
                        RemotingJobId = -1;

                        // A null result falls through to the shared null return, keeping whatever
                        // message GetResult supplied.
                        if (reportContent != null)
                        {
                            return new MemoryStream(reportContent);
                        }
                    }
                    else
                    {
                        _errorMessage = "Analyzer Version 2021 Build 1 is not compatible with AES Version " + internalVersion;
                    }
                }
                else if (server.Equals("Unknown"))
                {
                    _errorMessage = "Export service connection is unavailable. Please try again later";
                }
                else
                {
                    _errorMessage = "Export service connection is unavailable. Please check service at " + server;
                }
            }
            else
            {
                // Stored as a fixed token rather than a sentence like the other messages.
                _errorMessage = "ExportServiceNotInstall";
            }
            ReadyHtmlPages = null;
            tasks = null;
            return null;
        }

        /// <summary>
        /// Connects again through .NET Remoting using the saved URL. It cancels only when Ping
        /// answers with zero or more and a job id is pending. Any failure is swallowed, so an
        /// unreachable service does not make Cancel throw.
        /// </summary>
        private void CancelRemote() {
            try {
                if (RemotingConnectionString != null) {
                    AnalyzerExportFramework.ExportRemoting re = (AnalyzerExportFramework.ExportRemoting)Activator.GetObject(typeof(AnalyzerExportFramework.ExportRemoting), RemotingConnectionString);
                    if (re.Ping() >= 0 && RemotingJobId != -1) {
                        re.CancelJob(RemotingJobId);
                    }
                }
            }
            catch (System.Exception) {
            }
        }

        /// <summary>
        /// Does anything only while a ticket is held, which is between the start of Create and its
        /// finally block. It frees the waiting-list slot, removes the session entry, restores the
        /// container, cancels the remote job and drops FileStream. Setting ticket to null here
        /// makes Create's finally block skip its own Complete call.
        /// </summary>
        public void Cancel()
        {
            if (ticket != null)
            {
                ExportWaitingList.GetInstance().Complete(ticket);
                ticket = null;
                page.Session.Remove("Export_" + container.Id);
                RestoreFormat();
                CancelRemote();
                _errorMessage = "Export Cancel";
                FileStream = null;
            }
        }

        private ExportWaitingList.Ticket ticket = null;
        /// <summary>
        /// Undoes what Format changed. The four export flags are set to fixed values (ExportPDF,
        /// ExportEXCEL, SnapshotMode and ExportSinglePart to false, TooltipVisible to true) rather
        /// than backed-up ones. Layout mode, analyzer parameters, font scale, current sheet and
        /// active page go back to their saved values, and a snapshot table that Format created is
        /// dropped.
        /// </summary>
        private void RestoreFormat()
        {
            if (inFormat)
            {
                container.ExportPDF = false;
                container.ExportEXCEL = false;
                container.SnapshotMode = false;
                container.TooltipVisible = true;
                container.ExportSinglePart = false;
                container.LayoutMode = backupLayoutMode;
                if (abps != null)
                {
                    restoreAnalyzerParm(abps);
                }
                container.ViewFontScale = oldFontScale;
                if (oldSheetId != -1)
                {
                    container.SwitchSheet(oldSheetId);
                }
                if (bakPage != null)
                {
                    container.ActivePage = bakPage;
                }
                if (cleanBinarySnapShots)
                {
                    container.BinarySnapshots.Clear();
                    container.BinarySnapshots = null;
                }
                inFormat = false;
            }
        }

        /// <summary>
        /// Set by Create from Format's result and read by Export, which clears each page and sets
        /// this back to null.
        /// </summary>
        HtmlPage[] ReadyHtmlPages = null;
        /// <summary>
        /// Puts the container into export mode and renders either all sheets (partId null or empty)
        /// or the one part. RestoreFormat runs in the finally block, so the container is restored
        /// on both return and exception. When nothing was rendered, one "No Data to Export" page is
        /// returned instead, so a normal return never yields an empty array.
        /// </summary>
        private HtmlPage[] Format(string partId)
        {
            // Saved before inFormat is set to true, so RestoreFormat never restores a layout mode
            // that was not recorded.
            backupLayoutMode = container.LayoutMode;
            inFormat = true;
            try
            {
                oldFontScale = container.ViewFontScale;
                bakPage = container.ActivePage;
                // Rendering runs against this agent's page. bakPage keeps the earlier page so
                // RestoreFormat can put it back.
                container.ActivePage = page;
                switch (type)
                {
                    case Type.EXCEL:
                        container.ExportEXCEL = true;
                        break;
                    case Type.PDF:
                    case Type.PPT:
                    case Type.JPG:
                        container.ExportPDF = true;
                        break;
                }
                container.TooltipVisible = false;

                container.SnapshotMode = true;
                // Reset here and again before each part or dashboard render, so each HtmlPage
                // records only the count from its own render.
                container.FusionChartCount = 0;
                container.NotifyComponentsBeforeExport();

                if (container.BinarySnapshots == null)
                {
                    cleanBinarySnapShots = true;
                    container.BinarySnapshots = new System.Collections.Hashtable();
                }

                container.ViewFontScale = 1.0f;
                // Rendering switches sheets through prefetchSheet. This id lets RestoreFormat
                // switch back to the sheet the user had open.
                oldSheetId = container.CurrentSheetId;

                // GetAnalyzerParam records each component's values and also applies export paging
                // settings, so this call gives every analyzer on every sheet the EXCEL-type rules.
                // The per-sheet SaveAnalyzerParam calls later apply the real type for each sheet
                // being rendered.
                abps = backupAnalyzerParm();
                container.LayoutMode = false;

                HtmlPage[] pages;
                if (partId == null || partId.Length == 0)
                {
                    pages = renderAll();
                }
                else
                {
                    container.ExportSinglePart = true;
                    pages = renderSinglePart(partId);
                }
                if (pages.Length == 0)
                {
                    HtmlPage noData = createDashboardHtmlPage("No Data to Export", ReportName, ReportName, false, defaultOptions);
                    pages = new HtmlPage[1];
                    pages[0] = noData;
                }
                return pages;
            }
            finally
            {
                RestoreFormat();
            }
        }

        /// <summary>
        /// Decides whether a sheet is exported. ExportSheetId -1 means all sheets. In runtime mode,
        /// sheets that are not RuntimeVisible are left out. SkipFromExportAll counts only in
        /// renderAll. Otherwise the ids must match, except for the current sheet whose id is at
        /// least Sheets.Count. For example, with ExportSheetId 3, four sheets and current sheet 5,
        /// sheet 5 is still rendered.
        /// </summary>
        private bool isSheetCanRender(DashboardContainer container, ExportOptions option, Sheet sheet, bool isRenderAll)
        {
            if (option.ExportSheetId == -1 && container.IsRuntime)
            {
                if (!sheet.RuntimeVisible)
                {
                    return false;
                }
            }
            if (isRenderAll)
            {
                if (sheet.SkipFromExportAll)
                {
                    return false;
                }
            }
            if (option.ExportSheetId == -1 || option.ExportSheetId == sheet.Id)
            {
                return true;
            }
            if (sheet.Id >= container.Sheets.Count && container.CurrentSheetId == sheet.Id)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects every MultiView on the current sheet, reading VisibleSheets and CurrentSheet
        /// through ObjectProxy. Each status is linked to the one before it in component order. It
        /// must run after prefetchSheet has made the sheet current, because it reads
        /// ComponentsInCurrentSheet.
        /// </summary>
        private MultiViewTask BuildMultiViewTask()
        {
            // store mutli view status and backup value
            MultiViewTask mvTask = new MultiViewTask(container);
            MultiViewStatus prev = null;
            foreach (DashboardComponent dc in container.ComponentsInCurrentSheet)
            {
                if (dc.GetType().Name.Equals("MultiView"))
                {
                    ObjectProxy p = new ObjectProxy(dc);
                    List<int> visibleSheets = (List<int>)p["VisibleSheets"];
                    int currentSheetId = (int)p["CurrentSheet"];
                    MultiViewStatus mvs = new MultiViewStatus(dc.Id, prev, visibleSheets.Count, currentSheetId);
                    prev = mvs;
                    mvTask.Add(mvs);
                }
            }
            return mvTask;
        }

        /// <summary>
        /// Keeps the first page for each partName and removes the later ones. The inner loop runs
        /// from the end so that removals don't shift entries it has yet to visit.
        /// </summary>
        private void RemoveDuplicatePages(ArrayList htmlPages)
        {
            for (int i = 0; i < htmlPages.Count; i++)
            {
                HtmlPage page = (HtmlPage)htmlPages[i];
                for (int j = htmlPages.Count - 1; j > i; j--)
                {
                    HtmlPage page2 = (HtmlPage)htmlPages[j];
                    if (page.partName.Equals(page2.partName))
                    {
                        htmlPages.Remove(page2);
                    }
                }
            }
        }

        /// <summary>
        /// Keys are the component Id and ClientId joined by "-". When a key occurs again, the first
        /// entry is kept.
        /// </summary>
        private System.Collections.Hashtable backupAnalyzerParm()
        {
            System.Collections.Hashtable result = new System.Collections.Hashtable();
            ExportOptions currentOption = new ExportOptions(defaultOptions);
            foreach (Sheet sheet in container.Sheets)
            {
                foreach (DashboardComponent dc in container.GetComponentsInSheet(sheet))
                {
                    string name = dc.GetType().Name;
                    if (name == "Analyzer" || name == "GroupTable" || name == "Scorecard")
                    {
                        AnalyzerBackupParam param = GetAnalyzerParam(dc, Type.EXCEL, currentOption);
                        string key = dc.Id + "-" + dc.ClientId;
                        if (!result.Contains(key))
                        {
                            result.Add(key, param);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes back the parameters from backupAnalyzerParm by the same key. Components with no
        /// entry are left unchanged.
        /// </summary>
        private void restoreAnalyzerParm(System.Collections.Hashtable table)
        {
            foreach (Sheet sheet in container.Sheets)
            {
                foreach (DashboardComponent dc in container.GetComponentsInSheet(sheet))
                {
                    string name = dc.GetType().Name;
                    if (name == "Analyzer" || name == "GroupTable" || name == "Scorecard")
                    {
                        string key = dc.Id + "-" + dc.ClientId;
                        AnalyzerBackupParam param = (AnalyzerBackupParam)table[key];
                        if (param != null)
                        {
                            param.Save(dc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders each sheet that passes isSheetCanRender, using a fresh copy of the default
        /// options overridden by the sheet. Each sheet's analyzer parameters are applied before
        /// rendering and restored in a finally block. The sheet is then dispatched to the
        /// PDF-dashboard, PDF-per-part or Excel renderer. The container's ReportFilter is restored
        /// in the outer finally block whatever happens.
        /// </summary>
        private HtmlPage[] renderAll()
        {
            string[] backupReportFilter = container.ReportFilter;
            try
            {
                ArrayList htmlPages = new ArrayList();
                foreach (Sheet sheet in container.Sheets)
                {
                    // Set again at the start of each sheet, so each sheet renders in snapshot
                    // mode.
                    container.SnapshotMode = true;
                    ExportOptions currentOption = new ExportOptions(defaultOptions);
                    currentOption.OverrideFromSheet(sheet);
                    container.IncludeFilter = currentOption.IncludeFilter;
                    // A non-empty ExternalFilter replaces the report filter with a one-entry array
                    // for this sheet only. Otherwise the filter that was in place before the
                    // export is put back.
                    if (currentOption.ExternalFilter != null && currentOption.ExternalFilter.Length > 0)
                    {
                        container.ReportFilter = new string[] { currentOption.ExternalFilter };
                    }
                    else
                    {
                        container.ReportFilter = backupReportFilter;
                    }
                    if (isSheetCanRender(container, currentOption, sheet, true))
                    {
                        System.Collections.Hashtable backups = SaveAnalyzerParam(container, type, sheet, currentOption);
                        try
                        {
                            container.ExportDashboard = currentOption.IsDashboard;
                            prefetchSheet(sheet, true);
                            MultiViewTask mvTask = BuildMultiViewTask();
                            // ExportPDF covers PDF, PPT and JPG. Within it, IsDashboard chooses
                            // between one page for the whole sheet and one page per part.
                            if (container.ExportPDF)
                            {
                                if (currentOption.IsDashboard)
                                {
                                    renderPDFDashboardWithMultiView(sheet, htmlPages, currentOption, mvTask);
                                }
                                else
                                {
                                    renderPDFMultiPartsWithMultiView(sheet, htmlPages, currentOption, mvTask);
                                }
                            }
                            else if (container.ExportEXCEL)
                            {
                                renderEXCELWithMultiView(sheet, htmlPages, currentOption, mvTask);
                            }
                        }
                        finally
                        {
                            RestoreAnalyzerParam(backups, container, sheet);
                        }
                    }
                }
                HtmlPage[] results = new HtmlPage[htmlPages.Count];
                for (int i = 0; i < htmlPages.Count; i++)
                {
                    results[i] = (HtmlPage)htmlPages[i];
                }
                htmlPages.Clear();
                return results;
            }
            finally
            {
                container.ReportFilter = backupReportFilter;
            }
        }

        /// <summary>
        /// With no MultiView, the sheet gives a single page. Otherwise each MultiView combination
        /// that mvTask.Next moves to gives one more page, named with a loop suffix: for example
        /// "Sales", "Sales-1", "Sales-2". The multiview state is restored in the finally block even
        /// when a pass throws.
        /// </summary>
        private void renderPDFDashboardWithMultiView(Sheet sheet, ArrayList htmlPages, ExportOptions currentOptions, MultiViewTask mvTask)
        {
            // return rendered page
            if (mvTask.IsEmpty())
            {
                renderPDFDashboard(sheet, sheet.Name, htmlPages, currentOptions, null);
            }
            else
            {
                try
                {
                    bool hasMultiView = true;
                    int loop = 0;
                    while (hasMultiView)
                    {
                        string sheetName = sheet.Name;
                        if (loop > 0)
                        {
                            sheetName = sheetName + "-" + loop;
                        }
                        // store rendered result to htmlPages
                        if (renderPDFDashboard(sheet, sheetName, htmlPages, currentOptions, mvTask))
                        {
                            // A maximized part replaces the whole dashboard, so no further
                            // MultiView combinations are rendered.
                            return; // max mode
                        }
                        hasMultiView = mvTask.Next();
                        loop++;
                    }
                }
                finally
                {
                    // restore page loop status
                    mvTask.RestoreMultiViewInContainer();
                }
            }
        }

        /// <summary>
        /// Looks only for the first maximized component on the current sheet. A maximized MultiView
        /// gives one page per visible sub-sheet, and any other maximized part gives one page.
        /// Returning true tells renderPDFDashboard not to render the full sheet.
        /// </summary>
        private bool renderMaximizedPart(Sheet sheet, string sheetName, ArrayList htmlPages, ExportOptions currentOptions, MultiViewTask mvTask)
        {
            for (int i = 0; i < container.ComponentsInCurrentSheet.Count; i++)
            {
                DashboardComponent dt = container.ComponentsInCurrentSheet[i];
                if (dt.Maximized)
                {
                    if (dt.GetType().Name.Equals("MultiView"))
                    {
                        renderMultiView(sheet, htmlPages, currentOptions, dt);
                    }
                    else
                    {
                        HtmlPage hptemp = RenderPartHTML(sheet, sheetName, dt, currentOptions);
                        htmlPages.Add(hptemp);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Renders the whole sheet as one page marked PDFFitSinglePage, after the MultiViews have
        /// been set to the current combination. It returns false, so the caller keeps looping,
        /// unless a maximized part was rendered instead.
        /// </summary>
        private bool renderPDFDashboard(Sheet sheet, string sheetName, ArrayList htmlPages, ExportOptions currentOptions, MultiViewTask mvTask)
        {
            if (renderMaximizedPart(sheet, sheetName, htmlPages, currentOptions, mvTask)) { return true; }

            if(mvTask != null)
            {
                mvTask.AdjustMultiViewInContainer(type, currentOptions);
            }

            container.FusionChartCount = 0;
            string html = container.RenderMobileReport(sheet.Id, -1, -1, true);
            HtmlPage page = createDashboardHtmlPage(html, sheetName, sheet.Name, true, currentOptions);
            page.PDFFitSinglePage = true;
            htmlPages.Add(page);
            return false;
        }

        /// <summary>
        /// Renders the MultiView once for each visible sub-sheet, setting CurrentSheet and
        /// rewriting its parameters before each render. Pages after the first get a count suffix:
        /// for example, visible sheets [4, 7, 9] give "Regions", "Regions-1" and "Regions-2". The
        /// original CurrentSheet is restored in the finally block.
        /// </summary>
        private void renderMultiView(Sheet sheet, ArrayList htmlPages, ExportOptions currentOptions, DashboardComponent dc)
        {
            ObjectProxy op1 = new ObjectProxy(dc);
            List<int> visibleSheets = (List<int>)op1["VisibleSheets"];
            int currentSheetId = (int)op1["CurrentSheet"];
            try
            {
                int count = 0;
                foreach (int id in visibleSheets)
                {
                    op1["CurrentSheet"] = id;
                    MultiViewTask.RewriteParam(op1, type, currentOptions);
                    HtmlPage hptemp = RenderPartHTML(sheet, sheet.Name, dc, currentOptions);
                    string partName = hptemp.partName;
                    if (count > 0)
                    {
                        partName = partName + "-" + count;
                    }
                    hptemp.partName = partName;
                    count++;
                    htmlPages.Add(hptemp);
                }
            }
            finally
            {
                op1["CurrentSheet"] = currentSheetId;
            }
        }
        /// <summary>
        /// Gives one page per component on the current sheet, with each MultiView expanded into one
        /// page per visible sub-sheet. renderAll calls this only when IsDashboard is false, so on
        /// that path every part that isn't a MultiView gets LEGEND_STYLE.
        /// </summary>
        private void renderPDFMultiPartsWithMultiView(Sheet sheet, ArrayList htmlPages, ExportOptions currentOptions, MultiViewTask mvTask)
        {
            for (int i = 0; i < container.ComponentsInCurrentSheet.Count; i++)
            {
                DashboardComponent dt = container.ComponentsInCurrentSheet[i];
                if (dt.GetType().Name.Equals("MultiView"))
                {
                    renderMultiView(sheet, htmlPages, currentOptions, dt);
                }
                else
                {
                    HtmlPage hptemp = RenderPartHTML(sheet, sheet.Name, dt, currentOptions);
                    // for PDF -> insert legend css
                    if (!currentOptions.IsDashboard)
                    {
                        hptemp.html = LEGEND_STYLE + hptemp.html;
                    }
                    htmlPages.Add(hptemp);
                }
            }
        }

        /// <summary>
        /// Removes CR-LF pairs and tabs only; a lone "\n" stays. For example, "a\r\nb\tc" becomes
        /// "abc".
        /// </summary>
        private string CleanString(string str)
        {
            return str.Replace("\r\n", "").Replace("\t", "");
        }

        /// <summary>
        /// Linear search by id that returns null when no sheet matches.
        /// </summary>
        private Sheet getSheetById(int sheetId)
        {
            foreach (Sheet sheet in container.Sheets)
            {
                if (sheet.Id.Equals(sheetId))
                {
                    return sheet;
                }
            }
            return null;
        }

        /// <summary>
        /// Renders the sheet once with no MultiViews. Otherwise it renders one pass per combination
        /// that mvTask.Next moves to, naming the passes "Sheet", "Sheet-1" and so on, like the PDF
        /// dashboard loop but with no check for a maximized part.
        /// </summary>
        private void renderEXCELWithMultiView(Sheet sheet, ArrayList htmlPages, ExportOptions currentOptions, MultiViewTask mvTask)
        {
            if (mvTask.IsEmpty())
            {
                renderEXCEL(sheet, sheet.Name, htmlPages, currentOptions, null, null);
            }
            else
            {
                bool hasMultiView = true;
                int loop = 0;
                while (hasMultiView)
                {
                    string sheetName = sheet.Name;
                    if (loop > 0)
                    {
                        sheetName = sheetName + "-" + loop;
                    }

                    renderEXCEL(sheet, sheetName, htmlPages, currentOptions, mvTask, null);

                    // move mutliView loop forward
                    hasMultiView = mvTask.Next();
                    loop++;
                }
            }
        }

        /// <summary>
        /// Chooses how each component goes into Excel by its runtime type name. Tables become
        /// cleaned HTML tables. TreeMap, ProcessDiagram, AnalyticBoard and chart parts are marked
        /// for image conversion according to their own rules. A MultiView recurses into the
        /// sub-sheet chosen by mvTask, and everything else stays as HTML. multiviewName, when
        /// given, becomes a bold caption on one page.
        /// </summary>
        private void renderEXCEL(Sheet sheet, string sheetName, ArrayList htmlPages, ExportOptions currentOptions,MultiViewTask mvTask,string multiviewName)
        {
            HtmlPage hptemp = null;
            for (int i = 0; i < container.ComponentsInCurrentSheet.Count; i++)
            {
                DashboardComponent dt = container.ComponentsInCurrentSheet[i];
                string typeName = dt.GetType().Name;
                switch (typeName)
                {
                    case "Analyzer":
                    case "GroupTable":
                    case "Scorecard":
                        // RenderExcelComponents returns an empty string for parts that are not
                        // Excel-capable and for ReportFilter, and those parts add no page.
                        string html = RenderExcelComponents(dt);
                        if (html.Length > 0)
                        {
                            html = CleanString(html);
                            // ";  ;;" is removed before ";;" so the longer sequence goes as a
                            // whole, instead of leaving ";  " behind after its ";;" is taken out.
                            html = html.Replace("&amp;", "&").Replace(";  ;;", "").Replace(";;", "");
                            html = "<style>.partCaption{font-family:Tahoma;} .cubeCaption{font-family:Tahoma; font-size:8pt;}</style>" + html;
                            hptemp = createDashboardHtmlPage(html, sheetName, dt.Name, true, currentOptions);
                            htmlPages.Add(hptemp);
                        }
                        break;
                    case "TreeMap":
                        hptemp = RenderPartHTML(sheet, sheetName, dt, currentOptions);
                        // Any non-empty TreeMapRenderer setting keeps TreeMaps as HTML. When the
                        // setting is absent or empty, they are converted to images.
                        string mode = AppKeyReader.GetString("TreeMapRenderer");
                        if (!string.IsNullOrEmpty(mode))
                        {
                            hptemp.convertToImage = false;
                        }
                        else
                        {
                            hptemp.convertToImage = true;
                        }
                        htmlPages.Add(hptemp);
                        break;
                    case "ProcessDiagram":
                    case "AnalyticBoard":
                        hptemp = RenderPartHTML(sheet, sheetName, dt, currentOptions);
                        hptemp.convertToImage = true;
                        htmlPages.Add(hptemp);
                        break;
                    case "QuickChart":
                    case "UniversalChart":
                    case "AnalyticChart":
                        hptemp = RenderPartHTML(sheet, sheetName, dt, currentOptions);
                        if (!currentOptions.IsDashboard)
                        {
                            hptemp.html = LEGEND_STYLE + hptemp.html;
                        }
                        htmlPages.Add(hptemp);
                        // The page was already added to the list, but it is the same object, so
                        // setting convertToImage here still takes effect. A part that drew Fusion
                        // charts is always converted, and other charts are converted only when
                        // IsExportExcelNoImage is set.
                        if (hptemp.fusionChartCount == 0)
                        {
                            if (currentOptions.IsExportExcelNoImage)
                            {
                                hptemp.convertToImage = true;
                            }
                            else
                            {
                                hptemp.convertToImage = false;
                            }
                        }
                        else
                        {
                            hptemp.convertToImage = true;
                        }
                        break;
                    case "MultiView":
                        // rendering subsheet for excel/PPT
                        if (mvTask != null)
                        {
                            ObjectProxy o1 = new ObjectProxy(dt);
                            Sheet original = sheet;
                            try
                            {
                                
                                // The index comes from mvTask's current combination and selects
                                // one entry of the MultiView's VisibleSheets list.
                                int index = mvTask.FindSheetIndexById(dt.Id);
                                List<int> visibleSheets = (List<int>)o1["VisibleSheets"];

                                int subsheetId = visibleSheets[index];
                                Sheet subsheet = getSheetById(subsheetId);
                                
                                if (subsheet != null)
                                {
                                    // The sub-sheet becomes current and is reloaded before its
                                    // components are rendered, and the finally block reloads the
                                    // original sheet afterwards.
                                    prefetchSheet(subsheet, true);
                                    string multiviewCaption = null;
                                    if (currentOptions.IsDashboard)
                                    {
                                        multiviewCaption = dt.Name;
                                    }
                                    renderEXCEL(subsheet, sheetName, htmlPages, currentOptions, null, multiviewCaption);
                                }
                            }
                            finally
                            {
                                prefetchSheet(original,true);
                            }
                        }
                        break;
                    default:
                        hptemp = RenderPartHTML(sheet, sheetName, dt, currentOptions);
                        htmlPages.Add(hptemp);
                        hptemp.convertToImage = false;
                        break;
                }
                // The caption goes onto the first page produced in this loop, or onto a page
                // carried over from an earlier component when the current one added nothing. It is
                // then cleared so that only one page gets it.
                if(hptemp != null && multiviewName != null)
                {
                    hptemp.html = string.Format("<table><tr><td style=\"font-weight:bold;color:black;\">{0}</td></tr></table>", multiviewName) + hptemp.html;
                    multiviewName = null;
                }
            }
        }



        /// <summary>
        /// writeBag is false only for the "No Data to Export" page, whose text has nothing to inline.
        /// </summary>
        private HtmlPage createDashboardHtmlPage(string html, string sheetName, string partName, bool writeBag, ExportOptions currentOptions)
        {
            // The page is sized to the container's client area and records the container's
            // FusionChartCount at the moment it is created.
            HtmlPage page = new HtmlPage(container.ClientWidth, container.ClientHeight, currentOptions, container.FusionChartCount);
            page.reportName = ((RenmeDor.DataLayer.Report)container.Report).Name;
            page.sheetName = sheetName;
            page.partName = partName;
            if (writeBag)
            {
                page.html = WriteBagToHTML(html, false);
            }
            else
            {
                page.html = html;
            }
            //PDF/Excel/PPT  can only use ../ in page root , use ../uchart in img tag for  token chart
            page.html = page.html.Replace("../uchart/", "uchart/");
            // The page language is set only when the request page is a BasePage, and stays at the
            // HtmlPage default otherwise.
            if (this.page is BasePage)
            {
                BasePage bp = (BasePage)this.page;
                page.currentLanguage = bp.CurrentLanguage;
            }
            return page;
        }

        /// <summary>
        /// For Analyzer, GroupTable and Scorecard, it captures the component's current values and
        /// then applies export settings. Paging is turned off (rows and columns per page set to -1)
        /// unless IsCurrentPage is set or the export is a PDF dashboard. LeadingSpace is copied,
        /// and hierarchy is broken when IsHierarchical is false. For SourceViewer it only sets
        /// ExportCurrentPage and returns null, so nothing is restored for it.
        /// </summary>
        private AnalyzerBackupParam GetAnalyzerParam(DashboardComponent dc, Type type, ExportOptions currentOption)
        {
            if (dc.GetType().Name.Equals("Analyzer") || dc.GetType().Name.Equals("GroupTable") || dc.GetType().Name.Equals("Scorecard"))
            {
                ObjectProxy op1 = new ObjectProxy(dc);
                AnalyzerBackupParam param = new AnalyzerBackupParam(op1);

                bool DisablePaging = !(currentOption.IsCurrentPage);

                if (type == Type.PDF && currentOption.IsDashboard)
                {
                    DisablePaging = false;
                }

                // For example, an Excel export with IsCurrentPage false turns paging off, while a
                // PDF dashboard export keeps each table's paging as it is.
                if (DisablePaging)
                {
                    op1["ColumnsPerPage"] = -1;
                    op1["RowsPerPage"] = -1;
                }
                
                op1["LeadingSpace"] = currentOption.LeadingSpace;
                op1["BreakHierarchy"] = !currentOption.IsHierarchical;
                return param;
            }
            else if (dc.GetType().Name.Equals("SourceViewer"))
            {
                ObjectProxy op1 = new ObjectProxy(dc);
                op1["ExportCurrentPage"] = currentOption.IsCurrentPage;
            }
            return null;
        }

        /// <summary>
        /// First copies the number-format, MHTML and expand-all options onto the container. It then
        /// applies export settings to each component of the sheet and returns the captured values
        /// keyed by Id and ClientId, keeping the first entry for a repeated key.
        /// </summary>
        private System.Collections.Hashtable SaveAnalyzerParam(DashboardContainer container, Type type, Sheet sheet, ExportOptions currentOption)
        {
            System.Collections.Hashtable result = new System.Collections.Hashtable();
            container.ExportFormatCellAsNumber = currentOption.IsFormatCellAsNumber;
            container.ExportExcelMHTML = currentOption.IsExportExcelMHTML;
            container.ExportExpandAllRow = currentOption.IsExportExpandAllRow;
            container.ExportExpandAllColumn = currentOption.IsExportExpandAllColumn;
            result.Clear();
            foreach (DashboardComponent dc in container.GetComponentsInSheet(sheet))
            {
                AnalyzerBackupParam param = GetAnalyzerParam(dc, type, currentOption);
                if (param != null)
                {
                    string key = dc.Id + "-" + dc.ClientId;
                    if (!result.Contains(key))
                    {
                        result.Add(key, param);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes back captured values for the three table types only, then clears the table so it
        /// can't be applied a second time.
        /// </summary>
        private void RestoreAnalyzerParam(System.Collections.Hashtable backups, DashboardContainer container, Sheet sheet)
        {
            foreach (DashboardComponent dc in container.GetComponentsInSheet(sheet))
            {
                if (dc.GetType().Name.Equals("Analyzer") || dc.GetType().Name.Equals("GroupTable") || dc.GetType().Name.Equals("Scorecard"))
                {
                    ObjectProxy op1 = new ObjectProxy(dc);
                    string key = dc.Id + "-" + dc.ClientId;

                    if (backups.Contains(key))
                    {
                        AnalyzerBackupParam param = (AnalyzerBackupParam)backups[key];
                        param.Save(op1);
                    }
                }
            }
            backups.Clear();
        }

        /// <summary>
        /// Wraps the part's rendered HTML in a table element. It returns an empty string for parts
        /// that are not Excel-capable and for ReportFilter.
        /// </summary>
        private string RenderExcelComponents(DashboardComponent dc)
        {
            StringBuilder sb = new StringBuilder();
            if (dc.ExcelSupported && !dc.GetType().Name.Equals("ReportFilter"))
            {
                sb.Append("<table bolder=\"0\">");
                RenderPart(dc, sb);
                sb.Append("</table>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts the columns that will give a page, leaving out ReportFilter parts.
        /// renderSinglePart uses this count to size its result array before any MultiView
        /// expansion.
        /// </summary>
        private int CountPage(string partId)
        {
            int count = 0;
            foreach (ContainerColumn column in container.ColumnsInContainer)
            {
                Sheet sheet = FindSheetById(column.Row.SheetId);
                ExportOptions currentOptions = new ExportOptions(defaultOptions);
                currentOptions.OverrideFromSheet(sheet);
                if (isPartNeedRender(partId, column, sheet, currentOptions) && !column.InnerComponent.GetType().Name.Equals("ReportFilter"))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Same linear lookup as getSheetById, with null returned when no sheet matches.
        /// </summary>
        private Sheet FindSheetById(int sheetId)
        {
            foreach (Sheet sheet in container.Sheets)
            {
                if (sheet.Id == sheetId)
                {
                    return sheet;
                }
            }
            return null;
        }

        /// <summary>
        /// With a part id, only the column whose Id matches exactly is rendered. Without one, the
        /// sheet rules apply with isRenderAll false, so SkipFromExportAll does not count.
        /// </summary>
        private bool isPartNeedRender(string partId, ContainerColumn column, Sheet sheet, ExportOptions currentOptions)
        {
            if (partId != null && partId.Length > 0)
            {
                return column.Id.Equals(partId);
            }
            else
            {
                return isSheetCanRender(container, currentOptions, sheet, false);
            }
        }

        /// <summary>
        /// An inactive sheet is switched to and then gets PreExecute and ReloadData, in that order.
        /// An active sheet is reloaded only when forceReload is set, and every caller in this class
        /// passes true.
        /// </summary>
        private void prefetchSheet(Sheet sheet, bool forceReload)
        {
            if (!sheet.Active)
            {
                container.SwitchSheet(sheet.Id);
                container.PreExecute();
                container.ReloadData();
            }
            else
            {
                if (forceReload)
                {
                    container.ReloadData();
                }
            }
        }

        /// <summary>
        /// Static form of the sheet lookup for PrefetchCSVComponent, which has no agent instance.
        /// </summary>
        private static Sheet GetSheetById(DashboardContainer container, int sheetId)
        {
            foreach (Sheet sheet in container.Sheets)
            {
                if (sheet.Id == sheetId)
                {
                    return sheet;
                }
            }
            return null;
        }

        /// <summary>
        /// Static form of prefetchSheet with the same order of steps: SwitchSheet, PreExecute,
        /// ReloadData.
        /// </summary>
        private static void PrefetchSheet(DashboardContainer container, Sheet sheet, bool forceReload)
        {
            if (!sheet.Active)
            {
                container.SwitchSheet(sheet.Id);
                container.PreExecute();
                container.ReloadData();
            }
            else
            {
                if (forceReload)
                {
                    container.ReloadData();
                }
            }
        }

        /// <summary>
        /// Makes the sheet holding the given part current and reloads its data. The part id must
        /// match a column, because its Row is read without a null check.
        /// </summary>
        public static void PrefetchCSVComponent(DashboardContainer container, string partId)
        {
            ContainerColumn column = container.FindColumnById(partId);
            Sheet sheet = GetSheetById(container, column.Row.SheetId);
            PrefetchSheet(container, sheet, true);
        }

        /// <summary>
        /// Renders the matching parts into an array sized by CountPage. Each part's analyzer
        /// parameters are applied and its sheet reloaded before rendering, and the parameters are
        /// restored in a finally block. A MultiView makes the array grow so each visible sub-sheet
        /// gets its own slot.
        /// </summary>
        private HtmlPage[] renderSinglePart(string partId)
        {
            int count = this.CountPage(partId);
            HtmlPage[] result = new HtmlPage[count];
            count = 0;
            ExportOptions currentOptions = new ExportOptions(defaultOptions);
            container.IncludeFilter = currentOptions.IncludeFilter;
            foreach (ContainerColumn column in container.ColumnsInContainer)
            {
                Sheet sheet = FindSheetById(column.Row.SheetId);
                if (isPartNeedRender(partId, column, sheet, currentOptions) && !column.InnerComponent.GetType().Name.Equals("ReportFilter"))
                {
                    System.Collections.Hashtable backups = SaveAnalyzerParam(container, type, sheet, currentOptions);
                    prefetchSheet(sheet, true);
                    try
                    {
                        DashboardComponent c = column.InnerComponent;
                        if (c.GetType().Name.Equals("MultiView"))
                        {
                            ObjectProxy op1 = new ObjectProxy(c);
                            List<int> visibleSheets = (List<int>)op1["VisibleSheets"];
                            int currentSheetId = (int)op1["CurrentSheet"];
                            // Each visible sub-sheet takes its own page (the count++ below passes the last one).
                            Array.Resize(ref result, result.Length + visibleSheets.Count - 1);
                            try
                            {
                                foreach (int id in visibleSheets)
                                {
                                    op1["CurrentSheet"] = id;
                                    result[count++] = RenderPartHTML(sheet, sheet.Name, c, currentOptions);
                                }
                            }
                            finally
                            {
                                op1["CurrentSheet"] = currentSheetId;
                            }
                            // Undoes the extra step from the loop so the shared count++ below
                            // lands on the next free slot. For example, with CountPage 1 and three
                            // visible sheets, the array grows to 3, the loop leaves count at 3,
                            // this makes it 2, and the final count++ makes it 3.
                            count--;
                        }
                        else
                        {
                            result[count] = RenderPartHTML(sheet, sheet.Name, column.InnerComponent, currentOptions);
                        }
                        count++;
                    }
                    finally
                    {
                        RestoreAnalyzerParam(backups, container, sheet);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Chooses the image size for a chart in Excel. Wide or square charts get 640x480 and tall
        /// ones get 600x800, unless a "width,height" setting overrides them. A setting that fails
        /// to parse leaves the values already set, so "800,x" gives 800x480. Both sides are then
        /// clamped to 100..1000, so "1200,50" gives 1000x100.
        /// </summary>
        private Size RefineSizeExcel(int width, int height)
        {
            Size result;
            if (width >= height)
            {
                result = new Size(640, 480);
                try
                {
                    string horizontalSize = AppKeyReader.GetString("Export.ExcelImageHorizontal");
                    if (!string.IsNullOrEmpty(horizontalSize))
                    {
                        string[] size = horizontalSize.Split(new char[] { ',' });
                        result.Width = Convert.ToInt32(size[0]);
                        result.Height = Convert.ToInt32(size[1]);
                    }
                }
                catch (Exception) { }

            }
            else
            {
                result = new Size(600, 800);
                try
                {
                    string verticalSize = AppKeyReader.GetString("Export.ExcelImageVertical");
                    if (!string.IsNullOrEmpty(verticalSize))
                    {
                        string[] size = verticalSize.Split(new char[] { ',' });
                        result.Width = Convert.ToInt32(size[0]);
                        result.Height = Convert.ToInt32(size[1]);
                    }
                }
                catch (Exception) { }
            }
            if (result.Width > 1000)
            {
                result.Width = 1000;
            }
            if (result.Width < 100)
            {
                result.Width = 100;
            }
            if (result.Height > 1000)
            {
                result.Height = 1000;
            }
            if (result.Height < 100)
            {
                result.Height = 100;
            }
            return result;
        }

        /// <summary>
        /// Paper names are compared case-insensitively. Any name other than "legal" or "letter"
        /// uses the a4 values, because the default label shares that case. Landscape swaps width
        /// and height. The casts to int truncate, so a4 portrait gives 826x1169.
        /// </summary>
        private Size RefineSizePdf(string paper, bool portrait)
        {
            float width, height;
            switch (paper.ToLower())
            {
                default:
                case "a4":
                    width = 826.3889f;
                    height = 1169.4445f;
                    break;
                case "legal":
                    width = 850f;
                    height = 1400f;
                    break;
                case "letter":
                    width = 850f;
                    height = 1100f;
                    break;
            }

            if (portrait)
            {
                return new Size((int)width, (int)height);
            }
            else
            {
                return new Size((int)height, (int)width);
            }
        }

        /// <summary>
        /// Renders one part into its own page. It resets FusionChartCount, picks a client size by
        /// component type, renders, records the chart count, inlines the binary bags, and removes
        /// CR-LF pairs and tabs. The component's own client size is restored in the finally block
        /// even if rendering throws.
        /// </summary>
        protected HtmlPage RenderPartHTML(Sheet sheet, string sheetName, DashboardComponent dc, ExportOptions currentOptions)
        {
            StringBuilder sb = new StringBuilder();
            HtmlPage hp = null;
            container.FusionChartCount = 0;
            int oldClientWidth = dc.ClientWidth;
            int oldClientHeight = dc.ClientHeight;
            try
            {
                int chartWidth = dc.ClientWidth;
                // A zero or negative client size falls back to 1024 for the page size of the parts
                // that are not resized below.
                if (chartWidth <= 0)
                {
                    chartWidth = 1024;
                }
                int chartHeight = dc.ClientHeight;
                if (chartHeight <= 0)
                {
                    chartHeight = 1024;
                }

                if (dc.GetType().Name.Equals("ProcessDiagram") || dc.GetType().Name.Equals("AnalyticBoard"))
                {
                    // These parts are resized to their column width and row height. The page
                    // itself still uses chartWidth and chartHeight from above.
                    dc.ClientWidth = dc.Owner.Width;
                    dc.ClientHeight = dc.Owner.Row.Height;
                }
                else if (dc.GetType().Name.Equals("AnalyticChart") || dc.GetType().Name.Equals("QuickChart") || dc.GetType().Name.Equals("UniversalChart"))
                {
                    if (container.ExportEXCEL)
                    {
                        Size size = RefineSizeExcel(chartWidth, chartHeight);
                        chartWidth = size.Width;
                        chartHeight = size.Height;
                        dc.ClientWidth = chartWidth;
                        dc.ClientHeight = chartHeight;
                        // single this chart
                        container.ExportSinglePart = true;
                    }
                    else if (container.ExportPDF && !container.ExportDashboard)
                    {

                        // set a better page size cos charts before version 1.4 is adjust the object size according to client object size
                        bool portrait = false;
                        // PdfLayout -1 picks the orientation by shape, with square charts treated
                        // as portrait. 0 forces portrait and 1 forces landscape. Any other value
                        // leaves portrait false. For example, an 800x600 chart on a4 with -1 gets
                        // 1169x826.
                        switch (currentOptions.PdfLayout)
                        {
                            case -1:
                                if (chartWidth > chartHeight)
                                {
                                    portrait = false;
                                }
                                else
                                {
                                    portrait = true;
                                }
                                break;
                            case 0:
                                portrait = true;
                                break;
                            case 1:
                                portrait = false;
                                break;
                        }

                        Size size = RefineSizePdf(currentOptions.PdfPaper, portrait);
                        chartWidth = size.Width;
                        chartHeight = size.Height;
                        dc.ClientWidth = chartWidth;
                        dc.ClientHeight = chartHeight;
                    }
                }

                hp = new HtmlPage(chartWidth, chartHeight, currentOptions, container.FusionChartCount);
                if (this.page is BasePage)
                {
                    BasePage bp = (BasePage)this.page;
                    hp.currentLanguage = bp.CurrentLanguage;
                }
                hp.reportName = ((RenmeDor.DataLayer.Report)container.Report).Name;
                hp.sheetName = sheetName;
                hp.partName = dc.Name;

                // Table parts are rendered as they are. Every other part is wrapped in a sized div
                // by RenderPartMax and flagged to fit on one PDF page.
                if (dc.GetType().Name.Equals("Analyzer") || dc.GetType().Name.Equals("GroupTable") || dc.GetType().Name.Equals("Scorecard") || dc.GetType().Name.Equals("TimesTable"))
                {
                    RenderPart(dc, sb);
                }
                else
                {
                    hp.PDFFitSinglePage = true;
                    RenderPartMax(dc, sb, hp);
                }
                hp.fusionChartCount = container.FusionChartCount;
                hp.html = WriteBagToHTML(sb.ToString(), false);
                hp.html = CleanString(hp.html);

                //PDF/Excel/PPT  can only use ../ in page root , use ../uchart in img tag for  token chart
                hp.html = hp.html.Replace("../uchart/", "uchart/");
                return hp;
            }
            finally
            {
                dc.ClientWidth = oldClientWidth;
                dc.ClientHeight = oldClientHeight;
            }
        }

        /// <summary>
        /// Table-type output gets the same entity and separator cleanup as in renderEXCEL.
        /// TimesTable reaches this method but is not cleaned. RecoverFromSnapshot runs in the
        /// finally block even when Render throws.
        /// </summary>
        private void RenderPart(DashboardComponent dc, StringBuilder sb)
        {
            try
            {
                string html = dc.Render();
                if (dc.GetType().Name.Equals("Analyzer") || dc.GetType().Name.Equals("GroupTable") || dc.GetType().Name.Equals("Scorecard"))
                {
                    html = html.Replace("&amp;", "&").Replace(";  ;;", "").Replace(";;", "");
                    html = CleanString(html);
                }
                sb.Append(html);
            }
            finally
            {
                dc.RecoverFromSnapshot();
            }
        }

        /// <summary>
        /// Wraps the rendered part in a div of its client size. When both sides are under 512, the
        /// part is first scaled up uniformly so its larger side becomes 512, and the page size is
        /// updated to match. AnalyticChart in Excel export is never scaled.
        /// </summary>
        private void RenderPartMax(DashboardComponent dc, StringBuilder sb, HtmlPage page)
        {
            int oldWidth = -1;
            int oldHeight = -1;
            int maxWidth = 512;
            bool renderMax = dc.ClientWidth < maxWidth && dc.ClientHeight < maxWidth;

            // NAI is too small -> cannot draw to image, need a larger client to fit the page
            if (dc.GetType().Name.Equals("AnalyticChart") && container.ExportEXCEL)
            {
                renderMax = false;
            }

            if (renderMax)
            {
                try
                {
                    oldWidth = dc.ClientWidth;
                    oldHeight = dc.ClientHeight;
                    // The smaller of the two ratios is used so neither side goes past 512. For
                    // example, 256x128 gives ratios 2 and 4, and scaling by 2 makes it 512x256.
                    double ratio = (double)maxWidth / (double)dc.ClientWidth;
                    double ratioY = (double)maxWidth / (double)dc.ClientHeight;
                    if (ratioY < ratio)
                    {
                        ratio = ratioY;
                    }

                    dc.ClientWidth = (int)(ratio * dc.ClientWidth);
                    dc.ClientHeight = (int)(ratio * dc.ClientHeight);

                    page.clientWidth = dc.ClientWidth;
                    page.clientHeight = dc.ClientHeight;
                    // enlarge temporary
                    sb.Append("<div style='width:" + dc.ClientWidth + "px;height:" + dc.ClientHeight + "px'>");
                    sb.Append(dc.Render());
                    sb.Append("</div>");
                }
                finally
                {
                    // The size is restored only if it was captured, which it always is once the
                    // try block has been entered.
                    if (oldWidth != -1)
                    {
                        dc.ClientWidth = oldWidth;
                    }
                    if (oldHeight != -1)
                    {
                        dc.ClientHeight = oldHeight;
                    }
                }
            }
            else
            {
                sb.Append("<div style='width:" + dc.ClientWidth + "px;height:" + dc.ClientHeight + "px'>");
                sb.Append(dc.Render());
                sb.Append("</div>");
            }
        }

        /// <summary>
        /// Formats the result size as "N bytes" for the log. It returns null when there is no
        /// stream or the stream is empty.
        /// </summary>
        private string GetReportSize()
        {
            if (this.FileStream == null || this.FileStream.Length == 0)
            {
                return null;
            }
            return string.Format("{0} bytes", this.FileStream.Length);
        }

        /// <summary>
        /// Main entry point for a run. It waits for a free slot, formats the pages, checks the time
        /// limit, exports, and checks the time again. It then cleans up in a finally block, fills
        /// in generic messages, and writes the log. It returns true whenever FileStream is set, so
        /// a timeout found after a successful export still returns true, but with the timeout
        /// message.
        /// </summary>
        public bool Create(string partId)
        {
            container.log_exportReport = DateTime.Now;
            _errorMessage = string.Empty;
            this._exception = null;
            string server = string.Empty;

            DateTime moment = DateTime.Now;
            ExportDescConfig config = ExportDescConfig.Current;
            ticket = new ExportWaitingList.Ticket();
            // The session entry lets Cancel reach this agent while the run is active. Create
            // dereferences page.Session here, so it needs a non-null page.
            page.Session["Export_" + container.Id] = this;
            try
            {
                if (ExportWaitingList.GetInstance().WaitForRun(ticket))
                {
                    // An empty part id becomes null, and Format then renders all sheets.
                    if (partId != null && partId.Length == 0)
                    {
                        partId = null;
                    }

                    ReadyHtmlPages = Format(partId);
                    if (ReadyHtmlPages == null || ReadyHtmlPages.Length == 0)
                    {
                        _errorMessage = "This report has no page to export. Please check report";
                    }
                    else
                    {
                        container.log_exportSize = 0;
                        foreach (HtmlPage hp in ReadyHtmlPages)
                        {
                            hp.ReportId = ReportId;
                            hp.OwnerId = OwnerId;
                            hp.OwnerName = OwnerName;
                            if (hp.html != null)
                            {
                                container.log_exportSize += hp.html.Length;
                            }
                        }
                        // Measured from the start of Create, so time spent waiting in the queue
                        // counts against config.Timeout.
                        TimeSpan passTime = DateTime.Now - moment;
                        if (passTime.TotalSeconds > config.Timeout)
                        {
                            _errorMessage = "Export Timeout. System only allow " + config.Timeout + " seconds to export report. Please make your report smaller or contact administrator to increase export time limit";
                        }
                        else
                        {
                            DebugOutputHtml(ReportName,ReadyHtmlPages);
                            FileStream = Export(out server,(int)passTime.TotalSeconds);
                            DebugOutputBinary(ReportName, FileStream, GetTypeString());
                            passTime = DateTime.Now - moment;
                            if (passTime.TotalSeconds > config.Timeout)
                            {
                                _errorMessage = "Export Timeout. System only allow " + config.Timeout + " seconds to export report. Please make your report smaller or contact administrator to increase export time limit";
                            }
                        }
                    }
                }
                else
                {
                    _errorMessage = "Export Timeout. System only allow " + config.Timeout + " seconds to export report. Please make your report smaller or contact administrator to increase export time limit";
                }
            }
            catch (Exception e)
            {
                _exception = e;
            }
            finally
            {
                // Runs on success, failure and exception alike. It drops the session entry and any
                // pending job id and pages, and completes the ticket unless Cancel already did.
                page.Session.Remove("Export_" + container.Id);
                RemotingJobId = -1;
                ReadyHtmlPages = null;

                if (ticket != null)
                {
                    ExportWaitingList.GetInstance().Complete(ticket);
                    ticket = null;
                }
            }
            if (_exception == null && _errorMessage.Length == 0)
            {
                // A run that ended with no exception and no message but never got a known server
                // is reported as "Unknown Error".
                if (server.Equals(String.Empty) || server.Equals("Unknown"))
                {
                    _errorMessage = "Unknown Error";
                }
            }
            // Guarantees a message whenever no file was produced, for example when Export returned
            // null without setting one.
            if (_errorMessage.Length == 0 && FileStream == null)
            {
                _errorMessage = "Failed to Export";
            }

            // Logging failures are swallowed so they can't change the result. log_exportTime is
            // measured from log_exportReport, which was set at the start of Create.
            try
            {
                TimeSpan ts = DateTime.Now - moment;
                ExportLog log = CreateExportLog(ts, server);
                PostExportLog(log);
                TimeSpan subMoment = DateTime.Now - container.log_exportReport;
                container.log_exportTime = (int)subMoment.TotalMilliseconds;
            }
            catch (Exception) { }
            return (this.FileStream != null);
        }

        /// <summary>
        /// Works out the owner again instead of using the fields. A BasePage gives the session
        /// profile. A null page or another page type gives 0 and "(WebService)", and an exception
        /// gives 0 and "(subscriptions)". The server column gets the size appended, for example
        /// "host (12345 bytes)", and the message is the 255-character HTML ErrorMessage.
        /// </summary>
        private ExportLog CreateExportLog(TimeSpan duration, string server)
        {
            ExportLog log = new ExportLog();
            log.Date = DateTime.Now;
            log.Duration = duration.TotalSeconds;
            log.ReportId = ((RenmeDor.DataLayer.Report)container.Report).Id;
            log.ReportName = this.ReportName;
            try
            {
                if (page != null && page is BasePage)
                {
                    log.OwnerId = ((BasePage)page).CurrentSession.Profile.Id;
                    UserProfile up = ((BasePage)page).GOC.GetUserProfile(log.OwnerId);
                    log.OwnerName = up == null ? string.Empty : up.UserName;
                }
                else
                {
                    log.OwnerId = 0;
                    log.OwnerName = "(WebService)";
                }
            }
            catch (Exception)
            {
                log.OwnerId = 0;
                log.OwnerName = "(subscriptions)";
            }
            log.Type = GetTypeString();
            string reportSize = this.GetReportSize();
            if (reportSize != null)
            {
                log.Server = server + " (" + reportSize + ")";
            }
            else
            {
                log.Server = server;
            }
            log.Message = this.ErrorMessage;
            return log;
        }

        /// <summary>
        /// Dumps every row of the log table as XML into the application's log folder, in a file
        /// named Export followed by the current time formatted as yyyyMMddhhmmss. It needs an
        /// active HTTP request for MapPath.
        /// </summary>
        public void BackupLog(ExportLog log)
        {
            System.Data.DataSet ds = log.ExecuteDataSet("*", string.Empty);
            HttpRequest request = System.Web.HttpContext.Current.Request;
            string path = request.MapPath(String.Format("{0}/log/Export{1}.log", request.ApplicationPath, DateTime.Now.ToString("yyyyMMddhhmmss")));
            ds.WriteXml(path);
        }

        /// <summary>
        /// Truncates the log only when the record count is strictly greater than maxRecords. With
        /// 1000 allowed, 1001 rows truncate and 1000 rows are kept. The backup, when requested, is
        /// written before the truncation.
        /// </summary>
        public void CheckOverflow(OleDbConnection connection, int maxRecords, bool backupBeforeTruncate)
        {
            ExportLog log = new ExportLog();
            log.Connection = connection;
            if (log.GetRecordCount(string.Empty) > maxRecords)
            {
                if (backupBeforeTruncate)
                {
                    BackupLog(log);
                }

                log.Truncate();
            }
        }

        /// <summary>
        /// Trims the log table using the settings of the cached LogController, then inserts the new
        /// row with transaction errors ignored. The connection is closed in the finally block. A
        /// missing controller throws, and Create swallows the exception.
        /// </summary>
        private void PostExportLog(ExportLog log)
        {
            System.Data.OleDb.OleDbConnection cn = null;
            try
            {
                cn = GetConnection();
                LogController controller = (LogController)HttpContext.Current.Cache[LogController.CacheKey];
                CheckOverflow(cn, controller.MaxRecords, controller.BackupBeforeTruncate);
                log.Connection = cn;
                log.IgnoreTransactionError = true;
                log.Insert();
            }
            finally
            {
                CloseConnection(cn);
            }
        }

        /// <summary>
        /// Uses the BasePage's cache when there is one, otherwise the application-wide cache entry,
        /// which may be null.
        /// </summary>
        public GlobalCache GOC()
        {
            if (page is BasePage)
            {
                return ((BasePage)page).GOC;
            }
            return (GlobalCache)HttpContext.Current.Cache[GlobalCache.Key];
        }

        /// <summary>
        /// Throws when neither source yields a GlobalCache, so PostExportLog fails before touching
        /// the database.
        /// </summary>
        private System.Data.OleDb.OleDbConnection GetConnection()
        {
            if (GOC() != null)
            {
                return GOC().GetConnection();
            }
            throw new Exception("Cannot create new database connection.");
        }

        /// <summary>
        /// Accepts null and already-closed connections, so it can be called from a finally block
        /// whether or not GetConnection succeeded.
        /// </summary>
        private void CloseConnection(System.Data.OleDb.OleDbConnection cn)
        {
            if (cn != null)
            {
                if (cn.State != System.Data.ConnectionState.Closed)
                {
                    cn.Close();
                }
            }
        }

        /// <summary>
        /// Releases the result. FileStream ends up null, so a second Close does nothing and
        /// GetReportSize returns null afterwards.
        /// </summary>
        public void Close()
        {
            if (this.FileStream != null)
            {
                this.FileStream.Close();
                this.FileStream = new MemoryStream(0);
                this.FileStream = null;
            }
        }
    }
}
