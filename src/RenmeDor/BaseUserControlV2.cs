using System.Web.UI;
using System.Web.UI.WebControls;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The base of user controls (tabs) hosted by a dialog page (DialogPageV2): they edit the
    /// host's component.
    /// </summary>
    public class BaseUserControlV2 : UserControl
    {
        public DialogPageV2 HostForm { get; set; }

        /// <summary>
        /// The part the host edits, or null.
        /// </summary>
        public DashboardComponent Component
        {
            get { return HostForm == null ? null : HostForm.Component; }
        }

        /// <summary>
        /// Takes the hosting dialog; controls fill themselves from what it edits.
        /// </summary>
        public virtual void LoadProperties(DialogPageV2 hostForm)
        {
            HostForm = hostForm;
        }

        /// <summary>
        /// Writes the control's values back; false when they are not valid.
        /// </summary>
        public virtual bool SaveProperties()
        {
            return true;
        }

        /// <summary>
        /// Calls a public method of the component by name.
        /// </summary>
        protected object InvokeMethod(string methodName, params object[] parameters)
        {
            return Utility.InvokeMethod(Component, methodName, parameters);
        }

        /// <summary>
        /// Registers, in the page's start-up script, the dropdown dialog that the button opens for
        /// the target control.
        /// </summary>
        protected void RegisterDropdownDialog(WebControl target, string buttonId, string dialogUrl)
        {
            DropdownDialog dialog = new DropdownDialog(target, buttonId, dialogUrl);
            Page.ClientScript.RegisterStartupScript(GetType(), target.ClientID, dialog.GetScript(), true);
        }
    }
}
