/*
 * Declares what a delivery user control must supply: credential properties with a remember-me
 * flag, loading and saving its properties, and loading options from a DashboardContainer.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Infragistics.WebUI.UltraWebNavigator;
using RenmeDor;
using RenmeDor.Dashboard.StdInterface;

public abstract class Stub_DeliveryCtrl : BaseUserControl
{
	public abstract bool RememberMe { get; }
	public abstract string UserId { get; set; }
	public abstract string Password { get; set; }
	public abstract string UIPassword { get; }
	public abstract void LoadProperties();
	public abstract void SaveProperties();
	public abstract void LoadOptions(DashboardContainer container);
}
