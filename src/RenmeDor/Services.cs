/*
 * ASP.NET web service that forwards mail and export requests to pages of the same application and
 * also offers cache maintenance. The mail and export methods rebuild the caller's base URL and
 * post credentials and options as a form to Mailman.aspx, FileExporter.aspx or CSVExporter.aspx.
 * They then return what that page sends back: text for mail; for exports, the bytes when the page
 * answers application/octet-stream, otherwise its text. Failures come back as the exception's
 * message and not as a SOAP fault. Recalculate and NotifyObjectChange act on the GlobalCache
 * stored in the ASP.NET cache, and return false when it is absent or throws.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Web;
using System.Net;
using System.Text;
using System.Web.UI;
using System.Web.Services;
using System.Security.Principal;

using RenmeDor;
using RenmeDor.Common;
using RenmeDor.OEMServices;
using RenmeDor.Dashboard.StdInterface;
using HandltSharedResource;

namespace RenmeDor
{
    /// <summary>
    /// Service 的摘要说明
    /// </summary>
    public class Services : System.Web.Services.WebService
    {
        public Services()
        {
            InitializeComponent();
        }

        #region 组件设计器生成的代码
        
        //组件设计器所必需的
        private System.ComponentModel.IContainer components = null;
                
        /// <summary>
        ///设计器支持所需的方法 - 不要使用代码编辑器修改
        ///此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);		
        }
        #endregion

        private GlobalCache GOC
        {
            get 
            {
                // The lookup runs on every access, so the result is null whenever no entry is
                // stored under GlobalCache.Key. An entry of another type would make the cast throw
                // InvalidCastException.
                object obj = HttpContext.Current.Cache[GlobalCache.Key];
                return obj != null ? (GlobalCache)obj : null;
            }
        }

        // The attach-report and inline-parts choices of SendMail3Options, posted after the export options.
        private string mailOptions = string.Empty;

        [WebMethod(MessageName = "SendMail")]
        public string SendMail(string username, string password, int reportId, string language, string recipients, string subject, string body, string fromDisplay, string fromEmail, int sheetIndex, string attachFileName)
        {
            // Supplies fixed defaults: format 0; leading space, filter, Excel 2007 and PowerPoint
            // 2007 all on; 95 DPI; current page, hierarchical and dashboard on; A4 paper; layout
            // -1; margins 0.75 top and 0.5 left, bottom and right.
            return SendMailAdvance(username, password, reportId, language, recipients, subject, body, fromDisplay, fromEmail, sheetIndex, attachFileName,
                0, true, true, true, true, 95, true, true, true, "A4", -1, 0.75f, 0.5f, 0.5f, 0.5f);
        }

        [WebMethod(MessageName = "SendMail3Options")]
        public string SendMail(string username, string password, int reportId, string language, string recipients, string subject, string body, string fromDisplay, string fromEmail, int sheetIndex, string attachFileName,
                                bool isAttachReport, bool isPartsInLine, AttachmentType attachmentType)
        {
            // Kept on the instance because SendMailAdvance has no parameters for these choices; it
            // appends the field after the export options. bool.ToString gives "True" or "False",
            // so the form carries, for example, isAttachReport=True.
            mailOptions = "&isAttachReport=" + isAttachReport + "&isPartsInLine=" + isPartsInLine;
            // The attachment type's numeric value is passed as the export format.
            return SendMailAdvance(username, password, reportId, language, recipients, subject, body, fromDisplay, fromEmail, sheetIndex, attachFileName,
                (int)attachmentType, true, true, true, true, 95, true, true, true, "A4", -1, 0.75f, 0.5f, 0.5f, 0.5f);
        }

        [WebMethod(MessageName = "SendMailAdvance")]
        public string SendMailAdvance(string username, string password, int reportId, string language, string recipients, string subject, string body, string fromDisplay, string fromEmail,
            int sheetIndex, string attachFileName, int format, bool LeadingSpace, bool IncludeFilter, bool IsExportExcel2007, bool IsExportPPT2007, int ImageDPI, bool IsCurrentPage, 
            bool IsHierarchical, bool IsDashboard, string PdfPaper, int PdfLayout, float PdfMarginTop, float PdfMarginLeft, float PdfMarginBottom, float PdfMarginRight)
        {
            try
            {
                HttpRequest req = System.Web.HttpContext.Current.Request;

                // Built from the request's URL and application path, so a virtual directory or a port other than 80 also works.
                String serviceUrl = String.Format("{0}://{1}:{2}{3}/services/Mailman.aspx",
                                                       req.Url.Scheme, req.Url.Host, req.Url.Port, req.ApplicationPath);
                string postData;

                // The text fields are URL-encoded, so values that contain & or = stay within their
                // own field. The export options below are appended without encoding.
                postData = String.Format(
                "username={0}&password={1}&reportid={2}&language={3}&recipients={4}&subject={5}&body={6}&fromDisplay={7}&fromEmail={8}&sheetIndex={9}&attachFileName={10}",
                HttpUtility.UrlEncode(username),
                HttpUtility.UrlEncode(password),
                HttpUtility.UrlEncode(reportId.ToString()),
                HttpUtility.UrlEncode(language),
                HttpUtility.UrlEncode(recipients),
                HttpUtility.UrlEncode(subject),
                HttpUtility.UrlEncode(body),
                HttpUtility.UrlEncode(fromDisplay),
                HttpUtility.UrlEncode(fromEmail),
                HttpUtility.UrlEncode(sheetIndex.ToString()),
                HttpUtility.UrlEncode(attachFileName)
                );
                StringBuilder sb = new StringBuilder();
                // Options use short keys, with booleans sent as 1 or 0. With the SendMail defaults
                // the options begin &FMT=0&Le=1&IF=1&IsE=1&IsP=1&DPI=95&IsC=1.
                sb.Append("&FMT=" + format.ToString());
                sb.Append("&Le=" + (LeadingSpace ? "1" : "0"));
                sb.Append("&IF=" + (IncludeFilter ? "1" : "0"));
                sb.Append("&IsE=" + (IsExportExcel2007 ? "1" : "0"));
                sb.Append("&IsP=" + (IsExportPPT2007 ? "1" : "0"));
                sb.Append("&DPI=" + ImageDPI.ToString());
                sb.Append("&IsC=" + (IsCurrentPage ? "1" : "0"));
                sb.Append("&IsH=" + (IsHierarchical ? "1" : "0"));
                sb.Append("&IsD=" + (IsDashboard ? "1" : "0"));
                sb.Append("&PP=" + PdfPaper);
                sb.Append("&PL=" + PdfLayout.ToString());
                sb.Append("&PMT=" + PdfMarginTop.ToString());
                sb.Append("&PML=" + PdfMarginLeft.ToString());
                sb.Append("&PMB=" + PdfMarginBottom.ToString());
                sb.Append("&PMR=" + PdfMarginRight.ToString());
                // mailOptions goes last and is empty unless SendMail3Options set it on this
                // instance.
                postData += sb.ToString() + mailOptions;

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(serviceUrl);

                // Under Basic authentication, the caller's username and password are passed on to
                // the inner request. Otherwise the process's default credentials are used.
                if (Context.Request.ServerVariables["AUTH_TYPE"] == "Basic")
                {
                    webReq.Credentials = new NetworkCredential(username, password);
                }
                else
                {
                    webReq.Credentials = CredentialCache.DefaultCredentials;
                }
                webReq.Method = "POST";
                webReq.ContentLength = postData.Length;
                webReq.ContentType = "application/x-www-form-urlencoded";
                // 5 * 60 * 60 * 1000 = 18,000,000 ms, so the inner page has up to five hours to
                // answer.
                webReq.Timeout = 5 * 60 * 60 * 1000;

                // send the request data
                StreamWriter sw = null;
                try
                {
                    // The writer is closed in finally, so the request body is flushed and the
                    // stream closed before GetResponse is called.
                    sw = new StreamWriter(webReq.GetRequestStream());
                    sw.Write(postData);
                }
                finally
                {
                    if (sw != null) sw.Close();
                }

                // get the response
                StreamReader sr = null;
                // GetResponse throws WebException on error statuses. The outer catch turns that
                // into the returned message.
                HttpWebResponse webRes = (HttpWebResponse)webReq.GetResponse();
                if (webRes != null)
                {
                    try
                    {
                        sr = new StreamReader(webRes.GetResponseStream());
                        // The inner page's body is returned unchanged. The finally block closes
                        // the response and reader on this return path too.
                        return sr.ReadToEnd();
                    }
                    finally
                    {
                        webRes.Close();
                        if (sr != null) sr.Close();
                    }
                }
                // Reached only if GetResponse returned null.
                return "No response";
            }
            catch (Exception ex)
            {
                // Every failure, from building the URL to reading the reply, becomes its message
                // string, so callers get text in every case.
                return ex.Message;
            }
        }

        [WebMethod(MessageName = "MemoryUsage")]
        public string MemoryUsage()
        {
            MemoryProfiler mp = new MemoryProfiler();
            return mp.GetCSV(-1);
        }

        #region 报表导出

        /// <summary>
        /// Follows the same request flow as SendMailAdvance, but posts to FileExporter.aspx and
        /// wraps the reply in an ExportResult.
        /// </summary>
        [WebMethod(MessageName = "ExportReport", EnableSession = true)]
        public ExportResult ExportReport(string username, string password, int reportId, string language, string format, ExportOptions options)
        {
            try
            {
                HttpRequest req = System.Web.HttpContext.Current.Request;

                // Built from the request's URL and application path, so a virtual directory or a port other than 80 also works.
                String serviceUrl = String.Format("{0}://{1}:{2}{3}/services/FileExporter.aspx",
                                                       req.Url.Scheme, req.Url.Host, req.Url.Port, req.ApplicationPath);
                string postData;

                postData = String.Format(
                "username={0}&password={1}&reportid={2}&language={3}&format={4}",
                HttpUtility.UrlEncode(username),
                HttpUtility.UrlEncode(password),
                HttpUtility.UrlEncode(reportId.ToString()),
                HttpUtility.UrlEncode(language),
                HttpUtility.UrlEncode(format)
                );
                // toURL's output follows a literal &, so it must be a form fragment without a
                // leading &.
                postData += "&" + options.toURL();

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(serviceUrl);

                if (Context.Request.ServerVariables["AUTH_TYPE"] == "Basic")
                {
                    webReq.Credentials = new NetworkCredential(username, password);
                }
                else if (username.Contains("\\"))
                {
                    String[] s = username.Split('\\');
                    webReq.Credentials = new NetworkCredential(s[1], password, s[0]);
                }
                else
                {
                    webReq.Credentials = CredentialCache.DefaultCredentials;
                }

                webReq.Method = "POST";
                webReq.ContentLength = postData.Length;
                webReq.ContentType = "application/x-www-form-urlencoded";
                webReq.Timeout = 5 * 60 * 60 * 1000;

                // send the request data
                StreamWriter sw = null;
                try
                {
                    sw = new StreamWriter(webReq.GetRequestStream());
                    sw.Write(postData);
                }
                finally
                {
                    if (sw != null) sw.Close();
                }

                // get the response
                StreamReader sr = null;
                HttpWebResponse webRes = (HttpWebResponse)webReq.GetResponse();
                if (webRes != null)
                {
                    try
                    {
                        // A null content type is reported as an internal error. The octet-stream
                        // comparison is exact, so a content type with parameters appended takes
                        // the text branch.
                        if (webRes.ContentType != null)
                        {
                            if (webRes.ContentType.Equals("application/octet-stream"))
                            {
                                // The whole export is read into memory before it is returned.
                                byte[] bytes = GetBytesFromStream(webRes.GetResponseStream());
                                return new ExportResult("ok", bytes);
                            }
                            else
                            {
                                sr = new StreamReader(webRes.GetResponseStream());
                                return new ExportResult(sr.ReadToEnd());
                            }
                        }
                        else
                        {
                            return new ExportResult("internal error");
                        }
                    }
                    finally
                    {
                        webRes.Close();
                        if (sr != null) sr.Close();
                    }
                }
                return new ExportResult("No response");
            }
            catch (Exception ex)
            {
                return new ExportResult(ex.Message);
            }
        }

        #endregion

        #region CSV格式导出
        /// <summary>
        /// Follows the same flow as ExportReport, but posts to CSVExporter.aspx and sends a part id
        /// in place of a format name.
        /// </summary>
        [WebMethod(MessageName = "ExportCSV", EnableSession = true)]
        public ExportResult ExportCSV(string username, string password, int reportId, string partId, string language, ExportCSVOptions options)
        {
            try
            {
                HttpRequest req = System.Web.HttpContext.Current.Request;

                // Built from the request's URL and application path, so a virtual directory or a port other than 80 also works.
                String serviceUrl = String.Format("{0}://{1}:{2}{3}/services/CSVExporter.aspx",
                                                       req.Url.Scheme, req.Url.Host, req.Url.Port, req.ApplicationPath);
                string postData;

                postData = String.Format(
                "username={0}&password={1}&reportid={2}&language={3}&partId={4}",
                HttpUtility.UrlEncode(username),
                HttpUtility.UrlEncode(password),
                HttpUtility.UrlEncode(reportId.ToString()),
                HttpUtility.UrlEncode(language),
                HttpUtility.UrlEncode(partId)
                );
                postData += "&" + options.toURL();

                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(serviceUrl);

                if (Context.Request.ServerVariables["AUTH_TYPE"] == "Basic")
                {
                    webReq.Credentials = new NetworkCredential(username, password);
                }
                else if (username.Contains("\\"))
                {
                    String[] s = username.Split('\\');
                    webReq.Credentials = new NetworkCredential(s[1], password, s[0]);
                }
                else
                {
                    webReq.Credentials = CredentialCache.DefaultCredentials;
                }

                webReq.Method = "POST";
                webReq.ContentLength = postData.Length;
                webReq.ContentType = "application/x-www-form-urlencoded";
                webReq.Timeout = 5 * 60 * 60 * 1000;

                // send the request data
                StreamWriter sw = null;
                try
                {
                    sw = new StreamWriter(webReq.GetRequestStream());
                    sw.Write(postData);
                }
                finally
                {
                    if (sw != null) sw.Close();
                }

                // get the response
                StreamReader sr = null;
                HttpWebResponse webRes = (HttpWebResponse)webReq.GetResponse();
                if (webRes != null)
                {
                    try
                    {
                        if (webRes.ContentType != null)
                        {
                            if (webRes.ContentType.Equals("application/octet-stream"))
                            {
                                byte[] bytes = GetBytesFromStream(webRes.GetResponseStream());
                                return new ExportResult("ok", bytes);
                            }
                            else
                            {
                                sr = new StreamReader(webRes.GetResponseStream());
                                return new ExportResult(sr.ReadToEnd());
                            }
                        }
                        else
                        {
                            return new ExportResult("internal error");
                        }
                    }
                    finally
                    {
                        webRes.Close();
                        if (sr != null) sr.Close();
                    }
                }
                return new ExportResult("No response");
            }
            catch (Exception ex)
            {
                return new ExportResult(ex.Message);
            }
        }

        #endregion

        #region 结果集
        /// <summary>
        /// ExportResult结果类
        /// </summary>
        /// 
        public class ExportResult
        {
            /// <summary>
            /// Set to "ok" when bytes carries an exported file. Otherwise it holds the inner page's
            /// text or an error message, and bytes stays null.
            /// </summary>
            public string text = "";
            public byte[] bytes;

            /// <summary>
            /// XML serialization of the web method's return value needs a public parameterless
            /// constructor.
            /// </summary>
            public ExportResult()
            {
            }

            public ExportResult(string text)
            {
                this.text = text;
            }

            public ExportResult(string text, byte[] bytes)
            {
                this.text = text;
                this.bytes = bytes;
            }
        }
        #endregion

        /// <summary>
        /// Copies the stream in 8 KB chunks until Read returns 0; the final pass writes zero bytes
        /// and changes nothing. The stream is not closed here; the callers' finally blocks close
        /// the response.
        /// </summary>
        private byte[] GetBytesFromStream(Stream stream)
        {
            byte[] result;
            byte[] buffer = new byte[8 * 1024]; //8k cache
            using (MemoryStream ms = new MemoryStream())
            {
                int c = 0;
                do
                {
                    c = stream.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0, c);
                } while (c > 0);

                result = ms.ToArray();
            }
            return result;
        }

        #region Cache
        [WebMethod(EnableSession = true)]
        public bool Recalculate()
        {
            // A missing cache and any exception both give false, so callers receive no error
            // details.
            try{
                if(GOC != null){
                    GOC.RecalculatePowerUsers(true);
                    return true;
                }
                return false;
            }catch{
                return false;
            }
        }

        [WebMethod(EnableSession = true)]
        public bool NotifyObjectChange(int[] objIds)
        {
            try
            {
                if (GOC != null)
                {
                    // Ids are notified in order. If one throws, the method returns false, but the
                    // ids before it have already been notified. A null array throws inside the try
                    // and also gives false.
                    foreach (int objId in objIds)
                        GOC.NotifyObjectChange(objId);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
