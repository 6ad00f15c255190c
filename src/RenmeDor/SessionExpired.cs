using System.Web;

namespace RenmeDor
{
    /// <summary>
    /// Abstract ASP.NET page with no members of its own.
    /// </summary>
    public abstract class SessionExpired : System.Web.UI.Page
    {
    }
}
