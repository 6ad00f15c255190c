// Stand-in for the Dundas Chart for ASP.NET control (namespace Dundas.Charting.WebControl): the
// chart, its chart areas (2D and 3D) and their axes, with the settings the product sets on them.

using System.Collections.Generic;
using System.Drawing;

namespace Dundas.Charting.WebControl
{
    public enum LightStyle
    {
        None,
        Simplistic,
        Realistic
    }

    public enum ChartDashStyle
    {
        NotSet,
        Dash,
        DashDot,
        DashDotDot,
        Dot,
        Solid
    }

    /// <summary>
    /// A chart control and its chart areas.
    /// </summary>
    public class Chart : System.Web.UI.WebControls.WebControl
    {
        public Chart()
        {
            ChartAreas = new List<ChartArea>();
        }

        public List<ChartArea> ChartAreas { get; private set; }
    }

    /// <summary>
    /// The plotting area of a chart with its two axes.
    /// </summary>
    public class ChartArea
    {
        public ChartArea()
        {
            AxisX = new Axis();
            AxisY = new Axis();
        }

        public Axis AxisX { get; private set; }

        public Axis AxisY { get; private set; }
    }

    /// <summary>
    /// A chart area that can be drawn in 3D.
    /// </summary>
    public class ChartArea3D : ChartArea
    {
        public ChartArea3D()
        {
            Area3DStyle = new ChartArea3DStyle();
        }

        public ChartArea3DStyle Area3DStyle { get; private set; }
    }

    public class ChartArea3DStyle
    {
        public bool Enable3D { get; set; }

        public int XAngle { get; set; }

        public int YAngle { get; set; }

        public int Perspective { get; set; }

        public LightStyle Light { get; set; }

        public int WallWidth { get; set; }
    }

    public class Axis
    {
        public Axis()
        {
            MajorGrid = new Grid();
            Margin = true;
        }

        public StringAlignment TitleAlignment { get; set; }

        public Grid MajorGrid { get; private set; }

        public bool Interlaced { get; set; }

        public Color InterlacedColor { get; set; }

        public bool Margin { get; set; }
    }

    public class Grid
    {
        public Grid()
        {
            LineStyle = ChartDashStyle.Solid;
        }

        public ChartDashStyle LineStyle { get; set; }
    }
}
