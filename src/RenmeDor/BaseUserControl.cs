using System.Web.UI;

namespace RenmeDor
{
    /// <summary>
    /// Base of the product's user controls.
    /// </summary>
    public class BaseUserControl : UserControl
    {
    }
}
