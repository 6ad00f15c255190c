/*
 * Handles the dashboard client's background requests. Page_Load stores the locale and locks on the
 * dashboard container named in the parameters, or else on the user session. It then runs
 * ProcessRequest on a RequestWorker thread while polling whether the client is still connected.
 * ProcessRequest switches on the lower-cased "reqcmd" value to one handler. Most handlers split
 * "reqparams" on ':', find a DashboardContainer in CurrentSession.Designers by Guid, change it and
 * write an XML reply into responseXml. That reply is written straight to the response when
 * "xmlhttp" is true; otherwise Render embeds it in an <xml id="responseXml"> element of the normal
 * page.
 */
using System;
using System.IO;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Data.OleDb;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RenmeDor.DataLayer;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;

using Snapshot = RenmeDor.Dashboard.Snapshot;


namespace RenmeDor
{
	/// <summary>
	/// Processes the background requests posted by the dashboard client.
	/// </summary>
	public class RequestProcessor : BasePage, System.Web.SessionState.IRequiresSessionState, System.Web.SessionState.IReadOnlySessionState
	{
		/// <summary>
		/// Re-types the context profile as DefaultProfile; the new modifier hides the base Page
		/// member of the same name.
		/// </summary>
		protected new System.Web.Profile.DefaultProfile Profile 
		{
			get
			{
				return (System.Web.Profile.DefaultProfile)this.Context.Profile;
			}
		}

		/// <summary>
		/// Exposes the running application object as the generated global_asax type, so members
		/// declared in Global.asax can be reached without a cast.
		/// </summary>
		protected new ASP.global_asax ApplicationInstance
		{
			get
			{
				return (ASP.global_asax)this.Context.ApplicationInstance;
			}
		}

		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		/// <summary>
		/// Gets url request command.
		/// </summary>
		private string RequestCommand
		{
			get
			{
				// Lower-cased so every case in ProcessRequest's switch, and the "fallback" test in
				// Page_Load, compares against lower-case text; a request with no reqcmd fails here
				// with a NullReferenceException.
				return base.Request["reqcmd"].ToLower();
			}
		}

		/// <summary>
		/// Gets url request parameters.
		/// </summary>
		private string RequestParams
		{
			get
			{
				// Raw parameter text, usually colon-separated and JSON for the chart commands; it
				// is null when absent, which GetLockTarget checks but most handlers do not.
				return base.Request["reqparams"];
			}
		}

		/// <summary>
		/// Gets whether the request is posted by xmlhttp object.
		/// </summary>
		private bool IsPostedByXMLHttp
		{
			get
			{
				// An absent or empty flag means false; any other value goes through bool.Parse, so
				// "true" and "True" both work and other text throws FormatException.
				string xmlHttpFlag = base.Request["xmlhttp"];
				return (! string.IsNullOrEmpty(xmlHttpFlag))
					? bool.Parse(xmlHttpFlag) : false;
			}
		}

		/// <summary>
		/// Filled by whichever handler runs through FinishXmlTextWriter; handlers that produce no
		/// reply leave it empty, so the client then receives an empty body.
		/// </summary>
		private string responseXml = string.Empty;
		/// <summary>
		/// Set by InitLanguageProcessor at the start of Page_Load, before any handler runs;
		/// QueryChildren and DeletePart read localized strings from it.
		/// </summary>
		private global::UIControls.LanguageProcessor2 langProc;

		private int LocaleId
		{
			get
			{
				string localeIdText = base.Request["localeid"];
				// Falls back to 1033 when localeid is missing; a present but non-numeric value
				// throws from int.Parse.
				return (localeIdText == null) ? 1033 : int.Parse(localeIdText);
			}
		}

		/// <summary>
		/// Open the datasource stream and call the newly allocated xml form 
		/// stream writer to build a string to the datasource.
		/// </summary>
		private void GetDataSources()
		{
			// Declared outside the try so the finally block can close whatever connection
			// AllocConnection returned.
			OleDbConnection conn = null;
			try
			{
				conn = this.AllocConnection();
				// Here reqparams is a single integer passed to the data layer; each Triplet
				// returned is unpacked below as First = id, Second = name, Third = owner id.
				ArrayList dataSourceInfos = DataCenter.GetDataSources(conn,
					int.Parse(this.RequestParams));

				XmlTextWriter xmlWriter;
				MemoryStream ms;
				this.AllocXmlTextWriter(out xmlWriter, out ms, "DataSources");
				foreach (System.Web.UI.Triplet dataSourceInfo in dataSourceInfos)
				{
					int id = (int)dataSourceInfo.First;
					int ownerId = (int)dataSourceInfo.Third;

					// Ignore the deleted folder
					if (this.GOC.IsDescendFrom(id, typeof(DataSource), Folder.RecycleBinId,
						conn))
					{
						continue;
					}

					// Exclude / delete if permission is not suitable
					if (ownerId != 
						this.CurrentSession.Profile.Id
						&& ! this.IsFullControl)
					{
						// Only reached for data sources the current user does not own and when the
						// user lacks full control. The entry is kept if Execute is Yes, or if
						// Write is Yes and the user has configuration full control; otherwise it
						// is skipped.
						Permission permission = this.GOC.GetUserPermissions(
							this.CurrentSession.Profile,
							id, typeof(DataSource), conn);
						if (permission.Execute != PermissionState.Yes &&
							! (permission.Write == PermissionState.Yes &&
							this.IsConfigFullControl))
						{
							continue;
						}
					}

					xmlWriter.WriteStartElement("DataSource");
					xmlWriter.WriteAttributeString("Id", dataSourceInfo.First.ToString());
					xmlWriter.WriteAttributeString("Name", dataSourceInfo.Second.ToString());
					xmlWriter.WriteEndElement();

					// With the one-data-source site option the loop stops after the first element
					// written, so only the first source that passed both filters is returned;
					// skipped ones do not count.
					if (base.GOC.SiteConfiguration.IsOneDataSource)
						break;
				}

				// Turns the buffered writer into the string that DispatchRequest or Render sends
				// back.
				this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
			}
			finally
			{
				Utility.CloseConnection(conn);
			}	
		}

		private void GetDataSourceInfo ()
		{
			// reqparams is a data source id. Its source type selects an adapter registry, and only
			// that registry's type-name prefix, lower-cased, is returned inside a Prefix element.
			int id = int.Parse (this.RequestParams);
			DataSource ds = DataCenter.GetDataSource (this, id);
			AdapterRegistry registry = DataCenter.GetAdapterRegistry (this, ds.SourceType);
			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter (out xmlWriter, out ms, "DataSource");
			xmlWriter.WriteStartElement ("Prefix");
			xmlWriter.WriteString (registry.TypenamePrefix.ToLower ());
			xmlWriter.WriteEndElement ();
			this.responseXml = this.FinishXmlTextWriter (xmlWriter, ms);
		}

		/// <summary>
		/// Open the database stream and call the newly allocated xml form 
		/// stream writer to build a string to the datasource.
		/// </summary>
		private void GetDatabases()
		{
			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter(out xmlWriter, out ms, "Databases");

			// A configured fixed database wins. When one is set, reqparams is never parsed and the
			// reply lists just that one name.
			string fixedDatabase = this.GOC.SiteConfiguration.FixedASDBName;
			if (! string.IsNullOrEmpty(fixedDatabase))
			{
				xmlWriter.WriteStartElement("Database");
				xmlWriter.WriteAttributeString("Name", fixedDatabase);
				xmlWriter.WriteEndElement();
			}
			else
			{
				IEnumerable<string> databaseNames = DataCenter.GetDatabases(
					this, int.Parse(this.RequestParams));
				foreach (string databaseName in databaseNames)
				{
					xmlWriter.WriteStartElement("Database");
					xmlWriter.WriteAttributeString("Name", databaseName);
					xmlWriter.WriteEndElement();
				}
			}

			this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
		}

		/// <summary>
		/// Open the cube stream and call the newly allocated xml form 
		/// stream writer to build a string to the cube.
		/// </summary>
		private void GetCubes()
		{
			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter(out xmlWriter, out ms, "Cubes");

			// A fixed cube is reported with the same text as both caption and name. Otherwise
			// reqparams has the form "id:database", and a missing part throws
			// IndexOutOfRangeException, which ProcessRequest reports as Exception XML.
			string fixedCube = this.GOC.SiteConfiguration.FixedCubeName;
			if (! string.IsNullOrEmpty(fixedCube))
			{
				xmlWriter.WriteStartElement("Cube");
				xmlWriter.WriteAttributeString("Caption", fixedCube);
				xmlWriter.WriteAttributeString("Name", fixedCube);
				xmlWriter.WriteEndElement();
			}
			else
			{
				string[] requestParams = this.RequestParams.Split(':');
				int id = int.Parse(requestParams[0]);
				string databaseName = requestParams[1];

				// Each entry is a two-element array in the order caption, name.
				foreach (string[] caption_name in 
					DataCenter.GetCubes(this, id, databaseName))
				{
					xmlWriter.WriteStartElement("Cube");
					xmlWriter.WriteAttributeString("Caption", caption_name[0]);
					xmlWriter.WriteAttributeString("Name", caption_name[1]);
					xmlWriter.WriteEndElement();
				}
			}

			this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
		}

		/// <summary>
		/// Open the perspective stream and call the newly allocated xml form
		/// stream writer to build string to the perspective.
		/// </summary>
		private void GetPerspectives()
		{
			// Expects "id:database:cube". Each perspective array holds caption then name, in the
			// same order GetCubes uses.
			string[] requestParams = this.RequestParams.Split(':');
			int id = int.Parse(requestParams[0]);
			string databaseName = requestParams[1];
			string cubeName = requestParams[2];

			string[][] captionNames = DataCenter.GetPerspectives(this, id, 
				databaseName, cubeName);

			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter(out xmlWriter, out ms, "Perspectives");
			foreach (string[] caption_name in captionNames)
			{
				xmlWriter.WriteStartElement("Perspective");
				xmlWriter.WriteAttributeString("Caption", caption_name[0]);
				xmlWriter.WriteAttributeString("Name", caption_name[1]);
				xmlWriter.WriteEndElement();
			}
			this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
		}

		/// <summary>
		/// Get all analysis server members stream and call the newly allocated 
		/// xml form stream writer to build a string to the member.
		/// </summary>
		private void QueryMembers()
		{
			// Attribute names do not match member names one-to-one: "Name" carries ClassName and
			// "Text" carries the member's Name, which the client reads accordingly.
			SchemaMemberCollection members = DataCenter.QueryMembers(this, 
				int.Parse(this.RequestParams));

			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter(out xmlWriter, out ms, "Members");
			foreach (SchemaMember m in members)
			{
				xmlWriter.WriteStartElement("Member");
				xmlWriter.WriteAttributeString("Type", m.ClassType.ToString());
				xmlWriter.WriteAttributeString("Name", m.ClassName);				
				xmlWriter.WriteAttributeString("Text", m.Name);
				xmlWriter.WriteAttributeString("Parent", m.ParentName);
				xmlWriter.WriteAttributeString("Icon", m.Icon);
				xmlWriter.WriteEndElement();
			}
			this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
		}

