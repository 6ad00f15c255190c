using System.Web.UI.WebControls;

namespace RenmeDor
{
    public partial class CompaniesPage
    {
        protected ListBox Companies;
        protected Label Current;
        protected Button OpenButton;
        protected Button NextButton;
        protected Button BackButton;
    }
}
