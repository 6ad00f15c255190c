/*
 * Exposes the administrative web methods for data sources, object permissions, the system log,
 * user profiles and roles, and maps between the API's transfer objects and the DataLayer records.
 * Every web method first calls SecurityContext.Validate, PreCheck and CheckLicense, in that order,
 * and only then opens a connection from GOC or touches site configuration. Results never reach the
 * caller as thrown exceptions: each web method catches them and returns an error-carrying result
 * object instead. Writes that affect shared state are followed by a GOC notification or by
 * evicting entries from the GOC and application caches.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data;
using System.Data.OleDb;
using System.Text;
using RenmeDor.GlobalOperatingCenter;
using RenmeDor.DataLayer;
using System.Collections.Generic;

namespace RenmeDor.OEMServices {
  public partial class Analyzer2005 : BaseService {

    #region DataSource APIs
    /// <summary>
    /// Create a new DataSource
    /// </summary>
    [WebMethod(true)]
    public DataSource CreateDataSource(SecurityContext context, DataSource dataSource) {
      // Declared outside the try so the finally block can close the connection even when a later
      // step throws.
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();

        // create data source
        DataLayer.DataSource source = new DataLayer.DataSource();
        // The new key is the hash of a fresh GUID string, so it is a signed 32-bit value and may
        // be negative.
        source.Id = Guid.NewGuid().ToString().GetHashCode();
        source.Name = dataSource.Name;
        source.Description = dataSource.Description;
        // New data sources are always placed under the public data source root folder, whatever
        // the caller sent.
        source.ParentId = DataLayer.Folder.PublicDataSrcRootId;
        source.Inherited = GOC.SiteConfiguration.DefaultInherited;
        // CreatedBy of 0 or -1 means no owner was supplied, so the current session's profile
        // becomes the owner; for example, CreatedBy -1 with a session profile Id of 42 stores
        // OwnerId 42.
        source.OwnerId = (dataSource.CreatedBy == 0 || dataSource.CreatedBy == -1) ? CurrentSession.Profile.Id : dataSource.CreatedBy;
        source.SourceType = MetaHelper.GetSourceTypeValue(dataSource.SourceType);
        source.ServerName = dataSource.ServerName;
        source.InitialCatalog = dataSource.InitialCatalog;
        // Every data source created here uses Windows certification with an empty user id and an
        // encrypted empty password; the caller's credentials are not read.
        source.CertType = CertificationType.Windows;
        source.UserId = String.Empty;
        source.Password = Security.StdInterface.CryptoService.Encrypt(String.Empty);
        source.Connection = cn;
        source.Insert();

        // The caller's own object is returned with the generated key filled in, so the client
        // learns the new Id.
        dataSource.Id = source.Id;
        dataSource.Success = true;

        return dataSource;
      }
      catch (Exception e) {
        // On failure the same object is returned with the exception recorded on it, rather than a
        // fresh error object.
        dataSource.InformException(e);
        return dataSource;
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }

    /// <summary>
    /// Update an existing DataSource.
    /// </summary>
    [WebMethod(true)]
    public DataSource UpdateDataSource(SecurityContext context, DataSource dataSource) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();

        // Loading the stored row first means that fields this method does not copy, such as
        // Inherited and the credentials, keep their stored values.
        DataLayer.DataSource source = new DataLayer.DataSource();
        source.Id = dataSource.Id;
        source.Connection = cn;
        if (source.Load()) {
          source.Name = dataSource.Name;
          source.Description = dataSource.Description;
          // As on create, CreatedBy 0 or -1 means no change: the loaded OwnerId is kept.
          source.OwnerId = (dataSource.CreatedBy == 0 || dataSource.CreatedBy == -1) ? source.OwnerId : dataSource.CreatedBy;
          source.SourceType = MetaHelper.GetSourceTypeValue(dataSource.SourceType);
          source.ServerName = dataSource.ServerName;
          source.InitialCatalog = dataSource.InitialCatalog;
          source.Update();
          // The cached entry for this data source is dropped so the next lookup through
          // GOC.DataSources has to rebuild it from the updated row.
          if (GOC.DataSources[dataSource.Id] != null) {
            GOC.DataSources.Remove(dataSource.Id);
          }
          dataSource.Success = true;
        }
        else {
          // No row with this Id was found; Success false tells the caller without raising an
          // error.
          dataSource.Success = false;
        }

        return dataSource;
      }
      catch (Exception e) {
        dataSource.InformException(e);
        return dataSource;
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }

    /// <summary>
    /// Delete a DataSource
    /// </summary>
    [WebMethod(true)]
    public DataSource DeleteDataSource(SecurityContext context, int dataSourceId) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();

        DataLayer.DataSource source = new DataLayer.DataSource();
        source.Id = dataSourceId;
        source.Connection = cn;
        // Deletion is by Id alone with no prior Load, so the result does not show whether a row
        // existed.
        source.Delete();

        // Returns a new DataSource carrying only the success flag, not the deleted record.
        return new DataSource(true);
      }
      catch (Exception e) {
        return new DataSource(e);
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }
    #endregion

    #region Object Permission APIs
    /// <summary>
    /// Add the given ObjectPermission to the system if the object permission does not already exist. 
    /// </summary>
    [WebMethod(true)]
    public BaseState AddObjectPermission(SecurityContext context, ObjectPermission objectPermission) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();
        DataLayer.ObjectPolicy policy = new DataLayer.ObjectPolicy();
        policy.Connection = cn;
        policy.ObjectId = objectPermission.ObjectId;
        policy.MemberId = objectPermission.MemberId;
        policy.MemberType = objectPermission.MemberType;
        policy.Permission = objectPermission.Permission;
        // The code inserts the row directly without checking for an existing ObjectId and MemberId
        // pair first.
        policy.Insert();
        // GOC is told the object's permissions changed only after the insert succeeds.
        GOC.NotifyObjectChange(policy.ObjectId);
        return new BaseState(true);
      }
      catch (Exception e) {
        return new BaseState(e);
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }
    /// <summary>
    /// Update the given ObjectPermission if it exists in the system. The unique key for object permission is ObjectId + MemberId.
    /// </summary>
    [WebMethod(true)]
    public BaseState ChangeObjectPermission(SecurityContext context, ObjectPermission objectPermission) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        using(OleDbConnection cn = GOC.GetConnection()) {
          DataLayer.ObjectPolicy policy = new DataLayer.ObjectPolicy();
          // ObjectId together with MemberId is the key that Load uses to find the existing
          // permission row.
          policy.ObjectId = objectPermission.ObjectId;
          policy.MemberId = objectPermission.MemberId;
          policy.Connection = cn;
          if (policy.Load()) {
            policy.Permission = objectPermission.Permission;
            // Only the Permission column is written, so the row's other columns are left as
            // stored.
            policy.UpdatePartial(new string[] { "Permission" });
            GOC.NotifyObjectChange(policy.ObjectId);
            return new BaseState(true);
          }
          // Returns false when no matching pair exists; nothing is written and no notification is
          // sent.
          return new BaseState(false);
        }
      }
      catch (Exception e) {
        return new BaseState(e);
      }
    }
    /// <summary>
    /// Delete the specified ObjectId + MemberId pair from object permissions table.
    /// </summary>
    [WebMethod(true)]
    public BaseState RemoveObjectPermission(SecurityContext context, int objectId, int memberId) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        using(OleDbConnection cn = GOC.GetConnection()) {
          DataLayer.ObjectPolicy policy = new DataLayer.ObjectPolicy();
          policy.ObjectId = objectId;
          policy.MemberId = memberId;
          policy.Connection = cn;
          if (policy.Load()) {
            // The row is deleted only after Load confirms it exists, so the false result separates
            // "not found" from a completed delete.
            policy.Delete();
            GOC.NotifyObjectChange(policy.ObjectId);
            return new BaseState(true);
          }
          return new BaseState(false);
        }
      }
      catch (Exception e) {
        return new BaseState(e);
      }
    }
    /// <summary>
    /// Clear all object permissions of the given object id.
    /// </summary>
    [WebMethod(true)]
    public BaseState ClearObjectPermissions(SecurityContext context, int objectId) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();
        DataLayer.ObjectPolicy policy = new DataLayer.ObjectPolicy();
        policy.Connection = cn;
        // objectId is an int, so the formatted filter holds only a number and removes every row for
        // that object.
        policy.CustomDelete(string.Format("ObjectId = {0}", objectId));
        // Notification is sent even when no rows matched the filter.
        GOC.NotifyObjectChange(objectId);
        return new BaseState(true);
      }
      catch (Exception e) {
        return new BaseState(e);
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }
    /// <summary>
    /// Reset CatalogItem's security settings, so that, it inherits the parent permissions.
    /// </summary>
    [WebMethod(true)]
    public BaseState InheritParentPermissions(SecurityContext context, CatalogItem item, bool inherited) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();

        // Each branch sets the Id and Inherited flag on a new record and writes only the Inherited
        // column, without loading the row first.
        switch(item.ItemType) {
          case CatalogItemType.DataSource:
            DataLayer.DataSource ds = new DataLayer.DataSource();
            ds.Connection = cn;
            ds.Id = item.Id;
            ds.Inherited = inherited;
            ds.UpdatePartial("Inherited");
            break;

          case CatalogItemType.Folder:
            DataLayer.Folder folder = new DataLayer.Folder();
            folder.Connection = cn;
            folder.Id = item.Id;
            folder.Inherited = inherited;
            folder.UpdatePartial("Inherited");
            break;

          case CatalogItemType.Report:
            DataLayer.Report report = new DataLayer.Report();
            report.Connection = cn;
            report.Id = item.Id;
            report.Inherited = inherited;
            report.UpdatePartial("Inherited");
            break;
        }
        // An ItemType outside these three cases matches no branch, so nothing is updated, yet the
        // notification still runs and the method returns true.
        GOC.NotifyObjectChange(item.Id);

        return new BaseState(true);
      }
      catch (Exception e) {
        return new BaseState(e);
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }
    #endregion

    #region System Log API
    /// <summary>
    /// List all system log records.
    /// </summary>
    [WebMethod(true)]
    public SystemLog[] ListSystemLogs(SecurityContext context) {
      OleDbDataReader reader = null;
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();
        DataLayer.Log l = new DataLayer.Log();
        l.Connection = cn;
        ArrayList list = new ArrayList();
        // The order of these columns fixes the ordinals read below; adding or reordering a column
        // requires changing the reader calls to match.
        string attrs = "LogId, ObjectId, ObjectName, ObjectType, Action, UserId, UserName, UserHost, LogTime";
        reader = l.ExecuteReader(attrs, string.Empty);
        while (reader.Read()) {
          list.Add(new SystemLog(reader.GetInt32(0),
                                 reader.GetInt32(1),
                                 reader.GetString(2),
                                 reader.GetString(3),
                                 System.Enum.GetName(typeof(LogActions), reader.GetInt32(4)),
                                 reader.GetInt32(5),
                                 reader.GetString(6),
                                 reader.GetString(7),
                                 reader.GetDateTime(8)));
        }
        return (SystemLog[]) list.ToArray(typeof(SystemLog));
      }
      catch (Exception e) {
        // On failure the caller gets a one-element array holding the error, so callers must
        // inspect the first entry rather than treat a non-empty array as success.
        return new SystemLog[] { new SystemLog(e) };
      }
      finally {
        // The reader and the connection are closed together here, whether the loop finished or
        // threw.
        Utility.CloseReaderAndConnection(reader, cn);
      }
    }

    /// <summary>
    /// Clear all system log records.
    /// </summary>
    [WebMethod(true)]
    public SystemLog TruncateSystemLog(SecurityContext context) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();
        DataLayer.Log l = new DataLayer.Log();
        l.Connection = cn;
        // Removes every log record with no backup, whatever the BackupBeforeTruncate setting says.
        l.Truncate();
        return new SystemLog(true);
      }
      catch (Exception e) {
        return new SystemLog(e);
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }
    /// <summary>
    /// Backup and then clear all system log records.
    /// </summary>
    [WebMethod(true)]
    public SystemLog BackupSystemLog(SecurityContext context) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();
        DataLayer.Log l = new DataLayer.Log();
        l.Connection = cn;
        // The backup runs first, so if it throws the Truncate call is skipped and the records stay
        // in place.
        new LogController().BackupLog(l);
        l.Truncate();
        return new SystemLog(true);
      }
      catch (Exception e) {
        return new SystemLog(e);
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }

    /// <summary>
    /// Update the current log policy
    /// </summary>
    [WebMethod(true)]
    public BaseState ChangeSystemLogPolicy(SecurityContext context, LogPolicy policy) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        // The shared LogController held by the site configuration is changed in place, so the new
        // settings apply in memory before they are saved; if the save throws, the in-memory
        // changes remain.
        LogController log = GOC.SiteConfiguration.LogPolicy;
        log.Login = policy.Login;
        log.CreateObject = policy.CreateObject;
        log.OpenObject = policy.OpenObject;
        log.ModifyObject = policy.ModifyObject;
        log.DeleteObject = policy.DeleteObject;
        log.ExecuteObject = policy.ExecuteObject;
        log.CopyObject = policy.CopyObject;
        log.SendObject = policy.SendObject;
        log.ToExcel = policy.ExportToExcel;
        log.Export = policy.ExportReport;
        log.Import = policy.ImportReport;
        log.MaxRecords = policy.MaxRecords;
        log.BackupBeforeTruncate = policy.BackupBeforeTruncate;
        // The argument is not used: the settings file in the site's own config folder is written.
        GOC.SiteConfiguration.SaveSystemParameters("../config");
        return new BaseState(true);
      }
      catch (Exception e) {
        return new BaseState(e);
      }
    }
    #endregion

    #region User APIs
    /// <summary>
    /// Converts a stored rows-per-page count to the enum: 15 and 30 map exactly, and any other
    /// number, including 50, 0 or a negative value, becomes Fifty.
    /// </summary>
    private RowsPerPage GetRowsPerPage(int rpp) {
      switch (rpp) {
        case 15: return RowsPerPage.Fifteen;
        case 30: return RowsPerPage.Thirty;
        default: return RowsPerPage.Fifty;
      }
    }
    /// <summary>
    /// Converts the enum back to a count for storage; an undefined enum value is stored as 15.
    /// </summary>
    private int GetRowsPerPage(RowsPerPage rpp) {
      switch (rpp) {
        case RowsPerPage.Fifteen: return 15;
        case RowsPerPage.Thirty: return 30;
        case RowsPerPage.Fifty: return 50;
        default: return 15;
      }
    }

    /// <summary>
    /// Maps the stored home page number: both 0 and 1 mean Dashboard, 2 to 4 map to the other
    /// pages, and anything else falls back to Dashboard.
    /// </summary>
    private DefaultHomePages GetUserHomePage(int page) {
      if (page == 0 || page == 1) return DefaultHomePages.Dashboard;
      if (page == 2) return DefaultHomePages.CatalogItems;
      if (page == 3) return DefaultHomePages.CreateReport;
      if (page == 4) return DefaultHomePages.DataSources;
      return DefaultHomePages.Dashboard;
    }
    /// <summary>
    /// Maps the API home page enum to the stored one; Dashboard and Tree both become Dashboard, so
    /// that distinction is lost on save.
    /// </summary>
    private DefaultHomePages GetUserHomePage(UserHomePage page) {
      switch (page) {
        case UserHomePage.Dashboard:
        case UserHomePage.Tree: return DefaultHomePages.Dashboard;
        case UserHomePage.Table: return DefaultHomePages.CatalogItems;
        case UserHomePage.QuickNews: return DefaultHomePages.CreateReport;
        case UserHomePage.CustomHomePage: return DefaultHomePages.DataSources;
        default: return DefaultHomePages.Dashboard;
      }
    }
    /// <summary>
    /// Converts the stored home page back to the API enum; a stored Dashboard comes back as Tree,
    /// so an API value of Dashboard is returned as Tree after a round trip.
    /// </summary>
    private UserHomePage GetUserHomePage(DefaultHomePages page) {
      switch (page) {
        case DefaultHomePages.Dashboard: return UserHomePage.Tree;
        case DefaultHomePages.CatalogItems: return UserHomePage.Table;
        case DefaultHomePages.CreateReport: return UserHomePage.QuickNews;
        case DefaultHomePages.DataSources: return UserHomePage.CustomHomePage;
        default: return UserHomePage.Table;
      }
    }
    /// <summary>
    /// True only for "y" in either case; null, a database null (whose ToString is empty) and any
    /// other text give false.
    /// </summary>
    private bool GetBoolFromYN(object yn) {
      return yn != null && yn.ToString().ToLower().Equals("y");
    }
    /// <summary>
    /// Copies the editable API fields onto a profile but leaves UserName alone, so callers set the
    /// name themselves.
    /// </summary>
    private void UpdateUserProfileFromApiUser(DataLayer.UserProfile profile, User user) {
      profile.EMail = user.EMailAddress;
      profile.PreferedLanguage = (int)user.PreferredLanguage;
      profile.RowsPerPage = GetRowsPerPage(user.RowsPerPage);
      profile.DefaultHomePage = GetUserHomePage(user.DefaultHomePage);
      profile.SendMessage = user.AllowSendMessage;
      profile.CurrentFormat = user.NumberFormat;
      profile.CompanyId = user.CompanyId;
    }
    /// <summary>
    /// The column order here is relied on by LoadUser(OleDbDataReader), which reads by ordinal; an
    /// empty where string returns every profile.
    /// </summary>
    private OleDbDataReader GetUserProfileReader(OleDbConnection cn, string where) {
      DataLayer.UserProfile p = new DataLayer.UserProfile();
      p.Connection = cn;
      return p.ExecuteReader("UserId, UserName, EMailAddr, PerferedLanguage, RowsPerPage, SeperationType, RefreshRate, DefaultHomePage, SendMessage, CurrentFormat, CompanyId, DefaultReportId, SwitchTopBanner",
        where);
    }
    private User LoadUser(OleDbDataReader reader) {
      // Columns 5 and 6 (SeperationType and RefreshRate) are fetched but not mapped; trailing
      // whitespace is trimmed from the name and e-mail.
      return new User(reader.GetInt32(0), reader.GetString(1).TrimEnd(), reader.GetString(2).TrimEnd(),
        (SystemLanguages)(reader.GetInt32(3)), GetRowsPerPage(reader.GetInt32(4)), GetUserHomePage(reader.GetInt32(7)),
        GetBoolFromYN(reader.GetValue(8)), reader.GetInt32(9), reader.GetInt32(10), reader.GetInt32(11),
        GetBoolFromYN(reader.GetValue(12)));
    }
    private User LoadUser(OleDbConnection cn, int userId) {
      DataLayer.UserProfile p = new DataLayer.UserProfile();
      p.Connection = cn;
      p.Id = userId;
      // Returns null rather than an error object when no profile has this Id, which FindUserById
      // passes straight to its caller.
      if (p.Load()) {
        return LoadUser(p);
      }
      return null;
    }
    private User LoadUser(DataLayer.UserProfile profile) {
      return new User(profile.Id, profile.UserName, profile.EMail, (SystemLanguages)profile.PreferedLanguage, GetRowsPerPage(profile.RowsPerPage),
        GetUserHomePage(profile.DefaultHomePage), profile.SendMessage, profile.CurrentFormat, profile.CompanyId, profile.DefaultReportId,
        profile.SwitchTopBanner);
    }

    /// <summary>
    /// Refreshes every cached copy of a just-saved profile: active sessions are notified, the GOC
    /// profile entry is removed and reloaded, and the application cache entry is evicted.
    /// </summary>
    private void UpdateCachedUserProfiles(DataLayer.UserProfile profile) {
      try {
        UserSession.NotifyProfileChange(profile);
        GOC.Profiles.Remove(profile.Id);
        GOC.GetUserProfile(profile.Id);
        // The application cache keys profiles by user name plus the connection's database and data
        // source, lowercased, so this key must be built the same way to match.
        string profileKey = profile.UserName + profile.Connection.Database + profile.Connection.DataSource;
        profileKey = profileKey.ToLower();
        Hashtable cache = (Hashtable)Context.Cache["___AZ_ProfileCache"];
        if (cache != null) {
          cache.Remove(profileKey);
        }
      }
      catch {}
    }

    [WebMethod(true)]
    public User[] ListUsers(SecurityContext context) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        ArrayList list = new ArrayList();
        using(OleDbConnection cn = GOC.GetConnection()) {
          // An empty filter reads all profiles; each row becomes a User through the ordinal-based
          // loader.
          using(OleDbDataReader reader = GetUserProfileReader(cn, string.Empty)) {
            while (reader.Read()) {
              list.Add(LoadUser(reader));
            }
          }
        }
        return (User[]) list.ToArray(typeof(User));
      }
      catch (Exception e) {
        return new User[] { new User(e) };
      }
    }
    [WebMethod(true)]
    public User FindUserById(SecurityContext context, int userId) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        using(OleDbConnection cn = GOC.GetConnection()) {
          // Returns null when the Id is unknown.
          return LoadUser(cn, userId);
        }
      }
      catch (Exception e) {
        return new User(e);
      }
    }
    [WebMethod(true)]
    public User FindUserByName(SecurityContext context, string userName) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        // A null name becomes empty, and each single quote is doubled so the value stays inside
        // the quoted literal; for example, O'Neil becomes UserName = 'O''Neil'.
        string where = string.Format("UserName = '{0}'", (userName ?? string.Empty).Replace("'", "''"));
        using(OleDbConnection cn = GOC.GetConnection()) {
          using(OleDbDataReader reader = GetUserProfileReader(cn, where)) {
            if (reader.Read()) {
              return LoadUser(reader);
            }
          }
        }
        // No matching row gives null, not an error object.
        return null;
      }
      catch (Exception e) {
        return new User(e);
      }
    }
    [WebMethod(true)]
    public User GetCurrentUser(SecurityContext context) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        UserSession session = UserSession.Current;
        if (session != null && session.Profile != null) {
          // Built from the session's in-memory profile, so no database read happens here.
          return LoadUser(session.Profile);
        }
        else {
          // Thrown only to reach the catch below, which turns it into an error-carrying User.
          throw new Exception("The user is not available at this time.");
        }
      }
      catch (Exception e) {
        return new User(e);
      }
    }

    [WebMethod(true)]
    public User CreateUser(SecurityContext context, User user) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        DataLayer.UserProfile profile = new DataLayer.UserProfile();
        // Like data sources, the key is the hash of a new GUID string.
        profile.Id = Guid.NewGuid().ToString().GetHashCode();
        profile.UserName = user.Name;
        // New profiles always start with SeperationType 0 and RefreshRate -1; the API User does
        // not supply these.
        profile.SeperationType = 0;
        profile.RefreshRate = -1;
        UpdateUserProfileFromApiUser(profile, user);

        using(OleDbConnection cn = GOC.GetConnection()) {
          profile.Connection = cn;

          SiteConfig site = GOC.SiteConfiguration;
          // && binds tighter than ||, so the count check runs when SL is 4 or 5 and PWS is above
          // 1, or whenever SL is 15; for example, SL 15, PWS 10 and 10 existing profiles throws,
          // while SL 4 with PWS 1 skips the check.
          if ((site.SL == 4 || site.SL == 5) && site.PWS > 1 || site.SL == 15) {
            if (profile.GetRecordCount(string.Empty) >= site.PWS) {
              throw new Exception(
                string.Format("The number of User Profiles exceeds the number limited in authorization rules: {0}.",
                site.PWS));
            }
          }
          if (GOC.SiteConfiguration.IsMultiComp) {
            // In multi-company mode the company name is looked up from CompanyId and stored on the
            // profile.
            profile.Company = DataLayer.Company.GetCompanyName(cn, user.CompanyId);
          }
          profile.Insert();
        }
        user.Id = profile.Id;
        user.Success = true;

        return user;
      }
      catch (Exception e) {
        user.InformException(e);
        return user;
      }
    }

    [WebMethod(true)]
    public User UpdateUser(SecurityContext context, User user) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        using(OleDbConnection cn = GOC.GetConnection()) {
          DataLayer.UserProfile profile = new DataLayer.UserProfile();
          profile.Id = user.Id;
          profile.Connection = cn;
          // The security adapter is attached before Load, so it is in place for the load and the
          // update that follow.
          profile.SecurityAdapter = GOC.GetSecurityAdapter();
          if (profile.Load()) {
            UpdateUserProfileFromApiUser(profile, user);
            profile.UserName = user.Name;
            profile.Update();
            // update the user profile cache
            UpdateCachedUserProfiles(profile);

            // update the current user session: title language only.
            User current = GetCurrentUser(context);
            if (current != null && current.Id == user.Id) {
              // The session language keys are changed only when the edited user is the one signed
              // in, using the SupportedLanguages entry indexed by the new PreferedLanguage.
              SupportedLanguage language = (SupportedLanguage) GOC.SiteConfiguration.SupportedLanguages[profile.PreferedLanguage];
              Session["CurrentLanguage"] = language.Code;
              Session["__CurrentLocaleId"] = language.LocaleId;
              Session["CurrentLangId"] = profile.PreferedLanguage;
            }
            user.Success = true;
          }
          else {
            // No profile with this Id exists; nothing is written and the caches are left alone.
            user.Success = false;
          }
          return user;
        }
      }
      catch (Exception e) {
        user.InformException(e);
        return user;
      }
    }

    [WebMethod(true)]
    public User DeleteUser(SecurityContext context, int userId) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();

        DataLayer.UserProfile profile = new DataLayer.UserProfile();
        profile.Id = userId;
        profile.Connection = cn;
        // Deletes by Id without loading the row first, so the result does not show whether a
        // profile existed.
        profile.Delete();

        return new User(true);
      }
      catch (Exception e) {
        return new User(e);
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }
    #endregion

    #region Role APIs
    /// <summary>
    /// Copies the editable fields onto a role record; the Id is never taken from the API object
    /// here.
    /// </summary>
    private void UpdateRoleFromApiRole(DataLayer.Role r, Role role) {
      r.Name = role.Name;
      r.Description = role.Description;
      r.PreferedLanguage = (int)role.PreferredLanguage;
      r.CompanyId = role.CompanyId;
    }

    /// <summary>
    /// LoadRole(OleDbDataReader) reads these columns by ordinal, so their order must match.
    /// </summary>
    private OleDbDataReader GetRoleReader(OleDbConnection cn, string where) {
      DataLayer.Role r = new DataLayer.Role();
      r.Connection = cn;
      return r.ExecuteReader("RoleId, RoleName, Description, PreferedLanguage, CompanyId", where);
    }

    private Role LoadRole(OleDbDataReader reader) {
      // Only the name is trimmed of trailing whitespace; the description is returned as stored.
      return new Role(reader.GetInt32(0), reader.GetString(1).TrimEnd(), reader.GetString(2),
        (SystemLanguages)(reader.GetInt32(3)), reader.GetInt32(4));
    }

    private Role LoadRole(OleDbConnection cn, int roleId) {
      DataLayer.Role r = new DataLayer.Role();
      r.Id = roleId;
      r.Connection = cn;
      // Returns null when no role has this Id.
      if (r.Load()) {
        return LoadRole(r);
      }
      return null;
    }

    private Role LoadRole(DataLayer.Role r) {
      return new Role(r.Id, r.Name, r.Description, (SystemLanguages)r.PreferedLanguage, r.CompanyId);
    }

    [WebMethod(true)]
    public Role[] ListRoles(SecurityContext context) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        ArrayList list = new ArrayList();
        using(OleDbConnection cn = GOC.GetConnection()) {
          using(OleDbDataReader reader = GetRoleReader(cn, string.Empty)) {
            while (reader.Read()) {
              list.Add(LoadRole(reader));
            }
          }
        }
        return (Role[]) list.ToArray(typeof(Role));
      }
      catch (Exception e) {
        return new Role[] { new Role(e) };
      }
    }
    [WebMethod(true)]
    public Role FindRoleById(SecurityContext context, int roleId) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        using(OleDbConnection cn = GOC.GetConnection()) {
          return LoadRole(cn, roleId);
        }
      }
      catch (Exception e) {
        return new Role(e);
      }
    }
    [WebMethod(true)]
    public Role FindRoleByName(SecurityContext context, string roleName) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        // As with user names, null becomes empty and single quotes are doubled before going into
        // the filter.
        string where = string.Format("RoleName = '{0}'", (roleName ?? string.Empty).Replace("'", "''"));
        using(OleDbConnection cn = GOC.GetConnection()) {
          using(OleDbDataReader reader = GetRoleReader(cn, where)) {
            if (reader.Read()) {
              return LoadRole(reader);
            }
          }
        }
        return null;
      }
      catch (Exception e) {
        return new Role(e);
      }
    }

    [WebMethod(true)]
    public Role CreateRole(SecurityContext context, Role role) {
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();

        DataLayer.Role r = new DataLayer.Role();
        // The role key comes from a new GUID string's hash.
        r.Id = Guid.NewGuid().ToString().GetHashCode();
        UpdateRoleFromApiRole(r, role);

        using(OleDbConnection cn = GOC.GetConnection()) {
          r.Connection = cn;
          r.Insert();
        }
        role.Id = r.Id;
        role.Success = true;

        return role;
      }
      catch (Exception e) {
        role.InformException(e);
        return role;
      }
    }

    [WebMethod(true)]
    public Role UpdateRole(SecurityContext context, Role role) {
      OleDbConnection cn = null;
      try {
        SecurityContext.Validate(context);
        PreCheck();
        CheckLicense();
        cn = GOC.GetConnection();

        DataLayer.Role r = new DataLayer.Role();
        r.Id = role.Id;
        r.Connection = cn;
        if (r.Load()) {
          // Key roles are loaded but not changed, yet Success is still true; for example, updating
          // a key role's name reports success while the stored name stays the same.
          if (!DataLayer.Role.IsKeyRole(role.Id)) {
            UpdateRoleFromApiRole(r, role);
            r.Update();
          }
          role.Success = true;
        }
        else {
          // The role Id was not found, so nothing is written.
          role.Success = false;
        }

        return role;
      }
      catch (Exception e) {
        role.InformException(e);
        return role;
      }
      finally {
        Utility.CloseConnection(cn);
      }
    }
    #endregion
  }
}
