// Stand-in for the directory-services security adapter: answers from config/accounts.config.
using RenmeDor.Security.StdInterface;

namespace RenmeDor
{
    public class AccountSecurityAdapter : ISecurityAdapter
    {
        public string GetUserPrincipalName(string userName)
        {
            return Accounts.GetEMail(userName);
        }
    }
}
