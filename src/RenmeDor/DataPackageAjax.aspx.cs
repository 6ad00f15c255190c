using System;
using System.Text;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;

using Microsoft.AnalysisServices.AdomdClient;
using UIControls;
using RenmeDor;
using RenmeDor.Security;
using RenmeDor.Security.StdInterface;
using RenmeDor.DataLayer;
using RenmeDor.UIFramework;
using RenmeDor.UniversalData;
using RenmeDor.UniversalData.Common;
using RenmeDor.UniversalData.Adapter;
using RenmeDor.UniversalData.AnalysisServices;
using RenmeDor.Subscription;
using RenmeDor.Essential;

public class DataPackageHandler : AjaxBaseHandler
{
    /// <summary>
    /// Response produced by the current command. ProcessRequest sets it to null before dispatching,
    /// so a command that never assigns it makes the request end with no body rendered.
    /// </summary>
    AjaxResponse _resp;
    LanguageProcessor2 _language;
    /// <summary>
    /// Built on first use, bound to the "datapackage2_deployment" resources in the language stored
    /// in session; it supplies the error text for rejected SQL and is handed to ModelExporter.
    /// </summary>
    LanguageProcessor2 Language { 
        get {
            if (_language == null)
            {
                _language = new LanguageProcessor2();
                _language.CurrentLanguage = HttpContext.Current.Session["CurrentLanguage"] as string;
                _language.UserControlName = "datapackage2_deployment";
                _language.BindResource();
            }
            return _language;
        }
    }
    /// <summary>
    /// Session key of the wizard's IntermediateDefinition as sent back by the client;
    /// ConnectAdapter creates it as a new GUID string and puts it in every redirect URL.
    /// </summary>
    string InterObjId
    {
        get
        {
            return (string)ClientObject["interobjid"];
        }
    }

    /// <summary>
    /// Null when the client sent no id or the session holds no IntermediateDefinition under it,
    /// which is why every wizard command checks for null and then does nothing.
    /// </summary>
    IntermediateDefinition CurrentInterObj
    {
        get
        {
            string id = InterObjId;
            if (!string.IsNullOrEmpty(id))
            {
                return Session[id] as IntermediateDefinition;
            }
            return null;
        }
    }

    public override void ProcessRequest(HttpContext context)
    {
        _resp = null;
        // The whole command runs inside this try, so validation errors thrown by handlers (bad
        // SQL, missing package) reach the client as a JSON ServerException rather than a failed
        // request.
        try
        {
            InternalProcessRequest(context);
        }
        catch (Exception ex)
        {
            _resp = new AjaxResponse(ContentType.Json, Serialize(new ServerException(ex)));
        }
        // Skipped when the command matched nothing or chose not to answer.
        if (_resp != null)
        {
            _resp.Render(Response);
        }
    }

    void InternalProcessRequest(HttpContext context)
    {
        base.ProcessRequest(context);

        // Requests without a client object or without a command property fall through with _resp
        // still null.
        if (HasClientObject && ClientObject.HasProperty("command"))
        {
            string cmd = (string)ClientObject["command"];
            // Command names are matched exactly, case included; an unknown name matches no case
            // and produces no response.
            switch (cmd)
            {
                case "listadapters":
                    ListAdapters();
                    break;
                case "connectadapter":
                    ConnectAdapter();
                    break;
                case "processupload":
                    ProcessUpload();
                    break;
                case "updateserver":
                    UpdateServerInfo();
                    break;
                case "updatecredential":
                    UpdateCredential();
                    break;
                case "loadtables":
                    LoadTables();
                    break;
                case "previewtable":
                    PreviewTable();
                    break;
                case "previewsql":
                    PreviewSql();
                    break;
                case "confirmtables":
                    ConfirmUserSelectedTables();
                    break;
                case "confirmsql":
                    ConfirmSql();
                    break;
                case "updateloadsettings":
                    UpdateLoadSettings();
                    break;
                case "getimports":
                    GetImportStatus();
                    break;
                case "listpackages":
                    ListPackages();
                    break;
                case "listattributes":
                    ListColumns();
                    break;
                case "rename":
                    RenamePackage();
                    break;
                case "delete":
                    DeletePackage();
                    break;
                case "duplicate":
                    DuplicatePackages();
                    break;
                case "querypackages":
                    QueryPackages();
                    break;
                case "updatewebservice":
                    UpdateWebService();
                    break;
                case "importpackages":
                    ImportPackages();
                    break;
                case "getpkgimports":
                    GetPkgImportStatus();
                    break;
                case "getpkgexports":
                    GetPkgExportStatus();
                    break;
                case "exportpackages":
                    ExportPackages();
                    break;
                case "listimppkgs":
                    ListImportingPackages();
                    break;
                case "findreplace":
                    DoPreFindReplace();
                    break;
                case "updatemappings":
                    UpdateMappings();
                    break;
            }
        }
    }

    /// <summary>
    /// A null category returns an empty list, an empty string returns every registered adapter, and
    /// any other value keeps registries whose Type matches it ignoring case, so "File" matches a
    /// type of "file".
    /// </summary>
    void ListAdapters()
    {
        List<UniversalDataRegistry> registries = new List<UniversalDataRegistry>();
        string category = (string)ClientObject["category"];
        if (category != null)
        {
            category = category.ToLower();
            IDictionaryEnumerator en = GOC.SiteConfiguration.RegisteredUniversalDataAdapters.GetEnumerator();
            while (en.MoveNext())
            {
                UniversalDataRegistry registry = (UniversalDataRegistry)en.Value;
                if (string.IsNullOrEmpty(category) || registry.Type.ToLower().Equals(category))
                {
                    registries.Add(registry);
                }
            }
        }
        _resp = new AjaxResponse(ContentType.Json, Serialize(registries));
    }

