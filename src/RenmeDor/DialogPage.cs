/*
 * Serves as the base page for dashboard dialogs, giving them access to the dashboard component
 * they edit, which is identified by the containerId and partId query values. On a first request to
 * a page under ~/dashboard/dialogs, OnLoad prepends a busy-mask script to the btnOk client click.
 * On a postback it saves the component's state unless ShouldSaveState was cleared.
 * DispatchCancellableTask runs work on a RequestWorker and stops it if the browser disconnects. An
 * optional fallback action stays registered with the component for the duration of that work.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using UIControls;
using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor
{
    public class DialogPage : BasePage
    {
        private bool _shouldSaveState = true;

        /// <summary>
        /// When false, OnLoad skips saving the component state on postback.
        /// </summary>
        protected bool ShouldSaveState
        {
            get { return _shouldSaveState; }
            set { _shouldSaveState = value; }
        }

        protected string Args
        {
            get { return Request["args"]; }
        }

        protected string DecodedArgs
        {
            get { return HttpUtility.UrlDecode(Args); }
        }

        /// <summary>
        /// Sent to _gen_showBusyMask as a lowercase JavaScript boolean; subclasses override it to
        /// show a busy mask that cannot be cancelled.
        /// </summary>
        protected virtual bool Cancellable
        {
            get { return true; }
        }

        /// <summary>
        /// The try/catch in the emitted script keeps a browser that rejects the domain from
        /// stopping the rest of the page.
        /// </summary>
        protected void ChangeCurrentDomain()
        {
            string domain = GetAppSetting("Domain");
            Response.Write(string.Format(
                "<script language='JavaScript'>try {{ document.domain = '{0}'; }} catch(e) {{}}</script>",
                domain));
        }

        protected void CloseDialog()
        {
            this.ExecuteScript("_dsb_closeDialog();");
        }

        protected void RedirectToErrPage(string errmsg)
        {
            Response.Redirect(
                string.Format("../common/ErrPage.aspx?errmsg={0}", 
                HttpUtility.UrlEncode(errmsg)));
        }

        protected DashboardComponent GetComponent(string containerId, string partId)
        {
            DashboardContainer container = GetContainer(containerId);
            if (container != null)
            {
                ContainerColumn col = container.FindColumnById(partId);
                if (col != null)
                {
                    return col.InnerComponent;
                }
            }

            return null;
        }

        /// <summary>
        /// new Guid throws on a null or badly formed containerId; a well-formed id with no designer
        /// in the session returns null.
        /// </summary>
        protected DashboardContainer GetContainer(string containerId)
        {
            Guid cid = new Guid(containerId);
            object obj = CurrentSession.Designers[cid];
            if (obj != null)
            {
                return (DashboardContainer)obj;
            }

            return null;
        }

        /// <summary>
        /// The parameter is by ref, so a null variable in the caller receives the newly created
        /// processor.
        /// </summary>
        protected virtual void InitLanguageProcessor(ref LanguageProcessor lp)
        {
            if (lp == null)
            {
                lp = new LanguageProcessor();
            }

            lp.RuntimePage = this;
            lp.CurrentLanguage = CurrentLanguage;
            lp.LoadLanguageProfile();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            StringBuilder sb = new StringBuilder();
            sb.Append("<script language=\"javascript\" type=\"text/javascript\">");
            sb.AppendFormat("var __isNewInterface2014 = {0};", NewInterface2014 ? "1" : "0");
            sb.Append("</script>");
            RegisterClientScriptBlock("dialogpage", sb.ToString());
        }

        /// <summary>
        /// The style block is written before the base rendering, so it precedes all of the page's
        /// own markup.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            writer.RenderBeginTag(HtmlTextWriterTag.Style);
            writer.Write("body{color:#5f5f5f;}");
            writer.RenderEndTag();
            base.Render(writer);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Dialogs outside ~/dashboard/dialogs get no busy mask and no state saving; the path
            // comparison ignores case.
            if (!Request.AppRelativeCurrentExecutionFilePath.ToLower().StartsWith("~/dashboard/dialogs"))
            {
                return;
            }

            #region Show process progress dialog
            if (!IsPostBack)
            {
                Control targetCtrl = FindControl("btnOk");
                if (targetCtrl != null && targetCtrl is Button)
                {
                    string containerId = Request.QueryString["containerId"];
                    string partId = Request.QueryString["partId"];
                    // The busy-mask call is wrapped in try/catch so that the button's existing
                    // OnClientClick, appended after it, still runs if the mask script is absent.
                    string clientStub = string.Format(
                        "try{{_gen_showBusyMask('{0}', '{1}', '{2}', {3});}}catch(e){{}};{4}",
                        ScriptToken,
                        HttpUtility.JavaScriptStringEncode(containerId),
                        HttpUtility.JavaScriptStringEncode(partId),
                        Cancellable.ToString().ToLower(),
                        ((Button)targetCtrl).OnClientClick);
                    ((Button)targetCtrl).OnClientClick = clientStub;
                }
            }
            #endregion
            else
            {
                if (_shouldSaveState)
                {
                    DashboardComponent comp = GetComponent();
                    if (comp != null)
                    {
                        comp.SaveState();
                    }
                }
            }
        }

        /// <summary>
        /// Polls Join until the worker finishes or the client disconnects. On disconnect the worker
        /// is killed and Response.End aborts the request. The finally block then skips
        /// unregistering, because the client is no longer connected, so the fallback remains
        /// registered with the component.
        /// </summary>
        protected void DispatchCancellableTask(Action action, Action fallback = null, bool unregister = true)
        {
            try
            {
                if (fallback != null)
                {
                    RegisterFallbackAction(fallback);
                }

                RequestWorker worker = new RequestWorker(action, HttpContext.Current);
                worker.Start();
                do
                {
                }
                while (!worker.Join() && Response.IsClientConnected);

                if (!Response.IsClientConnected)
                {
                    worker.Kill();
                    Response.End();
                }
            }
            finally
            {
                if (unregister && fallback != null && Response.IsClientConnected)
                {
                    UnRegisterFallbackAction(fallback);
                }
            }
        }

        /// <summary>
        /// Returns null when either query value is missing, avoiding the Guid exception in the
        /// two-argument overload.
        /// </summary>
        protected DashboardComponent GetComponent()
        {
            string containerId = Request.QueryString["containerId"];
            string partId = Request.QueryString["partId"];
            if (containerId == null || partId == null)
            {
                return null;
            }

            return this.GetComponent(containerId, partId);
        }

        private void RegisterFallbackAction(Action action)
        {
            DashboardComponent comp = this.GetComponent();
            if (comp != null)
            {
                comp.RegisterFallbackAction(action);
            }
        }

        private void UnRegisterFallbackAction(Action action)
        {
            DashboardComponent comp = this.GetComponent();
            if (comp != null)
            {
                comp.UnregisterFallbackAction(action);
            }
        }
    }
}
