using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Web;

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

        public virtual void ConsumeRequest(string command, string parameters)
        {
            throw new NotImplementedException();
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

        public virtual void AdjustToZoomedSize()
        {
            throw new NotImplementedException();
        }

        public virtual string GetOverridenOutput()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The component's HTML.
        /// </summary>
        public virtual string Render()
        {
            return string.Format("<div id=\"{0}\" class=\"part\"><div class=\"caption\">{1}</div></div>", ClientId, HttpUtility.HtmlEncode(Caption));
        }

        public virtual void SaveState()
        {
            throw new NotImplementedException();
        }

        public void RegisterFallbackAction(Action action)
        {
            throw new NotImplementedException();
        }

        public void UnregisterFallbackAction(Action action)
        {
            throw new NotImplementedException();
        }
    }
}
