using System;
using System.Collections;
using System.Web;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.UIFramework;

/// <summary>
/// Returns a stored PNG snapshot for a dashboard container, looked up by key.
/// </summary>
public class RenderBinary : BaseAsyncHandler {
    #region HTTP handler implementation
    // init of async handler
    public override IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData) {
        // authentication target, we dont have it in this handler
        this.DoImpersonate();

        // snapshot should be container specific
        string _containerID = this.Request.QueryString["containerId"];

        // The image is first sought in the container's bag and otherwise in the session-wide
        // snapshot cache.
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
            // Values in the bag must be byte arrays; an entry of another type makes this cast
            // throw.
            byte[] _rendered = (byte[])_snapshots[_key];

            if(_rendered != null) {
                if(_isContainerOwnBags) {
                    // Images taken from the container are one-shot unless the container keeps its
                    // bag alive; keys starting with "X" are always kept. Cached images are never
                    // removed here.
                    if(!_container.KeepBinaryBagAlive) {
                        // cleanup if snapshot names' prefix is either "I"(unsaved image in dashboard) 
                        // or "G"(saved image in dashboard)
                        if(!_key.StartsWith("X"))
                            _snapshots.Remove(_key);
                    }
                }
                _response = new SimpleAsyncResponse(cb, context, extraData);

                // set result to async handler
                _response.ContentType = "image/png";
                _response.Expires = 999;
                _response.Data = _rendered;
                _response.StartAsyncWork();
            }
        }
        // Null when nothing was found, so no async work is started.
        return _response;
    }
    #endregion
}
