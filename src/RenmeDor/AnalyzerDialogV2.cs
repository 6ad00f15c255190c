/*
 * Base class for analysis dialog pages that reach their dashboard component through the page's
 * Component proxy, so no helper takes a component argument. After the base class parses the
 * request, CheckVirtual looks at the dropzone flag. When the flag is set and the component returns
 * a virtual component, IsVirtual becomes true and that virtual component is passed to
 * UpdateComponent.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using RenmeDor.Adapter.StdInterface;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Common;
using System.Web.Services.Protocols;

namespace RenmeDor
{
    public class AnalyzerDialogV2 : DialogPageV2
    {
        protected bool IsVirtual
        {
            get;
            private set;
        }
        
        protected override void ParseRequest()
        {
            base.ParseRequest();
            // Runs after base.ParseRequest, so the dropzone check happens only once the base
            // request values have been read.
            CheckVirtual();
        }

        void CheckVirtual()
        {
            bool dropzone = ParseBool("dropzone", false);

            if (dropzone)
            {
                DashboardComponent component = Component.GetVirtualComponent();

                // When there is no virtual component, IsVirtual stays false and the component is
                // not replaced.
                if (component != null)
                {
                    IsVirtual = true;
                    UpdateComponent(component);
                }
            }
        }
        
        protected IMdxDimension FindDimension(string name)
        {
            // The result is cast directly: a null result gives null, and a result of any other
            // type throws InvalidCastException.
            return (IMdxDimension)Component.Invoke("FindDimension", new object[] { name });
        }

        protected IMdxLevel FindMeasure(string name)
        {
            IMdxDimension m_dim = FindDimension("Measures");
            // If the Measures dimension is missing, this returns null instead of throwing.
            return m_dim == null ? null : m_dim.Levels[name];
        }

        protected void Restructure(bool refreshMembers)
        {
            Component.Invoke("Restructure", new object[] { refreshMembers });
        }

        protected void RefreshCharts()
        {
            Component["RefreshCharts"] = true;
        }

        protected void LogStep(string descKey)
        {
            Component.Invoke("LogStep", new object[] { descKey });
        }
    }
}
