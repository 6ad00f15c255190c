using System;
using System.Collections;
using System.Web;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.UIFramework;

/// <summary>
/// Same lookup as the binary snapshot handler, but the stored value is chart XML text.
/// </summary>
public class RenderChartXML : BaseAsyncHandler {
    #region HTTP handler implementation
    // init of async handler
    public override IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData) {
        // authentication target, we dont have it in this handler
        this.DoImpersonate();

        // snapshot should be container specific
        string _containerID = this.Request.QueryString["containerId"];

        string _key = this.Request.QueryString["key"];

        // A missing or malformed containerId throws here before any lookup.
        Guid _viewerID = new Guid(_containerID);
        object _snapshotSource = this.CurrentSession.Designers[_viewerID];

        Hashtable _snapshots = null;
        DashboardContainer _container = null;
        bool _isContainerOwnBags = false;
        if(_snapshotSource != null && _key != null && !_key.Equals(string.Empty)) {
            _container = (DashboardContainer)_snapshotSource;
            // snapshot will only come from dashboard container
            if(_container.BinaryBag.Contains(_key)) {
                _snapshots = _container.BinaryBag;
                _isContainerOwnBags = true;
            }
        }

        // if key didnt match, try cached images
        if(_snapshots == null) {
            if(this.Session["___BinarySnapshotsCache"] != null) {
                _snapshots = (Hashtable)this.Session["___BinarySnapshotsCache"];
            }
        }

        SimpleAsyncResponse _response = null;
        if(_snapshots != null && _key != null) {
            // The value must be a string; a byte-array entry in the same bag makes this cast
            // throw.
            string xmlCode = (string)_snapshots[_key];

            if(!string.IsNullOrEmpty(xmlCode)) {
                if(_isContainerOwnBags) {
                    // One-shot like the image handler: removed after delivery unless the bag is
                    // kept alive or the key starts with "X".
                    if(!_container.KeepBinaryBagAlive) {
                        // cleanup if snapshot names' prefix is either "I"(unsaved image in dashboard) 
                        // or "G"(saved image in dashboard)
                        if(!_key.StartsWith("X"))
                            _snapshots.Remove(_key);
                    }
                }
                _response = new SimpleAsyncResponse(cb, context, extraData);

                // set result to async handler
                _response.ContentType = "text/xml";                
                _response.Data = xmlCode;
                // The XML is sent uncached, unlike images, so each request reads the current
                // content.
                _response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");

                _response.StartAsyncWork();
            }
        }
        return _response;
    }
    #endregion
}
