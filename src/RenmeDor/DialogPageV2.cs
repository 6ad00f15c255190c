/*
 * Extends the dialog base page by capturing the target component once, in ParseRequest. Subclasses
 * then use GetProperty, SetProperty and InvokeMethod against that captured component.
 * RedrawComponent tells the client to reload the part.
 */
using System.Web;
using System.Web.UI;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    public class DialogPageV2 : DialogPage
    {
        private DashboardComponent _component;
        private string _containerId = string.Empty;
        private string _partId = string.Empty;

        public string ContainerId
        {
            get { return _containerId; }
        }

        public string PartId
        {
            get { return _partId; }
        }

        public DashboardComponent Component
        {
            get { return _component; }
        }

        /// <summary>
        /// The base implementation returns null; subclasses override it to map ids to their child
        /// controls.
        /// </summary>
        protected virtual BaseUserControlV2 this[string id]
        {
            get { return null; }
        }

        /// <summary>
        /// Subclasses must call this before using Component. A missing containerId reaches new
        /// Guid(null) in GetComponent and throws.
        /// </summary>
        protected virtual void ParseRequest()
        {
            _containerId = Request.QueryString["containerId"];
            _partId = Request.QueryString["partId"];

            _component = GetComponent(_containerId, _partId);
        }

        /// <summary>
        /// Only replaces the cached reference; the session's designer is not changed.
        /// </summary>
        protected void UpdateComponent(DashboardComponent newComp)
        {
            _component = newComp;
        }

        /// <summary>
        /// Sends a 'redraw' request keyed "containerId:partId", with _dsb_partReloaded as the
        /// client callback.
        /// </summary>
        protected void RedrawComponent()
        {
            string script = string.Format(
                "req_sendRequest('redraw', '{0}:{1}', _dsb_partReloaded);",
                HttpUtility.JavaScriptStringEncode(_containerId),
                HttpUtility.JavaScriptStringEncode(_partId));
            ExecuteScript(script);
        }

        protected object GetProperty(string propName)
        {
            return Utility.GetPropertyValue(Component, propName);
        }

        protected void SetProperty(string propName, object propertyValue)
        {
            Utility.SetPropertyValue(Component, propName, propertyValue);
        }

        protected object InvokeMethod(string methodName, object[] parameters)
        {
            return Utility.InvokeMethod(Component, methodName, parameters);
        }
    }
}
