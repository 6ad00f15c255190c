/*
 * Abstract dialog page that subscription editor pages implement. It exposes the subscription,
 * report name and id, editing flag and container id.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using RenmeDor.DataLayer;

public abstract class Stub_SubscriptionEditor : RenmeDor.DialogPage
{
    public abstract Subscription Subscription { get; set; }
    public abstract string ReportName { get;}
    public abstract bool Editing { get; }
    public abstract string ContainerId { get; }
    public abstract int ReportId { get; }
}