    /// <summary>
    /// Starts the wizard for one registered adapter: the registry's type picks the connection page,
    /// an IntermediateDefinition holding a fresh adapter instance is stored in session under a new
    /// GUID, and the client is told to go to that page. A missing id or unknown registry leaves
    /// _resp null.
    /// </summary>
    void ConnectAdapter()
    {
        string id = ClientObject.GetString("adapterid");
        string dpid = ClientObject.GetString("datapkgid");
        if (!string.IsNullOrEmpty(id))
        {
            UniversalDataRegistry registry = (UniversalDataRegistry)GOC.SiteConfiguration.RegisteredUniversalDataAdapters[id];
            if (registry != null)
            {
                string type = registry.Type.ToLower();
                string page = string.Empty;
                if (type == "webservice")
                {
                    page = "ConnectWebService.aspx";
                }
                else if (type == "file")
                {
                    page = "UploadFile.aspx";
                }
                else if (type == "relational")
                {
                    page = "ConnectDatabase.aspx";
                }
                // Types other than webservice, file and relational leave page empty and fail here,
                // and the exception becomes the error response.
                if (string.IsNullOrEmpty(page))
                {
                    throw new Exception(string.Format("Data Package 2.0 for {0} is not implemented yet!", registry.Name));
                }
                // import is true when no package id came in, which means a brand new package; a
                // package id means tables are being added to an existing one, and only then is
                // Mode set to Import, otherwise Mode keeps the value IntermediateDefinition starts
                // with.
                bool import = string.IsNullOrEmpty(dpid);
                string guid = Guid.NewGuid().ToString();
                IntermediateDefinition interObj = new IntermediateDefinition();
                interObj.AdapterId = registry.Id;
                interObj.Adapter = registry.GetAdapter();
                if (!import)
                {
                    interObj.Mode = InterMode.Import;
                }
                Session[guid] = interObj;
                // With a package id the target page sits one folder up, so the URL gets "../"; for
                // example registry type "file" and package "17" give
                // "../UploadFile.aspx?interobjid=<guid>&datapkgid=17".
                Redirect redirect = new Redirect(string.Format("{0}{1}?interobjid={2}&datapkgid={3}", string.IsNullOrEmpty(dpid) ? "" : "../", page, guid, dpid));
                _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
            }
        }
    }

