using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Hosting;
using System.Xml.Linq;
using Npgsql;

namespace RenmeDor.Tests
{
    /// <summary>
    /// Hosts a copy of web/ in-process against a fresh PostgreSQL database. The site starts at the first
    /// request or call, so a test may change its files (SitePath) and accounts before then.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        const string Server = "Host=127.0.0.1;Username=renmedor;Password=renmedor";
        static readonly object startLock = new object();  // Mono's CreateDomain is not safe on two threads at once
        SiteHost host;
        SiteRelay relay;

        public string DatabaseName { get; }
        /// <summary>Npgsql connection string of the test database.</summary>
        public string ConnectionString { get; }
        /// <summary>The connection string as the site's settings hold it.</summary>
        public string SiteConnectionString { get; }
        /// <summary>The temporary copy of web/ that is hosted.</summary>
        public string SitePath { get; }
        public int TimeoutMilliseconds { get; set; } = 120000;
        /// <summary>The Host header of the callers: the address the site takes for its own.</summary>
        public string HostHeader { get; private set; } = "localhost";

        /// <summary>Serves the site over HTTP too (SiteRelay) and gives callers that Host, so that the site's
        /// posts to its own pages reach it.</summary>
        public void ServeOverHttp()
        {
            relay = new SiteRelay(this);
            HostHeader = relay.Host;
        }

        public SiteFixture() : this(true) { }

        /// <param name="configured">false: the site's ConnectionString is left empty (the database is still made).</param>
        protected SiteFixture(bool configured)
        {
            DatabaseName = "renmedor_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            ConnectionString = Server + ";Database=" + DatabaseName;
            SiteConnectionString = "Data Source=127.0.0.1;Initial Catalog=" + DatabaseName + ";User ID=renmedor;Password=renmedor";
            Db.Execute(Server + ";Database=postgres;Pooling=false", "CREATE DATABASE " + DatabaseName);

            string testDll = new Uri(typeof(SiteFixture).Assembly.CodeBase).LocalPath;
            string project = Path.GetDirectoryName(testDll);
            while (!File.Exists(Path.Combine(project, "RenmeDor.csproj")))
                project = Path.GetDirectoryName(project) ?? throw new DirectoryNotFoundException("RenmeDor.csproj");
            SitePath = Path.Combine(Path.GetTempPath(), DatabaseName);
            CopyFolder(Path.Combine(project, "web"), SitePath);

            // The test assembly and what it references from its own folder, where the site has none.
            string bin = Path.Combine(SitePath, "bin"), testBin = Path.GetDirectoryName(testDll);
            Directory.CreateDirectory(bin);
            IEnumerable<string> names = typeof(SiteFixture).Assembly.GetReferencedAssemblies().Select(a => a.Name)
                .Concat(new[] { Path.GetFileNameWithoutExtension(testDll) });
            foreach (string name in names)
                foreach (string ext in new[] { ".dll", ".pdb" })
                    if (File.Exists(Path.Combine(testBin, name + ext)) && !File.Exists(Path.Combine(bin, name + ext)))
                        File.Copy(Path.Combine(testBin, name + ext), Path.Combine(bin, name + ext));

            string settings = Path.Combine(SitePath, "config", "system.config");
            XDocument doc = File.Exists(settings) ? XDocument.Load(settings) : new XDocument(new XElement("SiteConfig"));
            XElement element = doc.Root.Element("ConnectionString");
            if (element == null)
                doc.Root.Add(element = new XElement("ConnectionString"));
            element.Value = configured ? SiteConnectionString : "";
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            doc.Save(settings);
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        /// <summary>Adds (or sets the password of) a Basic sign-in account in config/accounts.config.</summary>
        public void AddAccount(string name, string password)
        {
            string file = Path.Combine(SitePath, "config", "accounts.config");
            XDocument doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("Accounts"));
            XElement account = doc.Root.Elements("Account").FirstOrDefault(a => (string)a.Attribute("Name") == name);
            if (account == null)
                doc.Root.Add(account = new XElement("Account", new XAttribute("Name", name)));
            account.SetAttributeValue("Password", password);
            doc.Save(file);
        }

        SiteHost Host
        {
            get
            {
                lock (startLock)
                    return host ?? (host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", SitePath));
            }
        }

        /// <summary>A caller with its own cookies; Basic credentials on each request when a user is given.</summary>
        public SiteClient Client(string user = null, string password = null) => new SiteClient(this, user, password);

        public SiteResponse Send(SiteRequest request) => Host.Process(request, TimeoutMilliseconds);

        /// <summary>Calls a static method in the hosted AppDomain; arguments and result must serialize.</summary>
        public object Invoke(Type type, string method, params object[] args) =>
            Host.Invoke(type.AssemblyQualifiedName, method, args ?? new object[0]);

        /// <summary>Runs a lambda that captures nothing in the hosted AppDomain.</summary>
        public void Run(Action action) => Host.Run(Checked(action));

        public T Run<T>(Func<T> function) => (T)Host.Run(Checked(function));

        static Delegate Checked(Delegate d)
        {
            if (d.Target != null && !d.Target.GetType().IsSerializable)
                throw new ArgumentException("Run takes a lambda that captures nothing; pass values through Invoke.");
            return d;
        }

        public List<object[]> Query(string sql, params object[] args) => Db.Query(ConnectionString, sql, args);

        public object Scalar(string sql, params object[] args) => Query(sql, args).Select(r => r[0]).FirstOrDefault();

        public int Execute(string sql, params object[] args) => Db.Execute(ConnectionString, sql, args);

        public void Dispose()
        {
            // The hosted AppDomain is left to the process's end: unloading it crashes Mono's test host at times.
            host = null;
            relay?.Dispose();
            NpgsqlConnection.ClearAllPools();
            // FORCE may not end an autovacuum worker that is busy in the database at that moment: try again.
            for (int attempt = 1; ; attempt++)
                try
                {
                    Db.Execute(Server + ";Database=postgres;Pooling=false", "DROP DATABASE IF EXISTS " + DatabaseName + " WITH (FORCE)");
                    break;
                }
                catch (PostgresException) when (attempt < 10)
                {
                    Thread.Sleep(500);
                }
            // The site folder stays: deleting it makes the hosted runtime unload its AppDomain, and Mono may then
            // abort a test thread that called into it. Folders of earlier runs go when a later run starts.
        }

        static SiteFixture()
        {
            foreach (string old in Directory.GetDirectories(Path.GetTempPath(), "renmedor_test_*"))
                if (Directory.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-1))
                    try { Directory.Delete(old, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>SQL with values as parameters @p0, @p1 …; usable in either AppDomain.</summary>
    public static class Db
    {
        public static List<object[]> Query(string connectionString, string sql, params object[] args)
        {
            List<object[]> rows = new List<object[]>();
            Run(connectionString, sql, args, command =>
            {
                using (NpgsqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(v => v == DBNull.Value ? null : v).ToArray());
                    }
                return 0;
            });
            return rows;
        }

        public static int Execute(string connectionString, string sql, params object[] args) =>
            Run(connectionString, sql, args, command => command.ExecuteNonQuery());

        static int Run(string connectionString, string sql, object[] args, Func<NpgsqlCommand, int> run)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < (args?.Length ?? 0); i++)
                    command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                return run(command);
            }
        }
    }
}
