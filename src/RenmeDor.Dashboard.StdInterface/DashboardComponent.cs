using System;
using System.Collections;
using System.Linq;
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
        /// Carries out a command a client sends to the part; a part takes none unless it says so.
        /// </summary>
        public virtual void ConsumeRequest(string command, string parameters)
        {
            throw new Exception(string.Format("{0} does not take the command {1}.", GetType().Name, command));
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
        /// The size the part renders at (0: its own).
        /// </summary>
        [NonSerialized] public int ClientWidth;
        [NonSerialized] public int ClientHeight;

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
    }
}
