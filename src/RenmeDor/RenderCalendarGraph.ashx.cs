/*
 * Serves a PNG drawn by a dashboard part. After DoImpersonate, it reads the container, part, cell
 * and size from the query string, finds the designer in the user session and asks the part's inner
 * component for "DrawCellGraph". If the container, column or component is missing, or the drawing
 * returns null, nothing is written.
 */
using System;
using System.Web;
using System.Web.SessionState;
using RenmeDor;
using RenmeDor.Dashboard.StdInterface;

public class RenderCalendarGraph : BaseHandler
{
	public override void ProcessRequest(HttpContext context)
	{
		DoImpersonate();

		string containerId = this.Request.QueryString["containerId"];
		string partId = this.Request.QueryString["partId"];
		// A missing or non-numeric value throws here, and a malformed containerId throws at the
		// Guid constructor.
		int cell = int.Parse(this.Request.QueryString["cell"]);
		int width = int.Parse(this.Request.QueryString["width"]);
		int height = int.Parse(this.Request.QueryString["height"]);

		DashboardContainer holder = (DashboardContainer)this.CurrentSession.Designers[new Guid(containerId)];
		if (holder != null)
		{
			ContainerColumn column = holder.FindColumnById(partId);
			if (column != null && column.InnerComponent != null)
			{
				byte[] buf = (byte[])column.InnerComponent.Invoke("DrawCellGraph", cell, width, height);
				if (buf != null)
				{
					context.Response.ContentType = "image/png";
					// Expires is in minutes, so the image may be cached for 999 minutes.
					context.Response.Expires = 999;
					this.Response.BinaryWrite(buf);
				}
			}
		}
	}
}
