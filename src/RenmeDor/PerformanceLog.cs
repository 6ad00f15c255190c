/*
 * Runs one background thread that periodically writes a snapshot of live sessions, their open
 * reports and each report's components into four log tables. The first Start creates the single
 * instance and its thread; later calls are ignored along with their arguments. Each pass, inside
 * one transaction, purges rows older than a day, deletes this server's earlier rows, inserts a
 * server row, then one row per user session, per report and per component. Sessions are found by
 * enumerating the application cache for UserSession values, and generated Guids link component
 * rows to report rows and report rows to user rows.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Web;
using System.Web.Caching;

namespace RenmeDor
{
    using RenmeDor.DataLayer;
    using RenmeDor.Dashboard.StdInterface;
    using System.Collections.Generic;
    using System.Threading;
    using RenmeDor.UniversalData.AnalysisServices;

	public class PerformanceLog
	{		
		/// <summary>
		/// Seconds between passes; Main sleeps 1000 * time milliseconds after each Log.
		/// </summary>
		protected int time;
        protected string  connectionString;

		protected HttpContext httpContext;

        /// <summary>
        /// Set by the first Start and never reset here, so IsStart stays true for the life of the
        /// process.
        /// </summary>
        private static PerformanceLog Instance;

        protected System.Threading.Thread thread;

        public PerformanceLog(string connectionString, int time, HttpContext httpContext)
		{			
			// As a background thread it does not keep the process alive at shutdown.
			this.thread = new Thread (new ThreadStart (this.Main));
            this.thread.IsBackground = true;
			this.thread.Priority = ThreadPriority.Normal;
            this.connectionString = connectionString;
			this.time = time;
            // The application instance's context is kept; its Cache is enumerated on every pass by
            // SafeGetUserSessions.
            this.httpContext = httpContext.ApplicationInstance.Context;
		}

		public static void Start (String connString, int time, HttpContext httpContext)
		{
            if (Instance == null)
			{
                Instance = new PerformanceLog(connString, time, httpContext);
                Instance.Run();
			}
		}

        public static bool IsStart()
        {
            return Instance != null;
        }

		public void Run ()
		{
			// A Thread can be started only once, so a second Run on the same instance throws
			// ThreadStateException.
			thread.Start ();
		}

		private void Main ()
		{            
            // With time = 60 the first pass runs after about 15 s and later passes about 60 s
            // after each previous one finishes.
            Thread.Sleep(15000);
			// Log catches its own exceptions, so a failed pass does not end this loop, which ends
			// only with the process.
			while (true)
			{
				this.Log ();				

				Thread.Sleep (1000 * this.time);
			}
		}

		/// <summary>
		/// Log data about datasource, profiles, component
		/// </summary>
		public void Log ()
		{
			// The purge, the deletes and all inserts share one transaction, so a failure anywhere
			// undoes the whole pass and the previous pass's rows stay in place.
			OleDbConnection conn = null;
            OleDbTransaction trans = null;
            try 
            {
                conn = new OleDbConnection(connectionString);
                conn.Open();
                trans = conn.BeginTransaction();
                OleDbCommand cmd = conn.CreateCommand();
                // OleDb requires a command on a connection with a pending transaction to have that
                // transaction assigned before executing.
                cmd.Transaction = trans;
                LogServer(cmd);
                trans.Commit();

             }
             catch (Exception)
             {
                 if (trans != null)
                 {
                     // A dropped connection cannot roll back; the server discards the pass itself.
                     try
                     {
                         trans.Rollback();
                     }
                     catch (Exception)
                     {
                     }
                 }
             }
             finally 
             {
                 Utility.CloseConnection(conn);
             }
		}

        private string GetServerId()
        {
            string serverId = System.Environment.MachineName;
            if (serverId == null)
            {
                serverId = null;
            }
            else
            {
                // Keeps the last 64 characters of a longer machine name, the width of the server id
                // columns.
                if (serverId.Length > 64)
                {
                    // A 70-character name keeps characters 7 through 70.
                    serverId = serverId.Substring(serverId.Length - 64, 64);
                }
            }
            return serverId;
        }

        /// <summary>
        /// Enumerating the ASP.NET Cache yields DictionaryEntry items; any entry whose value is not
        /// a UserSession gives null.
        /// </summary>
        private UserSession AsUserSession(object obj)
        {
            if (obj is DictionaryEntry)
            {
                DictionaryEntry de = (DictionaryEntry)obj;
                if (de.Value is UserSession)
                {
                    return (UserSession) de.Value;
                }
            }
            return null;
        }

        private List<UserSession> SafeGetUserSessions()
        {
            List<UserSession> userSessions = new List<UserSession>();
            System.Web.Caching.Cache cache = httpContext.Cache;
            try
            {
                foreach (Object obj in cache) 
                {
                    UserSession session = AsUserSession(obj); 
                    if (session != null)
                    {
                        userSessions.Add(session);
                    }
                }
            }
            catch (Exception)
            {
                // If enumeration throws, the partial list is discarded and null tells
                // GetUserSessions to retry.
                userSessions.Clear();
                userSessions = null;
            }
            return userSessions;
        }


        private List<UserSession> GetUserSessions()
        {
            // Up to 16 attempts 500 ms apart, about 8 s in all; null is returned if every attempt
            // fails.
            for (int i = 0; i < 16; ++ i)
            {
                List<UserSession> userSessions = SafeGetUserSessions();
                if (userSessions != null)
                {
                    return userSessions;
                }
                Thread.Sleep(500);
            }
            return null;
        }

        private void LogServer(OleDbCommand cmd)
        {
            List<UserSession> list = GetUserSessions();
            int reportCount = 0;
            foreach (UserSession ses in list)
            {
                reportCount += ses.Reports.Count;
            }
            string serverId = GetServerId();
            if (serverId != null)
            {
                // The T-SQL purge removes rows older than one day from every server, not just this
                // one.
                cmd.CommandText = "delete log_servers where modifieddate<dateadd(day,-1,getdate()); delete log_users where modifieddate<dateadd(day,-1,getdate()); delete log_reports where modifieddate<dateadd(day,-1,getdate()); delete log_components where modifieddate<dateadd(day,-1,getdate())";
                cmd.ExecuteNonQuery();

                // OleDb binds "?" placeholders by position, not name, so this single parameter
                // serves each of the four one-placeholder deletes until the Clear below.
                cmd.Parameters.AddWithValue("@serverId", serverId);
                cmd.CommandText = "delete log_servers where Id=?";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete log_users where serverId=?";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete log_reports where serverId=?";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "delete log_components where serverId=?";
                cmd.ExecuteNonQuery();

                // Passing false reads the current managed heap estimate without forcing a
                // collection.
                long usedBytes = GC.GetTotalMemory(false);
                cmd.CommandText = "insert into log_servers(id,modifieddate,DotNetMemory,UserCount,ReportCount) values(?,getdate(),?,?,?)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@id", serverId);
                cmd.Parameters.AddWithValue("@DotNetMemory", usedBytes);
                cmd.Parameters.AddWithValue("@UserCount", list.Count);
                cmd.Parameters.AddWithValue("@ReportCount", reportCount);
                cmd.ExecuteNonQuery();
            }
            LogUser(serverId, cmd, list);
        }

        /// <summary>
        /// Drops fractions of a second, so 10:15:30.789 becomes 10:15:30; the result's Kind is
        /// Unspecified.
        /// </summary>
        private DateTime TruncateDate(DateTime t)
        {
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }

        private void LogUser(string serverId, OleDbCommand cmd, List<UserSession> sessions)
        {
            foreach (UserSession s in sessions)
            {
                // The flags are checked in order Mobile, OEM, Subscription, so a session marked
                // both mobile and OEM is logged as Mobile; none set means Desktop.
                string device = "Desktop";
                if (s.FromMobileDevice) device = "Mobile";
                else if (s.FromOEMClient) device = "OEM";
                else if (s.FromThisAnalyzer) device = "Subscription";

                // This id is inserted as the user row key and passed to LogReport as UserId,
                // linking the user's report rows to it.
                Guid id = Guid.NewGuid();
                TimeSpan stayTime = DateTime.Now - s.LogonTime;

                // Parameters must be added in the same order as the placeholders, since OleDb
                // matches them by position.
                cmd.CommandText = "insert into log_users(Id,modifieddate,ProfileId,ProfileName,Ip,ServerId,Logon,StayTime,Device,Browser,CompanyId,Company,ReportCount) values(?,getdate(),?,?,?,?,?,?,?,?,?,?,?)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@ProfileId", s.Profile.Id);
                cmd.Parameters.AddWithValue("@ProfileName", s.Profile.UserName);
                cmd.Parameters.AddWithValue("@Ip", s.ClientAddress);
                cmd.Parameters.AddWithValue("@ServerId", serverId);
                cmd.Parameters.AddWithValue("@Logon", TruncateDate(s.LogonTime));
                // Milliseconds fit the int column for stays under about 24.8 days (2,147,483,647
                // ms).
                cmd.Parameters.AddWithValue("@StayTime", (int)stayTime.TotalMilliseconds);
                cmd.Parameters.AddWithValue("@Device", device);
                cmd.Parameters.AddWithValue("@Browser", s.ClientBrowser);
                cmd.Parameters.AddWithValue("@CompanyId", s.Profile.CompanyId);
                cmd.Parameters.AddWithValue("@Company", s.Profile.Company);
                cmd.Parameters.AddWithValue("@ReportCount", s.Reports.Count);

                cmd.ExecuteNonQuery();

                LogReport(serverId, cmd, id, s.Reports);
            }
        }

        private void LogReport(string serverId, OleDbCommand cmd, Guid userId, Hashtable reports)
        {
            // Keys are unboxed as int and values cast to Report, and each report's Container to
            // DashboardContainer; entries of other types make the cast throw, which rolls back the
            // pass.
            foreach (int key in reports.Keys)
            {
                Report r = (Report)reports[key];
                DashboardContainer container = (DashboardContainer)r.Container;
                List<DashboardComponent> list = container.ComponentsInContainer;
                Guid rid = Guid.NewGuid();
                TimeSpan stayTime = DateTime.Now - r.log_openReport;

                cmd.CommandText = "insert into log_reports(Id,modifieddate,UserId,ServerId,ReportId,ReportName,ComponentCount,OpenReport,StayTime,OpenTime,ExportReport,ExportTime,ExportSize) values(?,getdate(),?,?,?,?,?,?,?,?,?,?,?)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@id", rid);
                cmd.Parameters.AddWithValue("@UserId", userId);
                cmd.Parameters.AddWithValue("@ServerId", serverId);
                cmd.Parameters.AddWithValue("@ReportId", r.Id);
                cmd.Parameters.AddWithValue("@ReportName", r.Name);
                cmd.Parameters.AddWithValue("@ComponentCount", list.Count);

                cmd.Parameters.AddWithValue("@OpenReport", TruncateDate(r.log_openReport));
                cmd.Parameters.AddWithValue("@StayTime", (int)stayTime.TotalMilliseconds);
                cmd.Parameters.AddWithValue("@OpenTime", r.log_openTime);
                // DateTime.MinValue stands for no export and is stored as NULL.
                if (container.log_exportReport == DateTime.MinValue)
                {
                    cmd.Parameters.AddWithValue("@ExportReport", DBNull.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@ExportReport", TruncateDate(container.log_exportReport));
                }
                cmd.Parameters.AddWithValue("@ExportTime", container.log_exportTime);
                cmd.Parameters.AddWithValue("@ExportSize", container.log_exportSize);

                cmd.ExecuteNonQuery();

                // rid becomes the ReportId of each component row, linking components to this
                // report row.
                LogComponent(serverId, cmd, rid, list);
            }
        }

        private void LogComponent(string serverId, OleDbCommand cmd, Guid reportId, List<DashboardComponent> components)
        {
            foreach (DashboardComponent c in components)
            {
                // Component rows carry no key of their own; they are identified only through
                // ReportId and Name.
                cmd.CommandText = "insert into log_components(ReportId,modifieddate,ServerId,Name,RenderTime,QueryTime,CellCount,Type) values(?,getdate(),?,?,?,?,?,?)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@ReportId", reportId);
                cmd.Parameters.AddWithValue("@ServerId", serverId);
                cmd.Parameters.AddWithValue("@Name", c.Name);
                cmd.Parameters.AddWithValue("@RenderTime", c.log_renderTime);
                cmd.Parameters.AddWithValue("@QueryTime", c.log_queryTime);
                cmd.Parameters.AddWithValue("@CellCount", c.log_cellCount);
                // The runtime short class name is stored, so subclasses are logged under their own
                // names.
                cmd.Parameters.AddWithValue("@Type", c.GetType().Name);
                cmd.ExecuteNonQuery();
            }
        }
	}
}