		/// <summary>
		/// Organize members into several categories according to their icons
		/// levels > regular folder > calculated > kpis > others
		/// </summary>
		/// <param name="children"></param>
		/// <returns></returns>
		private List<SchemaMember> OrganizeMeasures (SchemaMemberCollection children)
		{
			// Sorts with OrganizeChildren first, then optionally removes measure-group entries.
			// The reverse loop lets RemoveAt run without skipping the element that shifts into the
			// removed slot.
			List<SchemaMember> list = OrganizeChildren (children);

			if (AppKeyReader.GetBool ("HideMeasureGroups")) {
				for (int i = list.Count - 1; i >= 0; i--) {
					if (list [i].ClassName.Equals ("measuregroup")) {
						list.RemoveAt (i);
					}
				}
			}
			
			// OrderedDictionary keeps its keys in first-seen order, so the groups come out in the
			// order their icon first appears in the sorted list, and members keep their relative
			// order within each group. For example, icons a, b, a, c give a, a, b, c.
			System.Collections.Specialized.OrderedDictionary colls = new System.Collections.Specialized.OrderedDictionary ();

			foreach (SchemaMember member in list) {
				// The OrderedDictionary indexer returns null for a missing key, which signals that
				// a new group list must be created.
				List<SchemaMember> temp = (List<SchemaMember>)colls [member.Icon];
				if (temp == null) {
					temp = new List<SchemaMember> ();
					colls.Add (member.Icon, temp);
				}

				temp.Add (member);
			}

			list.Clear ();
			foreach (List<SchemaMember> temp in colls.Values) {
				list.AddRange (temp);
			}

			return list;
		}

		/// <summary>
		/// Organize members into several categories related to their icons
		/// placeholder > folder > others
		/// </summary>
		/// <param name="children"></param>
		/// <returns></returns>
		private List<SchemaMember> OrganizeHierarchies (SchemaMemberCollection children)
		{
			// Only the "dispfolder.gif" bucket exists, so members with any other icon find no
			// bucket and stay where they are. Folder members are pulled out and re-inserted at the
			// front in their existing order. For example, [h1, f1, h2, f2] becomes [f1, f2, h1,
			// h2].
			List<SchemaMember> list = OrganizeChildren (children);
			Hashtable table = new Hashtable ();

			table.Add ("dispfolder.gif", new List<SchemaMember> ());

			foreach (SchemaMember member in list) {
				List<SchemaMember> group = (List<SchemaMember>)table [member.Icon];
				if (group != null) {
					group.Add (member);
				}
			}

			foreach (List<SchemaMember> temp in table.Values) {
				foreach (SchemaMember member in temp) {
					list.Remove (member);
				}
				// After the folder members are removed, InsertRange(0, ...) places them ahead of
				// all other members; with one bucket this loop runs once.
				list.InsertRange (0, temp);
			}

			return list;
		}

		/// <summary>
		/// Sort members according to their categories / position in XMLA.
		/// </summary>
		/// <param name="children">Unsorted members.</param>
		/// <returns>Sorted members</returns>
		private List<SchemaMember> OrganizeChildren (SchemaMemberCollection children)
		{
			// Copies the collection into a list that can be sorted. Only the first member's class
			// is checked: if it is "level", the list keeps the order the server returned;
			// otherwise it is sorted with SchemaMemberComparer.
			List<SchemaMember> list = new List<SchemaMember> ();
			foreach (SchemaMember member in children) {
				list.Add (member);
			}

			// Group members with same type of icon
			if (list.Count > 0 &&
				list [0].ClassName != "level") {
				list.Sort (new SchemaMemberComparer (false));
			}

			return list;
		}

