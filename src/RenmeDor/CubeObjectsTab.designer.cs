using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class CubeObjectsTab
    {
        protected DropDownList MeasureList;
        protected DropDownList DimensionList;
    }
}
