using System;
using System.Collections.Generic;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor
{
    /// <summary>
    /// The editor of a series chart's member (~/dashboard/dialogs/seriesChart/SeriesMember.aspx?
    /// containerId=…&amp;partId=…[&amp;index=n]; no index: a new member): its General tab and a tab
    /// of the cube's measures and dimensions; OK saves the member (a new one joins the chart).
    /// </summary>
    public partial class SeriesMemberDialog : DialogPageV2
    {
        private List<MdxSeriesMember> Series
        {
            get { return (List<MdxSeriesMember>)GetProperty("Series"); }
        }

        protected override void OnLoad(EventArgs e)
        {
            ParseRequest();
            base.OnLoad(e);
            General.HostForm = this;
            General.IsEditMode = Request.QueryString["index"] != null;
            General.Member = General.IsEditMode ? Series[int.Parse(Request.QueryString["index"])] : null;
            if (!IsPostBack)
            {
                General.LoadProperties(this);
                CubeObjects.LoadProperties(this);
            }
        }

        protected void OkClick(object sender, EventArgs e)
        {
            if (General.Member == null)
            {
                General.Member = new MdxSeriesMember();
                Series.Add((MdxSeriesMember)General.Member);
            }
            General.SaveProperties();
            RedrawComponent();
            CloseDialog();
        }
    }
}