		/// <summary>
		/// Sort members according to their categories / position in XMLA.
		/// </summary>
		/// <param name="children">Unsorted members.</param>
		/// <returns>Sorted members</returns>
		private List<SchemaMember> OrganizeChildren (
			SchemaMemberCollection children, bool groupChildren)
		{
			// Same sort as the one-argument overload. When groupChildren is true it also buckets
			// members by icon, but through a Hashtable, whose Values enumeration does not follow
			// insertion order, so the order of the buckets is not fixed.
			List<SchemaMember> list = new List<SchemaMember> ();
			foreach (SchemaMember member in children) {
				list.Add (member);
			}

			// Sort them
			if (list.Count > 0) {
				// Group members with same type of icon
				if (list [0].ClassName != "level") {
					list.Sort (new SchemaMemberComparer (false));
				}

				// Start grouping
				if (groupChildren) {
					Hashtable tlist = new Hashtable ();
					foreach (SchemaMember member in list) {
						List<SchemaMember> temp = (List<SchemaMember>)tlist [member.Icon];
						if (temp == null) {
							temp = new List<SchemaMember> ();
							tlist.Add (member.Icon, temp);
						}

						temp.Add (member);
					}

					list.Clear ();
					foreach (List<SchemaMember> temp in tlist.Values) {
						list.AddRange (temp);
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Load members beneath a specified member.
		/// </summary>
		private void QueryChildren()
		{
			// Expects "id:database:cube:parentType:objType:?:uniqueName". Index 5 is not read
			// here, and fewer than seven parts throws IndexOutOfRangeException.
			string[] requestParams = this.RequestParams.Split(':');
			int id = int.Parse(requestParams[0]);
			string databaseName = requestParams[1];
			string cubeName = requestParams[2];
			string parentType = requestParams[3].ToLower();
			string objType = requestParams[4];
			string uniqueName = requestParams[6];

			List<SchemaMember> children = null;
			// The patterns node under a catalog gets three synthetic folders whose captions come
			// from localized resources; their class names are the objType values the branches
			// below handle.
			if (parentType == "catalog" && objType == "patterns")
			{
				children = new List<SchemaMember> ();

				children.Add(DataCenter.CreatePatternFolder(langProc.GetResource("_shared"), "sharedpattern"));
				children.Add(DataCenter.CreatePatternFolder(langProc.GetResource("_personal"), "personalpattern"));
				children.Add(DataCenter.CreatePatternFolder(langProc.GetResource("_favorites"), "favpattern"));
			}
			else if (parentType == "member" &&
				(objType == "sharedpattern" || objType == "personalpattern"))
			{
				OleDbConnection conn = this.AllocConnection();
				try
				{
					// The last argument is true for the shared folder and false for the personal
					// one.
					children = DataCenter.QueryPatterns(conn, id, databaseName, cubeName, 
						objType == "sharedpattern");
				}
				finally
				{
					Utility.CloseConnection(conn);
				}
			}
			else if (parentType == "member" && objType == "favpattern")
			{
				OleDbConnection conn = this.AllocConnection();

				try
				{
					children = DataCenter.QueryFavorites(conn, id, databaseName, cubeName);
				}
				finally
				{
					Utility.CloseConnection(conn);
				}
			}
			else if (parentType == "member" && objType == "patternfolder")
			{
				OleDbConnection conn = this.AllocConnection();

				try
				{
					// The folder name is the second-to-last '/'-separated segment of the unique
					// name; for example, "x/Sales/y" yields "Sales". Shared scope is decided by
					// whether "sharedpattern" appears anywhere in the unique name.
					string[] splits = uniqueName.Split('/');
					string folder = splits[splits.Length - 2];

					children = DataCenter.QueryPatternsInFolder(conn, id, databaseName,
						cubeName, folder, uniqueName.Contains("sharedpattern"));
				}
				finally
				{
					Utility.CloseConnection(conn);
				}
			}
			else if (parentType == "member" && (objType == "pattern" || objType == "mpattern"))
			{
				OleDbConnection conn = this.AllocConnection();

				try
				{
					string[] splits = uniqueName.Split('/');
					// The pattern id is the second-to-last '/'-separated segment and must be an
					// integer; for example, "p/42/x" yields 42.
					int patternId = int.Parse(splits[splits.Length - 2]);

					children = DataCenter.QueryPatternDetails(conn, patternId);
				}
				finally
				{
					Utility.CloseConnection(conn);
				}
			}
			else if (parentType == "member" && objType == "searchresult")
			{
				// Search results are read from session state under "PatternResult"; a missing
				// entry, or one of another type, gives an empty child list instead of an error.
				object queryResult = this.Session["PatternResult"];
				if (queryResult != null && queryResult is List<SchemaMember>)
				{
					children = (List<SchemaMember>)queryResult;
				}
				else
				{
					children = new List<SchemaMember> ();
				}
			}
			else
			{
				// Any other combination is answered by the server schema. parentType "catalog"
				// maps to SchemaMemberType.Catalog and every other value maps to Member, and
				// objType chooses which ordering rule applies below.
				SchemaMemberCollection temp = DataCenter.QueryChildren(
					this,
					id, databaseName, cubeName,
					parentType == "catalog" ? SchemaMemberType.Catalog : SchemaMemberType.Member,
					objType, uniqueName);

				if (objType.Equals ("measures")) {
					children = OrganizeMeasures (temp);
				} else if (objType.Equals ("hierarchy")) {
					children = OrganizeHierarchies (temp);
				} else {
					children = OrganizeChildren (temp);
				}
			}

			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter(out xmlWriter, out ms, "Children");
			foreach (SchemaMember m in children)
			{
				// Here "Text" carries Description and "Desc" carries Name, unlike QueryMembers.
				// BadNode is a marker attribute with an empty value, and DefaultHierarchy is
				// always written, as an empty string when the property is missing.
				xmlWriter.WriteStartElement("Child");
				xmlWriter.WriteAttributeString("Type", m.ClassType.ToString());
				xmlWriter.WriteAttributeString("Name", m.ClassName);
				xmlWriter.WriteAttributeString("Text", m.Description);
				xmlWriter.WriteAttributeString("Desc", m.Name);
				xmlWriter.WriteAttributeString("Parent", m.ParentName);
				xmlWriter.WriteAttributeString("Icon", m.Icon);
				xmlWriter.WriteAttributeString("HasChildren", m.HasChildren.ToString());
				if (m.Properties != null && m.Properties.Contains("BadNode"))
					xmlWriter.WriteAttributeString("BadNode", "");
				string defaultHierarchy = "";
				if (m.Properties != null && m.Properties.ContainsKey("defaulthierarchy"))
				{
					defaultHierarchy = (string)m.Properties["defaulthierarchy"];
				}
				xmlWriter.WriteAttributeString("DefaultHierarchy", defaultHierarchy);
				xmlWriter.WriteAttributeString("Hint", m.Hint);

				xmlWriter.WriteEndElement();
			}

			this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
		}

		/// <summary>
		/// Delete given pattern from database.
		/// </summary>
		private void DeletePattern()
		{
			// reqparams is the pattern id. No XML is produced, so the client receives an empty
			// reply.
			int id = int.Parse(this.RequestParams);
			OleDbConnection conn = null;
			try
			{
				conn = this.AllocConnection();
				DataCenter.DeletePattern(conn, id);
			}
			finally
			{
				Utility.CloseConnection(conn);
			}
		}

		/// <summary>
		/// Favorite / unfavorite given pattern and save infomation into database.
		/// </summary>
		/// <param name="delete">True to unfavorite / false to favorite</param>
		private void FavoritePattern(bool delete)
		{
			int id = int.Parse(this.RequestParams);
			OleDbConnection conn = null;
			try
			{
				conn = this.AllocConnection();
				// The owner is taken from UserSession.Current. delete = true removes the favorite
				// and false adds it.
				DataCenter.FavePattern(conn, RenmeDor.UserSession.Current.Profile.Id, id, delete);
			}
			finally
			{
				Utility.CloseConnection(conn);
			}
		}

		/// <summary>
		/// Callback process to save CDSInfos.
		/// </summary>
		private void SaveReportCDSInfos()
		{
			int id = int.Parse(this.RequestParams);
			int savedAmount, remainAmount;
			// The using block disposes the connection before the counts are written out, instead
			// of going through Utility.CloseConnection.
			using(OleDbConnection conn = this.AllocConnection())
			{
				SecurityObjectUtils.SaveReportCDSInfos(conn, id, out savedAmount, out remainAmount);
			}
			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter (out xmlWriter, out ms, "SavingResult");
			xmlWriter.WriteStartElement ("Result");
			xmlWriter.WriteAttributeString ("done", savedAmount.ToString ());
			xmlWriter.WriteAttributeString ("remain", remainAmount.ToString ());
			xmlWriter.WriteEndElement ();
			this.responseXml = this.FinishXmlTextWriter (xmlWriter, ms);
		}

		private void LoadUserProfiles()
		{
			// Expects "lastUserId:wantedAmount:single". lastUserId is passed by ref and echoed
			// back after the call, so the reply carries the value the cache loader left in it.
			string[] parameters = this.RequestParams.Split(':');
			int lastUserId = int.Parse(parameters[0]);
			int wantedAmount = int.Parse(parameters[1]);
			bool single = bool.Parse(parameters[2]);

			int loaded = this.GOC.LoadUserProfilesIntoCache(ref lastUserId, wantedAmount, single);

			XmlTextWriter xmlWriter;
			MemoryStream ms;
            this.AllocXmlTextWriter (out xmlWriter, out ms, "LoadingResult");
			xmlWriter.WriteStartElement ("Result");
			xmlWriter.WriteAttributeString ("done", loaded.ToString ());
			xmlWriter.WriteAttributeString ("lastUserId", lastUserId.ToString ());
			xmlWriter.WriteEndElement ();

			this.responseXml = this.FinishXmlTextWriter (xmlWriter, ms);
		}

		private void GetDashboardXml (DashboardContainer container)
		{
			// Strips empty columns first, then renders the whole container into a CDATA section.
			// The finally block resets Reloading and clears RedrawingParts even when Render
			// throws, so a failed render does not leave the container in reload state.
			this.DeleteGhosts (container);

			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter (out xmlWriter, out ms, "Dashboard");

			xmlWriter.WriteStartElement ("HTML");
			try
			{
				container.Reloading = true;
				xmlWriter.WriteCData (container.Render (false));
			}
			finally
			{
				container.Reloading = false;
				container.RedrawingParts.Clear();
			}
			xmlWriter.WriteEndElement ();

			this.responseXml = this.FinishXmlTextWriter (xmlWriter, ms);
		}

		/// <summary>
		/// Renders a single component instead of the whole dashboard. The finally block clears the
		/// owning container's RedrawingParts, just as GetDashboardXml does.
		/// </summary>
		private void GetComponentXml (DashboardComponent component)
		{
			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter (out xmlWriter, out ms, "Dashboard");

			try
			{
				xmlWriter.WriteStartElement ("HTML");
				xmlWriter.WriteCData (component.Render ());
				xmlWriter.WriteEndElement ();
			}
			finally
			{
				component.Container.RedrawingParts.Clear ();
			}

			this.responseXml = this.FinishXmlTextWriter (xmlWriter, ms);
		}

		/// <summary>
		/// Writes the component's overridden output into an "Override" CDATA element. The component
		/// may then append its own elements to the same writer before the document is finished.
		/// </summary>
		private void GetOverridenResult (DashboardComponent component)
		{
			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter (out xmlWriter, out ms, "Result");

			xmlWriter.WriteStartElement ("Override");
			xmlWriter.WriteCData (component.GetOverridenOutput ());
			xmlWriter.WriteEndElement ();
			component.WriteAdditionalOverriddenResults (xmlWriter);
			this.responseXml = this.FinishXmlTextWriter (xmlWriter, ms);
		}

		private void ConfigLayout ()
		{
			// Re-renders with layout mode switched on and no data reload.
			this.ReloadDashboard (false, true);
		}

		private void UpdateLayout ()
		{
			// Expects "containerId:layout". Layout mode is switched off before the layout text is
			// applied, and the dashboard is then rendered again.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				designer.LayoutMode = false;

				designer.UpdateLayout (parameters[1]);

				this.GetDashboardXml (designer);
			}
		}

		private void ReloadDashboard ()
		{
			ReloadDashboard (false);
		}

		private void ReloadDashboard (bool reloadData)
		{
			ReloadDashboard (reloadData, false);
		}

		/// <summary>
		/// reqparams is "containerId", "containerId:encodedSize" or "containerId:a:b". All three
		/// public commands and resetFont end here, and an unknown container id produces an empty
		/// reply.
		/// </summary>
		private void ReloadDashboard (bool reloadData, bool configLayout)
		{
			string[] parameters = this.RequestParams.Split (':');
			Guid containerId = new Guid (parameters[0]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				// Records the browser major version only if none is stored yet.
				this.UpdateBrowserVersion(designer);

				if (reloadData)
					designer.ReloadData ();

				designer.LayoutMode = configLayout;
				// With three parts and auto-scaling on, both numbers go to Scale through
				// int.Parse, so bad text throws. Without auto-scaling they become width and height
				// only if both parse; for example, "g:800:600" sets ClientWidth 800 and
				// ClientHeight 600.
				if (parameters.Length == 3)
				{
					if (designer.AutoScaling)
					{
						designer.Scale (int.Parse (parameters[1]), int.Parse (parameters[2]));
					}
					else
					{
						int width, height;
						if (int.TryParse(parameters[1], out width) &&
							int.TryParse(parameters[2], out height))
						{
							designer.ClientWidth = width;
							designer.ClientHeight = height;
						}
					}
				}
				else if (parameters.Length == 2)
				{
					// With two parts the last one is URL-decoded size text for UpdateSize; with
					// one part the stored size is left unchanged.
					string size = System.Web.HttpUtility.UrlDecode (parameters[parameters.Length - 1]);
					designer.UpdateSize (size, false, null);
				}

				this.GetDashboardXml (designer);
			}
		}

		/// <summary>
		/// Redraw dashboard when locale is changed.
		/// </summary>
		private void ReloadDashboardWithLocale()
		{
			// Used after a locale change: Page_Load has already stored the new locale id in
			// session, and each component in the current sheet is refreshed and reloads its object
			// names before the dashboard is rendered again.
			string[] parameters = this.RequestParams.Split (':');
			Guid containerId = new Guid (parameters[0]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				if (parameters.Length == 2)
				{
					string size = System.Web.HttpUtility.UrlDecode (parameters[parameters.Length - 1]);
					designer.UpdateSize (size, false, null);
				}
				
				foreach (DashboardComponent component in designer.ComponentsInCurrentSheet)
				{
					component.Refresh ();
					component.ReloadObjectNames ();
				}

				this.GetDashboardXml (designer);
			}
		}

		/// <summary>
		/// Move a certain part (including a column or a child row) into specified
		/// position (column level, row level, or child row level) before / after another 
		/// part (empty slot is included as a part).
		/// </summary>
		/// <example>
		/// The request params to this command is move a certain part into 
		/// before / after position comparing a target column / row.
		/// Values in the params are like these:
		/// dashboardId:beforecolumn/aftercolumn/beforerow/afterrow
		/// [/beforechildrow/afterchildrow/rootcolumn]:
		/// [if targeted parameter is column:targetColumnId]:[if the object
		/// is a row:targetRowId]:sourceColumnId/sourceRowId:
		/// resizeToPreferred
		/// </example>
		private void MovePart ()
		{
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				// The last parameter is always the size text, whatever form the position command
				// takes.
				designer.UpdateSize (parameters[parameters.Length - 1], false, null);

				string positionCommand = parameters[1];
				// Suffix tests overlap. "beforerootcolumn" also ends with "column", so
				// isRootColumn is checked first. "beforechildrow" ends with "childrow", while
				// plain "beforerow" and "afterrow" fall through to the final branch. For example,
				// "aftercolumn" sets only isRowMoving, with isBefore false.
				bool isRowMoving = positionCommand.EndsWith ("column");
				bool isChildRowMoving = positionCommand.EndsWith ("childrow");
				bool isRootColumn = positionCommand.EndsWith ("rootcolumn");
				bool isBefore = positionCommand.StartsWith ("before");

				// These hold rows or columns that the removal may leave holding just one child.
				// They are tidied only after the source is reinserted, so the ids looked up
				// earlier still resolve.
				ContainerColumn formerRowLoneColumn = null;
				ContainerRow formerColumnLoneRow = null;

				// Move the column into root
				if (isRootColumn)
				{
					// The source column is removed first. If the dashboard has one row, the column
					// goes to that row's start or end. Otherwise all rows are wrapped in a new
					// single row and the column is placed beside that row's first column.
					string sourceColumnId = parameters [3];
					ContainerColumn sourceColumn = designer.FindColumnById (sourceColumnId);
					sourceColumn.Row.RemoveColumn (sourceColumn);

					if (designer.Rows.Count == 1)
					{
						designer.Rows [0].InsertColumn (sourceColumn, isBefore);
					}
					else
					{
						ContainerRow tempRow = designer.MoveRowsIntoNewSingleRow ();
						tempRow.InsertColumn (tempRow.Columns [0], sourceColumn, isBefore);
					}
				}
				// Move a column
				else if (isRowMoving)
				{
					string targetColumnId = parameters [2];
					string sourceColumnId = parameters [3];

					ContainerColumn targetColumn = designer.FindColumnById (targetColumnId);
					ContainerColumn sourceColumn = designer.FindColumnById (sourceColumnId);

					// A child row holding only this column becomes empty, so its parent column is
					// recorded; a row with two columns will keep one, so the row is recorded.
					if (sourceColumn.Row.Columns.Count == 1 && sourceColumn.Row.IsChildRow)
					    formerRowLoneColumn = sourceColumn.Row.ParentColumn;

					if (sourceColumn.Row.Columns.Count == 2)
					    formerColumnLoneRow = sourceColumn.Row;

					sourceColumn.Row.RemoveColumn (sourceColumn, false);

					targetColumn.Row.InsertColumn (targetColumn, sourceColumn, isBefore);
				}
				// Move a row into the holding column
				else if (isChildRowMoving)
				{
					string targetColumnId = parameters [2];
					string sourceColumnId = parameters [3];

					ContainerColumn targetColumn = designer.FindColumnById (targetColumnId);
					ContainerColumn sourceColumn = designer.FindColumnById (sourceColumnId);

					// The target column is given a first child row, and a new sibling row is made
					// before or after it to hold the moved column.
					sourceColumn.Row.RemoveColumn (sourceColumn);

					ContainerRow tempRow = targetColumn.CreateFirstChildRow ();
					targetColumn.NewRow (tempRow, false, isBefore).InsertColumn (sourceColumn);
				}
				// Move a row
				else
				{
					string targetRowId = parameters [2];
					string sourceColumnId = parameters [3];

					ContainerRow targetRow = designer.FindRowById (targetRowId);
					ContainerColumn sourceColumn = designer.FindColumnById (sourceColumnId);

					if (sourceColumn.Row.Columns.Count == 1 && sourceColumn.Row.IsChildRow)
						formerRowLoneColumn = sourceColumn.Row.ParentColumn;

					if (sourceColumn.Row.Columns.Count == 2)
						formerColumnLoneRow = sourceColumn.Row;

					sourceColumn.Row.RemoveColumn (sourceColumn, false);

					// A child-row target gets its new sibling inside its parent column; a
					// top-level target gets one at dashboard level.
					ContainerRow newRow = targetRow.IsChildRow
						? targetRow.ParentColumn.NewRow (targetRow, false, isBefore)
						: designer.NewRow (targetRow, false, isBefore);
					newRow.InsertColumn (sourceColumn);
				}

				// Runs the deferred checks on the former parent column and former row now that the
				// move is complete.
				if (formerRowLoneColumn != null)
				    formerRowLoneColumn.CheckSingleChildRow();

				if (formerColumnLoneRow != null)
				    formerColumnLoneRow.CheckSingleColumn();
			    
			    this.GetDashboardXml (designer);
			}
		}

		/// <summary>
		/// Copy a certain part (including a column or a child row) into specified
		/// position (column level, row level, or child row level) before / after another 
		/// part (empty slot is included as a part).
		/// </summary>
		/// <example>
		/// The request params to this command is move a certain part into 
		/// before / after position comparing a target column / row.
		/// Values in the params are like these:
		/// dashboardId:beforecolumn/aftercolumn/beforerow/afterrow
		/// [/beforechildrow/afterchildrow/rootcolumn]:
		/// [if targeted parameter is column:targetColumnId]:[if the object
		/// is a row:targetRowId]:sourceColumnId/sourceRowId:
		/// resizeToPreferred
		/// </example>
		private void CopyPart ()
		{
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				designer.UpdateSize (parameters[parameters.Length - 1], false, null);

				string positionCommand = parameters[1];
				bool isRowMoving = positionCommand.EndsWith ("column");
				bool isChildRowMoving = positionCommand.EndsWith ("childrow");
				bool isRootColumn = positionCommand.EndsWith ("rootcolumn");
				bool isBefore = positionCommand.StartsWith ("before");

				ContainerColumn newColumn = null;
				// The component to copy is read before the layout changes; an unknown source id
				// throws a NullReferenceException here, which ProcessRequest reports as Exception
				// XML.
				DashboardComponent component = designer.FindColumnById (parameters[3]).InnerComponent;

				// Move a column out of root
				if (isRootColumn)
				{
					// Wraps all rows into one row and adds an empty column beside its first
					// column.
					ContainerRow tempRow = designer.MoveRowsIntoNewSingleRow ();
					newColumn = tempRow.NewColumn (tempRow.Columns[0], isBefore);
				}
				// Move a column
				else if (isRowMoving)
				{
					string targetColumnId = parameters [2];

					ContainerColumn targetColumn = designer.FindColumnById (targetColumnId);
					newColumn = targetColumn.Row.NewColumn (targetColumn, isBefore);
				}
				// Move a row into the holding column
				else if (isChildRowMoving)
				{
					string targetColumnId = parameters [2];

					ContainerColumn targetColumn = designer.FindColumnById (targetColumnId);

					ContainerRow tempRow = targetColumn.CreateFirstChildRow ();
					// Unlike MovePart, NewRow is called with true here and the code then reads
					// Columns[0], so the new row already holds the column that receives the copy.
					newColumn = targetColumn.NewRow (tempRow, true, isBefore).Columns[0];
				}
				// Move a row
				else
				{
					string targetRowId = parameters [2];

					ContainerRow targetRow = designer.FindRowById (targetRowId);
					newColumn = (targetRow.IsChildRow
						? targetRow.ParentColumn.NewRow (targetRow, true, isBefore)
						: designer.NewRow (targetRow, true, isBefore)).Columns[0];
				}

				if (newColumn != null)
				{
					// The copy is a clone of the source component. After PrepareFirstTimeLoad its
					// caption is cleared and its Owner is pointed at the new column.
					newColumn.InnerComponent = (DashboardComponent)component.Clone (null);
					newColumn.InnerComponent.PrepareFirstTimeLoad ();
					if (newColumn.InnerComponent != null)
					{
						newColumn.InnerComponent.Caption = string.Empty;
						newColumn.InnerComponent.Owner = newColumn;
					}
				}

				this.GetDashboardXml (designer);
			}
		}

		private void uChartSliceData ()
		{
			// Parameters arrive as JSON carrying "containerId" and "partId". The whole command and
			// the raw parameter text are forwarded to the component. With the two flags as set
			// here, only the override result is written, not a redraw.
			JObject param = JObject.Parse(this.RequestParams);

			string containerIdStr = (string)param.GetValue("containerId");
			Guid containerId = new Guid (containerIdStr);
			object container = this.CurrentSession.Designers[containerId];

			bool retRedraw = false;
			bool retOverride = true;
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				this.UpdateBrowserVersion(designer);

				string partId = (string)param.GetValue("partId");
				ContainerColumn column = designer.FindColumnById(partId);
				if (column != null && column.InnerComponent != null)
				{
					// CommitMonitor is the last step in the try, so it does not run if
					// ConsumeRequest or writing the result throws; the exception is rethrown to
					// ProcessRequest.
					column.InnerComponent.BeginMonitor();
					try
					{
						column.InnerComponent.ConsumeRequest(
							this.RequestCommand, this.RequestParams);
						if (retOverride)
							this.GetOverridenResult(column.InnerComponent);
						if (retRedraw)
							this.GetComponentXml(column.InnerComponent);
						
						column.InnerComponent.CommitMonitor();
					}
					catch (Exception exp)
					{
						throw exp;
					}
				}
			}
		}

