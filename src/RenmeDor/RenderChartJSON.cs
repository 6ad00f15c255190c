/*
 * Async handler that returns a stored chart snapshot as JSON. It looks up the "key" query value
 * first in the designer container's BinaryBag and then in the session snapshot cache. When it
 * finds a non-empty string, it writes it with no-cache headers. Otherwise it returns null and no
 * response is started.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor;

public class RenderChartJSON : BaseAsyncHandler
{
    public override IAsyncResult BeginProcessRequest(System.Web.HttpContext context, AsyncCallback cb, object extraData)
    {
        DoImpersonate();

        string containerId = Request.QueryString["containerId"];
        string key = Request.QueryString["key"];

        // new Guid throws when "containerId" is missing or not a valid GUID.
        Guid c_id = new Guid(containerId);
        object container = CurrentSession.Designers[c_id];

        Hashtable snapshotsCache = null;
        DashboardContainer dcontainer = null;
        bool isBinaryStorageData = false;
            
        //if the conatainer is designer
        if (container != null && key != null && !key.Equals(string.Empty))
        {
            dcontainer = (DashboardContainer)container;
            if (dcontainer.BinaryBag.Contains(key))
            {
                snapshotsCache = dcontainer.BinaryBag;
                isBinaryStorageData = true;
            }
        }
           
        // The session cache is used only when the designer bag did not have the key.
        if (snapshotsCache == null && Session["___BinarySnapshotsCache"] != null)
        {
            snapshotsCache = (Hashtable)Session["___BinarySnapshotsCache"];
        }
            
        SimpleAsyncResponse response = null;
        if (snapshotsCache != null && key != null)
        {
            string chartSnapshot = (string)snapshotsCache[key];
            if (!string.IsNullOrEmpty(chartSnapshot))
            {
                // Designer-bag snapshots are served only once and then removed. They are kept when
                // the container keeps its bag alive or the key starts with "X". Session cache
                // entries are never removed here.
                if (isBinaryStorageData &&
                    !dcontainer.KeepBinaryBagAlive &&
                    !key.StartsWith("X"))
                {
                    snapshotsCache.Remove(key);
                }

                response = new SimpleAsyncResponse(cb, context, extraData);
                response.ContentType = "application/json";
                response.Data = chartSnapshot;
                response.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate");
                response.StartAsyncWork();
            }
        }

        return response;
    }
}
