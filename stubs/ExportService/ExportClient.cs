// Stand-in for the export service (AnalyzerExportFramework, reached through .NET Remoting): the
// service runs in-process, so GetInstance hands out a local object and a null remoting URL. Its jobs
// turn the HTML pages they are given into PDF, Excel, PowerPoint or JPG files (see the writers here).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AnalyzerExportFramework
{
    /// <summary>
    /// One export service endpoint of the setting file.
    /// </summary>
    public class ExportConnection
    {
        public string Server;
        public int Port;

        public ExportConnection(string server, int port)
        {
            Server = server;
            Port = port;
        }
    }

    public class ExportJob
    {
        public enum Type { PDF, XLS, PPT, JPG }
    }

    /// <summary>
    /// One HTML page to convert, with the sizes and paper settings it is laid out with.
    /// </summary>
    [Serializable]
    public class ExportTask
    {
        public string html;
        public string sheetName;
        public string partName;
        public int clientWidth;
        public int clientHeight;
        public string pdfPaper;
        public int pdfLayout;
        public float pdfMarginTop;
        public float pdfMarginLeft;
        public int imageDpi;
        public bool firstColumnAutoWidth;

        /// <summary>
        /// Releases the page's HTML.
        /// </summary>
        public void Clear()
        {
            html = null;
        }

        internal ExportTask Copy()
        {
            return (ExportTask)MemberwiseClone();
        }
    }

    public static class ExportClient
    {
        private static readonly ExportRemoting service = new ExportRemoting();

        /// <summary>
        /// The service of the first connection: it runs in this process, so there is no remoting URL.
        /// With no connection, null and the server "Unknown".
        /// </summary>
        public static ExportRemoting GetInstance(ExportConnection[] connections, out string server, out string remotingUrl)
        {
            remotingUrl = null;
            if (connections == null || connections.Length == 0)
            {
                server = "Unknown";
                return null;
            }
            server = connections[0].Server + ":" + connections[0].Port;
            return service;
        }
    }

    /// <summary>
    /// The export service: a job converts its pages on a worker thread as soon as it is put.
    /// </summary>
    public class ExportRemoting : MarshalByRefObject
    {
        private readonly Dictionary<int, Task<byte[]>> jobs = new Dictionary<int, Task<byte[]>>();
        private int lastId;

        public string GetInternalVersion()
        {
            return "2021 Build 1";
        }

        public int PutJob(int timeoutSeconds, ExportJob.Type type, ExportTask[] tasks)
        {
            List<ExportTask> pages = new List<ExportTask>();
            foreach (ExportTask task in tasks)
            {
                pages.Add(task.Copy());
            }
            lock (jobs)
            {
                int id = ++lastId;
                jobs[id] = Task.Run(() => Convert(type, pages));
                return id;
            }
        }

        private static byte[] Convert(ExportJob.Type type, List<ExportTask> pages)
        {
            switch (type)
            {
                case ExportJob.Type.PDF:
                    return PdfWriter.Write(pages);
                case ExportJob.Type.PPT:
                    return PptxWriter.Write(pages);
                case ExportJob.Type.JPG:
                    return JpgWriter.Write(pages);
                default:
                    return XlsxWriter.Write(pages);
            }
        }

        /// <summary>
        /// Waits for the job's file; null with the reason when it fails, is cancelled or takes longer
        /// than the timeout.
        /// </summary>
        public byte[] GetResult(int jobId, int timeoutSeconds, out string errorMessage)
        {
            Task<byte[]> job;
            lock (jobs)
            {
                if (!jobs.TryGetValue(jobId, out job))
                {
                    errorMessage = "Export job " + jobId + " not found";
                    return null;
                }
            }
            try
            {
                if (!job.Wait(TimeSpan.FromSeconds(Math.Max(timeoutSeconds, 1))))
                {
                    errorMessage = "Export job " + jobId + " timed out";
                    return null;
                }
                errorMessage = string.Empty;
                return job.Result;
            }
            catch (AggregateException e)
            {
                errorMessage = e.InnerException.Message;
                return null;
            }
            finally
            {
                CancelJob(jobId);
            }
        }

        /// <summary>
        /// The number of jobs held.
        /// </summary>
        public int Ping()
        {
            lock (jobs)
            {
                return jobs.Count;
            }
        }

        public void CancelJob(int jobId)
        {
            lock (jobs)
            {
                jobs.Remove(jobId);
            }
        }
    }
}