    /// <summary>
    /// Records the uploaded file on the wizard's FileAdapter and sends the client on to table
    /// selection; the cast assumes the stored adapter is a FileAdapter.
    /// </summary>
    void ProcessUpload()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null && interObj.Adapter != null)
        {
            FileAdapter adapter = (FileAdapter)interObj.Adapter;
            string filename = ClientObject.GetString("filename");
            string[] parts = filename.Split('.');
            // The extension is the text after the last dot, so "sales.q1.xlsx" gives "xlsx"; a
            // name with no dot yields the whole name.
            string ext = parts[parts.Length-1];
            // The adapter reads from a fixed server path built from the session id and extension,
            // for example ~/temporary/<sessionid>.xlsx, so a later upload with the same extension
            // in the same session uses the same path.
            adapter.FileName = HttpContext.Current.Server.MapPath(string.Format("~/temporary/{0}.{1}",Session.SessionID,ext));
            adapter.Uploads.Add(filename.ToLower());
            string dpid = ClientObject.GetString("datapkgid");
            bool import = string.IsNullOrEmpty(dpid);
            // merge=1 tells the table selector tables are going into an existing package, merge=0
            // that a new one is being built.
            Redirect redirect = new Redirect(string.Format("{0}TableSelector.aspx?interobjid={1}&datapkgid={2}&merge={3}", import ? "" : "../", InterObjId, dpid, import ? "0" : "1"));
            _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
        }
    }

    /// <summary>
    /// Saves server name, timeout and extra connection properties on the wizard state, then
    /// redirects to the credential page; the redirect is sent even when no wizard state was found.
    /// </summary>
    void UpdateServerInfo()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null)
        {
            interObj.ServerInfo.ServerName = ClientObject.GetString("server");
            interObj.ServerInfo.ConnectionTimeout = ClientObject.GetInt("timeout");
            interObj.ServerInfo.AdditionalProperties = ClientObject.GetString("properties");
        }

        string package_id = ClientObject.GetString("datapkgid");
        Redirect redirect = new Redirect(string.Format("{0}Credential.aspx?interobjid={1}&datapkgid={2}", string.IsNullOrEmpty(package_id) ? "" : "../", InterObjId, package_id));
        _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
    }

    /// <summary>
    /// Stores the web service settings on the adapter and redirects either to the table selector
    /// or, when the adapter asks for it through UseExplorer, to the explorer page.
    /// </summary>
    void UpdateWebService()
    {
        string page = "TableSelector";

        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null)
        {
            WebServiceAdapter adapter = (WebServiceAdapter)interObj.Adapter;
            string str_args = ClientObject.GetString("args");
            // The client sends all settings as one text blob, which the adapter's own Text2Dict
            // turns into name/value pairs before SaveProperties applies them.
            Dictionary<string, string> args = adapter.Text2Dict(str_args);
            adapter.SaveProperties(args);
            if (adapter.UseExplorer())
            {
                page = "Explorer";
            }
        }
        string dpid = ClientObject.GetString("datapkgid");
        bool import = string.IsNullOrEmpty(dpid);
        Redirect redirect = new Redirect(string.Format("{0}{1}.aspx?interobjid={2}&datapkgid={3}&merge={4}&action=create", import ? "" : "../", page, InterObjId, dpid, import ? "0" : "1"));
        _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
    }

    /// <summary>
    /// Returns the tables the wizard's adapter can offer; relational, web service and file adapters
    /// are handled, and any other adapter type fails the FileAdapter cast, which comes back as an
    /// error response.
    /// </summary>
    void LoadTables()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null && interObj.Adapter != null)
        {
            DbEntity [] entities = null;
            if (interObj.Adapter is RelationalAdapter)
            {
                RelationalAdapter adapter = (RelationalAdapter)interObj.Adapter;
                // The adapter's own ServerInfo is refreshed from the wizard's copy first, then
                // given the chosen database, so the wizard's copy keeps no database name from this
                // call.
                adapter.ServerInfo.CopyFrom(interObj.ServerInfo);
                adapter.ServerInfo.DatabaseName = ClientObject.GetString("database");
                entities = adapter.ListTable();
            }
            else if (interObj.Adapter is WebServiceAdapter)
            {
                entities = ((WebServiceAdapter)interObj.Adapter).ListTable();
            }
            else
            {
                entities = ((FileAdapter)interObj.Adapter).ListTable();
            }
            _resp = new AjaxResponse(ContentType.Json, Serialize(entities));
        }
    }

    /// <summary>
    /// Returns a preview of one table, cached per wizard in interObj.Cache so clicking the same
    /// table again does not query the source again.
    /// </summary>
    void PreviewTable()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null && interObj.Adapter != null)
        {
            // Cache key is database and table joined by a dot, for example "Sales.Orders"; file
            // and web service sources usually send an empty database, giving ".Orders".
            string key = ClientObject.GetString("database") + "." + ClientObject.GetString("table");
            string preview = (string)interObj.Cache[key];
            // A missing entry and a cached empty preview are treated alike, so an empty preview is
            // fetched again each time.
            if (string.IsNullOrEmpty(preview))
            {
                if (interObj.Adapter is RelationalAdapter)
                {
                    RelationalAdapter adapter = (RelationalAdapter)interObj.Adapter;
                    // Unlike LoadTables, the database is written into the wizard's ServerInfo and
                    // then copied, so later steps keep using this database.
                    interObj.ServerInfo.DatabaseName = ClientObject.GetString("database");
                    adapter.ServerInfo.CopyFrom(interObj.ServerInfo);
                    preview = adapter.PreviewTable(ClientObject.GetString("table"));
                    interObj.Cache[key] = preview;
                }
                else if (interObj.Adapter is FileAdapter)
                {
                    FileAdapter adapter = (FileAdapter)interObj.Adapter;
                    preview = adapter.PreviewTable(ClientObject.GetString("table"));
                    interObj.Cache[key] = preview;
                }
                else if (interObj.Adapter is WebServiceAdapter)
                {
                    WebServiceAdapter adapter = (WebServiceAdapter)interObj.Adapter;
                    preview = adapter.PreviewTable(ClientObject.GetString("table"));
                    interObj.Cache[key] = preview;
                }
            }
            _resp = new AjaxResponse(ContentType.Json, preview);
        }
    }

    /// <summary>
    /// Runs a user-written SQL statement for preview. Only relational SQL passes through
    /// SQLSafe.IsSafe first, and a rejected statement throws the localized "InvalidExpression"
    /// message; web service text goes to the adapter as given. Any other adapter type gets no
    /// response.
    /// </summary>
    void PreviewSql()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null && interObj.Adapter != null)
        {
            if (interObj.Adapter is RelationalAdapter)
            {
                RelationalAdapter adapter = (RelationalAdapter)interObj.Adapter;
                interObj.ServerInfo.DatabaseName = ClientObject.GetString("database");
                adapter.ServerInfo.CopyFrom(interObj.ServerInfo);
                string sql = ClientObject.GetString("sql");
                if (!SQLSafe.IsSafe(sql, true, true))
                {
                    throw new Exception(Language.GetResource("InvalidExpression"));
                }
                _resp = new AjaxResponse(ContentType.Json, adapter.PreviewSqlStatement(sql));
            }
            else if (interObj.Adapter is WebServiceAdapter)
            {
                WebServiceAdapter adapter = (WebServiceAdapter)interObj.Adapter;
                _resp = new AjaxResponse(ContentType.Json, adapter.PreviewSqlStatement(ClientObject.GetString("sql")));
            }
        }
    }

    /// <summary>
    /// Stores the login details and checks them against the server before moving on; if
    /// TestConnection throws, no redirect is sent and the client receives the error instead.
    /// </summary>
    void UpdateCredential()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null)
        {
            // The client flag is true when a SQL login is used, hence the negation:
            // authentication=true gives IntegratedAuthentication=false.
            interObj.ServerInfo.IntegratedAuthentication = !ClientObject.GetBool("authentication");
            interObj.ServerInfo.Username = (string)ClientObject["username"];
            // Only the encrypted form of the password is kept on the wizard state.
            interObj.ServerInfo.Password = CryptoService.Encrypt((string)ClientObject["password"]);

            TestConnection(interObj);

            string package_id = ClientObject.GetString("datapkgid");
            bool import = string.IsNullOrEmpty(package_id);
            Redirect redirect = new Redirect(string.Format("{0}TableSelector.aspx?interobjid={1}&datapkgid={2}&merge={3}", import ? "" : "../", InterObjId, package_id, import ? "0" : "1"));
            _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
        }
    }

    /// <summary>
    /// Only relational adapters are tested; for other adapters, or with no adapter, this returns
    /// without doing anything.
    /// </summary>
    void TestConnection(IntermediateDefinition interObj)
    {
        if (interObj != null && interObj.Adapter != null)
        {
            if (interObj.Adapter is RelationalAdapter)
            {
                RelationalAdapter adapter = (RelationalAdapter)interObj.Adapter;
                adapter.ServerInfo.CopyFrom(interObj.ServerInfo);
                adapter.TestConnection();
            }
        }
    }

    /// <summary>
    /// Replaces the wizard's table list with the client's selection and then finishes the step
    /// according to Mode: Append imports into the current package, Import merges into the session
    /// package named by datapkgid, and Create builds a new package directly or redirects to load
    /// settings. An empty or missing selection leaves the list cleared and sends no response.
    /// </summary>
    void ConfirmUserSelectedTables()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null)
        {
            // Cleared first so each confirmation is a full replacement, not an addition to an
            // earlier choice.
            interObj.Tables.Clear();
            DynamicObject[] entities = ClientObject.GetObjectArray("entities");
            if (entities != null && entities.Length > 0)
            {
                foreach (DynamicObject wanted in entities)
                {
                    DbEntity entity = new DbEntity();
                    entity.Adapter = interObj.Adapter;
                    entity.Database = wanted.GetString("database");
                    entity.Name = wanted.GetString("name");
                    entity.QualifiedName = wanted.GetString("fullname");
                    // Duplicate entries in the client's list are dropped here, so columns are
                    // retrieved once per distinct table.
                    if (!interObj.ContainsEntity(entity))
                    {
                        entity.RetrieveColumns();
                        interObj.Tables.Add(entity);
                    }
                }
                if (interObj.Mode == InterMode.Append)
                {
                    ImportIntoCurrentPackage(interObj);
                }
                else if (interObj.Mode == InterMode.Import)
                {
                    string dpid = ClientObject.GetString("datapkgid");
                    if (string.IsNullOrEmpty(dpid))
                    {
                        throw new Exception("Unable to find DataPackage instance.");
                    }
                    // The existing package must have been put in session under its id by the page
                    // that opened the wizard; otherwise the step fails with this message.
                    DataPackage datapkg = Session[dpid] as DataPackage;
                    if (datapkg == null)
                    {
                        throw new Exception("Unable to find DataPackage instance.");
                    }
                    interObj.Package = (DataPackageDefV2)datapkg.PackageDef;
                    MergeIntoCurrentPackage(interObj);
                }
                else if (interObj.Mode == InterMode.Create)
                {
                    // With only one table there is nothing to choose, so it becomes the primary
                    // table at once.
                    if (interObj.Tables.Count == 1)
                    {
                        interObj.Tables[0].IsPrimary=true;
                    }
                    // && binds tighter than ||, so load settings are needed when there are several
                    // tables (to pick the primary) or when the adapter supports both in-memory and
                    // external storage (to pick one); one table on an adapter offering a single
                    // storage type goes straight to creation as InMemory.
                    if (interObj.Tables.Count > 1 || interObj.Adapter.SupportsStorageType(StorageType.InMemory) && interObj.Adapter.SupportsStorageType(StorageType.External))
                    {
                        Redirect redirect = new Redirect(string.Format("LoadSetting.aspx?interobjid={0}", InterObjId));
                        _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
                    }
                    else
                    {
                        interObj.Adapter.StorageType = StorageType.InMemory;
                        InitNewDataPackage(interObj);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same as table confirmation but for one SQL query that becomes the only entity. The
    /// relational check runs before Tables is cleared, so a rejected statement leaves the previous
    /// selection in place.
    /// </summary>
    void ConfirmSql()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null)
        {
            if (interObj.Adapter is RelationalAdapter && !SQLSafe.IsSafe(ClientObject.GetString("sql"), true, true))
            {
                throw new Exception(Language.GetResource("InvalidExpression"));
            }
            interObj.Tables.Clear();
            DbEntity entity = new DbEntity();
            entity.Type = DbEntityType.Query;
            entity.Adapter = interObj.Adapter;
            entity.Database = ClientObject.GetString("database");
            entity.CommandText = ClientObject.GetString("sql");
            entity.RetrieveColumns();
            interObj.Tables.Add(entity);

            if (interObj.Mode == InterMode.Append)
            {
                entity.IsPrimary = false;
                // Added queries are never primary and get a name the target package reports as
                // free, so they cannot clash with its existing queries.
                entity.Name = entity.QualifiedName = interObj.Package.GetValidQueryName();
                ImportIntoCurrentPackage(interObj);
            }
            else if (interObj.Mode == InterMode.Import)
            {
                string dpid = ClientObject.GetString("datapkgid");
                if (string.IsNullOrEmpty(dpid))
                {
                    throw new Exception("Unable to find DataPackage instance.");
                }
                DataPackage datapkg = Session[dpid] as DataPackage;
                if (datapkg == null)
                {
                    throw new Exception("Unable to find DataPackage instance.");
                }
                entity.IsPrimary = false;
                interObj.Package = (DataPackageDefV2)datapkg.PackageDef;
                entity.Name = entity.QualifiedName = interObj.Package.GetValidQueryName();
                MergeIntoCurrentPackage(interObj);
            }
            else if (interObj.Mode == InterMode.Create)
            {
                // A new package built from SQL has just this query, so it is named "Query",
                // becomes the primary table and is loaded in memory.
                entity.Name = "Query";
                entity.QualifiedName = "Query";
                entity.IsPrimary = true;
                interObj.Adapter.StorageType = StorageType.InMemory;
                InitNewDataPackage(interObj);
            }
        }
    }

    /// <summary>
    /// Applies the load settings page: picks the primary table and storage type, then creates and
    /// loads the new package.
    /// </summary>
    void UpdateLoadSettings()
    {
        IntermediateDefinition interObj = CurrentInterObj;
        if (interObj != null)
        {
            if (interObj.Tables.Count == 1)
            {
                interObj.Tables[0].IsPrimary = true;
            }
            else
            {
                XmlDocument temp = new XmlDocument();
                // Clearing the resolver stops LoadXml from fetching external DTDs or entities
                // named in client-supplied XML.
                temp.XmlResolver = null;
                // The primary table arrives as URL-encoded XML; for example <table name="Orders"
                // database="Sales"/> marks the Orders table of database Sales.
                temp.LoadXml(HttpUtility.UrlDecode(ClientObject.GetString("primary")));
                XmlNode table = temp.SelectSingleNode("//table");
                if (table != null)
                {
                    string name = table.Attributes["name"].Value;
                    string database = table.Attributes["database"].Value;
                    foreach (DbEntity entity in interObj.Tables)
                    {
                        // Only the first table matching both database and name is marked; if
                        // nothing matches, no table is primary.
                        if (entity.Database == database && entity.Name == name)
                        {
                            entity.IsPrimary = true;
                            break;
                        }
                    }
                }
            }
            // import1 checked means the data is copied in memory, unchecked means it stays in
            // external storage.
            interObj.Adapter.StorageType = ClientObject.GetBool("import1") ? StorageType.InMemory : StorageType.External;
            InitNewDataPackage(interObj);
        }
    }

    /// <summary>
    /// Saves a new package built from the wizard state, starts its importer on the package's first
    /// adapter group and redirects to the loader page with current=0; the redirect is sent even
    /// when no importer is returned.
    /// </summary>
    void InitNewDataPackage(IntermediateDefinition interObj)
    {
        DataPackage datapkg = CreateDataPackage(interObj);
        if (datapkg != null)
        {
            interObj.Importer = GetImporter((DataPackageDefV2)datapkg.PackageDef);
            if (interObj.Importer != null)
            {
                interObj.Importer.PackageId = datapkg.Id;
                interObj.Importer.PackageName = datapkg.Name;
                interObj.Importer.Execute();
            }
            Redirect redirect = new Redirect(string.Format("DataLoader.aspx?interobjid={0}&current=0", InterObjId));
            _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
        }
    }

    /// <summary>
    /// Adds the wizard's tables to an existing package: the relay is pointed at the temporary SQL
    /// server, a temporary group carries the new tables, and the importer's callback appends each
    /// table it handles to the package's real group for this adapter. Callers must leave
    /// interObj.Package set and holding a group for interObj.Adapter.
    /// </summary>
    void ImportIntoCurrentPackage(IntermediateDefinition interObj)
    {
        GetLocalSqlInfo(interObj.Package);

        AdapterGroup ag = new AdapterGroup();
        ag.Adapter = interObj.Adapter;
        ag.Entities.AddRange(interObj.Tables);
        AdapterGroup actualGroup = interObj.Package.FindAdapterGroup(interObj.Adapter);
        // The new entity list is passed to the package's existing group through RemoveDuplicate
        // before the importer is built from it.
        actualGroup.RemoveDuplicate(ag.Entities);

        // Tables enter the package's group only through this callback, so a table joins the
        // package when the importer calls back for it, not before.
        interObj.Importer = interObj.Package.GetImporter(ag, delegate(DbEntity table) { actualGroup.Entities.Add(table); });

        interObj.Package.CleanupOrphans();

        if (interObj.Importer != null)
        {
            interObj.Importer.Execute();
        }
        // current=1 tells the loader page the load is into an existing package; the URL goes one
        // folder up like the other existing-package pages.
        Redirect redirect = new Redirect(string.Format("../DataLoader.aspx?interobjid={0}&current=1", InterObjId));
        _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
    }

    /// <summary>
    /// Makes sure the target package has a group for the wizard's adapter and then imports into it.
    /// </summary>
    void MergeIntoCurrentPackage(IntermediateDefinition interObj)
    {
        // check whether the data package contain such kind of adapter group
        AdapterGroup ag = interObj.Package.FindAdapterGroupByContent(interObj.Adapter);
        if (ag != null)
        {
            // use the existing adapter
            ag.Adapter.CopyRuntimeInfo(interObj.Adapter);
            // Swapping in the group's own adapter, after giving it the wizard adapter's runtime
            // info, lets ImportIntoCurrentPackage find the group with the same instance the
            // package holds.
            interObj.Adapter = ag.Adapter;
            ImportIntoCurrentPackage(interObj);
        }
        else
        {
            // create new adapter group and add into package
            AdapterGroup newag = new AdapterGroup();
            newag.Adapter = interObj.Adapter;
            // The wizard's adapter starts a new group, so the lookup in ImportIntoCurrentPackage
            // finds this group by that same instance.
            interObj.Package.Adapters.Add(newag);
            ImportIntoCurrentPackage(interObj);
        }
    }


    /// <summary>
    /// Builds and saves a version 2 package owned by the current user, holding one adapter group
    /// with the wizard's tables and a fact view copied from the primary table. The connection is
    /// always closed in finally, and any failure propagates to the caller.
    /// </summary>
    DataPackage CreateDataPackage(IntermediateDefinition interObj)
    {
        OleDbConnection conn = GOC.GetConnection();
        try
        {
            DataPackage datapkg = new DataPackage();
            datapkg.Connection = conn;
            // The id is the hash code of a new GUID string, so it is an arbitrary int that may be
            // negative.
            datapkg.Id = Guid.NewGuid().ToString().GetHashCode();
            datapkg.Name = CurrentSession.AllocPkgName();
            datapkg.OwnerId = CurrentSession.Profile.Id;
            datapkg.Version = 2;
            datapkg.StorageType = (int)interObj.Adapter.StorageType;

            DataPackageDefV2 def = new DataPackageDefV2();

            // The local database name joins user name and package name, for example "ann" and "Pkg
            // 1" give "ann_Pkg 1" before cleanup; after GetSafeName, spaces and hyphens are turned
            // into underscores.
            def.LocalDbName = SSASString.GetSafeName(string.Format("{0}_{1}", CurrentSession.Profile.UserName, datapkg.Name), "_").Replace(" ", "_").Replace("-", "_");
            def.Database.Name = SSASString.GetSafeName(datapkg.Name);
            def.Database.Cube.Name = SSASString.GetSafeName(datapkg.Name);
            AdapterGroup ag = new AdapterGroup();
            ag.Adapter = interObj.Adapter;
            if (interObj.Tables.Count > 0)
            {
                foreach (DbEntity table in interObj.Tables)
                {
                    ag.Entities.Add(table);
                    // Each primary table replaces the fact view's columns, so if several were
                    // flagged the last one in the list wins.
                    if (table.IsPrimary)
                    {
                        def.FactView.Clear();
                        def.FactView.CopyColumns(table);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(interObj.SQLStatement))
            {
                DbEntity table = new DbEntity();
                table.Type = DbEntityType.Query;
                table.CommandText = interObj.SQLStatement;
                table.IsPrimary = true;
                table.RetrieveColumns();
                ag.Entities.Add(table);
                def.FactView.Clear();
                def.FactView.CopyColumns(table);
            }

            def.FactView.CheckReservedWord();

            def.Adapters.Add(ag);

            datapkg.PackageDef = def;
            datapkg.Save();
            return datapkg;
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// A package made by CreateDataPackage has exactly one adapter group, which is why the first
    /// group is used; no callback is passed because the tables are already in that group.
    /// </summary>
    DataImporter GetImporter(DataPackageDefV2 dp)
    {
        GetLocalSqlInfo(dp);
        return dp.GetImporter(dp.Adapters[0], null);
    }

    /// <summary>
    /// Fills the package's relay connection with the temporary database server: the site's default
    /// database settings when the temp setting says so, otherwise the configured server with its
    /// own admin login. The config is returned so callers can read other settings such as the SSAS
    /// admin.
    /// </summary>
    public static DataPackageConfig GetLocalSqlInfo(DataPackageDefV2 dp)
    {
        DataPackageConfig cfg = DataPackageConfig.GetCurrent();
        TempDBSetting tdbSetting = cfg.TempDatabase;
        SqlInfo info = dp.Relay;
        if (tdbSetting.UseDefault)
        {
            DBConfig defaultDbSetting = GlobalCache.Current.SiteConfiguration.CurrentDatabaseConfig;
            info.ServerName = defaultDbSetting.ServerName;
            info.IntegratedAuthentication = defaultDbSetting.IsSSPI;
            info.Username = defaultDbSetting.UserId;
            info.Password = defaultDbSetting.Password;
            return cfg;
        }
        info.ServerName = tdbSetting.ServerName;
        // The setting records whether SQL authentication is used, so integrated authentication is
        // its negation.
        info.IntegratedAuthentication = !tdbSetting.SqlAuthentication;
        info.Username = tdbSetting.SqlAdmin;
        info.Password = tdbSetting.SqlPassword;
        return cfg;
    }


    /// <summary>
    /// Polled by the loader page. With interobjid it reports the wizard's importer; otherwise it
    /// reports the current importer of the session package named by datapkgid. interobjid wins when
    /// both are present.
    /// </summary>
    void GetImportStatus()
    {
        if (ClientObject.HasProperty("interobjid"))
        {
            IntermediateDefinition interObj = CurrentInterObj;
            if (interObj != null)
            {
                _resp = new AjaxResponse(ContentType.Json, Serialize(interObj.Importer));
            }
        }
        else if (ClientObject.HasProperty("datapkgid"))
        {
            string dpid = ClientObject.GetString("datapkgid");
            if (!string.IsNullOrEmpty(dpid))
            {
                DataPackage datapkg = Session[dpid] as DataPackage;
                if (datapkg != null)
                {
                    DataPackageDefV2 def = (DataPackageDefV2)datapkg.PackageDef;
                    if (def != null)
                    {
                        _resp = new AjaxResponse(ContentType.Json, Serialize(def.CurrentImporter));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Owner filter for listings: a missing, non-numeric or out-of-range value falls back to the
    /// current user's id, so "42" gives 42 and "abc" gives the current user.
    /// </summary>
    int GetFilteredOwnerId()
    {
        string strOwner = ClientObject.GetString("owner");
        if (string.IsNullOrEmpty(strOwner))
        {
            return CurrentSession.Profile.Id;
        }
        try
        {
            return int.Parse(strOwner);
        }
        catch
        {
            return CurrentSession.Profile.Id;
        }
    }

    /// <summary>
    /// Lists the non-system fact view columns of one saved package as Name, Alias and Type; a
    /// package that fails to load yields an empty list, not an error.
    /// </summary>
    void ListColumns()
    {
        List<DynamicObject> attrs = new List<DynamicObject>();
        OleDbConnection conn = GOC.GetConnection();
        try
        {
            int id = ClientObject.GetInt("datapkgid");
            DataPackage datapkg = new DataPackage();
            datapkg.Connection = conn;
            datapkg.Id = id;
            datapkg.Binder = new DeserializationBinder();
            if (datapkg.Load())
            {
                ((DataPackageDefV2)datapkg.PackageDef).FactView.Columns.FindAll(delegate(EntityColumn col) { return !col.IsSystemObject; })
                    .ForEach(
                        delegate(EntityColumn col)
                        {
                            DynamicObject attr = new DynamicObject("Attribute");
                            attr["Name"] = col.Name;
                            attr["Alias"] = col.Alias;
                            attr["Type"] = col.Type.ToString();
                            attrs.Add(attr);
                        }
                    );
            }
            _resp = new AjaxResponse(ContentType.Json, Serialize(attrs));
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// Lists version 2 packages of the chosen owner in the requested order, with an icon per
    /// package. An unknown sortby name makes Enum.Parse throw, which becomes the error response.
    /// </summary>
    void ListPackages()
    {
        OleDbConnection conn = GOC.GetConnection();
        try
        {
            DataPackage datapkg = new DataPackage();
            datapkg.Connection = conn;

            PackageSortBy sortby = (PackageSortBy)Enum.Parse(typeof(PackageSortBy), ClientObject.GetString("sortby"));
            bool ascending = ClientObject.GetBool("ascending");
            DataTable data = datapkg.QueryDataPackage(GetFilteredOwnerId(),2,sortby, ascending);
            if (data != null)
            {
                List<DynamicObject> objs = new List<DynamicObject>();
                foreach (DataRow datarow in data.Rows)
                {
                    // Column 1 is the name; rows with a null or empty name are left out of the
                    // listing.
                    string name = (string)datarow[1];
                    if (!string.IsNullOrEmpty(name))
                    {
                        DynamicObject row = new DynamicObject("Package");
                        row["Id"] = datarow[0];
                        row["Name"] = name.Trim();
                        row["OwnerName"] = ((string)datarow[4]).Trim();
                        SiteConfig sc = GOC.SiteConfiguration;
                        object tmp = datarow[7];
                        // Column 7 holds the primary adapter id; DBNull becomes -1, meaning not
                        // yet known.
                        int primaryAdapter = tmp is DBNull ? -1 : (int)tmp;
                        if (primaryAdapter == -1)
                        {
                            // For an unknown primary adapter the package definition is loaded once
                            // and its primary adapter's type name looked up in the registry; the
                            // result is written back with UpdatePartial, so a later listing can
                            // read it from the row.
                            try
                            {
                                DataPackage datap = new DataPackage();
                                datap.Connection = conn;
                                datap.Id = (int)datarow[0];
                                datap.Binder = new DeserializationBinder();
                                if (datap.Load())
                                {
                                    DataPackageDefV2 def = (DataPackageDefV2)datap.PackageDef;
                                    UniversalDataRegistry udr = sc.FindUniversalDataRegistryByTypeName(def.PrimaryAdapter.GetType().Name);
                                    if (udr != null)
                                    {
                                        datap.PrimaryAdapter = primaryAdapter = int.Parse(udr.Id);
                                    }
                                    else
                                    {
                                        // -2 marks a lookup that found no registry or failed, so
                                        // the row is not treated as unknown again within this
                                        // loop.
                                        primaryAdapter = -2;
                                    }
                                    datap.UpdatePartial("PrimaryAdapter");
                                }
                            }
                            catch
                            {
                                primaryAdapter = -2;
                            }
                        }
                        UniversalDataRegistry r = sc.GetUniversalDataRegistry(primaryAdapter);
                        // When no registry comes back for the id, the generic package icon is
                        // shown.
                        row["Icon"] = r != null ? r.Icon : "datapackage.svg";
                        objs.Add(row);
                    }
                }
                _resp = new AjaxResponse(ContentType.Json, Serialize(objs));
            }
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// Writes only the name and description columns of the given package id, without loading it
    /// first, and answers with an empty plain-text response.
    /// </summary>
    void RenamePackage()
    {
        OleDbConnection conn = GOC.GetConnection();
        try
        {
            DataPackage datapkg = new DataPackage();
            datapkg.Connection = conn;
            datapkg.Id = ClientObject.GetInt("datapkgid");
            datapkg.Name = ClientObject.GetString("name");
            datapkg.Description = ClientObject.GetString("desc");
            datapkg.UpdatePartial("Name", "Description");

            _resp = new AjaxResponse(ContentType.PlainText);
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    void DeletePackage()
    {
        OleDbConnection conn = GOC.GetConnection();
        try
        {
            // Ids arrive joined by ';', for example "12;15". Each item is parsed with int.Parse,
            // so a non-numeric or empty item throws and stops the loop, leaving earlier packages
            // already handled.
            string packages = ClientObject.GetString("datapkgid");
            if (!string.IsNullOrEmpty(packages))
            {
                string[] items = packages.Split(';');
                foreach (string item in items)
                {
                    DataPackage datapkg = new DataPackage();
                    datapkg.Connection = conn;
                    datapkg.Id = int.Parse(item);
                    datapkg.Binder = new DeserializationBinder();
                    if (datapkg.Load())
                    {
                        // pkg and cube are read from the client for every package, so each
                        // selected package gets the same treatment.
                        DeleteDataPackage(datapkg, ClientObject.GetBool("pkg"), ClientObject.GetBool("cube"));
                    }
                }
            }
            _resp = new AjaxResponse(ContentType.PlainText);
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// With cube set, the analysis database is removed; with package set, the temp database, the
    /// package row, the session's used name and the package's process log rows go too. Cube alone
    /// keeps the package but marks it unprocessed; with neither flag only the server lookups run.
    /// </summary>
    void DeleteDataPackage(DataPackage dp, bool package, bool cube)
    {
        DataPackageDefV2 def = (DataPackageDefV2)dp.PackageDef;
        DataPackageConfig cfg = GetLocalSqlInfo(def);
        // The SSAS data source and server name are resolved first because DeleteAnalysisDatabase
        // needs to know where the cube lives.
        def.DataSourceId = cfg.GetSSASAdmin(def.IsTabularMode).DataSourceId;
        def.Database.ServerName = DataPackageWorker.GetServerName(dp.Connection, def.DataSourceId);
        if (cube)
        {
			def.DeleteAnalysisDatabase();
        }
        if (package)
        {
            def.DeleteTempDatabase();
            dp.Delete();
            UserSession.Current.UsedPkgName.Remove(dp.Name);

            ProcessLog log = new ProcessLog();
            log.Connection = dp.Connection;
            log.CustomDelete(string.Format("PackageId = {0}" , dp.Id));
        }
        else if (cube)
        {
            def.Processed = false;
            dp.LastProcessed = DataPackage.Unprocessed;
            dp.Update();
        }
    }

    /// <summary>
    /// Copies each package whose id appears in "items" (separated by ';'); no response is set, so
    /// the client gets an empty body.
    /// </summary>
    void DuplicatePackages()
    {
        OleDbConnection conn = GOC.GetConnection();
        try
        {
            string[] items = ClientObject.Split("items", ';');
            foreach (string item in items)
            {
                DataPackage datapkg = new DataPackage();
                datapkg.Connection = conn;
                datapkg.Id = int.Parse(item);
                datapkg.Binder = new DeserializationBinder();
                if (datapkg.Load())
                {
                    DuplicateDataPackage(datapkg);
                }
            }
        }
        finally
        {
            Utility.CloseConnection(conn);
        }
    }

    /// <summary>
    /// Reuses the loaded object as the copy: it gets a new id, fresh dates, a free copy name and a
    /// new local database name, is inserted as a new row, and then the temp database is copied from
    /// the old name to the new one.
    /// </summary>
    void DuplicateDataPackage(DataPackage dp)
    {
        dp.Id = Guid.NewGuid().ToString().GetHashCode();
        dp.LastModifiedDate = dp.CreateDate = DateTime.Now;
        // DateTime.MaxValue marks the copy as never processed.
        dp.LastProcessed = DateTime.MaxValue;
        dp.Name = GetValidCopyName(dp.Name);

        DataPackageDefV2 def = (DataPackageDefV2)dp.PackageDef;
        // mark new duplicated package as "newly copied".
        def.NewCopied = true;
        // The old local database name is kept because the temp database copy below needs the
        // source name after LocalDbName is overwritten.
        string old = def.LocalDbName;
        def.LocalDbName = SSASString.GetSafeName(string.Format("{0}_{1}", CurrentSession.Profile.UserName, dp.Name), "_").Replace(" ", "_");
        def.Database.Name = dp.Name;
        def.Database.Cube.Name = dp.Name;
        def.Processed = false;
        dp.Insert();
        // Registering the name in session keeps GetValidCopyName from giving the same name to
        // another copy in this session.
        UserSession.Current.UsedPkgName.Add(dp.Name, null);

        // The relay must point at the temporary database server before the temp database can be
        // copied.
        GetLocalSqlInfo(def);
        def.CopyTempDatabase(old, def.LocalDbName);
    }


    /// <summary>
    /// Builds a copy name not yet in the session's used names: "Sales" gives "Sales - Copy", then
    /// "Sales - Copy (1)", "Sales - Copy (2)" and so on. Text after an existing " - Copy" is
    /// dropped first, so copying "Sales - Copy (2)" starts again from "Sales - Copy".
    /// </summary>
    string GetValidCopyName(string origin)
    {
        string baseCopyName = " - Copy";
        string name = string.Empty;
        if (!origin.Contains(baseCopyName))
        {
            name = origin + baseCopyName;
        }
        else
        {
            name = origin.Split(new string[]{baseCopyName}, StringSplitOptions.None)[0] + baseCopyName;
        }
        int pos = 1;
        string result = name;
        while (UserSession.Current.UsedPkgName.ContainsKey(result))
        {
            result = string.Format("{0} ({1})", name, pos++);
        }
        return result;
    }

    /// <summary>
    /// Streams the owner's version 2 packages through ReaderSerializer, with callbacks that rename,
    /// hide and reformat columns; a null reader is reported as an error, and reader and connection
    /// are closed in finally.
    /// </summary>
    void QueryPackages()
    {
        OleDbDataReader reader = null;
        OleDbConnection conn = GOC.GetConnection();
        try
        {
            DataPackage dps = new DataPackage();
            dps.Connection = conn;

            PackageSortBy sortby = (PackageSortBy)Enum.Parse(typeof(PackageSortBy), ClientObject.GetString("sortby"));
            bool ascending = ClientObject.GetBool("ascending");

            reader = dps.GetDataPackageReader(conn, GetFilteredOwnerId(), 2, sortby, ascending);
            if (reader != null)
            {
                SiteConfig sc = GOC.SiteConfiguration;
                ReaderSerializer serializer = new ReaderSerializer();
                serializer.OnSerializeColumn = delegate(StringBuilder sb, int columnIndex, string columnName)
                {
                    if (columnIndex == 0)
                    {
                        // Column 0 is the package id, emitted as a hidden "PackageId" column and
                        // used as the datapkgid of each row.
                        sb.Append("<column name=\"PackageId\" ishidden=\"1\" />");
                        return;
                    }
                    sb.AppendFormat("<column name=\"{0}\" />", columnName);
                };
                serializer.OnSerializeValue = delegate(System.Data.IDataReader r, int fieldIndex)
                {
                    if (fieldIndex == 1)
                    {
                        string name = r.GetString(1);
                        if (!string.IsNullOrEmpty(name))
                        {
                            return name.Trim();
                        }
                        return string.Empty;
                    }
                    else if (fieldIndex == 2)
                    {
                        string description = r.GetString(2);
                        // Descriptions of 80 characters or more are cut to their first 80 and get
                        // "...", so an 80-character text also ends in "...".
                        if (!string.IsNullOrEmpty(description) && description.Length >= 80)
                        {
                            return description.Substring(0, 80) + "...";
                        }
                    }
                    else if (fieldIndex == 4)
                    {
                        if (!r.IsDBNull(4) && r[4] != null)
                        {
                            DateTime date = r.GetDateTime(4);
                            // The Unprocessed sentinel date is shown as "--" instead of a date.
                            if (date == DataPackage.Unprocessed)
                            {
                                return "--";
                            }
                            return date.ToString();
                        }
                    }
                    else if (fieldIndex == 5)
                    {
                        if (!r.IsDBNull(5) && r[5] != null)
                        {
                            return r.GetDateTime(5).ToString();
                        }
                    }
                    else if (fieldIndex == 6)
                    {
                        // Column 6 holds an adapter registry id, shown as the registry's name or
                        // as an empty string if none is found.
                        UniversalDataRegistry udr = sc.GetUniversalDataRegistry((int)r[6]);
                        if (udr == null)
                        {
                            return "";
                        }
                        return udr.Name;
                    }
                    else if(fieldIndex == 7)
                    {
                        if(r.IsDBNull(7))
                            return "--";
                        return r.GetString(7);
                    }
                    // null is returned for every column not handled above and for the cases above
                    // that return no text.
                    return null;
                };
                serializer.OnRenderRowHeader = delegate(StringBuilder sb, IDataReader r)
                {
                    sb.AppendFormat("<row datapkgid=\"{0}\">", (int)r[0]);
                };
                _resp = new AjaxResponse(ContentType.Json, serializer.Serialize(reader));
            }
            else
            {
                throw new Exception("Unable to load data.");
            }
        }
        finally
        {
            Utility.CloseReaderAndConnection(reader, conn);
        }
    }


    /// <summary>
    /// Configures the shared ModelImporter with target owner, current user and the password and
    /// duplicate options, imports the given package ids, then sends the client to the import page.
    /// </summary>
    void ImportPackages()
    {
        ModelImporter mi = ModelImporter.Current;
        mi.Settings.Owner = ClientObject.GetInt("owner");
        mi.Settings.CurrentUserId = CurrentSession.Profile.Id;
        mi.Settings.DecryptedPassword = ClientObject.GetBool("decrypted");
        mi.Settings.DuplicateIgnored = ClientObject.GetBool("ignoredup");
        mi.Import(ClientObject.GetIntArray("ids"));

        Redirect redirect = new Redirect("deployment/ImportPackages.aspx");
        _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
    }

    void ExportPackages()
    {
        // The exporter receives a connection, the selected package indices and the language; only
        // the password option is set afterwards, and the client is sent to the export runner page.
        ModelExporter me = new ModelExporter(GOC.GetConnection(), ClientObject.GetIntArray("indices"), true, Language);
        me.Settings.DecryptedPassword = ClientObject.GetBool("decrypted");
        Redirect redirect = new Redirect("deployment/ExportRunner.aspx");
        _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
    }

    /// <summary>
    /// Progress polling: the current importer is serialized if one exists, otherwise an empty
    /// plain-text response means there is nothing to report.
    /// </summary>
    void GetPkgImportStatus()
    {
        ModelImporter mi = ModelImporter.Current;
        if (mi != null)
        {
            _resp = new AjaxResponse(ContentType.Json, Serialize(mi));
        }
        else
        {
            _resp = new AjaxResponse(ContentType.PlainText);
        }
    }

    void GetPkgExportStatus()
    {
        ModelExporter me = ModelExporter.Current;
        if (me != null)
        {
            _resp = new AjaxResponse(ContentType.Json, Serialize(me));
        }
        else
        {
            _resp = new AjaxResponse(ContentType.PlainText);
        }
    }

    /// <summary>
    /// Lists the packages of the current import, or answers empty plain text when no import exists.
    /// </summary>
    void ListImportingPackages()
    {
        ModelImporter mi = ModelImporter.Current;
        if (mi != null)
        {
            _resp = new AjaxResponse(ContentType.Json, Serialize(mi.GetImportingList()));
        }
        else
        {
            _resp = new AjaxResponse(ContentType.PlainText);
        }
    }

    /// <summary>
    /// Stores the import options and the chosen ids on the current importer instead of importing,
    /// so the find/replace page can set up mappings before the import runs.
    /// </summary>
    void DoPreFindReplace()
    {
        ModelImporter mi = ModelImporter.Current;
        if (mi != null)
        {
            mi.Settings.Owner = ClientObject.GetInt("owner");
            mi.Settings.CurrentUserId = CurrentSession.Profile.Id;
            mi.Settings.DecryptedPassword = ClientObject.GetBool("decrypted");
            mi.Settings.DuplicateIgnored = ClientObject.GetBool("ignoredup");
            mi.TempIDs = ClientObject.GetIntArray("ids");
        }
        Redirect redirect = new Redirect("deployment/FindReplace.aspx");
        _resp = new AjaxResponse(ContentType.Json, Serialize(redirect));
    }

    void UpdateMappings()
    {
        ModelImporter mi = ModelImporter.Current;
        if (mi != null)
        {
            // A single pair with empty find and replace text means the user cleared the table;
            // anything else replaces the whole mapping set with the pairs sent.
            DynamicObject[] mappings = ClientObject.GetObjectArray("mappings");
            // remove all find/replace pairs if user wants to clear it off use.
            if (mappings.Length == 1 && string.IsNullOrEmpty(mappings[0].GetString("find")) &&
                string.IsNullOrEmpty(mappings[0].GetString("replace")))
            {
                mi.Mappings.Clear();
            }
            else
            {
                // record all find/replace pairs user assigned.
                mi.Mappings.Clear();
                foreach (DynamicObject map in mappings)
                {
                    mi.Mappings.Add(map.GetString("find"), map.GetString("replace"));
                }
            }

        }
        _resp = new AjaxResponse(ContentType.PlainText);
    }
}
