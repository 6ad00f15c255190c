/*
 * Declares what a UnidataControl subclass must provide: load settings from a WebServiceAdapter,
 * save them back with a success flag, prepare a connection test and expose the password field's
 * client ID.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using RenmeDor.UniversalData.Adapter;

public abstract class DataPackageWebServiceLogin : UnidataControl
{
    
	public abstract void LoadProperties(WebServiceAdapter adap);
    public abstract bool SaveProperties(RenmeDor.UniversalData.Adapter.WebServiceAdapter adap);
    public abstract void SetTestConnection(RenmeDor.UniversalData.Adapter.WebServiceAdapter adap);

    public abstract string GetPasswordClientID();

    /// <summary>
    /// Empty by default, so subclasses override it only when they need to act on it.
    /// </summary>
    public virtual void TestConnectionOK(WebServiceAdapter adap)
    {


    }
}
