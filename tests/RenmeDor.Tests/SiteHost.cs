using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace RenmeDor.Tests
{
    /// <summary>A request for the hosted site: method, path with query, headers and body.</summary>
    [Serializable]
    public sealed class SiteRequest
    {
        public string Method = "GET";
        public string Path = "/";
        public NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;
    }

    /// <summary>What the hosted site answered.</summary>
    [Serializable]
    public sealed class SiteResponse
    {
        public int Status { get; set; }
        public NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        public byte[] Bytes { get; set; } = new byte[0];

        /// <summary>The body as text, in the charset of Content-Type (UTF-8 when none).</summary>
        public string Body
        {
            get
            {
                Encoding encoding = Encoding.UTF8;
                string type = Headers["Content-Type"] ?? "";
                int i = type.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    try { encoding = Encoding.GetEncoding(type.Substring(i + 8).Split(';')[0].Trim(' ', '"')); }
                    catch (ArgumentException) { }
                }
                return encoding.GetString(Bytes);
            }
        }

        public override string ToString() => Status + "\n" + Body;
    }

    /// <summary>Lives in the hosted AppDomain; runs requests and calls there.</summary>
    public sealed class SiteHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;

        public SiteResponse Process(SiteRequest request, int timeoutMilliseconds)
        {
            WorkerRequest worker = new WorkerRequest(request, HttpRuntime.AppDomainAppPath);
            HttpRuntime.ProcessRequest(worker);
            if (!worker.Done.WaitOne(timeoutMilliseconds))
                throw new TimeoutException(request.Method + " " + request.Path + " did not end");
            return worker.Response;
        }

        public object Invoke(string typeName, string methodName, object[] args)
        {
            MethodInfo method = Type.GetType(typeName, true)
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.Name == methodName && m.GetParameters().Length == args.Length);
            return Call(() => method.Invoke(null, args));
        }

        public object Run(Delegate action) => Call(() => action.DynamicInvoke());

        static object Call(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e)
            {
                // An exception crosses back only when it serializes; else its text does.
                if (e.InnerException.GetType().IsSerializable)
                    throw e.InnerException;
                throw new InvalidOperationException(e.InnerException.ToString());
            }
        }
    }

    /// <summary>Carries one <see cref="SiteRequest"/> through HttpRuntime and collects the reply.</summary>
    sealed class WorkerRequest : HttpWorkerRequest
    {
        readonly SiteRequest request;
        readonly string appPath, uriPath, query, filePath, pathInfo;
        readonly MemoryStream body = new MemoryStream();
        public readonly SiteResponse Response = new SiteResponse();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        public WorkerRequest(SiteRequest request, string appPath)
        {
            this.request = request;
            this.appPath = appPath.EndsWith("/") ? appPath : appPath + "/";
            int q = request.Path.IndexOf('?');
            uriPath = Uri.UnescapeDataString(q < 0 ? request.Path : request.Path.Substring(0, q));
            query = q < 0 ? "" : request.Path.Substring(q + 1);
            // As xsp does: a path that goes on past an existing file is that file plus path info.
            filePath = uriPath;
            pathInfo = "";
            for (int i = uriPath.IndexOf('/', 1); i > 0; i = uriPath.IndexOf('/', i + 1))
            {
                if (File.Exists(MapPath(uriPath.Substring(0, i))))
                {
                    filePath = uriPath.Substring(0, i);
                    pathInfo = uriPath.Substring(i);
                    break;
                }
            }
        }

        string Header(string name)
        {
            if (name == "Content-Length" && request.Body != null)
                return request.Body.Length.ToString();
            return request.Headers[name];
        }

        public override string GetHttpVerbName() => request.Method;
        public override string GetHttpVersion() => "HTTP/1.1";
        public override string GetUriPath() => uriPath;
        public override string GetFilePath() => filePath;
        public override string GetPathInfo() => pathInfo;
        public override string GetQueryString() => query;
        public override byte[] GetQueryStringRawBytes() => Encoding.UTF8.GetBytes(query);
        public override string GetRawUrl() => request.Path;
        public override string GetAppPath() => "/";
        public override string GetAppPathTranslated() => appPath;
        public override string GetFilePathTranslated() => MapPath(filePath);
        public override string MapPath(string virtualPath) =>
            Path.Combine(appPath, (virtualPath ?? "").TrimStart('/', '~').Replace('/', Path.DirectorySeparatorChar));
        public override string GetRemoteAddress() => "127.0.0.1";
        public override int GetRemotePort() => 50000;
        public override string GetLocalAddress() => "127.0.0.1";
        // The site's own address is the one the caller asked for (Host), as a web server answers it.
        public override int GetLocalPort() => int.TryParse((request.Headers["Host"] ?? "").Split(':').ElementAtOrDefault(1), out int port) ? port : 80;
        public override string GetServerName() => (request.Headers["Host"] ?? "localhost").Split(':')[0];
        public override string GetKnownRequestHeader(int index) => Header(GetKnownRequestHeaderName(index));
        public override string GetUnknownRequestHeader(string name) => request.Headers[name];

        public override string[][] GetUnknownRequestHeaders() =>
            request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0)
                .Select(k => new[] { k, request.Headers[k] }).ToArray();

        public override byte[] GetPreloadedEntityBody() => request.Body ?? new byte[0];
        public override int GetPreloadedEntityBodyLength() => request.Body?.Length ?? 0;
        public override int GetTotalEntityBodyLength() => request.Body?.Length ?? 0;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription) => Response.Status = statusCode;
        public override void SendKnownResponseHeader(int index, string value) =>
            Response.Headers.Add(GetKnownResponseHeaderName(index), value);
        public override void SendUnknownResponseHeader(string name, string value) => Response.Headers.Add(name, value);
        public override void SendResponseFromMemory(byte[] data, int length) => body.Write(data, 0, length);

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
                Copy(file, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (FileStream file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
                Copy(file, offset, length);
        }

        void Copy(Stream file, long offset, long length)
        {
            file.Seek(offset, SeekOrigin.Begin);
            byte[] bytes = new byte[length < 0 ? file.Length - offset : length];
            int read = 0;
            for (int n; read < bytes.Length && (n = file.Read(bytes, read, bytes.Length - read)) > 0; )
                read += n;
            body.Write(bytes, 0, read);
        }

        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest()
        {
            Response.Bytes = body.ToArray();
            Done.Set();
        }
    }
}
