using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Web;
using Newtonsoft.Json.Linq;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A part of a dashboard (table, chart, scorecard …).
    /// </summary>
    [Serializable]
    public class DashboardComponent
    {
        public Guid Id = Guid.NewGuid();
        public string Name = string.Empty;
        public string ClientId = string.Empty;
        public string Caption = string.Empty;
        public ContainerColumn Owner;
        [NonSerialized] public int log_renderTime;
        [NonSerialized] public int log_queryTime;
        [NonSerialized] public int log_cellCount;
        public double Zoom = -1;
        public bool Maximized;
        public int GroupId;
        public int ClientWidth;
        public int ClientHeight;
        [NonSerialized] public bool IsOverriding;
        [NonSerialized] public bool IsFallingBack;
        [NonSerialized] private DashboardComponent monitored;
        [NonSerialized] private DashboardComponent fallback;

        /// <summary>
        /// The dashboard the component is placed in.
        /// </summary>
        public DashboardContainer Container
        {
            get { return Owner == null || Owner.Row == null ? null : Owner.Row.Container; }
        }

        /// <summary>
        /// Prepares the component when its dashboard is opened.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Reads the component's data again.
        /// </summary>
        public virtual void Refresh()
        {
        }

        /// <summary>
        /// Resolves the names of the cube objects the component keeps against the cube again.
        /// </summary>
        public virtual void ReloadObjectNames()
        {
        }

        /// <summary>
        /// Drops what the component holds for its open dashboard.
        /// </summary>
        public virtual void Close()
        {
        }

        /// <summary>
        /// Handles a request the dashboard client sends to the part; false when the part has no
        /// use for it.
        /// </summary>
        public virtual bool ConsumeRequest(string command, string parameters)
        {
            return false;
        }

        /// <summary>
        /// Replaces the cube source oldSource by newSource.
        /// </summary>
        public virtual void SetSources(ComponentDataSource oldSource, ComponentDataSource newSource)
        {
        }

        /// <summary>
        /// The cube sources (ComponentDataSource) the component reads.
        /// </summary>
        public virtual ArrayList GetSources()
        {
            return new ArrayList();
        }

        /// <summary>
        /// Calls a public method of the component by name with the given arguments.
        /// </summary>
        public object Invoke(string methodName, params object[] parameters)
        {
            parameters = parameters ?? new object[0];
            MethodInfo method = GetType().GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
            if (method == null)
            {
                throw new MissingMethodException(GetType().Name, methodName);
            }
            return method.Invoke(this, parameters);
        }

        /// <summary>
        /// Sizes the part by its zoom: the size its layout gave it times Zoom, in both directions
        /// (ZoomAxis 0), the width only (1) or the height only (2).
        /// </summary>
        public virtual void AdjustToZoomedSize()
        {
            ClientWidth = (int)Math.Round(LayoutWidth * (ZoomAxis == 2 ? 1 : Zoom));
            ClientHeight = (int)Math.Round(LayoutHeight * (ZoomAxis == 1 ? 1 : Zoom));
        }

        /// <summary>
        /// The part's content, which a client puts in place of the content it shows.
        /// </summary>
        public virtual string GetOverridenOutput()
        {
            return string.Empty;
        }

        /// <summary>
        /// The component's HTML: its caption and content in a frame of its client size (when it has one).
        /// </summary>
        public virtual string Render()
        {
            string size = ClientWidth > 0 && ClientHeight > 0 ? string.Format(" style=\"width:{0}px;height:{1}px\"", ClientWidth, ClientHeight) : string.Empty;
            return string.Format("<div id=\"{0}\" class=\"part\"{1}><div class=\"caption\">{2}</div>{3}</div>", ClientId, size, HttpUtility.HtmlEncode(Caption), GetOverridenOutput());
        }

        /// <summary>
        /// The size the report's layout gives the part, before zoom.
        /// </summary>
        [NonSerialized] public int LayoutWidth;
        [NonSerialized] public int LayoutHeight;

        /// <summary>
        /// What Zoom scales: 0 width and height, 1 the width, 2 the height.
        /// </summary>
        [NonSerialized] public int ZoomAxis;

        /// <summary>
        /// The size ToJson renders the part at (0: its own).
        /// </summary>
        [NonSerialized] public int JsonComponentWidth;
        [NonSerialized] public int JsonComponentHeight;

        /// <summary>
        /// The part as JSON for the user service: its ids, names, type, size and HTML at
        /// JsonComponentWidth × JsonComponentHeight.
        /// </summary>
        public virtual JToken ToJson()
        {
            ClientWidth = JsonComponentWidth;
            ClientHeight = JsonComponentHeight;
            return new JObject
            {
                { "Id", Id },
                { "ClientId", ClientId },
                { "Name", Name },
                { "Caption", Caption },
                { "Type", GetType().Name },
                { "Width", JsonComponentWidth },
                { "Height", JsonComponentHeight },
                { "Html", Render() }
            };
        }

        /// <summary>
        /// The caption alone, as the part shows while the dashboard is laid out.
        /// </summary>
        public string RenderCaption()
        {
            return string.Format("<div id=\"{0}\" class=\"part\"><div class=\"caption\">{1}</div></div>", ClientId, HttpUtility.HtmlEncode(Caption));
        }

        public bool SizeIsValid
        {
            get { return ClientWidth > 0 && ClientHeight > 0; }
        }

        /// <summary>
        /// Whether the part can be drawn again on its own.
        /// </summary>
        public virtual bool CanRedraw
        {
            get { return true; }
        }

        /// <summary>
        /// Prepares a part just placed in a dashboard: it gets a client id of its type unique in
        /// the dashboard.
        /// </summary>
        public virtual void New()
        {
            ClientId = Container.AllocClientId(GetType().Name);
            Name = ClientId;
        }

        /// <summary>
        /// A copy of the part, placed nowhere.
        /// </summary>
        public virtual object Clone(object context)
        {
            ContainerColumn owner = Owner;
            DashboardComponent kept = monitored, back = fallback;
            Owner = null;
            monitored = fallback = null;
            try
            {
                MemoryStream stream = new MemoryStream();
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
            finally
            {
                Owner = owner;
                monitored = kept;
                fallback = back;
            }
        }

        /// <summary>
        /// Prepares a copied part for its new place: it becomes a part of its own.
        /// </summary>
        public virtual void PrepareFirstTimeLoad()
        {
            Id = Guid.NewGuid();
            New();
            Refresh();
        }

        /// <summary>
        /// The part leaves its dashboard.
        /// </summary>
        public virtual void Delete(bool deleteRelated)
        {
            Close();
        }

        /// <summary>
        /// Keeps the part's state before a request changes it.
        /// </summary>
        public void BeginMonitor()
        {
            monitored = (DashboardComponent)Clone(null);
        }

        /// <summary>
        /// The request is done: the state kept before it is what Fallback goes back to.
        /// </summary>
        public void CommitMonitor()
        {
            if (monitored != null)
            {
                fallback = monitored;
                monitored = null;
            }
        }

        /// <summary>
        /// Puts the part back as it was before the last request it handled.
        /// </summary>
        public virtual void Fallback()
        {
            foreach (Action action in fallbackActions == null ? new Action[0] : fallbackActions.ToArray())
            {
                action();
            }
            if (fallback != null && Owner != null)
            {
                DashboardComponent back = fallback;
                fallback = null;
                Owner.InnerComponent = back;
                back.Refresh();
            }
        }

        public virtual void WriteAdditionalOverriddenResults(System.Xml.XmlTextWriter writer)
        {
        }

        [NonSerialized] private List<Action> fallbackActions;

        /// <summary>
        /// Keeps the part's state as it is now: a fallback request puts it back.
        /// </summary>
        public virtual void SaveState()
        {
            fallback = (DashboardComponent)Clone(null);
        }

        /// <summary>
        /// An action that a fallback request runs (before it puts the part back), until it is
        /// unregistered.
        /// </summary>
        public void RegisterFallbackAction(Action action)
        {
            (fallbackActions ?? (fallbackActions = new List<Action>())).Add(action);
        }

        public void UnregisterFallbackAction(Action action)
        {
            if (fallbackActions != null)
            {
                fallbackActions.Remove(action);
            }
        }

        /// <summary>
        /// The part that a drop on this part's drop zone makes, placed nowhere; null when the part
        /// has no drop zone.
        /// </summary>
        public virtual DashboardComponent GetVirtualComponent()
        {
            return null;
        }

        /// <summary>
        /// Whether the part goes to a workbook as a table.
        /// </summary>
        public virtual bool ExcelSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Leaves the snapshot state of an export render; the parts here keep none.
        /// </summary>
        public virtual void RecoverFromSnapshot()
        {
        }

        /// <summary>
        /// Answers a request the part's client script sends (the command and its JSON properties);
        /// null when the part has no answer.
        /// </summary>
        public virtual string HandleJSClientRequest(string command, dynamic props)
        {
            return null;
        }

        /// <summary>
        /// The public property or field of that name.
        /// </summary>
        public virtual object this[string name]
        {
            get { return RenmeDor.Utility.GetPropertyValue(this, name); }
            set { RenmeDor.Utility.SetPropertyValue(this, name, value); }
        }

        /// <summary>
        /// Takes the part back to its state when it was placed.
        /// </summary>
        public virtual void Reset()
        {
        }

        /// <summary>
        /// The number format of the current culture; a copy that can be changed when asked.
        /// </summary>
        public static System.Globalization.NumberFormatInfo GetCurrentNumberFormat(bool copy)
        {
            System.Globalization.NumberFormatInfo nfi = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
            return copy ? (System.Globalization.NumberFormatInfo)nfi.Clone() : nfi;
        }
    }
}