		private void drill2uChart ()
		{
			// JSON parameters: containerId, size, partId and chartObject. A new UniversalChart
			// column is placed after the source column, and the chartObject string is handed to
			// the new component's OnDrill2uChart by name. The dashboard is rendered even when no
			// UniversalChart registry exists.
			JObject param = JObject.Parse(this.RequestParams);

			string containerIdStr = (string)param.GetValue("containerId");
			Guid containerId = new Guid (containerIdStr);
			object container = this.CurrentSession.Designers[containerId];

			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				ComponentRegistry registry = this.GOC.SiteConfiguration.
					FindComponentRegistryByName("UniversalChart");

				if (registry != null)
				{
					designer.CancelMaximizedPart();
				
					designer.UpdateSize((string)param.GetValue("size"), false, null);
					ContainerColumn baseColumn = designer.FindColumnById(
						(string)param.GetValue("partId"));
					ContainerColumn newColumn = baseColumn.Row.NewColumn(baseColumn, 
						false);
					newColumn.InnerComponent = (DashboardComponent)registry.CreateInstance();
					newColumn.InnerComponent.New ();

					string chartObj = (string)param.GetValue("chartObject");
					
					Utility.InvokeMethod(newColumn.InnerComponent, "OnDrill2uChart", 
						new object[] { chartObj });
				}
				 				
				this.GetDashboardXml(designer);
			}
		}

