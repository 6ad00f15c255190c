using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RenmeDor.Tests
{
    /// <summary>
    /// Serves the hosted site over HTTP on 127.0.0.1, as the web server in front of it does, so that
    /// the site's own posts to its pages (export, mail, subscription delivery) reach it. A caller whose
    /// Host is <see cref="Host"/> makes the site post there.
    /// </summary>
    public sealed class SiteRelay : IDisposable
    {
        static readonly string[] Hop = { "Transfer-Encoding", "Connection", "Keep-Alive", "Expect" };
        static readonly string[] Set = Hop.Concat(new[] { "Content-Length", "Content-Type", "Date", "Server" }).ToArray();
        readonly HttpListener listener = new HttpListener();
        readonly SiteFixture site;

        public string Host { get; }

        public SiteRelay(SiteFixture site)
        {
            this.site = site;
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Host = "127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add("http://" + Host + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Relay(context));
                }
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { }
        }

        void Relay(HttpListenerContext context)
        {
            SiteRequest request = new SiteRequest { Method = context.Request.HttpMethod, Path = context.Request.RawUrl };
            foreach (string name in context.Request.Headers.AllKeys.Where(n => !Hop.Contains(n, StringComparer.OrdinalIgnoreCase)))
                request.Headers[name] = context.Request.Headers[name];
            using (MemoryStream body = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(body);
                request.Body = body.ToArray();
            }
            SiteResponse response = site.Send(request);
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.Headers["Content-Type"];
            foreach (string name in response.Headers.AllKeys.Where(n => !Set.Contains(n, StringComparer.OrdinalIgnoreCase)))
                context.Response.AddHeader(name, response.Headers[name]);
            context.Response.ContentLength64 = response.Bytes.Length;
            context.Response.OutputStream.Write(response.Bytes, 0, response.Bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
