using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class MeasureSelectorPage
    {
        protected ListBox Measures;
    }
}
