// Stand-in for the Windows logon call of the OEM services: the credentials are checked against
// config/accounts.config, and the account becomes the user of the current request.
using System.Security.Principal;
using System.Threading;
using System.Web;

namespace RenmeDor.Adapter.StdInterface
{
    public class ImpersonationContext
    {
        public string Domain;
        public string Username;
        public string Password;

        /// <summary>
        /// The account name as listed, once Impersonate has succeeded.
        /// </summary>
        public string Account;

        public ImpersonationContext()
        {
        }

        public ImpersonationContext(string userName, string password)
            : this(userName, string.Empty, password)
        {
        }

        public ImpersonationContext(string userName, string domain, string password)
        {
            Username = userName;
            Domain = domain;
            Password = password;
        }

        /// <summary>
        /// True when the account and password are right; the account is then the request's user.
        /// With a domain the account is "domain\user", as Windows names a domain account.
        /// </summary>
        public bool Impersonate()
        {
            _previous = HttpContext.Current == null ? Thread.CurrentPrincipal : HttpContext.Current.User;
            string name = Accounts.Check(string.IsNullOrEmpty(Domain) ? Username : Domain + "\\" + Username, Password);
            if (name == null)
            {
                return false;
            }
            Account = name;
            IPrincipal principal = new GenericPrincipal(new GenericIdentity(name, "Basic"), new string[0]);
            Thread.CurrentPrincipal = principal;
            if (HttpContext.Current != null)
            {
                HttpContext.Current.User = principal;
            }
            return true;
        }

        private IPrincipal _previous;

        /// <summary>
        /// Makes the user before Impersonate the request's user again.
        /// </summary>
        public void Undo()
        {
            if (_previous == null)
            {
                return;
            }
            Thread.CurrentPrincipal = _previous;
            if (HttpContext.Current != null)
            {
                HttpContext.Current.User = _previous;
            }
            _previous = null;
        }
    }
}
