using System.Web.UI;

namespace RenmeDor
{
    /// <summary>
    /// The base of the application's user controls.
    /// </summary>
    public class BaseUserControl : UserControl
    {
    }
}