		private void QuickViewSrc ()
		{
			// Positions are counted from the end: size is fifth from last, and the last four parts
			// are joined back with ':' as the source parameter. For example, "g:x:c:s:a:b:c2:d"
			// gives size "s" and source "a:b:c2:d", with index 2 ("c") as the base column.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				
				ComponentRegistry registry = this.GOC.SiteConfiguration.
					FindComponentRegistryByName("SourceViewer");

				if (registry != null)
				{
					designer.CancelMaximizedPart ();

					designer.UpdateSize (parameters[parameters.Length - 5], false, null);
					ContainerColumn baseColumn = designer.FindColumnById(parameters[2]);
					ContainerColumn viewColumn = baseColumn.Row.NewColumn (baseColumn, false);
					viewColumn.InnerComponent = (DashboardComponent) registry.CreateInstance ();
					viewColumn.InnerComponent.New();

					string srcParam = parameters[parameters.Length - 4]	+ ":"
						+ parameters[parameters.Length - 3] + ":"
						+ parameters[parameters.Length - 2] + ":"
						+ parameters[parameters.Length - 1];
					
					Utility.InvokeMethod (viewColumn.InnerComponent, "OnCellDropped", new object[] {srcParam});
				}

				this.GetDashboardXml (designer);
			}
		}

		private void QuickViewBlock ()
		{
			// Expects container id, size at index 1, base column at index 2, and an integer in the
			// last part that is passed to AddInstanceFrom with the base component.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
			
				ComponentRegistry registry = this.GOC.SiteConfiguration.
					FindComponentRegistryByName("MetricsViewer");

				if (registry != null)
				{
					designer.CancelMaximizedPart ();
					
					designer.UpdateSize (parameters[1], false, null);
					ContainerColumn baseColumn = designer.FindColumnById (parameters[2]);
				    
					// Find if there is Metrics Viewer existed
					ContainerColumn viewColumn = null;
					// The match uses the runtime type's simple name, so only a class named exactly
					// MetricsViewer counts. The new viewer goes after the first such column found;
					// if none exists, it goes next to the base column.
					foreach (ContainerColumn col in designer.ColumnsInCurrentSheet)
					{
						if (col.InnerComponent != null && col.InnerComponent.GetType().Name.Equals("MetricsViewer"))
						{
							viewColumn = col.Row.NewColumn (col, false);
							break;
						}
					}
					if (viewColumn == null)
						viewColumn = baseColumn.Row.NewColumn (baseColumn);
					if (viewColumn != null)
					{
						viewColumn.InnerComponent = (DashboardComponent) registry.CreateInstance ();
						viewColumn.InnerComponent.New();
						ObjectProxy proxy = new ObjectProxy(viewColumn.InnerComponent);

						proxy.Invoke("AddInstanceFrom", 
							new object[] {
								baseColumn.InnerComponent,
								int.Parse(parameters[parameters.Length - 1])
							});
					}
				}

				this.GetDashboardXml (designer);
			}
		}

		private void PostSelection ()
		{
			// Expects "containerId:size:columnId:value". The value is passed by name to the
			// component's PostSelection, and the maximized part is cancelled before the new size
			// is applied.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				designer.CancelMaximizedPart();

				designer.UpdateSize (parameters[1], false, null);
				
				ContainerColumn column = designer.FindColumnById (parameters[2]);
				if (column != null && column.InnerComponent != null)
				{
					// For the compatibility of WebLinkForAction
					column.InnerComponent.Invoke ("PostSelection", new object[] {parameters[3]});
				}

				this.GetDashboardXml (designer);
			}
		}

		private void AddWebLinkForAction()
		{
			// Expects container id, size at 1 and base column at 2. The second-to-last part is 1
			// for a URL and anything else for HTML content, and the last part is URL-decoded, so a
			// ':' inside it must arrive encoded as %3A to survive the split.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
			
				ComponentRegistry registry = this.GOC.SiteConfiguration.
					FindComponentRegistryByName("WebLink");

				if (registry != null)
				{
					designer.CancelMaximizedPart ();
					
					designer.UpdateSize (parameters[1], false, null);
					ContainerColumn baseColumn = designer.FindColumnById (parameters[2]);
					ContainerColumn viewColumn = baseColumn.Row.NewColumn(baseColumn, false);
					
					viewColumn.InnerComponent = (DashboardComponent)registry.CreateInstance ();
					viewColumn.InnerComponent.New();

					int isUrl = int.Parse(parameters[parameters.Length - 2]);
					if (isUrl == 1)
						Utility.SetPropertyValue (viewColumn.InnerComponent, "Url",
							HttpUtility.UrlDecode(parameters[parameters.Length - 1]));
					else
						Utility.SetPropertyValue (viewColumn.InnerComponent, "ContentHtml",
							HttpUtility.UrlDecode(parameters[parameters.Length - 1]));
				}

				this.GetDashboardXml (designer);
			}
		}

		private void DoActionInWebLink()
		{
			// The dashboard id sits at index 1 here, not 0. Index 3 is the URL/HTML flag and index
			// 4 the encoded value, and only the changed component is rendered back.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[1]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
			
				ContainerColumn viewColumn = designer.FindColumnById (parameters[2]);
				if (viewColumn != null)
				{
					int isUrl = int.Parse(parameters[3]);
					if (isUrl == 1)
						Utility.SetPropertyValue (viewColumn.InnerComponent, "Url",
							HttpUtility.UrlDecode(parameters[4]));
					else
						Utility.SetPropertyValue (viewColumn.InnerComponent, "ContentHtml",
							HttpUtility.UrlDecode(parameters[4]));
					this.GetComponentXml (viewColumn.InnerComponent);
				}
			}
		}


		/// <summary>
		/// Add a new part (component) into given dashboard for a specific position.
		/// </summary>
		/// <example>
		/// The request params to this command is add a certain part into 
		/// before / after position comparing a target column / row.
		/// Values in the params are like these:
		/// dashboardId:beforecolumn/aftercolumn/beforerow/afterrow
		/// [/beforechildrow/afterchildrow/rootcolumn]:
		/// [if targeted parameter is column:targetColumnId]:[if the object
		/// is a row:targetRowId]:resizeToPreferred
		/// </example>
		private void AddPart()
		{
			// Uses the same position grammar as MovePart, with the component registry name at
			// index 3 and the size last. An unknown registry name adds nothing, but the dashboard
			// is still rendered.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			string compName = parameters[3];
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
			
				ComponentRegistry registry = this.GOC.SiteConfiguration.
					FindComponentRegistryByName(compName);

				if (registry != null)
				{
					designer.UpdateSize (parameters[parameters.Length - 1], false, null);

					string positionCommand = parameters[1];
					bool isRowMoving = positionCommand.EndsWith ("column");
					bool isChildRowMoving = positionCommand.EndsWith ("childrow");
					bool isRootColumn = positionCommand.EndsWith ("rootcolumn");
					bool isBefore = positionCommand.StartsWith ("before");
				
					// Add a column into the root row
					if (isRootColumn)
					{
						ContainerRow tempRow = designer.MoveRowsIntoNewSingleRow ();
						ContainerColumn newColumn = tempRow.NewColumn (tempRow.Columns [0], isBefore);
						newColumn.InnerComponent = (DashboardComponent)registry.CreateInstance ();
						newColumn.InnerComponent.New();
					}
					// Move a column
					else if (isRowMoving)
					{
						string targetColumnId = parameters [2];

						ContainerColumn baseColumn = designer.FindColumnById (targetColumnId);
						ContainerColumn newColumn = baseColumn.Row.NewColumn (baseColumn, isBefore);
						newColumn.InnerComponent = (DashboardComponent)registry.CreateInstance ();
						newColumn.InnerComponent.New();
					}
					// Move a row into the holding column
					else if (isChildRowMoving)
					{
						string targetColumnId = parameters [2];

						ContainerColumn baseColumn = designer.FindColumnById (targetColumnId);

						ContainerRow tempRow = baseColumn.CreateFirstChildRow ();
						ContainerRow resultRow = baseColumn.NewRow (tempRow, true, isBefore);
						resultRow.Columns[0].InnerComponent = (DashboardComponent)registry.CreateInstance ();
						resultRow.Columns[0].InnerComponent.New();
					}
					// Move a row
					else
					{
						string targetRowId = parameters [2];

						ContainerRow baseRow = designer.FindRowById (targetRowId);

						ContainerRow resultRow = baseRow.IsChildRow
							? baseRow.ParentColumn.NewRow (baseRow, true, isBefore)
							: designer.NewRow (baseRow, true, isBefore);
						// The new row is filled only if it came back with at least one column.
						if (resultRow.Columns.Count > 0)
						{
							resultRow.Columns[0].InnerComponent = (DashboardComponent)registry.CreateInstance ();
							resultRow.Columns[0].InnerComponent.New();
						}
					}
				}

				this.GetDashboardXml (designer);
			}
		}

		private void DeletePart ()
		{
			// Expects "dashboardId:columnId". The last component cannot be deleted: a count of one
			// or less throws the localized warning, which ProcessRequest returns as Exception XML.
			// If the row refuses the removal, nothing changes but the dashboard is still rendered.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				
				if (designer.ComponentCount > 1)
				{
					ContainerColumn column = designer.FindColumnById (parameters[1]);
					if (column != null && column.InnerComponent != null &&
						column.Row.CanRemoveColumn ())
					{
						column.InnerComponent.Delete (false);
						column.Row.RemoveColumn (column);

						// After the removal, the container's default component is chosen again,
						// since the deleted one may have held that role.
						Designer.ReassignDefaultComponent (designer);
					}
				}
				else
				{
					throw new Exception (langProc.GetResource("_compWarning"));
				}

				this.GetDashboardXml(designer);
			}
		}

		private void MaximizePart()
		{
			// Expects "dashboardId:columnId:flag". Only the exact text "True" maximizes; anything
			// else clears the flag. No XML is returned.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				
				ContainerColumn column = designer.FindColumnById (parameters[1]);
				if (column != null)
				{
					column.InnerComponent.Maximized = parameters[2] == "True" ? true : false;
				}
			}
		}

		private void SetGroupId()
		{
			// Expects "dashboardId:columnId:groupId", where groupId must be an integer. No XML is
			// returned.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				
				ContainerColumn column = designer.FindColumnById (parameters[1]);
				if (column != null)
				{
					column.InnerComponent.GroupId = int.Parse(parameters[2]);
				}
			}
		}

		private void SwitchBorder ()
		{
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				// The border is switched before the size from the last part is applied, and the
				// dashboard is then rendered.
				designer.SwitchBorder ();
				designer.UpdateSize (parameters[parameters.Length - 1], false, null);

				this.GetDashboardXml (designer);
			}
		}

		private void InsertNewSheet ()
		{
			// Expects "dashboardId:size:...:index:componentName". An unknown component name
			// returns before the container is even looked up, leaving an empty reply.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters [0]);
			int index = int.Parse (parameters [parameters.Length - 2]);
			string compName = parameters [parameters.Length - 1];

			ComponentRegistry registry = this.GOC.SiteConfiguration.FindComponentRegistryByName (compName);
			if (registry == null)
				return;

			object container = this.CurrentSession.Designers [dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
			
				designer.UpdateSize (parameters[1], false, null);
				designer.InsertNewSheet (index, (DashboardComponent)registry.CreateInstance ());

				this.GetDashboardXml (designer);
			}
		}

		private void DeleteSheet ()
		{
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters [0]);

			object container = this.CurrentSession.Designers [dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				
				// The sheet index is the last part. The dashboard is rendered again afterwards so
				// the client sees the remaining sheets.
				designer.DeleteSheet (int.Parse (parameters [parameters.Length - 1]));

				this.GetDashboardXml (designer);
			}
		}

		private void RenameSheet ()
		{
			// Index is second to last and the URL-decoded name is last. Nothing is rendered back.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters [0]);

			object container = this.CurrentSession.Designers [dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				designer.RenameSheet (int.Parse (parameters [parameters.Length - 2]),
					HttpUtility.UrlDecode (parameters[parameters.Length - 1]));
			}
		}

		private void MoveSheet ()
		{
			// Passes the last two integers, in order, to MoveSheet; nothing is rendered back.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters [0]);

			object container = this.CurrentSession.Designers [dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
			
				designer.MoveSheet (
					int.Parse (parameters [parameters.Length - 2]),
					int.Parse (parameters [parameters.Length - 1]));
			}
		}

		private void ChangeSheetColor ()
		{
			// Passes the last two integers, in order, to ChangeSheetColor; nothing is rendered
			// back.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters [0]);

			object container = this.CurrentSession.Designers [dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				
				designer.ChangeSheetColor (
					int.Parse (parameters [parameters.Length - 2]),
					int.Parse (parameters [parameters.Length - 1]));
			}
		}

		private void SwitchSheet ()
		{
			string[] parameters = this.RequestParams.Split (':');
			int index = int.Parse (parameters [parameters.Length - 1]);
			Guid dashboardId = new Guid (parameters [0]);

			object container = this.CurrentSession.Designers [dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				string size = HttpUtility.UrlDecode (parameters [parameters.Length - 2]);
				// When the size text is the literal "undefined", the stored size is kept and only
				// the sheet switches.
				if (size != "undefined")
				{
				    designer.UpdateSize (size, false, null);
				}

				designer.SwitchSheet (index);

				this.GetDashboardXml (designer);
			}
		}

		private void ZoomScorecard()
		{
			// Expects dashboard id, size at 1 and scorecard column at 2. The last two parts are
			// passed with the scorecard component to the new QuickChart's LinkScorecard, and the
			// chart sits in the first column of a row made by NewRow from the scorecard's row.
			string[] parameters = this.RequestParams.Split (':');
			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
				
				ComponentRegistry registry = this.GOC.SiteConfiguration.
					FindComponentRegistryByName("QuickChart");

				if (registry != null)
				{
					designer.CancelMaximizedPart();

					designer.UpdateSize(parameters[1], false, null);
					ContainerColumn baseColumn = designer.FindColumnById(parameters[2]);
					ContainerColumn chartColumn = designer.NewRow(baseColumn.Row, true).Columns[0];
					chartColumn.InnerComponent = (DashboardComponent) registry.CreateInstance();
					chartColumn.InnerComponent.New ();
					chartColumn.InnerComponent.Invoke ("LinkScorecard",
						new object[] {
										 baseColumn.InnerComponent,
										 parameters[parameters.Length - 2],
										 parameters[parameters.Length - 1]
									 });
				}

				this.GetDashboardXml (designer);
			}
		}

		private void UpdatePartSizeInfo ()
		{
			// Expects "dashboardId:columnId:height:width", with height before width. Sizes change
			// only for components that can redraw, ActivePage is not set, and no XML is returned.
			string[] parameters = this.RequestParams.Split (':');

			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				ContainerColumn column = designer.FindColumnById (parameters[1]);
				if (column != null && column.InnerComponent != null && column.InnerComponent.CanRedraw)
				{
					column.InnerComponent.ClientHeight = int.Parse (parameters[2]);
					column.InnerComponent.ClientWidth = int.Parse (parameters[3]);
				}
			}
		}

		private void RedrawPart ()
		{
			// The optional parts are height, width and a maximized flag, where "null" leaves the
			// flag unchanged; for example, "g:c:300:400:True" sets height 300, width 400 and
			// maximizes. The monitor is committed in a finally block, so it is committed even when
			// rendering fails.
			string[] parameters = this.RequestParams.Split (':');

			Guid dashboardId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;

				ContainerColumn column = designer.FindColumnById (parameters[1]);
				if (column != null && column.InnerComponent != null && column.InnerComponent.CanRedraw)
				{
					if ( parameters.Length > 2 )
					{
						column.InnerComponent.ClientHeight = int.Parse (parameters[2]);
						column.InnerComponent.ClientWidth = int.Parse (parameters[3]);
						
						if (parameters.Length == 5 && parameters[4] != "null")
							column.InnerComponent.Maximized = (parameters[4] == "True" ? true : false);
					}

					try
					{
						if (column.InnerComponent != null)
							column.InnerComponent.BeginMonitor();

						this.GetComponentXml (column.InnerComponent);
					}
					finally
					{
						if (column.InnerComponent != null)
							column.InnerComponent.CommitMonitor();
					}
				}
			}
		}

		private void OpenBookmark()
		{
			// Expects "containerId:reportId:bookmarkId". If the bookmark fails to load or the
			// container id is not open in this session, nothing happens and the reply is empty.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);
			int reportId = int.Parse(parameters[1]);
			int bookmarkId = int.Parse(parameters[2]);

			OleDbConnection conn = null;
			try
			{
				conn = this.AllocConnection();
				Bookmark bookmark = new Bookmark();
				bookmark.Connection = conn;
				bookmark.ReportId = reportId;
				bookmark.BookmarkId = bookmarkId;
				bookmark.Binder = new DeserializationBinder();
				if (bookmark.Load() && this.CurrentSession.Designers.ContainsKey(containerId))
				{
					DashboardContainer container = (DashboardContainer)this.
						CurrentSession.Designers[containerId];

					DashboardContainer bmContainer = (DashboardContainer)bookmark.Container;
					// The deserialized container takes over the open dashboard's Guid and report,
					// and the report points back to it. LastBookmarkId is recorded so that
					// UpdateBookmark can later save over this bookmark.
					bmContainer.Id = containerId;
					bmContainer.ActivePage = this;
					bmContainer.OpenAsBookmark = true;

					bmContainer.Report = container.Report;
					((Report)bmContainer.Report).Container = bmContainer;
					((Report)bmContainer.Report).LastBookmarkId = bookmarkId;

					// Replacing the session entry routes every later request with this Guid to the
					// bookmark's container. Initialize and the consistency check run only after
					// the swap.
					this.CurrentSession.Designers[containerId] = bookmark.Container;

					bmContainer.Initialize();

					((Report)bmContainer.Report).CheckConsistencies();

					this.GetDashboardXml(bmContainer);
					bookmark.CreateLog(bookmark.BookmarkId, bookmark.BookmarkName,
						bookmark.GetType().Name, LogActions.LoadFromBookmark);

					// Update last load time
					bookmark.LastExecute = DateTime.Now;
					bookmark.UpdatePartial("LastExecute");
				}
			}
			finally
			{
				Utility.CloseConnection(conn);
			}
		}

		private void RemoveBookmark()
		{
			// Index 0 is not read. Load's result is not checked, and the log entry is written
			// before Delete removes the bookmark.
			string[] parameters = this.RequestParams.Split (':');

			int reportId = int.Parse(parameters[1]);
			int bookmarkId = int.Parse(parameters[2]);

			OleDbConnection conn = null;
			try
			{
				conn = this.AllocConnection();
				Bookmark bookmark = new Bookmark();
				bookmark.Connection = conn;
				bookmark.ReportId = reportId;
				bookmark.BookmarkId = bookmarkId;
				bookmark.Load();
				bookmark.CreateLog(bookmark.BookmarkId, bookmark.BookmarkName,
					bookmark.GetType().Name, LogActions.DeleteBookmark);
				bookmark.Delete();
			}
			finally
			{
				Utility.CloseConnection(conn);
			}
		}

		private void UpdateBookmark()
		{
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);
			DashboardContainer container = (DashboardContainer)this.CurrentSession.
				Designers[containerId];

			if (container != null)
			{
				Report report = (Report)container.Report;

				// -1 means no bookmark was opened into this report, so there is nothing to update.
				// Otherwise the live container is saved over that bookmark.
				if (report.LastBookmarkId != -1)
				{
					OleDbConnection conn = null;
					try
					{
						conn = this.AllocConnection();
						Bookmark bookmark = new Bookmark();
						bookmark.Connection = conn;
						bookmark.ReportId = report.Id;
						bookmark.BookmarkId = report.LastBookmarkId;
						if (bookmark.Load())
						{
							// Set dependencies with given container.
							bookmark.Container = container;
							bookmark.Binder = new DeserializationBinder ();
							bookmark.Save();
							bookmark.CreateLog(bookmark.BookmarkId, bookmark.BookmarkName,
								bookmark.GetType().Name, LogActions.UpdateToBookmark);
						}
					}
					finally
					{
						Utility.CloseConnection(conn);
					}
				}
			}
		}

		/// <summary>
		/// This is a workaround function to make MailMessage snapshot work.
		/// </summary>
		private void CreateMailmessage()
		{
			// Expects "containerId:partId". The id returned by the static overload is sent back in
			// Info/Snapshot; -1, meaning the container is not open, produces no reply.
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);
			string partId = parameters[1];

			int snapshotId = CreateMailmessage(containerId, this.CurrentSession, this, partId);
			if (snapshotId != -1)
			{
				XmlTextWriter xmlWriter;
				MemoryStream ms;
				this.AllocXmlTextWriter(out xmlWriter, out ms, "Info");
				xmlWriter.WriteStartElement("Snapshot");
				xmlWriter.WriteAttributeString("Id", snapshotId.ToString());
				xmlWriter.WriteEndElement();
				this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
			}
		}

		/// <summary>
		/// Static and parameterized by session and page, so callers outside this page can use it.
		/// Snapshot mode, hidden tooltips and a fresh BinarySnapshots table are active only while
		/// the part renders; the finally block restores them even if rendering throws. The snapshot
		/// is cached in the session under the hash of a new Guid, which the caller gets back as its
		/// id.
		/// </summary>
		public static int CreateMailmessage(Guid dashboardId, UserSession currentSession,
			System.Web.UI.Page page, string partId)
		{
			object container = currentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer) container;

				try
				{
					designer.SnapshotMode = true;
					designer.TooltipVisible = false;
					designer.BinarySnapshots = new Hashtable();
					designer.ActivePage = page;

					Snapshot.DashboardSnapshot snapshot = MakeMailmessage(designer, partId);

					int ret = Guid.NewGuid().ToString().GetHashCode();
					currentSession.AddSnapshotToTempCache(ret, snapshot);

					return ret;
				}
				finally
				{
					designer.BinarySnapshots.Clear();
                    designer.BinarySnapshots = null;
					designer.SnapshotMode = false;
					designer.TooltipVisible = true;
				}
			}
			else
			{
				return -1;
			}
		}

		public static Snapshot.DashboardSnapshot MakeMailmessage(DashboardContainer container, 
			string partId)
		{
			int reportId = ((Report)container.Report).Id;

			Snapshot.DashboardSnapshot snapshot = new Snapshot.DashboardSnapshot();
			snapshot.ReportId = reportId;

			// The binary bag is kept alive before it is attached, so the snapshot can keep using
			// that data after this request. Html holds only the rendered part and is left unset
			// when the column or component is missing.
			container.KeepBinaryBagAlive = true;
			snapshot.BinaryData = container.BinaryBag;
			snapshot.Container = container;

			ContainerColumn column = container.FindColumnById(partId);
			if (column != null)
			{
				DashboardComponent component = column.InnerComponent;
				if (component != null)
				{
					snapshot.Html = component.Render();
				}
			}

			return snapshot;
		}

		/// <summary>
		/// Expects "containerId"; returns the whole-dashboard snapshot id in the same Info/Snapshot
		/// shape as CreateMailmessage.
		/// </summary>
		private void CreateSnapshot()
		{
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid(parameters[0]);

			int snapshotId = CreateSnapshot(containerId, this.CurrentSession, this);
			if (snapshotId != -1)
			{
				XmlTextWriter xmlWriter;
				MemoryStream ms;
				this.AllocXmlTextWriter(out xmlWriter, out ms, "Info");
				xmlWriter.WriteStartElement ("Snapshot");
				xmlWriter.WriteAttributeString ("Id", snapshotId.ToString ());
				xmlWriter.WriteEndElement ();
				this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
			}
		}

		/// <summary>
		/// Unlike CreateMailmessage, this changes no render modes and renders nothing up front; it
		/// only caches a container snapshot under a Guid-hash id, or returns -1 when the dashboard
		/// is not open.
		/// </summary>
		public static int CreateSnapshot(Guid dashboardId, UserSession currentSession, 
			System.Web.UI.Page page)
		{
			object container = currentSession.Designers[dashboardId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer) container;
				designer.ActivePage = page;

				Snapshot.DashboardSnapshot snapshot = MakeSnapshot(designer);
				int ret = Guid.NewGuid().ToString().GetHashCode();
				currentSession.AddSnapshotToTempCache(ret, snapshot);
				return ret;
			}
			return -1;
		}

		public static Snapshot.DashboardSnapshot MakeSnapshot(DashboardContainer container)
		{
			int reportId = ((Report)container.Report).Id;

			// The HTML is left empty; the snapshot keeps the live container and its binary bag
			// alive instead.
			container.KeepBinaryBagAlive = true;
			Snapshot.DashboardSnapshot snapshot = new Snapshot.DashboardSnapshot {
				ReportId = reportId,
				Html = string.Empty,
				Container = container
			};
			return snapshot;
		}

		private void AddNote ()
		{
			// Expects "flag:snapshotId". A non-integer id returns silently with no reply, and flag
			// "m" means the cached entry is a Message that wraps the snapshot.
			string[] parameters = this.RequestParams.Split (':');
			string flag = parameters[0];
			int hash;
			try
			{
				hash = int.Parse(parameters[1]);
			}
			catch
			{
				return;
			}

			object obj = this.CurrentSession.TempSnapshots[hash];
			if (obj != null)
			{

				Snapshot.DashboardSnapshot ss = flag.Equals("m")
					? (Snapshot.DashboardSnapshot)((RenmeDor.DataLayer.Message)obj).Snapshot
					: (Snapshot.DashboardSnapshot)obj;

				Snapshot.QuickNote newNote = ss.AddNote(string.Empty);

				// baseNote starts at the new note and moves to any note whose bottom edge (Top +
				// Height) lies strictly lower. If another note wins, the new note is placed 10
				// below it; for example, a note at Top 20 with Height 100 puts the new one at 130.
				Snapshot.QuickNote baseNote = newNote;

				foreach (Snapshot.QuickNote m in ss.QuickNotes)
				{
					if (m.Top + m.Height > baseNote.Top + baseNote.Height)
						baseNote = m;
				}

				if (baseNote != newNote)
				{
					newNote.Top = baseNote.Top + baseNote.Height + 10;
				}

				XmlTextWriter xmlWriter;
				MemoryStream ms;
				this.AllocXmlTextWriter(out xmlWriter, out ms, "Snapshot");
				xmlWriter.WriteStartElement("NewNote");
				xmlWriter.WriteCData(newNote.Render());
				xmlWriter.WriteEndElement();

				this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
			}
		}

		private void SaveReport ()
		{
			// Expects "size:containerId:...:reportId", with the container id second, which is why
			// GetLockTarget tries both of the first two parts. The size is applied before saving,
			// and only if the dashboard is open.
			string[] parameters = this.RequestParams.Split (':');

			string dimension = parameters[0];
			Guid containerId = new Guid (parameters[1]);
			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer) container;
				designer.ActivePage = this;
				
				designer.UpdateSize (dimension, false, null);
			}

			OleDbConnection conn = null;
			try
			{
				conn = this.AllocConnection();
				int dashboardIndex = parameters.Length - 1;
				int reportId = int.Parse(parameters[dashboardIndex]);
				Report report = (Report)this.CurrentSession.Reports[reportId];

				// A report stored under the public root folder is saved only by power users,
				// report administrators or full-control users; other users get a silent return,
				// and the finally block still closes the connection.
				if (report != null
					&& this.GOC.IsDescendFrom(report.Id, typeof(Report), Folder.PublicRootId, conn)
					&& ! this.IsPowerUser && ! this.IsReportAdmin && ! this.IsFullControl)
				{
					return;
				}

				if (report != null)
				{
					report.Connection = conn;
					report.Save();
				}
			}
			finally
			{
				Utility.CloseConnection(conn);
			}
		}

		private void CloseReport()
		{
			string[] parameters = this.RequestParams.Split(':');
			// The report id is the last part; Utility.CloseReport receives the session together
			// with that id.
			int reportId = int.Parse(parameters[parameters.Length - 1]);
			Utility.CloseReport(this.CurrentSession, reportId);
		}

		private void AddRecipients()
		{
			// Reads the recipient list that was left in session under "__temp_recipients"; a
			// missing entry throws, and ProcessRequest returns that as Exception XML.
			string recipients = this.Page.Session.Contents["__temp_recipients"].ToString();
			XmlTextWriter xmlWriter;
			MemoryStream ms;
			this.AllocXmlTextWriter(out xmlWriter, out ms, "Snapshot");
			xmlWriter.WriteStartElement("Recipients");
			xmlWriter.WriteCData(recipients);
			xmlWriter.WriteEndElement();
			this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
		}

		private void UpdateSizeInfo ()
		{
			// Applies the size in the last part to an open dashboard; nothing is returned.
			string[] parameters = this.RequestParams.Split (':');
			Guid containerId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				((DashboardContainer)container).UpdateSize (parameters[parameters.Length - 1], false, null);
			}
		}

		private void InitSizeInfo ()
		{
			string[] parameters = this.RequestParams.Split (':');
			Guid containerId = new Guid (parameters[0]);
			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				// The size is set only while the container holds no valid size, so later calls
				// leave it alone. Height is second to last and width is last.
				if (! designer.SizeIsValid)
				{
					designer.ClientHeight = int.Parse (parameters[parameters.Length - 2]);
					designer.ClientWidth = int.Parse (parameters[parameters.Length - 1]);
				}
			}
		}

		private void CreateRSLink ()
		{
			// Size is fourth from last and the base column is at index 2. The last three parts are
			// joined with ':' and registered on the new RSLink component; for example,
			// "g:x:c:s:a:b:d" gives size "s" and "a:b:d".
			string[] parameters = this.RequestParams.Split (':');

			Guid containerId = new Guid (parameters[0]);

			object container = this.CurrentSession.Designers[containerId];
			if (container != null)
			{
				DashboardContainer designer = (DashboardContainer)container;
				designer.ActivePage = this;
			
				ComponentRegistry registry = this.GOC.SiteConfiguration.
					FindComponentRegistryByName("RSLink");

				if (registry != null)
				{
					designer.CancelMaximizedPart ();
					
					designer.UpdateSize (parameters[parameters.Length - 4], false, null);
					ContainerColumn baseColumn = designer.FindColumnById (parameters[2]);
					ContainerColumn viewColumn = baseColumn.Row.NewColumn (baseColumn, false);
					viewColumn.InnerComponent = (DashboardComponent)registry.CreateInstance();
					viewColumn.InnerComponent.New();

					string postRedraw = parameters[parameters.Length - 3] + ":"
						+ parameters[parameters.Length - 2] + ":"
						+ parameters[parameters.Length - 1];
					
					Utility.InvokeMethod (
						viewColumn.InnerComponent,
						"RegisterPostRedraw",
						new object[] {
										 postRedraw
									 });
				}

				this.GetDashboardXml (designer);
			}
		}

		private void RedirectToComponent ()
		{
            // The plain "component" prefix re-renders the component and writes no override result.
            RedirectToComponent(true, false);
		}

        /// <summary>
        /// Find sub component and let it process request.
        /// </summary>
        private void RedirectToComponent(bool redraw, bool overriding)
        {
            // Expects "prefix:dashboardId:columnId:...", and the component receives the full
            // command and parameter text. "componentx" writes no XML, "componentx2" returns only
            // the override result, and "component" returns the redrawn HTML. IsOverriding is set
            // before ConsumeRequest and cleared once the override result is written.
            string[] parameters = this.RequestParams.Split(':');

            Guid dashboardId = new Guid(parameters[1]);
            object container = this.CurrentSession.Designers[dashboardId];
            if (container != null)
            {
                DashboardContainer designer = (DashboardContainer)container;
                designer.ActivePage = this;

                this.UpdateBrowserVersion(designer);

                ContainerColumn column = designer.FindColumnById(parameters[2]);
                if (column != null && column.InnerComponent != null)
                {
                    // CommitMonitor runs only on success; an exception skips it and is rethrown to
                    // ProcessRequest.
                    column.InnerComponent.BeginMonitor();
                    try
                    {
                        column.InnerComponent.IsOverriding = overriding;
                        column.InnerComponent.ConsumeRequest(
                            this.RequestCommand, this.RequestParams);
                        if (overriding)
                        {
                            this.GetOverridenResult(column.InnerComponent);
                            column.InnerComponent.IsOverriding = false;
                        }
                        if (redraw)
                        {
                            this.GetComponentXml(column.InnerComponent);
                        }


                        column.InnerComponent.CommitMonitor();
                    }
                    catch (Exception exp)
                    {
                        throw exp;
                    }
                }
            }
        }

		private void UpdateBrowserVersion(DashboardContainer container)
		{
			// Zero means no browser version is stored yet. The major version is the text before
			// the first '.', so "11.0" gives 11. int.TryParse writes 0 when parsing fails, so a
			// non-numeric value leaves 0 and the check runs again on the next request.
			if (container.BrowserVersion == 0)
			{
				string[] versions = Request.Browser.Version.Split(new char[] { '.' });
				int version = -1;
				int.TryParse(versions[0], out version);
				container.BrowserVersion = version;
			}
		}

		private void resetFont(ReportFont.FontSize size)
		{
			// Applies the font size to the container named in part 0, then re-renders through
			// ReloadDashboard, which splits the same reqparams again.
			string[] parameters = this.RequestParams.Split(':');

			Guid dashboardId = new Guid(parameters[0]);
			object container = this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				ReportFont.setContainerFont((DashboardContainer)container, size);
				this.ReloadDashboard();
			}
		}

		private void ProcessRequest ()
		{
			try
			{
				// Every command is handed to the RequestTracker before dispatch, whether or not a
				// handler matches it.
				RequestTracker.GetInstance().Add(this.RequestCommand);

				switch(this.RequestCommand)
				{
					case "getdatasources":
						this.GetDataSources();
						break;
					case "getdatasourceinfo":
						this.GetDataSourceInfo ();
						break;
					case "getdatabases":
						this.GetDatabases();
						break;
					case "getcubes":
						this.GetCubes();
						break;
					case "getperspectives":
						this.GetPerspectives ();
						break;
					case "getmembers":
						this.QueryMembers();
						break;
					case "getchildren":
						this.QueryChildren();
						break;
					case "renderdashboard":
						this.ReloadDashboard ();
						break;
					case "renderdashboardwithlocale":
						this.ReloadDashboardWithLocale();
						break;
					case "reloaddashboard":
						this.ReloadDashboard (true);
						break;
					case "updatesize":
						this.UpdateSizeInfo ();
						break;
					case "configlayout":
						this.ConfigLayout ();
						break;
					case "updatelayout":
						this.UpdateLayout ();
						break;
					case "updatepartsize":
						this.UpdatePartSizeInfo ();
						break;
					case "initsize":
						this.InitSizeInfo ();
						break;
					case "addpart":
						this.AddPart ();
						break;
					case "movepart":
						this.MovePart ();
						break;
					case "copypart":
						this.CopyPart ();
						break;
					case "deletepart":
						this.DeletePart ();
						break;
					case "maximizepart":
						this.MaximizePart ();
						break;
					case "quickviewsrc":
						this.QuickViewSrc ();
						break;
					case "newactlink":
						this.AddWebLinkForAction ();
						break;
					case "viewinlink":
						this.DoActionInWebLink ();
						break;
					case "quickviewblock":
						this.QuickViewBlock ();
						break;
					case "createsnapshot":
						this.CreateSnapshot ();
						break;
					case "addnote":
						this.AddNote ();
						break;
					case "savereport":
						this.SaveReport ();
						break;
					case "closereport":
						this.CloseReport();
						break;
					case "redraw":
						this.RedrawPart ();
						break;
					case "addrecipients":
						this.AddRecipients ();
						break;
					case "createrslink":
						this.CreateRSLink ();
						break;
					case "openbookmark":
						this.OpenBookmark ();
						break;
					case "removebookmark":
						this.RemoveBookmark ();
						break;
					case "updatebookmark":
						this.UpdateBookmark ();
						break;
					case "setgroupid":
						this.SetGroupId ();
						break;
					case "switchborder":
						this.SwitchBorder ();
						break;
					case "insertsheet":
						this.InsertNewSheet ();
						break;
					case "deletesheet":
						this.DeleteSheet ();
						break;
					case "renamesheet":
						this.RenameSheet ();
						break;
					case "switchsheet":
						this.SwitchSheet ();
						break;
					case "movesheet":
						this.MoveSheet ();
						break;
					case "changesheetcolor":
						this.ChangeSheetColor ();
						break;
					case "zoomscorecard":
						this.ZoomScorecard ();
						break;
					case "postselection":
						this.PostSelection ();
						break;
					case "deletepattern":
						this.DeletePattern ();
						break;
					case "favpattern":
						this.FavoritePattern (false);
						break;
					case "unfavpattern":
						this.FavoritePattern (true);
						break;
					case "savereportcdsinfos":
						this.SaveReportCDSInfos ();
						break;
					case "loaduserprofiles":
						this.LoadUserProfiles ();
						break;
					case "createmailmessage":
						this.CreateMailmessage();
						break;
					case "resetfontdefault":
						resetFont(ReportFont.FontSize.Default);
						break;
					case "resetfontmedium":
						resetFont(ReportFont.FontSize.Medium);
						break;
					case "resetfontlarge":
						resetFont(ReportFont.FontSize.Large);
						break;
					case "drill2uchart":
						drill2uChart();
						break;
					case "fallback":
						FallbackComponent();
						break;
					default:
					{
						// Unknown commands are passed to a component only when reqparams starts
						// with one of the three component prefixes; anything else falls through
						// silently and leaves an empty reply.
						string[] splits = this.RequestParams.Split(':');
						if (splits[0] == "component")
							RedirectToComponent();
                        else if (splits[0] == "componentx")
                            RedirectToComponent(false, false);
                        else if (splits[0] == "componentx2")
                            RedirectToComponent(false, true);
						break;
					}
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				// do nothing
			}
			catch (Exception exp)
			{
				// Any other exception becomes an Exception document holding the message, source,
				// stack trace and target method name, plus a type of "query timeout" or "regular".
				// A ThreadAbortException, raised by Response.End or a killed worker, is caught
				// above without a reply, and the runtime raises it again after that catch.
				XmlTextWriter xmlWriter;
				MemoryStream ms;
				this.AllocXmlTextWriter(out xmlWriter, out ms, "Exception");
				xmlWriter.WriteElementString("Message", exp.Message);
				xmlWriter.WriteElementString("Source", exp.Source);
				xmlWriter.WriteElementString("StackTrace", exp.StackTrace);
				xmlWriter.WriteElementString("TargetSite", exp.TargetSite.Name);

				string exceptionType = "regular";
				if (exp is RenmeDor.Adapter.StdInterface.QueryTimeoutException)
				{
					exceptionType = "query timeout";
				}
				xmlWriter.WriteElementString("ExceptionType", exceptionType);

				this.responseXml = this.FinishXmlTextWriter(xmlWriter, ms);
			}
		}

		protected override void Render(System.Web.UI.HtmlTextWriter output)
		{
			// For normal posts the page renders as usual and the reply is appended as an <xml
			// id="responseXml"> island; for XMLHttp posts DispatchRequest has already written and
			// ended the response, so nothing is rendered here.
			if (! this.IsPostedByXMLHttp)
			{
				base.Render (output);

				output.AddAttribute (System.Web.UI.HtmlTextWriterAttribute.Id, "responseXml" );
				output.RenderBeginTag (System.Web.UI.HtmlTextWriterTag.Xml);
				output.Write (this.responseXml);
				output.RenderEndTag ();
			}
		}

		private void InitLanguageProcessor()
		{
			// Binds localized strings from the "Notification" resource set into langProc.
			langProc = CreateResourceBinder("Notification");
		}

		private object GetLockTarget()
		{
			// Defaults to the session, so requests that name no open dashboard are serialized per
			// session. Each of the first two parts is tried as a Guid, and the first that names an
			// open designer becomes the lock, so requests on one dashboard run one at a time. For
			// example, "size:guid:…" fails to parse part 0 and matches on part 1.
			object lockTarget = this.CurrentSession;

			if (this.RequestParams != null)
			{
				string[] parameters = this.RequestParams.Split(':');
				// Most commands carry the dashboard id first; component, web-link and save requests carry it second.
				for (int i = 0; i < parameters.Length && i < 2 && lockTarget == this.CurrentSession; i++)
				{
					try
					{
						Guid dashboardId = new Guid (parameters[i]);
						object container = this.CurrentSession.Designers[dashboardId];
						if (container != null)
						{
							lockTarget = container;
						}
					}
					catch
					{
						// do nothing
					}
				}
			}

			return lockTarget;
		}

		private void DispatchRequest()
		{
			// ProcessRequest runs on a worker that carries the current HttpContext. The loop polls
			// Join and leaves early if the client disconnects; in that case the worker is killed
			// and the response ended without a reply.
			RequestWorker worker = new RequestWorker(this.ProcessRequest, HttpContext.Current);

			worker.Start();
			while(! worker.Join())
			{
				if (! this.Response.IsClientConnected)
					break;
			}

			if (! this.Response.IsClientConnected)
			{
				worker.Kill();

				this.Response.End();
			}
			else
			{
				// XMLHttp callers receive the raw XML here; Response.End stops the page before
				// Render, so the HTML wrapper is never produced for them.
				if (this.IsPostedByXMLHttp)
				{
					this.Response.Write (this.responseXml);
					this.Response.End();
				}
			}
		}

		private void FallbackComponent()
		{
			// Expects "prefix:dashboardId:columnId". It runs outside the dashboard lock, because
			// Page_Load dispatches "fallback" before locking.
			string[] parameters = this.RequestParams.Split(':');
			Guid dashboardId = new Guid(parameters[1]);
			DashboardContainer container = 
				(DashboardContainer)this.CurrentSession.Designers[dashboardId];
			if (container != null)
			{
				ContainerColumn column = container.FindColumnById(parameters[2]);
				if (column != null && column.InnerComponent != null)
				{
                    DashboardComponent comp = column.InnerComponent;
					try
					{
                        // Fallback may swap the column's component, so it is read again afterwards
                        // and the flag is set on the new one. The reply is the override result or
                        // a redraw, depending on that component's IsOverriding, and the finally
                        // block clears both flags on the current component.
                        comp.IsFallingBack = true;

                        comp.Fallback();
						// Reload the component as reference might have changed
						comp = column.InnerComponent;

                        comp.IsFallingBack = true;
						if (comp.IsOverriding)
						{
							this.GetOverridenResult(comp);
						}
						else
						{
							this.GetComponentXml(comp);
						}
					}
					finally
					{
                        comp.IsOverriding = false;
                        comp.IsFallingBack = false;
					}
				}
			}
		}

		private void DeleteGhosts(DashboardContainer container)
		{
			// Removes top-level columns that have neither a component nor child rows. They are
			// gathered first and removed afterwards, because removing while the foreach runs would
			// invalidate the enumeration of each row's Columns.
			List<ContainerColumn> toRemove = new List<ContainerColumn>();
			foreach (ContainerRow row in container.Rows)
			{
				foreach (ContainerColumn col in row.Columns)
				{
					if (col.InnerComponent == null && ! col.HasChildRows)
						toRemove.Add(col);
				}
			}
			toRemove.ForEach(c => c.Row.RemoveColumn(c));
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// The language processor must exist before dispatch, and the locale is written to
			// session so that handlers such as ReloadDashboardWithLocale see it.
			this.InitLanguageProcessor();

			this.Session["__CurrentLocaleId"] = this.LocaleId;

			// The fallback command skips the lock entirely, so it can run while another request
			// holds the lock for the same dashboard.
			if (this.RequestCommand == "fallback")
			{
				this.DispatchRequest();
				return;
			}

			lock (this.GetLockTarget())
			{
				this.DispatchRequest();
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			// Impersonation is applied before the session check. An expired session gets the plain
			// text "expired" and the response is ended before base.OnLoad, so Page_Load never
			// runs.
			base.DoImpersonate();
			if (this.SessionExpired)
			{
				this.Response.Write("expired");
				this.Response.End();
				return;
			}

			base.OnLoad (e);
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Wires up the page's designer-generated members before the base class initializes the
		/// page.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			this.InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    

		}
		#endregion
	}
}
