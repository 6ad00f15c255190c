using System.Web.UI;

namespace RenmeDor
{
    /// <summary>
    /// A tab (user control) of a version-2 dialog page.
    /// </summary>
    public class BaseUserControlV2 : UserControl
    {
    }
}
