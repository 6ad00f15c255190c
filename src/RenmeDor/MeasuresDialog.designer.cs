using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class MeasuresDialog
    {
        protected Label DimensionLabel;
        protected CheckBoxList MeasureBox;
        protected Button btnOk;
    }
}
