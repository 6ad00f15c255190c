using System;
using Xunit;
using Xunit.Abstractions;

namespace RenmeDor.Tests
{
    public class ScratchTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site; readonly ITestOutputHelper o;
        public ScratchTests(SiteFixture site, ITestOutputHelper o) { this.site = site; this.o = o; }

        void P(SiteResponse r) => o.WriteLine(r.Status + " " + r.Headers["Content-Type"] + " " + r.Bytes.Length + " " + (r.Body.Length > 400 ? r.Body.Substring(0, 400) : r.Body));
        [Fact]
        public void Try()
        {
            var c = site.Client("administrator", "RenmeDor!1");
            c.Get("/mobile/default.aspx");
            P(c.Get("/dashboard/RenderInterface.axd?imgtype=1&filename=blank"));
            P(c.Get("/dashboard/RenderBinary.axd?containerId=" + Guid.NewGuid() + "&key=x"));
            P(c.Get("/mobile/AjaxHandler.axd?command=isfavorite&parameters=3"));
        }
    }
}
