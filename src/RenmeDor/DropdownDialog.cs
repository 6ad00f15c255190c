/*
 * Holds the settings for a dropdown dialog attached to a web control, and builds the client script
 * call that registers it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace RenmeDor
{
    public struct DropdownDialog
    {
        public WebControl TargetControl;
        public string Button;
        public string DialogPage;
        public string Callback;
        public bool Editable;
        public int FixedWidth;

        public DropdownDialog(WebControl targetControl, string button)
        {
            TargetControl = targetControl;
            Button = button;
            DialogPage = string.Empty;
            Callback = string.Empty;
            Editable = false;
            FixedWidth = 0;
        }

        public DropdownDialog(WebControl targetControl, string button, string dialogPage)
            : this(targetControl, button)
        {
            DialogPage = dialogPage;
        }

        public DropdownDialog(WebControl targetControl, string button, string dialogPage, int fixedWidth)
            : this(targetControl, button, dialogPage)
        {
            FixedWidth = fixedWidth;
        }

        /// <summary>
        /// With a Callback, the call passes null for the page and inserts the callback unquoted, so
        /// it must be a JavaScript expression. Without one, for example, DialogPage "a.aspx" and
        /// FixedWidth 0 yield _dlg_register('id', 'btn', 'a.aspx', 0), which omits Editable.
        /// </summary>
        public string GetScript()
        {
            if (!string.IsNullOrEmpty(Callback))
                return string.Format("_dlg_register('{0}', '{1}', null, {2}, {3}, {4});",
                    TargetControl.ClientID, Button, FixedWidth, Callback, Editable.ToString().ToLower());
            else
                return string.Format("_dlg_register('{0}', '{1}', '{2}', {3});",
                    TargetControl.ClientID, Button, DialogPage, FixedWidth);

        }
    }

}
