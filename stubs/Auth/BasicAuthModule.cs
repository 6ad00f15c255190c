// Stand-in for IIS Windows authentication: HTTP Basic credentials checked against
// config/accounts.config set the request's user, as IIS sets the Windows user.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace RenmeDor
{
    /// <summary>
    /// Unlike IIS Windows authentication, which challenges with Negotiate or NTLM, this adds a
    /// Basic challenge to each 401 and sets no user for bad or malformed credentials.
    /// </summary>
    public class BasicAuthModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += OnAuthenticateRequest;
            application.EndRequest += OnEndRequest;
        }

        private static void OnAuthenticateRequest(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            string header = context.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return;
            }
            int colon = pair.IndexOf(':');
            string name = colon < 0 ? null : Accounts.Check(pair.Substring(0, colon), pair.Substring(colon + 1));
            if (name != null)
            {
                context.User = new GenericPrincipal(new GenericIdentity(name, "Basic"), new string[0]);
            }
        }

        private static void OnEndRequest(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            if (context.Response.StatusCode == 401)
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"RenmeDor\"");
            }
        }

        public void Dispose()
        {
        }
    }
}
