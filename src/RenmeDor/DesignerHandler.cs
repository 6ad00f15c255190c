/*
 * Serves the data package designer's AJAX calls. ProcessRequest runs the base handler, reads the
 * "command" property of the client object and dispatches to one private method per command. Each
 * method works on the package definition that the session holds under the client's "datapkgid":
 * its fact view, entities, hierarchies, measures, folders and permissions. Some methods also call
 * the package database, the Analysis Services server or the repository connection. Each method
 * leaves its reply in the shared _resp field. ProcessRequest then renders that reply, or an XML
 * ServerException if the method threw, and clears the field afterwards.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Linq;
using System.Web;
using System.Collections.Generic;

using UD = RenmeDor.UniversalData;
using UDAdap = RenmeDor.UniversalData.Adapter;
using DL = RenmeDor.DataLayer;
using UIControls;
using System.Security;
using System.Data.SqlClient;
using RenmeDor;
using RenmeDor.Essential;
using RenmeDor.SchemaProcessor;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using System.Runtime.Serialization.Formatters.Soap;
using System.Reflection;
using RenmeDor.UIFramework;
using Newtonsoft.Json;

public class DesignerHandler : AjaxBaseHandler
{
    /// <summary>
    /// Describes one schema object as the designer's folder tree sees it: its kind (a
    /// UD.ASObjectType value cast to int), its name and its display folder. ListSchemaObjects
    /// serializes these objects to the client, and UpdateFolders deserializes the same shape back,
    /// so the lowercase property names are the JSON contract in both directions.
    /// </summary>
    class ObjectFolderSetting
    {
        public int type { get; set; }
        public string name { get; set; }
        public string folder { get; set; }

        /// <summary>
        /// Factory used inside the LINQ projections of ListSchemaObjects, so that one expression
        /// can build each entry.
        /// </summary>
        public static ObjectFolderSetting Get(int type, string name, string folder)
        {
            ObjectFolderSetting s = new ObjectFolderSetting();
            s.type = type;
            s.name = name;
            s.folder = folder;
            return s;
        }
    }

    /// <summary>
    /// Reply produced by whichever command method ran. ProcessRequest renders it only when it is
    /// non-null and clears it in a finally block. A command that never assigns it therefore sends
    /// no body, and ListFormulas relies on it being null when the method starts.
    /// </summary>
    private AjaxResponse _resp;
    private LanguageProcessor2 _language;
    /// <summary>
    /// Created lazily on first use and reused for the rest of this instance's life. It is bound to
    /// the session's "CurrentLanguage" value and to the "datapackage2" resource set, so every
    /// localized error message comes from that set.
    /// </summary>
    LanguageProcessor2 Language
    {
        get
        {
            if (_language == null)
            {
                _language = new LanguageProcessor2();
                _language.CurrentLanguage =  (string)HttpContext.Current.Session["CurrentLanguage"];
                _language.UserControlName = "datapackage2";
                _language.BindResource();
            }
            return _language;
        }
    }

    /// <summary>
    /// Client-supplied id that serves as the session key of the package. The status and log methods
    /// also parse it with int.Parse, so those commands throw when it is not numeric.
    /// </summary>
    private string DataPackageId { get { return (string)this.ClientObject["datapkgid"]; } }
    /// <summary>
    /// Returns null when the client sent no id or an empty one. Otherwise it casts whatever the
    /// session stores under that key.
    /// </summary>
    private DL.DataPackage CurrentPackage
    {
        get
        {
            string id = DataPackageId;
            if (!string.IsNullOrEmpty(id))
            {
                return (DL.DataPackage)Session[id];
            }
            return null;
        }
    }
    /// <summary>
    /// Unlike CurrentPackage, this throws a localized "Factview_error" when the package or its
    /// PackageDef is missing. Callers therefore stop at the property access before reaching their
    /// own null checks.
    /// </summary>
    private UD.DataPackageDefV2 CurrentPackageDef
    {
        get
        {
            DL.DataPackage dp = this.CurrentPackage;
            if (dp == null) throw new Exception(Language.GetResource("Factview_error"));
            UD.DataPackageDefV2 pd = (UD.DataPackageDefV2)dp.PackageDef;
            if (pd == null) throw new Exception(Language.GetResource("Factview_error"));
            return pd;
        }
    }
    /// <summary>
    /// Same guard one level deeper: it throws the same "Factview_error" when the definition has no
    /// FactView.
    /// </summary>
    private UD.FactView CurrentFactView
    {
        get
        {
            UD.DataPackageDefV2 pd = this.CurrentPackageDef;
            if (pd == null || pd.FactView == null) throw new Exception(Language.GetResource("Factview_error"));
            return pd.FactView;
        }
    }
    /// <summary>
    /// List of package ids currently being processed, shared by the whole application through
    /// Application state. It may be null, and IsProcessing handles that case.
    /// </summary>
    private List<int> ProcessingList { get { return (List<int>)HttpContext.Current.Application[UD.DataPackageProcessor.ProcessingListKey]; } }
    private string InterObjId { get { return (string)this.ClientObject["interobjid"]; } }
    /// <summary>
    /// Intermediate definition stored in the session under the client's "interobjid". It is null
    /// when no id was sent. ProcessUpload is what stores these objects, under a fresh GUID key.
    /// </summary>
    private UD.IntermediateDefinition CurrentInterObj
    {
        get
        {
            string id = InterObjId;
            if (!string.IsNullOrEmpty(id))
            {
                return (UD.IntermediateDefinition)Session[id];
            }
            return null;
        }
    }

    /// <summary>
    /// The inner catch turns any exception from a command into an XML ServerException reply, so the
    /// client gets an error body and not a failed request. The finally block clears _resp, so no
    /// reply outlives this request on this instance.
    /// </summary>
    public override void ProcessRequest(HttpContext context)
    {
        try
        {
            try
            {
                InternalProcessRequest(context);
            }
            catch (Exception ex)
            {
                _resp = new AjaxResponse(ContentType.XML, this.Serialize(new ServerException(ex)));
            }
            if (_resp != null)
            {
                _resp.Render(this.Response);
            }
        }
        finally
        {
            _resp = null;
        }
    }
    /// <summary>
    /// base.ProcessRequest runs before the client object is inspected. Requests without a "command"
    /// property, or with an unknown command, fall through the switch and leave _resp null, so
    /// nothing is rendered.
    /// </summary>
    private void InternalProcessRequest(HttpContext context)
    { 
        base.ProcessRequest(context);

        if (this.HasClientObject && this.ClientObject.HasProperty("command"))
        {
            string cmd = this.ClientObject.GetString("command");
            switch (cmd)
            {
                case "getrowcount":
                    GetRowCount();
                    break;

                case "getdata":
                    LoadData();
                    break;

                case "getschema":
                    LoadSchema();
                    break;

                case "listentities":
                    ListEntities();
                    break;

                case "getcubeschema":
                    GetCubeSchema();
                    break;

                case "hidecolumns":
                    SetColumnsVisibility();
                    break;

                case "deletecolumns":
                    DeleteColumns();
                    break;

                case "duplicatecolumn":
                    DuplicateColumn();
                    break;

                case "addfactcolumn":
                    AddColumnToFact();
                    break;

                case "renamecolumn":
                    RenameColumn();
                    break;

                case "settype":
                    SetColumnType();
                    break;

                case "setkey":
                    SetKey();
                    break;

                case "cleardate":
                    ClearDate();
                    break;

                case "save":
                    Save();
                    break;

                case "saveas":
                    SaveAs();
                    break;

                case "newhierarchy":
                    NewHierarchy();
                    break;

                case "updatehierarchy":
                    UpdateHierarchy();
                    break;

                case "deletehierarchy":
                    DeleteHierarchy();
                    break;

                case "processaddress":
                    ProcessAddress();
                    break;

                case "getaddressstatus":
                    GetAddressProcessingStatus();
                    break;

                case "getstatus":
                    GetProcessingStatus();
                    break;

                case "process":
                    // Processing runs inline on the session's package. The empty RAW reply only
                    // signals that the call returned; the client reads progress later through
                    // "getstatus".
                    new UD.DataPackageProcessor(HttpContext.Current).Process(this.CurrentPackage);
                    _resp = new AjaxResponse(ContentType.RAW);
                    break;

                case "setpackage":
                    UpdatePackageProps();
                    break;

                case "deleteentity":
                    DeleteEntity();
                    break;

                case "downloaddata":
                    DownloadData();
                    break;

                case "setfact":
                    SetFact();
                    break;

                case "setfactsql":
                    SetFactSql();
                    break;

                case "addusercolumn":
                    AddUserColumn();
                    break;

                case "editusercolumn":
                    EditUserColumn();
                    break;

                case "multiselect":
                    MultiSelect();
                    break;

                case "previewsql":
                    PreviewSql();
                    break;

                case "updatequery":
                    UpdateQuery(false);
                    break;

                case "updatequeryconflicts":
                    UpdateQuery(true);
                    break;

                case "validateschema":
                    ValidateSchema();
                    break;

                case "confirmchanges":
                    ConfirmSchemaChanges();
                    break;

                case "getlog":
                    LoadLog();
                    break;

                case "deletelog":
                    DeleteLog();
                    break;

                case "getstat":
                    GetColumnStatistics();
                    break;

                case "confirmtables":
                    ConfirmTable();
                    break;

                case "clearfilter":
                    ClearFilter();
                    break;

                case "copycolumn":
                    CopyColumnSettings();
                    break;

                case "updatedrillthrough":
                    UpdateDrillthrough();
                    break;

                case "listcolumns":
                    ListColumns();
                    break;

                case "previewdest":
                    PreviewEntity();
                    break;

                case "newlookup":
                    NewLookup();
                    break;

                case "updatelookup":
                    UpdateLookup();
                    break;

                case "distinguish":
                    Distinguish(true);
                    break;

                case "distinguish_f":
                    Distinguish(false);
                    break;

                case "consolidate":
                    Consolidate();
                    break;

                case "discretize":
                    Discretize();
                    break;

                case "setattr":
                    SetAttribute();
                    break;

                case "setmeasure":
                    SetMeasure();
                    break;

                case "updatememprops":
                    UpdateMemProps();
                    break;

                case "addcalcmeasure":
                    AddCalculatedMeasure();
                    break;

                case "editcalcmeasure":
                    EditCalculatedMeasure();
                    break;

                case "deletecalcmeasure":
                    DeleteCalculatedMeasure();
                    break;

                case "setrefresh":
                    SetRefresh();
                    break;

                case "refreshdata":
                    RefreshData();
                    break;

                case "updateadapter":
                    UpdateAdapter();
                    break;

                case "processupload":
                    ProcessUpload();
                    break;

                case "mapsources":
                    MapEntitySources();
                    break;

                case "listcalcmeasures":
                    ListCalcMeasures();
                    break;

                case "deletecalcmeasures":
                    DeleteCalcMeasures();
                    break;

                case "listcolumnvalues":
                    ListColumnValues();
                    break;

                case "listtimecolumns":
                    ListTimeColumns();
                    break;

                case "listformulas":
                    ListFormulas();
                    break;

                case "addadvcalcmeasure":
                    AddAdvCalculatedMeasure();
                    break;

                case "editadvcalcmeasure":
                    EditAdvCalculatedMeasure();
                    break;

                case "getadvcalcmeasure":
                    GetAdvCalculatedMeasure();
                    break;

                // Folders
                case "listhierarchies":
                    ListHierarchies();
                    break;

                case "deletehierarchies":
                    DeleteHierarchies();
                    break;

                case "listlookups":
                    ListLookups();
                    break;

                case "deletelookups":
                    DeleteLookups();
                    break;

                case "listschemaobjects":
                    ListSchemaObjects();
                    break;

                case "updatefolders":
                    UpdateFolders();
                    break;

                // Roles and Security

                case "listroles":
                    ListGrantedRoles();
                    break;

                case "getattrperm":
                    GetAttributePermission();
                    break;

                case "updateattrperm":
                    UpdateAttributePermission();
                    break;

                case "testattrperm":
                    TestAttributePermission();
                    break;

                case "listmembers":
                    ListMembers();
                    break;

                case "gettableperm":
                    GetTablePermission();
                    break;

                case "updatetableperm":
                    UpdateTablePermission();
                    break;

                case "testtableperm":
                    TestTablePermission();
                    break;

                case "listtablecolumns":
                    ListTableColumns();
                    break;
            }
        }
    }

    /// <summary>
    /// Looks up the permission for one role and table and returns it as JSON inside a &lt;json&gt;
    /// CDATA block. When no permission exists, the serializer writes null.
    /// </summary>
    private void GetTablePermission()
    {
        string tableName = this.ClientObject.GetString("tablename");
        int roleId = this.ClientObject.GetInt("roleid");
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        UD.TableDataPermission perm = dpdef.Database.FindTablePermission(roleId, tableName);
        _resp = new AjaxResponse(ContentType.XML, this.ToJson(perm));
    }

    /// <summary>
    /// Runs TestTablePermission first, so an invalid row filter throws before the database's
    /// permission list is touched. The merge then works like this: an existing permission plus an
    /// empty client permission is removed; an existing one plus a non-empty client permission is
    /// overwritten through CopyFrom; no existing one plus a non-empty client permission is added;
    /// nothing plus empty does nothing.
    /// </summary>
    private void UpdateTablePermission()
    {
        this.TestTablePermission();

        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        UD.AnalysisDatabase db = dpdef.Database;

        UD.TableDataPermission clientPerm = Newtonsoft.Json.JsonConvert.DeserializeObject<UD.TableDataPermission>(this.ClientObject.GetString("perm"));
        UD.TableDataPermission perm = db.FindTablePermission(clientPerm.RoleId, clientPerm.TableName);

        if (perm != null)
        {
            if (clientPerm.IsEmpty())
            {
                db.TablePermissions.Remove(perm);
            }
            else
            {
                perm.CopyFrom(clientPerm);
            }
        }
        else if (!clientPerm.IsEmpty())
        {
            db.TablePermissions.Add(clientPerm);
        }

        // Matches on table name only, across all roles. "found" therefore stays true after one
        // role's permission is removed if another role still has one on the same table.
        bool found = db.TablePermissions.Find(p => p.TableName == clientPerm.TableName) != null;

        _resp = new AjaxResponse(ContentType.XML, string.Format("<found>{0}</found>", found));
    }

    /// <summary>
    /// Returns (role id, role name) pairs, which serialize as Item1 and Item2. The names are
    /// resolved one by one through DataPackageProcessor.LookupRoleName.
    /// </summary>
    private void ListGrantedRoles()
    {
        UD.DataPackageDefV2 def = this.CurrentPackageDef;
        int[] allRoles = def.Database.Roles.ToArray();
        UD.DataPackageProcessor dpp = new UD.DataPackageProcessor(HttpContext.Current);

        var roles = allRoles.Select(id => new Tuple<int, string>(id, dpp.LookupRoleName(id))).ToArray();
        _resp = new AjaxResponse(ContentType.XML, ToJson(roles));
    }
    /// <summary>
    /// Attribute permissions are keyed by role, dimension name and attribute name; the result is
    /// returned as JSON in the same &lt;json&gt; wrapper.
    /// </summary>
    private void GetAttributePermission()
    {
        string dimname = this.ClientObject.GetString("dimname");
        string attrname = this.ClientObject.GetString("attrname");
        int roleId = this.ClientObject.GetInt("roleid");
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        UD.AttributeDataPermission perm = dpdef.Database.FindAttributePermission(roleId, dimname, attrname);
        _resp = new AjaxResponse(ContentType.XML, this.ToJson(perm));
    }

    /// <summary>
    /// Same validate-then-merge pattern as UpdateTablePermission, keyed by role, dimension and
    /// attribute. The test runs first, so a member set the server rejects aborts the update.
    /// </summary>
    private void UpdateAttributePermission()
    {
        this.TestAttributePermission();

        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        UD.AnalysisDatabase db = dpdef.Database;

        UD.AttributeDataPermission clientPerm = Newtonsoft.Json.JsonConvert.DeserializeObject<UD.AttributeDataPermission>(this.ClientObject.GetString("perm"));        
        UD.AttributeDataPermission perm = db.FindAttributePermission(clientPerm.RoleId, clientPerm.DimensionName, clientPerm.AttributeName);

        if (perm != null)
        {
            if (clientPerm.IsEmpty())
            {
                db.AttributePermissions.Remove(perm);
            }
            else
            {
                perm.CopyFrom(clientPerm);
            }
        }
        else if (!clientPerm.IsEmpty())
        {
            db.AttributePermissions.Add(clientPerm);
        }

        // Matches on dimension and attribute only, so the flag reports whether any role still
        // restricts this attribute.
        bool found = db.AttributePermissions.Find(p => p.DimensionName == clientPerm.DimensionName && p.AttributeName == clientPerm.AttributeName) != null;

        _resp = new AjaxResponse(ContentType.XML, string.Format("<found>{0}</found>", found));
    }

    /// <summary>
    /// Picks the tabular or multidimensional admin settings from the database's TabularMode and
    /// fetches the query object for that data source from GlobalCache. It points the returned
    /// connection info at this package's database by setting InitialCatalog. Returns null when the
    /// cache has no query object.
    /// </summary>
    private RenmeDor.Adapter.StdInterface.IMdxQuery GetMdxQuery(out RenmeDor.Adapter.StdInterface.ConnectionInfo ci)
    {
        UD.AnalysisDatabase db = this.CurrentPackageDef.Database;
        UD.DataPackageConfig cfg = UD.DataPackageConfig.GetCurrent();
        UD.AnalysisAdmin aa = db.TabularMode ? cfg.TabularAdmin : cfg.AnalysisAdmin;
        var qy = RenmeDor.GlobalCache.Current.GetMdxQuery(aa.DataSourceId, out ci);

        if (qy != null)
        {
            ci.InitialCatalog = db.DatabaseName;
            return qy;
        }

        return null;
    }

    /// <summary>
    /// Wraps a set expression in an MDX query that puts the set on axis 0 of the package cube; the
    /// doubled braces produce literal braces. For set "X" and cube "Sales" the statement is SELECT
    /// {X} ON 0 FROM [Sales].
    /// </summary>
    string ComposeStatement(string set)
    {
        return string.Format("SELECT {{{0}}} ON 0 FROM [{1}]", set, this.CurrentPackageDef.Database.Cube.Name);
    }

    /// <summary>
    /// Proves each non-empty member expression (allowed set, denied set, default member) by running
    /// it as a query on the server. Any parse or member error is thrown to ProcessRequest. An
    /// entirely empty permission skips the server call and leaves _resp unset.
    /// </summary>
    private void TestAttributePermission()
    {
        UD.AttributeDataPermission clientPerm = Newtonsoft.Json.JsonConvert.DeserializeObject<UD.AttributeDataPermission>(this.ClientObject.GetString("perm"));
        if (!clientPerm.IsEmpty())
        {
            RenmeDor.Adapter.StdInterface.ConnectionInfo ci;
            RenmeDor.Adapter.StdInterface.IMdxQuery qy = this.GetMdxQuery(out ci);

            IDbConnection cn = qy.GetConnection(ci);
            try
            {
                cn.Open();

                if (!string.IsNullOrEmpty(clientPerm.AllowedMemberSet))
                {
                    qy.ExecuteCellSet(ComposeStatement(clientPerm.AllowedMemberSet), cn);
                }
                if (!string.IsNullOrEmpty(clientPerm.DeniedMemberSet))
                {
                    qy.ExecuteCellSet(ComposeStatement(clientPerm.DeniedMemberSet), cn);
                }
                if(!string.IsNullOrEmpty(clientPerm.DefaultMember))
                {
                    qy.ExecuteCellSet(ComposeStatement(clientPerm.DefaultMember), cn);
                }

                _resp = new AjaxResponse(ContentType.RAW);
            }
            finally
            {
                // Closes the connection whether or not one of the test queries threw.
                Utility.CloseConnection(cn);
            }
        }
    }
    /// <summary>
    /// Tests a row filter by running a DAX EVALUATE FILTER over the table. For table "Sales" and
    /// filter "[Qty] &gt; 0" the query is EVALUATE FILTER('Sales', [Qty] &gt; 0). The rows are not
    /// read; only success or an exception matters.
    /// </summary>
    private void TestTablePermission()
    {
        UD.TableDataPermission clientPerm = Newtonsoft.Json.JsonConvert.DeserializeObject<UD.TableDataPermission>(this.ClientObject.GetString("perm"));
        if (!clientPerm.IsEmpty())
        {
            RenmeDor.Adapter.StdInterface.ConnectionInfo ci;
            RenmeDor.Adapter.StdInterface.IMdxQuery qy = this.GetMdxQuery(out ci);

            IDbConnection cn = qy.GetConnection(ci);
            try
            {
                cn.Open();

                if (!string.IsNullOrEmpty(clientPerm.RowFilter))
                {
                    qy.ExecuteReader(string.Format("EVALUATE FILTER('{0}', {1})", clientPerm.TableName, clientPerm.RowFilter), cn);
                }

                _resp = new AjaxResponse(ContentType.RAW);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }
    }

    /// <summary>
    /// Lists at most the first 1000 members of one attribute hierarchy, as (caption, unique name)
    /// pairs. It takes the first member of each tuple on axis 0 and skips tuples without members.
    /// </summary>
    private void ListMembers()
    {
        string dimname = this.ClientObject.GetString("dimname");
        string attrname = this.ClientObject.GetString("attrname");

        RenmeDor.Adapter.StdInterface.ConnectionInfo ci;
        RenmeDor.Adapter.StdInterface.IMdxQuery qy = this.GetMdxQuery(out ci);

        IDbConnection cn = qy.GetConnection(ci);
        try
        {
            cn.Open();

            // The dimension and attribute names are placed inside brackets as they arrive, so the
            // client must send them without brackets.
            string statement = string.Format("SELECT HEAD([{0}].[{1}].MEMBERS, 1000) ON 0 FROM [{2}]", dimname, attrname, this.CurrentPackageDef.Database.Cube.Name);
            Microsoft.AnalysisServices.AdomdClient.CellSet cs = qy.ExecuteCellSet(statement, cn);

            List<Tuple<string, string>> list = new List<Tuple<string, string>>();
            foreach (Microsoft.AnalysisServices.AdomdClient.Tuple t in cs.Axes[0].Set.Tuples)
            {
                if (t.Members.Count > 0)
                {
                    Microsoft.AnalysisServices.AdomdClient.Member m = t.Members[0];
                    list.Add(new Tuple<string, string>(m.Caption, m.UniqueName));
                }
            }
            _resp = new AjaxResponse(ContentType.XML, this.ToJson(list));
        }
        finally
        {
            Utility.CloseConnection(cn);
        }
    }

    /// <summary>
    /// Builds the serializable cube and returns the attributes of the dimension whose name equals
    /// "tablename". When no dimension matches, no reply is set.
    /// </summary>
    private void ListTableColumns()
    {
        string n = this.ClientObject.GetString("tablename");
        var sc = this.CurrentPackageDef.CreateSerializableCube();
        RenmeDor.UniversalData.AnalysisServices.SerialDimension sd = sc.Dimensions.Find(d => d.Name == n);
        if (sd != null)
        {
            _resp = new AjaxResponse(ContentType.XML, this.ToJson(sd.Attributes));
        }
    }

    /// <summary>
    /// Puts JSON inside a CDATA section of a &lt;json&gt; element so it can travel in an XML-typed
    /// AjaxResponse. Every JSON reply in this handler goes through here.
    /// </summary>
    private string ToJson(object obj)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<json><![CDATA[");
        sb.Append(Newtonsoft.Json.JsonConvert.SerializeObject(obj));
        sb.Append("]]></json>");
        return sb.ToString();
    }
    /// <summary>
    /// Collects every object that can carry a display folder. Fact columns are listed only when
    /// visible and not marked for deletion, and they keep their own Type. Calculated measures and
    /// hierarchies are tagged with their ASObjectType.
    /// </summary>
    private void ListSchemaObjects()
    {
        UD.FactView fv = this.CurrentFactView;
        List<ObjectFolderSetting> al = new List<ObjectFolderSetting>();


        al.AddRange(from c in fv.Columns.FindAll(c => c.Visible && !c.MarkedForDelete) select ObjectFolderSetting.Get((int)c.Type, c.Name, c.DisplayFolder));
        al.AddRange(from cm in fv.CalculatedMeasures select ObjectFolderSetting.Get((int)UD.ASObjectType.CalculatedMeasure, cm.Name, cm.DisplayFolder));
        al.AddRange(from h in fv.Hierarchies select ObjectFolderSetting.Get((int)UD.ASObjectType.Hierarchy, h.Name, h.DisplayFolder));

        _resp = new AjaxResponse(ContentType.XML, ToJson(al));
    }

    /// <summary>
    /// The order of steps matters. First, every column, calculated measure and hierarchy whose
    /// whole DisplayFolder string equals a deleted folder name is moved to the root (empty folder).
    /// Next, the deleted nodes are given an empty folder and appended to the settings. Last, each
    /// setting is applied by type, so the settings decide the final placement. Names that match no
    /// object are ignored.
    /// </summary>
    private void UpdateFolders()
    {
        var fv = this.CurrentFactView;
        var deleted = JsonConvert.DeserializeObject<string[]>(this.ClientObject.GetString("deletedfolders"));

        fv.Columns.FindAll(a => !string.IsNullOrEmpty(a.DisplayFolder)).ForEach(a => { if (deleted.Contains(a.DisplayFolder)) a.DisplayFolder = ""; });
        fv.CalculatedMeasures.FindAll(a => !string.IsNullOrEmpty(a.DisplayFolder)).ForEach(a => { if (deleted.Contains(a.DisplayFolder)) a.DisplayFolder = ""; });
        fv.Hierarchies.FindAll(a => !string.IsNullOrEmpty(a.DisplayFolder)).ForEach(a => { if (deleted.Contains(a.DisplayFolder)) a.DisplayFolder = ""; });

        List<ObjectFolderSetting> settings = JsonConvert.DeserializeObject<List<ObjectFolderSetting>>(this.ClientObject.GetString("settings"));
        List<ObjectFolderSetting> deletedNodes = JsonConvert.DeserializeObject<List<ObjectFolderSetting>>(this.ClientObject.GetString("deletednodes"));

        // Deleted nodes are re-added as ordinary settings with an empty folder, so the loop below
        // resets them like any other move.
        deletedNodes.ForEach(a => { a.folder = ""; });
        settings.AddRange(deletedNodes);
        settings.ForEach(setting => 
        {
            // Lookup columns live in the fact view's column list like ordinary columns, so both
            // kinds resolve through FindColumn.
            if (setting.type == (int)UD.ASObjectType.Column || setting.type == (int)UD.ASObjectType.Lookup)
            {
                UD.Adapter.EntityColumn c = fv.FindColumn(setting.name);
                if (c != null)
                {
                    c.DisplayFolder = setting.folder;
                }
            }
            else if (setting.type == (int)UD.ASObjectType.CalculatedMeasure)
            {
                UD.CalculatedMeasure cm = fv.FindCalculatedMeasure(setting.name);
                if (cm != null)
                {
                    cm.DisplayFolder = setting.folder;
                }
            }
            else if (setting.type == (int)UD.ASObjectType.Hierarchy)
            {
                UD.HierarchySetting h = fv.FindHierarchy(setting.name);
                if (h != null)
                {
                    h.DisplayFolder = setting.folder;
                }
            }
        });

        _resp = new AjaxResponse(ContentType.RAW);
    }

    /// <summary>
    /// Lists user lookups: relationships that are not system objects and have at least one mapping.
    /// Each entry pairs the label "[source] - [destination]" with the alias of the first mapping's
    /// source column. DeleteLookups parses that label back.
    /// </summary>
    private void ListLookups()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        _resp = new AjaxResponse(ContentType.XML, ToJson(from r in this.CurrentFactView.Relationships.FindAll(a => !a.IsSystemObject && a.Mappings.Count > 0) 
            select Tuple.Create(string.Format("[{0}] - [{1}]", r.Source.Name, r.Destination.Name), r.Mappings[0].Source.Alias)));
    }

    /// <summary>
    /// Removes each named lookup whose columns are all unreferenced; a lookup with any referenced
    /// column is skipped silently. The reply reports whether at least one lookup was removed.
    /// </summary>
    private void DeleteLookups()
    {
        UD.FactView fv = this.CurrentFactView;
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null && fv != null)
        {
            bool changed = false;
            string[] names = this.ClientObject.GetStringArray("names");
            SqlConnection cn = dpdef.GetConnection();
            try
            {
                foreach (string compound in names)
                {
                    // Splits the label built by ListLookups. "[Sales] - [Region]" gives "[Sales"
                    // and "Region]", and the two Substring calls reduce these to "Sales" and
                    // "Region".
                    string[] tokens = compound.Split(new string[] { "] - [" }, StringSplitOptions.None);
                    string src = tokens[0].Substring(1); // remove [
                    string dest = tokens[1].Substring(0, tokens[1].Length - 1); // remove ]

                    UD.Adapter.EntityRelationship er = fv.Relationships.Find(a => a.Source.Name == src && a.Destination.Name == dest);

                    if (er != null)
                    {
                        if (!er.Columns.Exists(c => fv.IsColumnReferenced(c)))
                        {
                            // Walks from the last index down, so that removing an item from the
                            // list does not shift the indices still to be visited.
                            for (int i = er.Columns.Count - 1; i > -1; i--)
                            {
                                fv.RemoveColumn(er.Columns[i]);
                            }

                            if (cn.State != ConnectionState.Open)
                            {
                                cn.Open();
                            }
                            fv.Relationships.Remove(er);
                            changed = true;
                        }
                    }
                }
            }
            finally
            {
                Utility.CloseConnection(cn);
            }

            _resp = new AjaxResponse(ContentType.XML, string.Format("<changed>{0}</changed>", changed));
            return;
        }
        throw new Exception(Language.GetResource("Factview_error"));
    }

    /// <summary>
    /// Returns the fact view's hierarchy names as a JSON array.
    /// </summary>
    private void ListHierarchies()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        _resp = new AjaxResponse(ContentType.XML, ToJson(from h in this.CurrentFactView.Hierarchies select h.Name));
    }

    /// <summary>
    /// Names with no matching hierarchy are skipped, so a partly stale list from the client still
    /// removes the hierarchies that do exist.
    /// </summary>
    private void DeleteHierarchies()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string[] names = this.ClientObject.GetStringArray("names");
            foreach (string name in names)
            {
                UD.HierarchySetting hs = fv.FindHierarchy(name);
                if (hs != null)
                {
                    fv.Hierarchies.Remove(hs);
                }
            }
            _resp = new AjaxResponse(ContentType.RAW);
            return;
        }
        throw new Exception(Language.GetResource("Factview_error"));
    }

    /// <summary>
    /// Pairs each calculated measure's name with 1 when it is an AdvancedCalculatedMeasure and 0
    /// otherwise, so the client knows which editor to open.
    /// </summary>
    private void ListCalcMeasures()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        _resp = new AjaxResponse(ContentType.XML, ToJson(from m in this.CurrentFactView.CalculatedMeasures
                                                         select Tuple.Create(m.Name, (m is UD.AdvancedCalculatedMeasure) ? 1 : 0)));
    }

    /// <summary>
    /// Removes the named measures in order and throws on the first unknown name. Measures listed
    /// before that name have already been removed when the exception is raised.
    /// </summary>
    private void DeleteCalcMeasures()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string[] names = this.ClientObject.GetStringArray("names");
            foreach (string name in names)
            {
                UD.CalculatedMeasure m = fv.FindCalculatedMeasure(name);
                if (m == null) throw new Exception(string.Format(Language.GetResource("Cannot_find_{0}."), name));
                fv.CalculatedMeasures.Remove(m);
            }
            _resp = new AjaxResponse(ContentType.RAW);
            return;
        }
        throw new Exception(Language.GetResource("Factview_error"));
    }

    /// <summary>
    /// Returns up to 1000 distinct values of one column. In tabular mode the name has the form
    /// 'Table'[Column] and the entity is looked up by name. Otherwise the name is a fact view
    /// column. The column is found by FindColumn first, with FindColumnByName as a fallback.
    /// </summary>
    private void ListColumnValues()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            string name = this.ClientObject.GetString("column");

            UDAdap.GenericEntity entity;
            string column;

            if (dpdef.IsTabularMode)
            {
                // For "'Sales'[Amount]" the split on "'[" gives "'Sales" and "Amount]"; the
                // Substring calls strip the leading quote and the trailing bracket, giving entity
                // "Sales" and column "Amount".
                string[] tokens = name.Split(new string[] { "'[" }, StringSplitOptions.None);
                string entityName = tokens[0].Substring(1); // remove '
                column = tokens[1].Substring(0, tokens[1].Length - 1); // remove ]
                entity = dpdef.FindEntityByName(entityName);
            }
            else
            {
                column = name;
                entity = dpdef.FactView;
            }

            if (entity != null)
            {
                UDAdap.EntityColumn c = entity.FindColumn(column);
                if (c == null)
                {
                    c = entity.FindColumnByName(column);
                }
                if (c != null)
                {
                    entity.Connection = dpdef.GetConnection();
                    IDataReader reader = entity.SelectDistinct(c.Name, 1000);
                    try
                    {
                        List<object> list = new List<object>();
                        while (reader.Read())
                        {
                            list.Add(reader[0]);
                        }

                        _resp = new AjaxResponse(ContentType.XML, ToJson(list));
                    }
                    finally
                    {
                        // Closes both the reader and the connection that was attached to the
                        // entity just above.
                        Utility.CloseReaderAndConnection(reader, entity.Connection);
                    }
                }
                else throw new Exception(string.Format(Language.GetResource("Column_{0}_does_not_exist."), column));
            }
            else throw new Exception(Language.GetResource("Unable_to_locate_entity"));
        }
    }

    /// <summary>
    /// Returns the names of fact view columns with ContainsTimes set; these are candidates for
    /// time-based formulas.
    /// </summary>
    private void ListTimeColumns()
    {
        _resp = new AjaxResponse(ContentType.XML, ToJson(from a in this.CurrentFactView.Columns.FindAll(a => a.ContainsTimes) select a.Name));
    }

    /// <summary>
    /// Loads the formula library from "formulas.json" and returns (Id, Name, Category) for each
    /// formula in the "Time" group. It throws when the library or the group is missing, which it
    /// detects by _resp still being null.
    /// </summary>
    private void ListFormulas()
    {
        UD.FormulaLibrary lib = UD.FormulaLibrary.Load("formulas.json");
        if (lib != null)
        {
            UD.FormulaLibrary.Group g = lib["Time"];
            if (g != null)
            {
                _resp = new AjaxResponse(ContentType.XML, ToJson(from f in g.Formulas
                                                                 select Tuple.Create(f.Id, f.Name, f.Category)));
            }
        }

        if (_resp == null)
        {
            throw new Exception(Language.GetResource("Unable_to_load_library"));
        }
    }

    /// <summary>
    /// The name is run through GetSafeName before the uniqueness check, so the check covers the
    /// name that will actually be stored, against both columns and calculated measures. The measure
    /// body comes from the "json" property, but its Name is overwritten with the sanitized request
    /// name. An empty display folder defaults to the measure's own name.
    /// </summary>
    private void AddAdvCalculatedMeasure()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string name = SSASString.GetSafeName(this.ClientObject.GetString("name"));
            if (fv.FindColumn(name) != null || fv.FindCalculatedMeasure(name) != null)
            {
                throw new Exception(string.Format(Language.GetResource("{0}_already_exists."), name));
            }

            UD.AdvancedCalculatedMeasure acm = Newtonsoft.Json.JsonConvert.DeserializeObject<UD.AdvancedCalculatedMeasure>(this.ClientObject.GetString("json"));
            acm.Name = name;
            if (string.IsNullOrEmpty(acm.DisplayFolder)) acm.DisplayFolder = acm.Name;
            acm.DisplayFolder = SSASString.GetSafeName(acm.DisplayFolder);
            fv.CalculatedMeasures.Add(acm);

            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Replaces the measure at the same index, so its position in the list is kept. The new name
    /// and folder come from the JSON and are sanitized. When "orgname" matches nothing, nothing
    /// changes but the reply is still RAW.
    /// </summary>
    private void EditAdvCalculatedMeasure()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            UD.CalculatedMeasure m = fv.FindCalculatedMeasure(this.ClientObject.GetString("orgname"));
            if (m != null)
            {
                int index = fv.CalculatedMeasures.IndexOf(m);
                UD.CalculatedMeasure cm = Newtonsoft.Json.JsonConvert.DeserializeObject<UD.AdvancedCalculatedMeasure>(this.ClientObject.GetString("json"));
                cm.Name = SSASString.GetSafeName(cm.Name);
                cm.DisplayFolder = SSASString.GetSafeName(cm.DisplayFolder);
                fv.CalculatedMeasures[index] = cm;
            }
            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Returns the measure serialized as JSON, whether simple or advanced. The "does not exist"
    /// message here is not localized.
    /// </summary>
    private void GetAdvCalculatedMeasure()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string n = this.ClientObject.GetString("name");
            UD.CalculatedMeasure m = fv.FindCalculatedMeasure(n);
            if (m != null)
            {
                _resp = new AjaxResponse(ContentType.XML, ToJson(m));
            }
            else throw new Exception(string.Format("{0} does not exist.", n));
        }
    }

    /// <summary>
    /// Resolves the client's entity reference. The exact string "fact" means the fact view. A
    /// numeric string is a runtime index, giving null when no entity has it. Anything else is
    /// looked up by name. For example, "3" calls FindEntityByRuntimeIndex(3).
    /// </summary>
    private UDAdap.GenericEntity GetEntity(string entity)
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            if (entity.ToString().Equals("fact"))
            {
                return dpdef.FactView;
            }
            else
            {
                int index = -1;
                if (int.TryParse(entity, out index))
                {
                    UDAdap.DbEntity result = dpdef.FindEntityByRuntimeIndex(index);
                    if (result != null) return result;
                }
                else
                    return dpdef.FindEntityByName(entity);
            }
        }

        return null;
    }

    private UDAdap.GenericEntity GetEntity()
    {
        string entity = this.ClientObject.GetString("entity");
        return GetEntity(entity);
    }

    /// <summary>
    /// A null list in Application state counts as "not processing".
    /// </summary>
    private bool IsProcessing(int id)
    {
        List<int> list = ProcessingList;
        return (list != null) && list.Contains(id);
    }

    /// <summary>
    /// GetLocalSqlInfo runs before GetConnection, as in the other commands that read the package
    /// database. The row count is taken through the entity with that connection attached.
    /// </summary>
    private void GetRowCount()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            SqlConnection cn = null;
            DataPackageHandler.GetLocalSqlInfo(dpdef);
            try
            {
                cn = dpdef.GetConnection();
                UDAdap.GenericEntity entity = this.GetEntity();
                if(entity != null)
                {
                    entity.Connection = cn;
                    int count = entity.GetRowCount();
                    _resp = new AjaxResponse(ContentType.XML, string.Format("<rowcount>{0}</rowcount>", count));
                }
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }
    }

    /// <summary>
    /// Returns one page of rows as serialized XML. For the fact view, the connection is opened and
    /// the indexes checked before reading. An entity's cached page is reused unless the sort
    /// changed, the requested row range differs from the last one, or the cache is empty.
    /// </summary>
    private void LoadData()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            SqlConnection cn = null;
            SqlDataReader reader = null;
            DataPackageHandler.GetLocalSqlInfo(dpdef);
            try
            {
                cn = dpdef.GetConnection();
                UDAdap.GenericEntity entity = this.GetEntity();

                if (entity != null)
                {
                    bool isFact = (entity == dpdef.FactView);
                    if (isFact)
                    {
                        cn.Open();
                        dpdef.FactView.CheckIndexes(cn);
                    }

                    int begin = this.ClientObject.GetInt("begin");
                    int end = this.ClientObject.GetInt("end");
                    string sortBy = this.ClientObject.GetString("sortby");
                    string sortDir = this.ClientObject.GetString("sortdir");

                    // ChangeSorting is the first operand, so it runs on every call and applies the
                    // requested sort even when the cached page is reused.
                    if (entity.ChangeSorting(sortBy, sortDir) ||
                        entity.BeginRowNum != begin || entity.EndRowNum != end ||
                        string.IsNullOrEmpty(entity.CachedData)
                        )
                    {
                        entity.BeginRowNum = begin;
                        entity.EndRowNum = end;
                        entity.Connection = cn;

                        reader = entity.GetReader(true);

                        if (reader != null)
                        {
                            UD.ReaderSerializer sz = new UD.ReaderSerializer();
                            // Writes one header per column not marked for deletion. Hidden is
                            // reported only for fact view columns. Columns with value mappings are
                            // reported as String, because the mapped values replace the originals.
                            sz.OnSerializeColumns = new UD.SerializeColumns
                                ((StringBuilder sb) =>
                                    {
                                        foreach (UDAdap.EntityColumn c in entity.Columns)
                                        {
                                            if (c.MarkedForDelete) continue;
                                            string t = GetDataTypeStr(c, false);
                                            if (c.ValueMappings != null && c.ValueMappings.Count > 0)
                                            {
                                                t = "String";
                                            }
                                            sb.AppendFormat("<column name=\"{0}\" ishidden=\"{1}\" filtered=\"{2}\" sorting=\"{3}\" datatype=\"{4}\" isuser=\"{5}\" iseditable=\"{6}\" />",
                                                SecurityElement.Escape(c.Alias), (isFact ?
                                                    (!c.Visible ? "1" : "0")
                                                        : "0"),
                                                        (c.Filter != null ? "1" : "0"),
                                                        (c.UISortOrder == UD.Adapter.ColumnSortOrder.Asc ? "asc" : (c.UISortOrder == UD.Adapter.ColumnSortOrder.Desc ? "desc" : "none")),
                                                        t,
                                                        (c.IsUserDefined ? "1" : "0"),
                                                        (c.IsEditable ? "1" : "0"));
                                        }
                                    });
                            entity.CachedData = sz.Serialize(reader);
                        }
                        else
                        {
                            throw new Exception(Language.GetResource("Unable_to_load_data."));
                        }
                    }

                    // The reply is built from CachedData before that field is cleared for the fact
                    // view.
                    _resp = new AjaxResponse(ContentType.XML, entity.CachedData);

                    if (isFact)
                    {
                        // Clearing the fact view's cache makes its next request read the rows
                        // again, while other entities keep their cached page.
                        entity.CachedData = string.Empty;
                    }
                }
                else
                {
                    throw new Exception(Language.GetResource("Unable_to_locate_entity."));
                }
            }
            finally
            {
                Utility.CloseReaderAndConnection(reader, cn);
            }
        }
    }

    /// <summary>
    /// Builds a grid of column metadata. The four schema columns are name, entity, data type and
    /// folder, and the last three carry the entity's visibility flags. There is one row per column,
    /// skipping deleted columns and, outside the fact view, user-defined ones. Row attributes carry
    /// flags such as attribute, hidden, lookup, key and date.
    /// </summary>
    private void LoadSchema()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            bool isFact = (entity == this.CurrentFactView);

            StringBuilder sb = new StringBuilder();
            sb.Append("<dataset><schema>");
            sb.Append("<column name=\"Column Name\" />");
            sb.Append(string.Format("<column name=\"Entity\" ishidden=\"{0}\" />", entity.ColumnsVisibility.Entity ? 0 : 1));
            sb.Append(string.Format("<column name=\"Data Type\" ishidden=\"{0}\" />", entity.ColumnsVisibility.DataType ? 0 : 1));
            sb.Append(string.Format("<column name=\"Folder\" ishidden=\"{0}\" />", entity.ColumnsVisibility.DisplayFolder ? 0 : 1));
            sb.Append("</schema>");

            sb.Append("<data>");
            foreach (UDAdap.EntityColumn c in entity.Columns)
            {
                if (c.MarkedForDelete) continue;
                if (c.IsUserDefined && !isFact) continue;

                string dataType = c.DataType.Name;
                if (c.ValueMappings != null && c.ValueMappings.Count > 0)
                {
                    dataType = "String";
                }

                var r = entity.FindRelationshipByMappingSource(c);

                // The "times" attribute lists the calendar, fiscal, accounting and lunar flags in
                // that order; a column with only calendar and lunar enabled gives "1,0,0,1".
                // "datatype" is the raw .NET type name, while "datatypestr" is the untranslated
                // category from GetDataTypeStr.
                sb.AppendFormat("<row datatype=\"{0}\" datatypestr=\"{10}\" isattr=\"{1}\" ishidden=\"{2}\" islookup=\"{3}\" iskey=\"{4}\" isdate=\"{5}\" isuser=\"{6}\" times=\"{7}\" isnumber=\"{8}\" isconverted=\"{9}\" issysobj=\"{11}\">",
                    dataType, (c.Type == UDAdap.EntityColumnType.Attribute ? "1" : "0"), (isFact ?
                    (!c.Visible ? "1" : "0")
                        : "0"), (r != null && !r.IsSystemObject ? "1" : "0"), (c.Iskey ? "1" : "0"), (c.ContainsTimes ? "1" : "0"), (c.IsUserDefined ? "1" : "0"), string.Format("{0},{1},{2},{3}", (c.Calendar != null && c.Calendar.Enabled ? "1" : "0"), (c.Fiscal != null && c.Fiscal.Enabled ? "1" : "0"), (c.Accounting != null && c.Accounting.Enabled ? "1" : "0"), (c.Lunar != null && c.Lunar.Enabled ? "1" : "0")), (c.IsNumber ? "1" : "0"), (c.Conversion != null && c.Conversion.TargetDataType != UDAdap.ConversionTargetType.None ? "1" : "0"), GetDataTypeStr(c, false), (c.IsSystemObject ? "1" : "0"));

                sb.AppendFormat("<cell><![CDATA[{0}]]></cell>", c.Alias);
                // A column with no entity belongs to the custom fact SQL, so "Fact SQL" is shown
                // as its source.
                sb.AppendFormat("<cell><![CDATA[{0}]]></cell>", (c.Entity == null ? "Fact SQL" : c.Entity.Name));
                string dt = GetDataTypeStr(c);
                if (c.ValueMappings != null && c.ValueMappings.Count > 0)
                {
                    dt = "String";
                }
                sb.AppendFormat("<cell><![CDATA[{0}]]></cell>", dt);
                // Only the part before the first ';' is shown, so a DisplayFolder of
                // "Sales;Archive" shows as "Sales".
                string[] folders = c.DisplayFolder.Split(new char[] { ';' });
                sb.AppendFormat("<cell><![CDATA[{0}]]></cell>", folders[0]);

                sb.Append("</row>");
            }
            sb.Append("</data></dataset>");

            _resp = new AjaxResponse(ContentType.XML, sb.ToString());
        }
        else
        {
            throw new Exception(Language.GetResource("Unable_to_load_schema."));
        }
    }

    /// <summary>
    /// Maps a column onto one of four categories, checked in this order: integer, decimal (float or
    /// currency), date/time, and string for everything else. With translated set, the label goes
    /// through GetResource, which falls back to the key itself.
    /// </summary>
    private string GetDataTypeStr(UDAdap.EntityColumn column, bool translated = true)
    {
        if (column.IsInteger)
        {
            if (translated)
                return GetResource("Integer");

            return "Integer";
        }
        else if (column.IsFloatNumber || column.IsCurrencyNumber)
        {
            if (translated)
                return GetResource("Decimal");

            return "Decimal";
        }
        else if (column.IsDateTime)
        {
            if (translated)
                return GetResource("DateTime");

            return "DateTime";
        }

        if (translated)
            return GetResource("String");

        return "String";
    }

    /// <summary>
    /// Returns the entity list exactly as the package definition serializes it.
    /// </summary>
    private void ListEntities()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        if (dpdef != null)
        {
            _resp = new AjaxResponse(ContentType.XML, dpdef.SerializeEntities());
        }
        else
        {
            throw new Exception(Language.GetResource("Unable_to_load_entities."));
        }
    }

    /// <summary>
    /// Returns the cube schema exactly as the package definition serializes it.
    /// </summary>
    private void GetCubeSchema()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        if (dpdef != null)
        {
            _resp = new AjaxResponse(ContentType.XML, dpdef.SerializeCubeSchema());
        }
    }

    /// <summary>
    /// Sets Visible on each named column that exists and skips unknown names. It assigns no reply.
    /// </summary>
    private void SetColumnsVisibility()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            bool visible = this.ClientObject.GetBool("visible");

            string[] columns = this.ClientObject.GetStringArray("columns");
            foreach (string c in columns)
            {
                UDAdap.EntityColumn column = entity.FindColumn(c);
                if (column != null)
                    column.Visible = visible;
            }
        }
    }

    /// <summary>
    /// Checks every requested column before removing any, so one referenced column, or one still
    /// used by the fact view, aborts the request with nothing removed. The reply's refresh flag is
    /// 1 when at least one RemoveColumn call returned true.
    /// </summary>
    private void DeleteColumns()
    {
        bool refresh = false;
        var entity = this.GetEntity();
        var fv = this.CurrentFactView;
        var pkgdef = this.CurrentPackageDef;
        if (entity != null)
        {
            string[] columns = this.ClientObject.GetStringArray("columns");

            var toDelete = new List<UDAdap.EntityColumn>();
            foreach (string c in columns)
            {
                var column = entity.FindColumn(c);
                if (pkgdef.IsColumnReferenced(column))
                {
                    throw new Exception(string.Format(Language.GetResource("{0}_or_duplicate_is_referenced_by_other_settings_and_cannot_be_deleted."), c));
                }
                // A column of a source entity that still appears in the fact view must be removed
                // from the fact view first.
                if (!(entity is UD.FactView) && fv.FindColumn(column) != null)
                {
                    throw new Exception(string.Format(Language.GetResource("{0}_is_in_FactViewcomma_please_remove_this_column_from_FactView_first."), c));
                }
                if (column != null)
                    toDelete.Add(column);
            }

            foreach (var column in toDelete)
            {
                refresh |= entity.RemoveColumn(column);
            }

            _resp = new AjaxResponse(ContentType.XML, string.Format("<refresh>{0}</refresh>", (refresh ? 1 : 0)));
        }
    }

    /// <summary>
    /// A user-defined column is copied with its expression under a fresh unique alias. Any other
    /// column is first resolved to its Source, so duplicating a duplicate links the copy to the
    /// original column. The copy is inserted right after the resolved column.
    /// </summary>
    private void DuplicateColumn()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            UDAdap.EntityColumn column = entity.FindColumn(this.ClientObject.GetString("column"));
            if (column != null)
            {
                UDAdap.EntityColumn newColumn = null;
                if (column.IsUserDefined)
                {
                    string alias = entity.GetValidColumnAlias(column.Name);
                    newColumn = new UDAdap.EntityColumn(alias, column.DataType);
                    newColumn.Alias = alias;
                    newColumn.Entity = column.Entity;
                    newColumn.IsUserDefined = true;
                    newColumn.Expression = column.Expression;
                }
                else
                {
                    if (column.Source != null)
                    {
                        column = (UDAdap.EntityColumn)column.Source;
                    }
                    newColumn = new UDAdap.EntityColumn(column.Name, column.DataType);
                    newColumn.Entity = column.Entity;
                    newColumn.Source = column;
                    newColumn.Alias = entity.GetValidColumnAlias(column.Name);
                }

                entity.Columns.Insert(entity.Columns.IndexOf(column) + 1, newColumn);
                _resp = new AjaxResponse(ContentType.RAW);
            }
        }
    }

    /// <summary>
    /// Adds a new column to the fact view with the same name, type and owning entity as the chosen
    /// entity column. It refuses a name already present, and sets Dirty so that later steps know
    /// the fact view changed.
    /// </summary>
    private void AddColumnToFact()
    {
        UD.FactView fv = this.CurrentFactView;
        UDAdap.GenericEntity entity = this.GetEntity();

        if (fv != null && entity != null)
        {
            UDAdap.EntityColumn column = entity.FindColumn(this.ClientObject.GetString("column"));
            if (column != null)
            {
                if (fv.FindColumnByName(column.Name) != null)
                {
                    throw new Exception(string.Format(Language.GetResource("Column_{0}_already_exists_in_FactView."), column.Name));
                }

                UDAdap.EntityColumn newCol = new UDAdap.EntityColumn(column.Name, column.DataType);
                newCol.Entity = column.Entity;

                fv.Columns.Add(newCol);
                fv.Dirty = true;
                _resp = new AjaxResponse(ContentType.RAW);
            }
        }
    }

    /// <summary>
    /// Renaming changes only the Alias. The new name is checked before the old column is looked up,
    /// so a clash throws even when the old name is unknown.
    /// </summary>
    private void RenameColumn()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            string newName = this.ClientObject.GetString("newValue");
            if (entity.FindColumn(newName) != null)
            {
                throw new Exception(string.Format(Language.GetResource("Column_{0}_already_exists."), newName));
            }

            UDAdap.EntityColumn column = entity.FindColumn(this.ClientObject.GetString("oldValue"));
            if (column != null)
            {
                column.Alias = newName;
                _resp = new AjaxResponse(ContentType.RAW);
            }
        }
    }

    /// <summary>
    /// The code "m" selects Measure and any other value selects Attribute. A non-numeric column
    /// turned into a measure gets Count aggregation, since its values cannot be summed. The RAW
    /// reply is sent even when the entity is not found.
    /// </summary>
    private void SetColumnType()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            UDAdap.EntityColumnType setting = "m" == this.ClientObject.GetString("newtype") ? UDAdap.EntityColumnType.Measure : UDAdap.EntityColumnType.Attribute;
            string[] columns = this.ClientObject.GetStringArray("columns");

            foreach (string c in columns)
            {
                UDAdap.EntityColumn column = entity.FindColumn(c);
                if (column != null)
                {
                    column.Type = setting;
                    if (column.Type == UDAdap.EntityColumnType.Measure && !column.IsNumber)
                    {
                        column.Aggregation = UDAdap.ColumnAggregation.Count;
                    }
                }
            }
        }

        _resp = new AjaxResponse(ContentType.RAW);
    }

    /// <summary>
    /// Sets or clears the key flag on each named column and skips unknown names. It assigns no
    /// reply.
    /// </summary>
    private void SetKey()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            bool setting = this.ClientObject.GetBool("status");
            string[] columns = this.ClientObject.GetStringArray("columns");

            foreach (string c in columns)
            {
                UDAdap.EntityColumn column = entity.FindColumn(c);
                if (column != null)
                {
                    column.Iskey = setting;
                }
            }
        }
    }

    /// <summary>
    /// Calls DisableTimes on each named fact view column that exists, so those columns stop
    /// generating time attributes.
    /// </summary>
    private void ClearDate()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string[] columns = this.ClientObject.GetStringArray("columns");

            foreach (string c in columns)
            {
                UDAdap.EntityColumn column = fv.FindColumn(c);
                if (column != null)
                {
                    column.DisableTimes();
                }
            }

            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// The optional parameters let the import callbacks in RefreshData pass the package objects
    /// they captured, in place of reading them through the session properties. Local SQL info is
    /// loaded only when no definition was passed in. The method first cleans up orphans and
    /// entities, then renames the temporary database if the package was renamed, pushes name
    /// changes to the server, clears the original-name markers and finally saves the package
    /// record.
    /// </summary>
    private void Save(DL.DataPackage p = null, UD.DataPackageDefV2 def = null, UD.DataPackageConfig config = null)
    {
        DL.DataPackage dp = p != null ? p : this.CurrentPackage;
        UD.DataPackageDefV2 dpdef = def != null ? def : this.CurrentPackageDef;
        UD.DataPackageConfig cfg = config != null ? config : UD.DataPackageConfig.GetCurrent();


        if (dp != null)
        {
            OleDbConnection _cn = GOC.GetConnection();
            SqlConnection cn = dpdef.GetConnection();
            try
            {
                if (def == null)
                {
                    DataPackageHandler.GetLocalSqlInfo(dpdef);
                }

                dpdef.CleanupOrphans(cn);
                dpdef.CleanupEntities(cn);

                // A rename is detected by comparing OriginalName with Name case-insensitively;
                // OriginalName is set by UpdatePackageProps. For user "user1" and package "Q1
                // Sales", the format gives "user1_Q1 Sales", and after GetSafeName the Replace
                // turns remaining spaces into underscores.
                if (!string.IsNullOrEmpty(dp.OriginalName) && dp.OriginalName.ToLower() != dp.Name.ToLower())
                {
                    string newName = SSASString.GetSafeName(string.Format("{0}_{1}", this.CurrentSession.Profile.UserName, dp.Name), "_").Replace(" ", "_");

                    dpdef.RenameTempDatabase(newName);
                }

                UD.AnalysisDatabase.ApplyNameChanges(UD.DataPackageWorker.GetServerName(_cn, cfg.GetSSASAdmin(dpdef.IsTabularMode).DataSourceId), dpdef.Database);

                // These markers are cleared only after the server rename, so the next property
                // edit records the new names as the originals.
                dp.OriginalName = string.Empty;
                dpdef.Database.OriginalName = string.Empty;
                (dpdef.Database.Cube).OriginalName = string.Empty;
                dpdef.NewCopied = false;

                dp.Connection = _cn;
                dp.Save();
                _resp = new AjaxResponse(ContentType.RAW);
            }
            finally
            {
                Utility.CloseConnection(_cn);
                Utility.CloseConnection(cn);
            }
        }
    }

    /// <summary>
    /// Copies the current package under a new name into a new repository record. The new id is the
    /// hash code of a fresh GUID string. The copy gets new dates, is marked unprocessed and newly
    /// copied, and gets a local database name derived from the user name and the new package name.
    /// The data is then copied from the old temporary database to the new one.
    /// </summary>
    private void SaveAs()
    {
        DL.DataPackage dp = this.CurrentPackage;
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        if (dp != null && dpdef != null)
        {
            OleDbConnection cn = GOC.GetConnection();
            try
            {
                string uniqueName = this.ClientObject.GetString("name");

                if (dp.IsNameExists(uniqueName))
                {
                    throw new Exception(string.Format(Language.GetResource("DataPackage_{0}_already_exists."), uniqueName));
                }

                dp.Id = Guid.NewGuid().ToString().GetHashCode();
                dp.Name = uniqueName;
                dp.LastModifiedDate = dp.CreateDate = DateTime.Now;
                dp.LastProcessed = DateTime.MaxValue;
                dpdef.NewCopied = true;
                dpdef.NewlyImported = false;

                // The old database name must be read before LocalDbName is overwritten, because
                // CopyTempDatabase needs both names.
                string oldDbName = dpdef.LocalDbName;
                dpdef.LocalDbName = SSASString.GetSafeName(string.Format("{0}_{1}", this.CurrentSession.Profile.UserName, dp.Name), "_").Replace(" ", "_");
                dpdef.Database.Name = dp.Name;
                (dpdef.Database.Cube).Name = dp.Name;

                dpdef.Processed = false;

                dp.Insert();

                UserSession.Current.UsedPkgName.Add(dp.Name, null);

                DataPackageHandler.GetLocalSqlInfo(dpdef);
                dpdef.CopyTempDatabase(oldDbName, dpdef.LocalDbName);

                _resp = new AjaxResponse(ContentType.XML, string.Format("<saveas><id>{0}</id></saveas>", dp.Id));
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }
    }

    /// <summary>
    /// Creates a hierarchy from fact view columns. The levels keep the order the client sent. A
    /// missing level column throws before the hierarchy is added, so a failed request leaves the
    /// fact view unchanged.
    /// </summary>
    private void NewHierarchy()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string n = SSASString.GetSafeName(this.ClientObject.GetString("name"));
            if (fv.FindHierarchy(n) != null) throw new Exception(string.Format(Language.GetResource("Hierarchy_{0}_already_exists."), n));

            UD.HierarchySetting hs = new UD.HierarchySetting();
            hs.Name = n;
            hs.DisplayFolder = SSASString.GetSafeName(this.ClientObject.GetString("dispfolder"));
            hs.IsGeography = this.ClientObject.GetBool("isgeo");
            string[] levels = this.ClientObject.GetStringArray("levels");
            foreach (string l in levels)
            {
                UDAdap.EntityColumn levelColumn = fv.FindColumn(l);
                if (levelColumn == null) throw new Exception(string.Format(Language.GetResource("Column_{0}_does_not_exist."), l));
                hs.LevelColumns.Add(levelColumn);
            }

            fv.Hierarchies.Add(hs);
            _resp = new AjaxResponse(ContentType.RAW);
        }
        else throw new Exception(Language.GetResource("Factview_error"));
    }

    /// <summary>
    /// Rewrites the hierarchy's name, folder, geography flag and level list in place. When the name
    /// changed, the address processor's folder for that hierarchy, named
    /// "&lt;database&gt;__&lt;hierarchy&gt;", is moved as well. Renaming "Geo" to "Region" in
    /// database "SalesDB" moves SalesDB__Geo to SalesDB__Region.
    /// </summary>
    private void UpdateHierarchy()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string old = this.ClientObject.GetString("oldname");
            string n = SSASString.GetSafeName(this.ClientObject.GetString("name"));

            UD.HierarchySetting hs = fv.FindHierarchy(old);
            if (hs == null) throw new Exception(string.Format(Language.GetResource("Cannot_find_{0}."), old));

            hs.Name = n;
            hs.DisplayFolder = SSASString.GetSafeName(this.ClientObject.GetString("dispfolder"));
            hs.IsGeography = this.ClientObject.GetBool("isgeo");
            hs.LevelColumns.Clear();
            string[] levels = this.ClientObject.GetStringArray("levels");
            foreach (string l in levels)
            {
                UDAdap.EntityColumn levelColumn = fv.FindColumn(l);
                if (levelColumn == null) throw new Exception(string.Format(Language.GetResource("Column_{0}_does_not_exist."), l));
                hs.LevelColumns.Add(levelColumn);
            }

            if (n != old)
            {
                string folder = HttpContext.Current.Server.MapPath(UD.AddressProcessor.Config["Directory"]);
                string dbName = CurrentPackageDef.Database.DatabaseName;
                string oldPath = Path.Combine(folder, dbName + "__" + old);
                if (Directory.Exists(oldPath))
                {
                    string newPath = Path.Combine(folder, dbName + "__" + n);
                    Directory.Move(oldPath, newPath);
                }
            }

            _resp = new AjaxResponse(ContentType.RAW);
        }
        else throw new Exception(Language.GetResource("Factview_error"));
    }

    /// <summary>
    /// Unlike DeleteHierarchies, this throws a localized "Cannot_find" error for an unknown name.
    /// </summary>
    private void DeleteHierarchy()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string n = this.ClientObject.GetString("name");

            UD.HierarchySetting hs = fv.FindHierarchy(n);
            if (hs == null) throw new Exception(string.Format(Language.GetResource("Cannot_find_{0}."), n));

            fv.Hierarchies.Remove(hs);

            _resp = new AjaxResponse(ContentType.RAW);
        }
        else throw new Exception(Language.GetResource("Factview_error"));
    }

    /// <summary>
    /// Starts address processing for one fact column. With geocode set, the processor runs with the
    /// language, the component flags and the reprocess option. Otherwise it builds the hierarchy
    /// from the client's level list. No reply is assigned here; the client polls
    /// GetAddressProcessingStatus.
    /// </summary>
    private void ProcessAddress()
    {
        UD.FactView fv = this.CurrentFactView;
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        string name = SSASString.GetSafeName(this.ClientObject.GetString("name"));
        string source = SSASString.GetSafeName(this.ClientObject.GetString("column"));
        string language = (this.ClientObject.GetString("language"));
        bool reprocess = this.ClientObject.GetBool("reprocess");
        bool geocode = this.ClientObject.GetBool("geocode");
        // One flag per address component the client asked the geocoder to extract.
        Dictionary<string, bool> find = new Dictionary<string, bool>(){
            { "country", this.ClientObject.GetBool("country") },
            { "state", this.ClientObject.GetBool("state") },
            { "county", this.ClientObject.GetBool("county") },
            { "city", this.ClientObject.GetBool("city") },
            { "neighborhood", this.ClientObject.GetBool("neighborhood") },
            { "street", this.ClientObject.GetBool("street") },
            { "postalCode", this.ClientObject.GetBool("postalCode") },
            { "streetNumber", this.ClientObject.GetBool("streetNumber") }
        };

        if (fv != null && dpdef != null)
        {
            UDAdap.GenericEntity fact = GetEntity("fact");
            string[] levels = this.ClientObject.GetStringArray("levels");

            UD.AddressProcessor ap = new UD.AddressProcessor(HttpContext.Current);
            ap.DPDef = dpdef;
            ap.CurrentFactView = fv;
            ap.FactEntity = fact;
            ap.Language = Language;
            if (geocode)
                ap.Run(name, source, language, find, reprocess);
            else
                ap.RunWithoutGeocode(name, levels);
        }
    }

    /// <summary>
    /// Done is 0 while the package id is in the processing list and 1 otherwise. The message comes
    /// from the address processor's status for the same id.
    /// </summary>
    private void GetAddressProcessingStatus()
    {
        string status = string.Empty;

        status = string.Format("<Processor><Done>{0}</Done><Msg><![CDATA[{1}]]></Msg></Processor>", (IsProcessing(int.Parse(this.DataPackageId)) ? "0" : "1"), new UD.AddressProcessor(HttpContext.Current).GetProcessingStatus(int.Parse(this.DataPackageId)));
        _resp = new AjaxResponse(ContentType.XML, status);
    }

    /// <summary>
    /// While processing is running, the message is empty. Once done, it carries the definition's
    /// LastErrorMessage, which is empty when processing succeeded.
    /// </summary>
    private void GetProcessingStatus()
    {
        string status = string.Empty;
        string template = "<Processor><Done>{0}</Done><Msg><![CDATA[{1}]]></Msg></Processor>";
        if (IsProcessing(int.Parse(DataPackageId)))
        {
            status = string.Format(template, "0", "");
        }
        else
        {
            status = string.Format(template, "1", (CurrentPackageDef as UD.DataPackageDef).LastErrorMessage);
        }
        _resp = new AjaxResponse(ContentType.XML, status);
    }

    /// <summary>
    /// Applies the package properties form. Original names are recorded once, before any rename, so
    /// that Save can detect renames. Dimension type, data filter, date language and tabular mode
    /// are applied before the name checks, so they stay set even when a name conflict is reported.
    /// Conflicts are collected into one message and returned as an XML ServerException without
    /// throwing.
    /// </summary>
    private void UpdatePackageProps()
    {
        DL.DataPackage dp = this.CurrentPackage;
        UD.DataPackageDef pd = (UD.DataPackageDef)(this.CurrentPackageDef);

        if (string.IsNullOrEmpty(dp.OriginalName))
        {
            dp.OriginalName = dp.Name;
        }
        if (string.IsNullOrEmpty(pd.Database.OriginalName))
        {
            pd.Database.OriginalName = pd.Database.Name;
        }
        if (string.IsNullOrEmpty(pd.Database.Cube.OriginalName))
        {
            pd.Database.Cube.OriginalName = pd.Database.Cube.Name;
        }

        pd.Database.DefaultDimensionType = (UD.ASDimensionType)Enum.Parse(typeof(UD.ASDimensionType), this.ClientObject.GetString("dimtype"));
        pd.ProcessAllData = !this.ClientObject.GetBool("filtered");
        pd.DateLanguage = this.ClientObject.GetInt("datelang");
        pd.IsTabularMode = this.ClientObject.GetBool("tabularMode");

        OleDbConnection cn = GOC.GetConnection();
        StringBuilder sb = new StringBuilder();
        try
        {
            bool nameConflicted = false;
            string newName = this.ClientObject.GetString("name");
            // A clash counts only when the new name differs, case-insensitively, from both the
            // current and the original name and another package already uses it.
            if (!newName.ToLower().Equals(dp.Name.ToLower()) && !newName.ToLower().Equals(dp.OriginalName.ToLower()) && dp.IsNameExists(newName))
            {
                nameConflicted = true;
                sb.AppendLine(string.Format(Language.GetResource("{0}_already_exists."), newName));
            }

            bool dbNameConflicted = false;
            string newDbName = SSASString.GetSafeName(this.ClientObject.GetString("database"));
            string newCubeName = SSASString.GetSafeName(this.ClientObject.GetString("cube"));

            UD.AnalysisDatabase dpdbdef = new UD.AnalysisDatabase();
            // The server check uses GetValidDatabaseName, so it tests the name the database would
            // actually get.
            if (!newDbName.ToLower().Equals(pd.Database.Name.ToLower())
                && !newDbName.ToLower().Equals(pd.Database.OriginalName.ToLower())
                && UD.AnalysisDatabase.Exists(UD.DataPackageWorker.GetServerName(cn, UD.DataPackageConfig.GetCurrent().GetSSASAdmin(pd.IsTabularMode).DataSourceId), pd.Database.GetValidDatabaseName(newDbName))
            )
            {
                dbNameConflicted = true;
                sb.AppendLine(string.Format(Language.GetResource("Database_{0}_already_exists."), newDbName));
            }

            if (!nameConflicted && !dbNameConflicted)
            {
                // Until the package is processed, a database or cube name that still equals the
                // package name, and that the client left unchanged, follows the package rename.
                // For package "Sales" with database "Sales", sending name "Revenue" and database
                // "Sales" sets the database to "Revenue".
                if (!pd.Processed)
                {
                    if (pd.Database.Name.Equals(dp.Name) && pd.Database.Name.Equals(newDbName))
                    {
                        pd.Database.Name = newName;
                    }
                    else
                    {
                        pd.Database.Name = newDbName;
                    }
                    if (pd.Database.Cube.Name.Equals(dp.Name) && pd.Database.Cube.Name.Equals(newCubeName))
                    {
                        pd.Database.Cube.Name = newName;
                    }
                    else
                    {
                        pd.Database.Cube.Name = newCubeName;
                    }
                }
                else
                {
                    pd.Database.Name = newDbName;
                    pd.Database.Cube.Name = newCubeName;
                }

                dp.Name = newName;
                dp.Description = this.ClientObject.GetString("desc");
                _resp = new AjaxResponse(ContentType.RAW);

                // The "save" flag persists the package right away through Save, which also carries
                // out the rename on the server.
                if (this.ClientObject.GetBool("save"))
                {
                    Save();
                }
            }
            else
            {
                _resp = new AjaxResponse(ContentType.XML, this.Serialize(new ServerException(sb.ToString())));
            }
        }
        finally
        {
            Utility.CloseConnection(cn);
        }
    }

    /// <summary>
    /// Edits a fact attribute. The clash check is skipped when only the letter case changes. Key
    /// and name columns are set only when they name a column other than this one; otherwise they
    /// are cleared. The reply returns the old and new alias so the client can update its
    /// references.
    /// </summary>
    private void SetAttribute()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string oldName = this.ClientObject.GetString("column");
            string name = this.ClientObject.GetString("name");
            if (oldName.ToLower() != name.ToLower() && fv.FindColumn(name) != null)
            {
                throw new Exception(string.Format(Language.GetResource("Column_[{0}]_already_exists."), name));
            }
            UDAdap.EntityColumn column = fv.FindColumn(oldName);
            if (column == null) throw new Exception(Language.GetResource("Unable_to_find_column."));

            string keyColumn = this.ClientObject.GetString("keycolumn");
            string nameColumn = this.ClientObject.GetString("namecolumn");

            if (!string.IsNullOrEmpty(keyColumn) && keyColumn != column.Alias)
            {
                column.KeyColumn = fv.FindColumn(keyColumn);
            }
            else
            {
                column.KeyColumn = null;
            }

            if (!string.IsNullOrEmpty(nameColumn) && nameColumn != column.Alias)
            {
                column.NameColumn = fv.FindColumn(nameColumn);
            }
            else
            {
                column.NameColumn = null;
            }


            string orgAlias = column.Alias;
            column.Alias = SSASString.GetSafeName(name);
            column.DisplayFolder = SSASString.GetSafeName(this.ClientObject.GetString("dispfolder"));
            column.AttributeType = (UDAdap.ColumnAttributeType)Enum.Parse(typeof(UDAdap.ColumnAttributeType), this.ClientObject.GetString("attrtype"));

            _resp = new AjaxResponse(ContentType.XML, string.Format("<alias original=\"{0}\">{1}</alias>", orgAlias, column.Alias));
        }
    }

    /// <summary>
    /// Edits a fact measure's alias, aggregation, folder and format, with the same clash rule as
    /// SetAttribute. The reply returns the old and new alias.
    /// </summary>
    private void SetMeasure()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string orgName = this.ClientObject.GetString("column");
            string name = this.ClientObject.GetString("name");
            if (orgName.ToLower() != name.ToLower() && fv.FindColumn(name) != null)
            {
                throw new Exception(string.Format(Language.GetResource("Column_[{0}]_already_exists."), name));
            }

            UDAdap.EntityColumn column = fv.FindColumn(this.ClientObject.GetString("column"));
            if (column == null) throw new Exception(Language.GetResource("Unable_to_find_column."));
            string orgAlias = column.Alias;
            column.Alias = SSASString.GetSafeName(this.ClientObject.GetString("name"));
            column.Aggregation = (UDAdap.ColumnAggregation)Enum.Parse(typeof(UDAdap.ColumnAggregation), this.ClientObject.GetString("aggr"));
            column.DisplayFolder = SSASString.GetSafeName(this.ClientObject.GetString("dispfolder"));
            column.DefaultFormats = this.ClientObject.GetBool("isdefault");
            column.FormatString = this.ClientObject.GetString("format");

            _resp = new AjaxResponse(ContentType.XML, string.Format("<alias original=\"{0}\">{1}</alias>", orgAlias, column.Alias));
        }
    }

    /// <summary>
    /// Replaces the column's related columns with the named fact columns, in the order given.
    /// Unknown names are skipped.
    /// </summary>
    private void UpdateMemProps()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string name = this.ClientObject.GetString("column");
            UDAdap.EntityColumn c1 = fv.FindColumn(name);
            if (c1 == null) throw new Exception(Language.GetResource("Unable_to_find_column."));

            string[] propList = this.ClientObject.GetStringArray("columns");
            c1.RelatedColumns.Clear();
            foreach (string property in propList)
            {
                UDAdap.EntityColumn c2 = fv.FindColumn(property);
                if (c2 != null)
                {
                    c1.RelatedColumns.Add(c2);
                }
            }
            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// The name is sanitized before it is checked against both columns and calculated measures. The
    /// folder is sanitized too; an empty folder is not replaced with a default here.
    /// </summary>
    private void AddCalculatedMeasure()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string name = SSASString.GetSafeName(this.ClientObject.GetString("name"));
            if (fv.FindColumn(name) != null || fv.FindCalculatedMeasure(name) != null)
            {
                throw new Exception(string.Format(Language.GetResource("{0}_already_exists."), name));
            }

            UD.CalculatedMeasure m = new UD.CalculatedMeasure();
            m.Name = name;
            m.Expression = this.ClientObject.GetString("expr");
            m.DefaultFormats = this.ClientObject.GetBool("isdefault");
            m.FormatString = this.ClientObject.GetString("format");
            m.DisplayFolder = SSASString.GetSafeName(this.ClientObject.GetString("dispfolder"));
            fv.CalculatedMeasures.Add(m);

            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Updates the simple measure in place with the sanitized new name, expression, format and
    /// folder.
    /// </summary>
    private void EditCalculatedMeasure()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            UD.CalculatedMeasure m = fv.FindCalculatedMeasure(this.ClientObject.GetString("orgname"));

            m.Name = SSASString.GetSafeName(this.ClientObject.GetString("name"));
            m.Expression = this.ClientObject.GetString("expr");
            m.DefaultFormats = this.ClientObject.GetBool("isdefault");
            m.FormatString = this.ClientObject.GetString("format");
            m.DisplayFolder = SSASString.GetSafeName(this.ClientObject.GetString("dispfolder"));

            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Throws a localized "Cannot_find" error when the name is unknown, so the client learns the
    /// delete failed.
    /// </summary>
    private void DeleteCalculatedMeasure()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string name = this.ClientObject.GetString("name");
            UD.CalculatedMeasure m = fv.FindCalculatedMeasure(name);
            if (m == null) throw new Exception(string.Format(Language.GetResource("Cannot_find_{0}."), name));
            fv.CalculatedMeasures.Remove(m);

            _resp = new AjaxResponse(ContentType.RAW);
        }
        else throw new Exception(Language.GetResource("Factview_error"));
    }

    /// <summary>
    /// An entity linked to the fact view by a relationship cannot be deleted. Otherwise it is only
    /// flagged with MarkedForDelete here.
    /// </summary>
    private void DeleteEntity()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            UDAdap.DbEntity t = dpdef.FindEntityByRuntimeIndex(this.ClientObject.GetInt("entity"));
            if (t != null)
            {
                UD.FactView fv = this.CurrentFactView;

                if (fv.FindRelationship(t) != null)
                {
                    throw new Exception(string.Format(Language.GetResource("{0}_has_been_linked_to_other_column_and_cannot_be_deleted."), t.Name));
                }

                t.MarkedForDelete = true;
                _resp = new AjaxResponse(ContentType.RAW);
            }
        }
    }

    /// <summary>
    /// Writes the entity's rows to a CSV file in the temporary folder, named after the session id,
    /// so each download replaces the session's previous file. The header row holds the bare field
    /// names and every value is wrapped in double quotes. The reply gives the file name for the
    /// client to fetch.
    /// </summary>
    private void DownloadData()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            UDAdap.DbEntity t = dpdef.FindEntityByRuntimeIndex(this.ClientObject.GetInt("entity"));
            if (t != null)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    using (SqlDataReader dr = t.GetReader(false))
                    {
                        if (dr != null)
                        {
                            int fieldCount = dr.FieldCount;

                            List<string> headerList = Enumerable.Range(0, fieldCount).Select(i => dr.GetName(i)).ToList();

                            sb.Append(String.Join(",", headerList));
                            sb.AppendLine();

                            while (dr.Read())
                            {
                                List<string> valueList = Enumerable.Range(0, fieldCount).Select(i => dr.GetValue(i)).Select(v => string.Format("\"{0}\"", v)).ToList();
                                sb.Append(String.Join(",", valueList));
                                sb.AppendLine();
                            }

                            string tempFileName = string.Format("{0}.{1}", Session.SessionID, "csv");
                            File.WriteAllText(HttpContext.Current.Server.MapPath("~/temporary/" + tempFileName), sb.ToString());
                            _resp = new AjaxResponse(ContentType.XML, string.Format("<csv>{0}</csv>", tempFileName));
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }

    /// <summary>
    /// Makes the chosen entity the fact source. The fact view is cleared and refilled with that
    /// entity's columns. The primary flag is then cleared on every entity of every adapter group
    /// and set only on the chosen one, which also becomes PrimaryEntity.
    /// </summary>
    private void SetFact()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            UDAdap.DbEntity t = dpdef.FindEntityByRuntimeIndex(this.ClientObject.GetInt("entity"));
            if (t != null)
            {
                UD.FactView fv = this.CurrentFactView;
                fv.Clear();

                fv.CopyColumns(t);

                _resp = new AjaxResponse(ContentType.RAW);
                foreach (UD.AdapterGroup ag in dpdef.Adapters)
                {
                    foreach (UDAdap.DbEntity e in ag.Entities)
                    {
                        e.IsPrimary = false;
                    }
                }
                t.IsPrimary = true;

                dpdef.PrimaryEntity = t;
            }
        }
    }

    /// <summary>
    /// The custom fact SQL must pass SQLSafe.IsSafe with both flags set before the fact view
    /// applies it.
    /// </summary>
    private void SetFactSql()
    {
        string sql = this.ClientObject.GetString("sql");

        if (!UDAdap.SQLSafe.IsSafe(sql, true, true))
        {
            throw new Exception(Language.GetResource("InvalidExpression"));
        }

        UD.FactView fv = this.CurrentFactView;

        if (fv != null)
        {
            fv.ApplyFactSql(sql);
            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Adds a computed fact column. The sanitized name must be unique and pass SQLSafe.IsSafe with
    /// both flags off; the expression must pass with both flags on. The expression is evaluated to
    /// find the column's type. The column is added and the fact view validated, and on failure the
    /// column is removed again so the fact view is left as it was. Every failure reports
    /// InvalidExpression, except the name checks.
    /// </summary>
    private void AddUserColumn()
    {
        UD.FactView fv = this.CurrentFactView;
        UD.DataPackageDefV2 pd = this.CurrentPackageDef;
        if (fv != null && pd != null)
        {
            string c = SSASString.GetSafeName(this.ClientObject.GetString("name"));
            if (fv.FindColumn(c) != null)
            {
                throw new Exception(string.Format(Language.GetResource("Column_{0}_already_exists."), c));
            }

            string expr = this.ClientObject.GetString("expr");
            if (!UDAdap.SQLSafe.IsSafe(c, false, false))
            {
                throw new Exception(Language.GetResource("InvalidColumnName"));
            }

            if (!UDAdap.SQLSafe.IsSafe(expr, true, true))
            {
                throw new Exception(Language.GetResource("InvalidExpression"));
            }

            Type dataType = null;

            try
            {
                dataType = fv.EvaluateUserExpression(c, expr);
            }
            catch
            {
                throw new Exception(Language.GetResource("InvalidExpression"));
            }

            UD.Adapter.EntityColumn column = new UD.Adapter.EntityColumn(c, dataType);
            column.Alias = c;
            column.Entity = pd.PrimaryEntity;
            column.IsUserDefined = true;
            column.Expression = expr;

            try
            {
                fv.Columns.Add(column);
                fv.Validate();
            }
            catch
            {
                fv.Columns.Remove(column);
                throw new Exception(Language.GetResource("InvalidExpression"));
            }

            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Edits a computed column with the same checks as AddUserColumn, but a case-only rename is not
    /// treated as a clash. Type, name and alias are changed first and the expression last. If
    /// validation fails, all four are put back before the error is thrown.
    /// </summary>
    private void EditUserColumn()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            string orgName = this.ClientObject.GetString("column");
            UD.Adapter.EntityColumn column = fv.FindColumn(orgName);

            if (column == null)
            {
                throw new Exception(Language.GetResource("Column_does_not_exist."));
            }

            string newName = SSASString.GetSafeName(this.ClientObject.GetString("name"));
            if (!orgName.ToLower().Equals(newName.ToLower()) && fv.FindColumn(newName) != null)
            {
                throw new Exception(string.Format(Language.GetResource("Column_{0}_already_exists."), newName));
            }

            string expr = this.ClientObject.GetString("expr");
            if (!UDAdap.SQLSafe.IsSafe(newName, false, false))
            {
                throw new Exception(Language.GetResource("InvalidColumnName"));
            }

            if (!UDAdap.SQLSafe.IsSafe(expr, true, true))
            {
                throw new Exception(Language.GetResource("InvalidExpression"));
            }

            Type dataType = null;
            try
            {
                dataType = fv.EvaluateUserExpression(newName, expr);
            }
            catch
            {
                throw new Exception(Language.GetResource("InvalidExpression"));
            }

            Type oldType = column.DataType;
            string oldName = column.Name, oldAlias = column.Alias;
            column.DataType = dataType;
            column.Name = newName ;
            column.Alias = newName;

            string oldExpr = column.Expression;
            try
            {
                column.Expression = expr;
                fv.Validate();
            }
            catch
            {
                column.Expression = oldExpr;
                column.DataType = oldType;
                column.Name = oldName;
                column.Alias = oldAlias;
                throw new Exception(Language.GetResource("InvalidExpression"));
            }
            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Stores the multi-select name and delimiter on the fact column. The column must exist.
    /// </summary>
    private void MultiSelect()
    {
        UD.FactView fv = this.CurrentFactView;
        UD.DataPackageDefV2 pd = this.CurrentPackageDef;
        if (fv != null && pd != null)
        {
            UD.Adapter.EntityColumn column = fv.FindColumn(this.ClientObject.GetString("column"));
            if (column == null)
                throw new Exception(Language.GetResource("Unable_to_find_column."));

            column.MultiSelect.Name = this.ClientObject.GetString("name");
            column.MultiSelect.Delimiter = this.ClientObject.GetString("delimiter");

            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// The preview SQL must pass SQLSafe.IsSafe before the entity's adapter builds the preview XML.
    /// </summary>
    private void PreviewSql()
    {
        string sql = this.ClientObject.GetString("sql");

        if (!UDAdap.SQLSafe.IsSafe(sql, true, true))
        {
            throw new Exception(Language.GetResource("InvalidExpression"));
        }

        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            int t = this.ClientObject.GetInt("entity");
            UDAdap.DbEntity entity = dpdef.FindEntityByRuntimeIndex(t);
            if (entity != null)
            {
                _resp = new AjaxResponse(ContentType.XML, entity.Adapter.PreviewSqlStatement(sql));
            }
        }
    }

    /// <summary>
    /// Two-phase update of an entity's source query. Without processChanges, the new SQL is
    /// compared with the current schema. If nothing changed, it is applied at once. If something
    /// changed, the conflicts are checked, the changes are kept in LastChanges and sent to the
    /// client to confirm. The confirming call (processChanges) applies the stored changes, sets the
    /// SQL and saves.
    /// </summary>
    private void UpdateQuery(bool processChanges)
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            int t = this.ClientObject.GetInt("entity");
            UDAdap.DbEntity entity = dpdef.FindEntityByRuntimeIndex(t);
            if (entity != null)
            {
                string sql = this.ClientObject.GetString("sql");
                if (!UDAdap.SQLSafe.IsSafe(sql, true, true))
                {
                    throw new Exception(Language.GetResource("InvalidExpression"));
                }

                if (processChanges)
                {
                    // The stored LastChanges are applied before being cleared, so this branch
                    // needs an earlier "updatequery" call on the same entity.
                    dpdef.ProcessEntityChanges(entity);
                    entity.LastChanges = null;
                    entity.CommandText = sql;
                    Save();
                    _resp = new AjaxResponse(ContentType.RAW);
                }
                else
                {
                    UDAdap.SchemaChanges changes = entity.ValidateSchemaChanges(sql);
                    if (changes.Changed)
                    {
                        dpdef.CheckChangeConflicts(changes);
                        entity.LastChanges = changes;
                        _resp = new AjaxResponse(ContentType.XML, Serialize(changes));
                    }
                    else
                    {
                        entity.LastChanges = null;
                        entity.CommandText = sql;
                        _resp = new AjaxResponse(ContentType.RAW);
                    }
                }
            }
        }
    }

    /// <summary>
    /// After the client picks exactly one table, every entity of the adapter group is pointed at it
    /// through ValidationTableName. The client is then redirected to the schema validation page for
    /// that group; any other number of selections gives a plain "Unable to validate." reply.
    /// </summary>
    private void ConfirmTable()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            int adindex = this.ClientObject.GetInt("adindex");
            DynamicObject[] selected = this.ClientObject.GetObjectArray("entities");
            if (selected.Length == 1)
            {
                UD.AdapterGroup adap = dpdef.Adapters[adindex];
                UDAdap.FileAdapter fa = (UDAdap.FileAdapter)adap.Adapter;
                foreach (UDAdap.DbEntity e in adap.Entities)
                {
                    e.ValidationTableName = selected[0].GetString("fullname");
                }
                _resp = new AjaxResponse(ContentType.XML, Serialize(new Redirect(string.Format("ValidateSchema.aspx?datapkgid={0}&group={1}", this.DataPackageId, adindex))));
            }
            else
            {
                _resp = new AjaxResponse(ContentType.SIMPLE, "Unable to validate.");
            }
        }
    }

    /// <summary>
    /// A group index of 0 or more validates every entity in that adapter group. Otherwise a runtime
    /// index of 0 or more validates one entity. If neither is given, it throws. The result is one
    /// GroupSchemaChanges holding each entity's changes.
    /// </summary>
    private void ValidateSchema()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;

        if (dpdef != null)
        {
            int t = this.ClientObject.GetInt("entity");
            int groupIndex = this.ClientObject.GetInt("group");

            List<UDAdap.DbEntity> entities = new List<UDAdap.DbEntity>();
            try
            {
                if (groupIndex >= 0)
                {
                    UD.AdapterGroup ag = dpdef.Adapters[groupIndex];
                    entities.AddRange(ag.Entities);
                }
                else if (t >= 0)
                {
                    entities.Add(dpdef.FindEntityByRuntimeIndex(t));
                }
                else
                {
                    throw new Exception(Language.GetResource("Unable_to_validate."));
                }

                UDAdap.GroupSchemaChanges gsc = new UDAdap.GroupSchemaChanges();
                gsc.GroupIndex = groupIndex;
                foreach (UDAdap.DbEntity e in entities)
                {
                    gsc.Changes.Add(e.ValidateSchemaChanges());
                }

                _resp = new AjaxResponse(ContentType.XML, Serialize(gsc));
            }
            finally
            {
                // Clearing ValidationTableName here limits the table chosen in ConfirmTable to
                // this one validation, even when validation throws.
                foreach (UDAdap.DbEntity e in entities)
                {
                    e.ValidationTableName = string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Applies the pending schema changes of one group or one entity; null entities are skipped. An
    /// entity whose changes were applied loses its cached page, so its next load reads fresh rows.
    /// The package is saved once, and only if at least one entity changed.
    /// </summary>
    private void ConfirmSchemaChanges()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            int t = this.ClientObject.GetInt("entity");
            int groupIndex = this.ClientObject.GetInt("group");

            List<UDAdap.DbEntity> entities = new List<UDAdap.DbEntity>();
            if (groupIndex >= 0)
            {
                UD.AdapterGroup ag = dpdef.Adapters[groupIndex];
                entities.AddRange(ag.Entities);
            }
            else
            {
                entities.Add(dpdef.FindEntityByRuntimeIndex(t));
            }

            bool applied = false;
            foreach (UDAdap.DbEntity entity in entities)
            {
                if (entity == null) continue;
                if (dpdef.ProcessEntityChanges(entity))
                {
                    entity.CachedData = string.Empty;
                    applied = true;
                }
                entity.LastChanges = null;
            }

            if (applied) Save();
            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Reads this package's process log, newest first, as serialized rows. Errors are sent as
    /// SIMPLE text and not as a ServerException.
    /// </summary>
    private void LoadLog()
    {
        OleDbConnection cn = GOC.GetConnection();
        OleDbDataReader dr = null;
        try
        {
            DL.ProcessLog log = new DL.ProcessLog();
            log.Connection = cn;
            dr = log.ExecuteReader("Date,Message,Duration", string.Format("PackageId = {0}", int.Parse(this.DataPackageId)), "Date desc");

            _resp = new AjaxResponse(ContentType.XML, new UD.ReaderSerializer().Serialize(dr));
        }
        catch(Exception ex) 
        {
            _resp = new AjaxResponse(ContentType.SIMPLE, ex.Message);
        }
        finally
        {
            Utility.CloseReaderAndConnection(dr, cn);
        }
    }

    /// <summary>
    /// Deletes every log row for this package through CustomDelete; errors come back as SIMPLE
    /// text, as in LoadLog.
    /// </summary>
    private void DeleteLog()
    {
        OleDbConnection cn = GOC.GetConnection();
        try
        {
            DL.ProcessLog log = new DL.ProcessLog();
            log.Connection = cn;
            log.CustomDelete(string.Format("PackageId = {0}", int.Parse(this.DataPackageId)));
            _resp = new AjaxResponse(ContentType.RAW);

        }
        catch(Exception ex)
        {
            _resp = new AjaxResponse(ContentType.SIMPLE, ex.Message);
        }
        finally
        {
            Utility.CloseConnection(cn);
        }
    }

    /// <summary>
    /// Returns statistics for one column. The connection is attached to the entity that owns the
    /// column, which may differ from the entity the request named. It is detached in the finally
    /// block so the session-held entity keeps no closed connection.
    /// </summary>
    private void GetColumnStatistics()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            SqlConnection cn = null;
            UDAdap.EntityColumn column = null;
            try
            {
                UDAdap.GenericEntity entity = this.GetEntity();
                if (entity != null)
                {

                    string name = this.ClientObject.GetString("column");
                    column = entity.FindColumn(name);

                    if (column != null)
                    {
                        DataPackageHandler.GetLocalSqlInfo(dpdef);
                        cn = dpdef.GetConnection();
                        column.Entity.Connection = cn;
                        _resp = new AjaxResponse(ContentType.XML, column.GetStatistics(new UDAdap.EntityColumn.Translation(GetResource)));
                    }
                }
            }
            catch (Exception ex)
            {
                _resp = new AjaxResponse(ContentType.SIMPLE, ex.Message);
            }
            finally
            {
                if (column != null)
                    column.Entity.Connection = null;
                Utility.CloseConnection(cn);
            }
        }
    }

    /// <summary>
    /// Turns a resource lookup failure into the key itself, so labels degrade to their keys and do
    /// not raise errors.
    /// </summary>
    private string GetResource(string key)
    {
        try
        {
            return Language.GetResource(key);
        }
        catch
        {
            return key;
        }
    }

    /// <summary>
    /// The column name "all" clears every column's filter; any other name clears only that column's
    /// filter. No reply is assigned.
    /// </summary>
    private void ClearFilter()
    {
        if (this.CurrentPackageDef != null)
        {
            UDAdap.GenericEntity t = this.GetEntity();
            if (t != null)
            {
                string column = this.ClientObject.GetString("column");
                if (column == "all")
                {
                    foreach (UDAdap.EntityColumn c in t.Columns)
                    {
                        c.Filter = null;
                    }
                }
                else
                {
                    UDAdap.EntityColumn c = t.FindColumn(column);
                    if (c != null) c.Filter = null;
                }
            }
        }
    }

    /// <summary>
    /// Loads the package with id "srcpkgid" from the repository and copies the listed columns from
    /// its fact view into the current package. The "existing" option and the "hierarchies" flag are
    /// passed on to CopyColumns. No reply is assigned.
    /// </summary>
    private void CopyColumnSettings()
    {
        int pkgid = this.ClientObject.GetInt("srcpkgid");
        string[] columns = this.ClientObject.GetStringArray("columns");

        OleDbConnection svrcn = GOC.GetConnection();
        try
        {
            DL.DataPackage src = new DL.DataPackage();
            src.Connection = svrcn;
            src.Id = pkgid;
            src.Binder = new DeserializationBinder();
            if (src.Load())
            {
                UD.FactView fv = ((UD.DataPackageDefV2)src.PackageDef).FactView;
                this.CurrentPackageDef.CopyColumns(fv, columns, this.ClientObject.GetString("existing"), this.ClientObject.GetBool("hierarchies"));
            }
        }
        finally
        {
            Utility.CloseConnection(svrcn);
        }
    }

    /// <summary>
    /// Replaces the fact view's drillthrough lists with the client's entries. It then resolves the
    /// server name and copies only the enabled names to the cube definition. The stored package is
    /// updated only when UpdateDrillthroughAction returns true.
    /// </summary>
    private void UpdateDrillthrough()
    {
        UD.FactView fv = this.CurrentFactView;
        if (fv != null)
        {
            fv.DrillthroughAttributes.Clear();
            fv.DrillthroughAttributes.AddRange(from o in this.ClientObject.GetObjectArray("attributes")
                                               select new UD.FactView.DrillthroughColumn(o.GetString("name"), o.GetInt("index"), o.GetBool("enabled")));

            fv.DrillthroughMeasures.Clear();
            fv.DrillthroughMeasures.AddRange(from o in this.ClientObject.GetObjectArray("measures")
                                             select new UD.FactView.DrillthroughColumn(o.GetString("name"), o.GetInt("index"), o.GetBool("enabled")));

            UD.DataPackageDef def = this.CurrentPackageDef;

            OleDbConnection cn = GOC.GetConnection();
            try
            {
                UD.DataPackageConfig cfg = UD.DataPackageConfig.GetCurrent();

                def.DataSourceId = cfg.GetSSASAdmin(def.IsTabularMode).DataSourceId;
                def.Database.ServerName = UD.DataPackageWorker.GetServerName(cn, def.DataSourceId);

                def.Database.Cube.DrillthroughAttributes.Clear();
                def.Database.Cube.DrillthroughAttributes.AddRange(from c in fv.DrillthroughAttributes.FindAll(c => c.Enabled) select c.Name);
                def.Database.Cube.DrillthroughMeasures.Clear();
                def.Database.Cube.DrillthroughMeasures.AddRange(from c in fv.DrillthroughMeasures.FindAll(c => c.Enabled) select c.Name);

                if (def.UpdateDrillthroughAction())
                {
                    this.CurrentPackage.Connection = cn;
                    this.CurrentPackage.Update();
                }
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }
    }

    /// <summary>
    /// Lists an entity's column aliases. A column is flagged fact="1" when the fact view's current
    /// relationship contains a column with its name.
    /// </summary>
    private void ListColumns()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        UD.DataPackageDefV2 pkgdef = this.CurrentPackageDef;
        if (entity != null && pkgdef != null)
        {
            UD.Adapter.EntityRelationship er = (UD.Adapter.EntityRelationship)pkgdef.FactView.CurrentRelationship;

            StringBuilder sb = new StringBuilder();
            sb.Append("<columns>");
            foreach (UDAdap.EntityColumn c in entity.Columns)
            {
                sb.AppendFormat("<column fact=\"{0}\">{1}</column>", (er != null && er.ContainsColumn(c.Name) ? "1" : "0"), c.Alias);
            }
            sb.Append("</columns>");

            _resp = new AjaxResponse(ContentType.XML, sb.ToString());
        }
    }

    /// <summary>
    /// Returns preview rows of an entity. Each column header gets fact="1" when the column is in
    /// the fact view's column list, so the client can mark columns already brought in.
    /// </summary>
    private void PreviewEntity()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            SqlConnection cn = null;
            SqlDataReader reader = null;
            DataPackageHandler.GetLocalSqlInfo(dpdef);
            try
            {
                cn = dpdef.GetConnection();
                UDAdap.GenericEntity dest = this.GetEntity();
                if (dest != null)
                {
                    dest.Connection = cn;
                    reader = dest.GetReader(true);
                }

                if (reader != null)
                {
                    UD.ReaderSerializer sz = new UD.ReaderSerializer();
                    sz.OnSerializeColumns = new UD.SerializeColumns
                                ((StringBuilder sb) =>
                                    {
                                        foreach (UDAdap.EntityColumn c in dest.Columns)
                                        {
                                            if (c.MarkedForDelete) continue;
                                            sb.AppendFormat("<column fact=\"{0}\" name=\"{1}\" />",
                                                (dpdef.FactView.Columns.IndexOf(c) >= 0 ?
                                                    "1" : "0"), 
                                                c.Name);
                                        }
                                    });
                    _resp = new AjaxResponse(ContentType.XML, sz.Serialize(reader));
                }
                else
                {
                    _resp = new AjaxResponse(ContentType.SIMPLE, Language.GetResource("Unable_to_load_data."));
                }
            }
            finally
            {
                Utility.CloseReaderAndConnection(reader, cn);
            }
        }
    }

    /// <summary>
    /// Creates a lookup from the fact view to the entity at runtime index "destination", with the
    /// client's mappings, chosen columns and outer-join flag. The reply reports the change.
    /// </summary>
    public void NewLookup()
    {
        int dest = this.ClientObject.GetInt("destination");
        string[] mappings = this.ClientObject.GetStringArray("mappings");
        string[] columns = this.ClientObject.GetStringArray("columns");

        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            UDAdap.DbEntity destination = dpdef.FindEntityByRuntimeIndex(dest);
            if (destination != null)
            {
                dpdef.LookupEntity((UDAdap.GenericEntity)dpdef.FactView, destination, mappings, columns, this.ClientObject.GetBool("outerJoin"));
                _resp = new AjaxResponse(ContentType.XML, "<changed>true</changed>");
            }
        }
    }

    /// <summary>
    /// Edits the fact view's current lookup. The mapping destinations and the outer-join flag are
    /// updated first. Columns dropped from the lookup are collected, and one still referenced
    /// elsewhere aborts the request. If a mapping changed, the index is moved from the old
    /// destination columns to the new ones. The relationship is validated when any columns are
    /// selected, the dropped columns are removed, and newly selected columns are inserted after the
    /// lookup's last column.
    /// </summary>
    private void UpdateLookup()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            UD.FactView fv = dpdef.FactView;
            UD.Adapter.EntityRelationship er = (UD.Adapter.EntityRelationship)fv.CurrentRelationship;
            if (er != null)
            {
                // The clone keeps the old mapping destinations, so DropIndex below can remove the
                // index built on them after er is changed.
                UD.Adapter.EntityRelationship hold = (UD.Adapter.EntityRelationship)er.Clone();
                bool changed = false;

                string[] mappings = this.ClientObject.GetStringArray("mappings");
                // "mappings" holds pairs, and only the second item of each pair is read, as the
                // destination of mapping i/2. For ["a","X","b","Y"], mapping 0 goes to X and
                // mapping 1 to Y.
                for (int i = 0; i < mappings.Length; i += 2)
                {
                    UD.Adapter.ColumnMapping mapping = er.Mappings[i / 2];
                    string destination = mappings[i + 1];
                    if (!mapping.Destination.Name.Equals(destination))
                    {
                        mapping.Destination = er.Destination.FindColumn(destination);
                        changed = true;
                    }
                }
                er.OuterJoin = this.ClientObject.GetBool("outerJoin");

                bool derived = changed;

                List<UD.Adapter.EntityColumn> oldColumns = new List<UD.Adapter.EntityColumn>(er.Columns);
                List<UD.Adapter.EntityColumn> newColumns = er.Destination.FindColumns(this.ClientObject.GetStringArray("columns"));

                List<UDAdap.EntityColumn> toBeRemoved = new List<UDAdap.EntityColumn>();

                foreach (UDAdap.EntityColumn colInDest in oldColumns)
                {
                    bool existsInSrc = false;
                    foreach (UDAdap.EntityColumn colInSrc in newColumns)
                    {
                        if (colInSrc.Name.Equals(colInDest.Name))
                        {
                            existsInSrc = true;
                            break;
                        }
                    }

                    if (!existsInSrc)
                    {
                        if (fv.IsColumnReferenced(colInDest))
                        {
                            throw new Exception(string.Format(Language.GetResource("{0}_or_duplicate_is_referenced_by_other_settings_and_cannot_be_deleted."), colInDest.Alias));
                        }
                        toBeRemoved.Add(colInDest);
                    }
                }

                SqlConnection cn = dpdef.GetConnection();
                try
                {
                    if (derived)
                    {
                        cn.Open();

                        hold.Destination.DropIndex(cn, from a in hold.Mappings select a.Destination);
                        er.Destination.CreateIndex(cn, from a in er.Mappings select a.Destination);
                    }

                    if (newColumns.Count > 0)
                    {
                        ValidateUpdatedRelationship(er, cn);
                    }
                }
                finally
                {
                    if (cn != null && cn.State != ConnectionState.Closed)
                    {
                        cn.Close();
                    }
                }


                foreach (UDAdap.EntityColumn col in toBeRemoved)
                {
                    changed = true;
                    fv.RemoveColumn(col);
                }

                // New columns go after the lookup's last column, or after the last mapping source
                // when the lookup has none. If that column is not in the fact view, the position
                // starts at 0, so the first new column lands at index 1. If the last column is at
                // index 5, two new columns land at 6 and 7.
                UDAdap.EntityColumn lastCol = (er.Columns.Count > 0 ? er.Columns[er.Columns.Count - 1] : er.Mappings[er.Mappings.Count - 1].Source);

                int colIndex = fv.Columns.IndexOf(lastCol);
                if (colIndex == -1) colIndex = 0;

                foreach (UDAdap.EntityColumn c in newColumns)
                {
                    if (!er.ContainsColumn(c.Name))
                    {
                        colIndex += 1;

                        UDAdap.EntityColumn newCol = c.Clone();

                        er.Columns.Add(newCol);
                        newCol.Alias = fv.GetValidColumnAlias(newCol.Name);
                        fv.Columns.Insert(colIndex, newCol);
                        changed = true;
                    }
                }

                _resp = new AjaxResponse(ContentType.XML, string.Format("<changed>{0}</changed>", changed.ToString().ToLower()));
            }
        }
    }

    /// <summary>
    /// Validates a new relationship built from only er's destination, mappings and columns, using
    /// the connection passed in.
    /// </summary>
    private void ValidateUpdatedRelationship(UD.Adapter.EntityRelationship er, IDbConnection cn)
    {
        UD.Adapter.EntityRelationship cpRelation = new UD.Adapter.EntityRelationship();
        cpRelation.Destination = er.Destination;
        cpRelation.Mappings.AddRange(er.Mappings);
        cpRelation.Columns.AddRange(er.Columns);

        cpRelation.Validate(cn);
    }

    /// <summary>
    /// Lists the distinct values of one column. With countFirst, more than 500 distinct values
    /// returns only &lt;toomany&gt;count&lt;/toomany&gt;, so the client can warn before loading;
    /// for example, 650 values gives &lt;toomany&gt;650&lt;/toomany&gt;. Otherwise every distinct
    /// value is serialized. When the column has value mappings, field 2 is replaced with the mapped
    /// value of field 0.
    /// </summary>
    private void Distinguish(bool countFirst)
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            SqlConnection cn = null;
            SqlDataReader reader = null;
            DataPackageHandler.GetLocalSqlInfo(dpdef);
            try
            {
                cn = dpdef.GetConnection();
                UDAdap.GenericEntity entity = this.GetEntity();
                if (entity != null)
                {
                    _resp = new AjaxResponse();
                    _resp.ContentType = ContentType.XML;

                    string column = this.ClientObject.GetString("column");

                    entity.Connection = cn;
                    int count = 0;
                    if (countFirst)
                    {
                        count = entity.GetDistinctCount(column);
                        if (count > 500)
                        {
                            _resp.Data = string.Format("<toomany>{0}</toomany>", count);
                        }
                    }

                    if (count <= 500)
                    {
                        UD.ReaderSerializer sz = new UD.ReaderSerializer();
                        UDAdap.EntityColumn col = entity.FindColumn(column);
                        if (col != null)
                        {
                            sz.OnSerializeColumn = new UD.SerializeColumn((StringBuilder sb, int columnIndex, string name) =>
                            {
                                // The first result column gets an empty header.
                                if (columnIndex == 0)
                                {
                                    sb.Append("<column name=\"\" />");
                                    return;
                                }

                                sb.AppendFormat("<column name=\"{0}\" />", name);
                            });

                            sz.OnSerializeValue = new UD.SerializeValue((IDataReader r, int fIndex) =>
                            {
                                if (col.ValueMappings != null && fIndex == 2)
                                {
                                    string origin;

                                    if (r.IsDBNull(0))
                                    {
                                        origin = "null";
                                    }
                                    else
                                    {
                                        object x = r.GetValue(0);
                                        origin = (x != null ? x.ToString() : "null");
                                    }

                                    // The value is trimmed before lookup, matching Consolidate,
                                    // which stores trimmed originals. A null value is looked up as
                                    // the text "null".
                                    return col.ValueMappings.GetMappedValue(origin.Trim());
                                }
                                else return null;
                            });
                        }
                        // A limit of -1 asks SelectDistinct for every value, unlike the 1000 cap
                        // in ListColumnValues.
                        _resp.Data = sz.Serialize(entity.SelectDistinct(column, -1));
                    }
                }
            }
            finally
            {
                Utility.CloseReaderAndConnection(reader, cn);
            }
        }
    }

    /// <summary>
    /// Replaces the column's whole value-mapping set with the (original, mapped) pairs in
    /// "mappings". The original values are trimmed. For ["NY ", "New York"], the value "NY" maps to
    /// "New York". When no mappings remain, the column's filter is cleared too.
    /// </summary>
    private void Consolidate()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            string column = this.ClientObject.GetString("column");
            UDAdap.EntityColumn col = entity.FindColumn(column);
            if (col != null)
            {
                col.InitValueMappings();
                col.ValueMappings.Clear();

                string[] mappings = this.ClientObject.GetStringArray("mappings");
                for (int i = 0; i < mappings.Length; i += 2)
                {
                    col.ValueMappings.Add(new UDAdap.ValueMapping(mappings[i].Trim(), mappings[i + 1]));
                }

                if (col.ValueMappings.Count == 0 && col.Filter != null)
                {
                    col.Filter = null;
                }

                _resp = new AjaxResponse(ContentType.XML, "<changed>true</changed>");
            }
        }
    }

    /// <summary>
    /// Sets up the column's buckets. For a DateTime column, "datetype" is parsed without regard to
    /// case. Beginning uses another column as the base date, and Reference parses "datevalue" as a
    /// fixed date. The bucket list is then rebuilt from the client, with descriptions URL-decoded.
    /// </summary>
    private void Discretize()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null)
        {
            string column = this.ClientObject.GetString("column");
            UDAdap.EntityColumn col = entity.FindColumn(column);
            if (col != null)
            {
                col.InitBuckets();

                if (col.DataType == typeof(DateTime))
                {
                    col.Buckets.DateType = (UDAdap.DateDiscretion)Enum.Parse(typeof(UDAdap.DateDiscretion), this.ClientObject.GetString("datetype"), true);

                    if (col.Buckets.DateType == UDAdap.DateDiscretion.Beginning)
                    {
                        col.Buckets.BaseDate = entity.FindColumn(this.ClientObject.GetString("datevalue"));
                    }
                    else if (col.Buckets.DateType == UDAdap.DateDiscretion.Reference)
                    {
                        col.Buckets.UserDate = DateTime.Parse(this.ClientObject.GetString("datevalue"));
                    }
                }

                col.Buckets.Clear();

                DynamicObject[] buckets = this.ClientObject.GetObjectArray("buckets");
                // A single bucket with empty begin, end and description means "no buckets", so the
                // list stays cleared.
                if (buckets.Length != 1 || !string.IsNullOrEmpty(buckets[0].GetString("begin")) || !string.IsNullOrEmpty(buckets[0].GetString("end")) || !string.IsNullOrEmpty(buckets[0].GetString("desc")))
                {
                    foreach (DynamicObject o in buckets)
                    {
                        UDAdap.Bucket b = new UDAdap.Bucket();
                        b.Begin = o.GetDouble("begin");
                        b.End = o.GetDouble("end");
                        b.Description = HttpUtility.UrlDecode(o.GetString("desc"));
                        col.Buckets.Add(b);
                    }
                }

                _resp = new AjaxResponse(ContentType.XML, "<changed>true</changed>");
            }
        }
    }

    /// <summary>
    /// Applies only to database entities. The refresh mode and keys are always set. The SQL, which
    /// must pass SQLSafe.IsSafe, and the command type are changed only when the client sends them.
    /// </summary>
    private void SetRefresh()
    {
        UDAdap.GenericEntity entity = this.GetEntity();
        if (entity != null && entity is UDAdap.DbEntity)
        {
            UDAdap.DbEntity e = (UDAdap.DbEntity)entity;
            e.RefreshMode = (UDAdap.RefreshMode)Enum.Parse(typeof(UDAdap.RefreshMode), this.ClientObject.GetString("mode"));
            e.RefreshKeys = this.ClientObject.GetStringArray("keys");
            if (this.ClientObject.HasProperty("sql"))
            {
                if (!UDAdap.SQLSafe.IsSafe(this.ClientObject.GetString("sql"), true, true))
                {
                    throw new Exception(Language.GetResource("InvalidExpression"));
                }

                e.RefreshCommand = this.ClientObject.GetString("sql");
            }

            if (this.ClientObject.HasProperty("sqltype"))
            {
                e.RefreshCommandType = (UDAdap.RefreshCommandType)Enum.Parse(typeof(UDAdap.RefreshCommandType), this.ClientObject.GetString("sqltype"));
            }

            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Starts a data refresh. When a time-table entity exists, it is given an action that rebuilds
    /// the time table after its refresh. The request's objects are captured in locals so the
    /// callbacks use them rather than the session properties. When the import finishes, an
    /// unprocessed package is saved if no error occurred. A processed package also has its cube
    /// reprocessed; errors there are recorded on the importer, not thrown.
    /// </summary>
    private void RefreshData()
    {
        DL.DataPackage dp = this.CurrentPackage;
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        DataPackageHandler.GetLocalSqlInfo(dpdef);

        UDAdap.DbEntity timeTable = dpdef.FindEntityByName(UD.TimeTableBuilder.TableName);
        if (timeTable != null)
        {
            UD.FactView fv = this.CurrentFactView;
            UserSession us = UserSession.Current;
            LanguageProcessor2 language = this.Language;

            // Rebuilds the time table with the user's preferred language, or 0 when there is no
            // user session.
            timeTable.PostCustomRefreshAction = () =>
            {
                UD.TimeTableBuilder b = new UD.TimeTableBuilder(dpdef, fv, us != null ? us.Profile.PreferedLanguage : 0);
                b.Language = language;
                b.Build();
            };
        }

        if (dpdef != null)
        {
            UD.DataPackageConfig cfg = UD.DataPackageConfig.GetCurrent();
            dpdef.RefreshData(true, new UD.ImportFinished(() =>
                {
                    UD.DataImporter importer = dpdef.CurrentImporter;
                    if (importer != null)
                    {
                        if (!dpdef.Processed)
                        {
                            importer.Status = UD.ImporterStatus.Finished;

                            if (!importer.ErrorOCcurred)
                            {
                                dpdef.NewlyImported = false;
                                Save(dp, dpdef, cfg);
                            }
                        }
                        else
                        {
                            // For a processed package the cube status is tracked separately, so
                            // the client can follow import and cube processing one after the
                            // other.
                            importer.CubeStatus = UD.ImporterStatus.Inititializing;
                            OleDbConnection cn = GOC.GetConnection();
                            try
                            {
                                dpdef.Database.ServerName = UD.DataPackageWorker.GetServerName(cn, cfg.GetSSASAdmin(dpdef.IsTabularMode).DataSourceId);
                                dpdef.ProcessData(cfg, false, false);
                                importer.Status = importer.CubeStatus = UD.ImporterStatus.Finished;
                                if (!importer.ErrorOCcurred)
                                {
                                    dpdef.NewlyImported = false;
                                    Save(dp, dpdef, cfg);
                                }
                            }
                            catch (Exception ex)
                            {
                                importer.CubeStatus = UD.ImporterStatus.Error;
                                importer.Status = UD.ImporterStatus.Finished;
                                importer.CubeException = ex.Message;
                            }
                            finally
                            {
                                Utility.CloseConnection(cn);
                            }
                        }
                    }
                }));
            _resp = new AjaxResponse(ContentType.RAW);
        }
    }

    /// <summary>
    /// Dispatches to the adapter-specific update by the runtime type of the adapter at "adindex".
    /// Other adapter types, and negative indices, are ignored.
    /// </summary>
    private void UpdateAdapter()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            int adindex = this.ClientObject.GetInt("adindex");
            if (adindex >= 0)
            {
                UD.AdapterGroup adap = dpdef.Adapters[adindex];
                if (adap.Adapter is UDAdap.FileAdapter)
                {
                    UpdateFileAdapter((UDAdap.FileAdapter)adap.Adapter);
                }
                else if (adap.Adapter is UDAdap.RelationalAdapter)
                {
                    this.UpdateRelationalAdapter((UDAdap.RelationalAdapter)adap.Adapter);
                }
                else if (adap.Adapter is UDAdap.WebServiceAdapter)
                {
                    this.UpdateWebServiceAdapter((UDAdap.WebServiceAdapter)adap.Adapter);
                }
            }
        }
    }

    /// <summary>
    /// Updates the file location and credentials and checks them. A snapshot of the old settings is
    /// restored if the check fails. The password "********" means "unchanged"; any other value is
    /// encrypted and stored. Without default credentials, the file's existence is checked while
    /// impersonating the given user, and the impersonation is undone in the finally block.
    /// </summary>
    private void UpdateFileAdapter(UDAdap.FileAdapter adap)
    {
        UD.FileInfo old = new UD.FileInfo();
        old.CopyFrom(adap.FileInfo);

        UD.FileInfo curr = adap.FileInfo;
        curr.FileLocation = this.ClientObject.GetString("fileloc");
        curr.DefaultCredentials = this.ClientObject.GetBool("defaultcr");
        curr.Username = this.ClientObject.GetString("username");
        string clientPassword = this.ClientObject.GetString("password");
        if (clientPassword != "********")
        {
            curr.Password = RenmeDor.Security.StdInterface.CryptoService.Encrypt(clientPassword);
        }

        RenmeDor.Adapter.StdInterface.ImpersonationContext ic = null;
        try
        {
            if (!curr.DefaultCredentials)
            {
                ic = new RenmeDor.Adapter.StdInterface.ImpersonationContext(
                        curr.Username
                        , RenmeDor.Security.StdInterface.CryptoService.Decrypt(curr.Password)
                    );

                if (!ic.Impersonate() || !curr.Exists)
                {
                    throw new Exception(Language.GetResource("Invalid_credentials_or_file_does_not_exist."));
                }
            }
            else if (!curr.Exists)
            {
                throw new Exception(Language.GetResource("Invalid_credentials_or_file_does_not_exist."));
            }

            _resp = new AjaxResponse(ContentType.RAW);
        }
        catch (Exception ex)
        {
            adap.FileInfo.CopyFrom(old);
            throw ex;
        }
        finally
        {
            if (ic != null)
            {
                ic.Undo();
            }
        }
    }

    /// <summary>
    /// Updates the server settings and tests the connection, restoring the snapshot on failure. The
    /// "authentication" flag is inverted: true turns integrated authentication off. The "********"
    /// password rule matches UpdateFileAdapter.
    /// </summary>
    private void UpdateRelationalAdapter(UDAdap.RelationalAdapter adap)
    {
        UD.SqlInfo old = new UD.SqlInfo();
        old.CopyFrom(adap.ServerInfo);

        UD.SqlInfo curr = adap.ServerInfo;
        curr.ServerName = this.ClientObject.GetString("server");
        curr.ConnectionTimeout = this.ClientObject.GetInt("timeout");
        curr.AdditionalProperties = this.ClientObject.GetString("properties");
        curr.IntegratedAuthentication = !this.ClientObject.GetBool("authentication");
        curr.Username = this.ClientObject.GetString("username");
        string clientPassword = this.ClientObject.GetString("password");
        if (clientPassword != "********")
        {
            curr.Password = RenmeDor.Security.StdInterface.CryptoService.Encrypt(clientPassword);
        }

        try
        {
            adap.TestConnection();
            _resp = new AjaxResponse(ContentType.RAW);
        }
        catch (Exception ex)
        {
            adap.ServerInfo.CopyFrom(old);
            throw ex;
        }
    }

    /// <summary>
    /// Parses the "args" text into a property dictionary with Text2Dict and saves it on the
    /// adapter.
    /// </summary>
    private void UpdateWebServiceAdapter(UDAdap.WebServiceAdapter adap)
    {
        UD.WebServiceInfo old = new UD.WebServiceInfo();
        old.CopyFrom(adap.ServiceInfo);

        UD.WebServiceInfo curr = adap.ServiceInfo;
        string args = this.ClientObject.GetString("args");
        Dictionary<string, string> dic = adap.Text2Dict(args);
        adap.SaveProperties(dic);

        try
        {
            _resp = new AjaxResponse(ContentType.RAW);
        }
        catch (Exception ex)
        {
            adap.ServiceInfo.CopyFrom(old);
            throw ex;
        }
    }

    /// <summary>
    /// Points the file adapter at the uploaded copy in the temporary folder, named after the
    /// session id plus the original extension; "data.v2.xlsx" gives extension "xlsx". It records
    /// the lower-cased original file name and stores an intermediate definition in the session
    /// under a new GUID. It then redirects to table selection, schema validation or entity mapping.
    /// </summary>
    private void ProcessUpload()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            int adindex = this.ClientObject.GetInt("adindex");
            if (adindex >= 0)
            {
                UD.AdapterGroup adap = dpdef.Adapters[adindex];
                UDAdap.FileAdapter fileAdapter = (UDAdap.FileAdapter)adap.Adapter;

                string fileName = this.ClientObject.GetString("filename");
                string[] e = fileName.Split('.');
                string extension = e[e.Length - 1];
                fileAdapter.FileName = HttpContext.Current.Server.MapPath(string.Format("~/temporary/{0}.{1}", Session.SessionID, extension));
                fileAdapter.Uploads.Add(fileName.ToLower());

                string id = Guid.NewGuid().ToString();
                UD.IntermediateDefinition inter = new UD.IntermediateDefinition();

                UniversalDataRegistry registry = GOC.SiteConfiguration.FindUniversalDataRegistryByTypeName(fileAdapter.GetType().Name);
                if (registry != null)
                {
                    inter.AdapterId = registry.Id;
                }
                inter.Adapter = fileAdapter;

                Session[id] = inter;

                bool validateOnly = this.ClientObject.GetBool("validateonly");

                if (validateOnly)
                {
                    UDAdap.DbEntity[] tables = fileAdapter.ListTable();

                    // A single-entity group whose new file has several tables goes to table
                    // selection first, passing the intermediate definition's key, so the user can
                    // choose which table to validate against.
                    if (fileAdapter.SupportsDiffSourceValidation && adap.Entities.Count == 1 && tables.Length > 1)
                    {
                        // Multiple source validation
                        Redirect r1 = new Redirect(string.Format("{0}TableSelector.aspx?interobjid={1}&datapkgid={2}&merge={3}&adindex={4}&validate=1", "../", id, this.CurrentPackage.Id, "1", adindex));
                        _resp = new AjaxResponse(ContentType.XML, Serialize(r1));
                        return;
                    }

                    _resp = new AjaxResponse(ContentType.XML, Serialize(new Redirect(string.Format("ValidateSchema.aspx?datapkgid={0}&group={1}", this.DataPackageId, adindex))));
                    return;
                }

                Redirect r = new Redirect(string.Format("MapEntities.aspx?datapkgid={0}&adindex={1}", this.DataPackageId, adindex));
                _resp = new AjaxResponse(ContentType.XML, Serialize(r));
            }
        }
    }

    /// <summary>
    /// Applies the user's source choices. Each entity mapped to a non-empty source gets a temporary
    /// source name, qualified name and refresh mode, and is flagged for manual refresh. An importer
    /// for the group is then started, and the client is redirected to the loader page to follow
    /// progress.
    /// </summary>
    private void MapEntitySources()
    {
        UD.DataPackageDefV2 dpdef = this.CurrentPackageDef;
        if (dpdef != null)
        {
            int adindex = this.ClientObject.GetInt("adindex");
            if (adindex >= 0)
            {
                UD.AdapterGroup adap = dpdef.Adapters[adindex];
                UDAdap.FileAdapter fileAdapter = (UDAdap.FileAdapter)adap.Adapter;

                foreach (DynamicObject m in this.ClientObject.GetObjectArray("mappings"))
                {
                    string entityName = m.GetString("entity");
                    UDAdap.DbEntity t = adap.FindEntity(entityName);
                    if (t != null)
                    {
                        string source = m.GetString("source");

                        if (!string.IsNullOrEmpty(source))
                        {
                            t.ManualRefresh = true;
                            t.TempSourceName = source;
                            t.TempQualifiedSourceName = m.GetString("qsource");
                            t.TempRefreshMode = (UDAdap.RefreshMode)Enum.Parse(typeof(UDAdap.RefreshMode), m.GetString("action"));
                        }
                    }
                }

                UD.DataImporter importer = dpdef.GetImporter(adap, null);
                if (importer != null)
                {
                    (dpdef.FactView).ResetStatistics();
                    dpdef.CurrentImporter = importer;
                    UserSession us = UserSession.Current;
                    LanguageProcessor2 language = this.Language;

                    // Rebuilds the time table, if the package has one, before the status is set to
                    // Finished. A client polling the status therefore sees completion only after
                    // the rebuild.
                    importer.OnImportFinished = new UD.ImportFinished(() =>
                    {
                        if (dpdef.FindEntityByName(UD.TimeTableBuilder.TableName) != null)
                        {
                            UD.TimeTableBuilder b = new UD.TimeTableBuilder(dpdef, dpdef.FactView, us != null ? us.Profile.PreferedLanguage : 0);
                            b.Language = language;
                            b.Build();

                            importer.Status = UD.ImporterStatus.Finished;
                        }
                        else
                        {
                            importer.Status = UD.ImporterStatus.Finished;
                        }
                    });

                    importer.Execute();

                    Redirect r = new Redirect(string.Format("../DataLoader.aspx?datapkgid={0}", this.DataPackageId));
                    _resp = new AjaxResponse(ContentType.XML, Serialize(r));
                }
                else
                {
                    throw new Exception(Language.GetResource("Cannot_import."));
                }
            }
        }
    }
}
