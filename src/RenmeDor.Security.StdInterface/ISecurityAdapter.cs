namespace RenmeDor.Security.StdInterface
{
    /// <summary>
    /// The directory of the site's accounts.
    /// </summary>
    public interface ISecurityAdapter
    {
        /// <summary>
        /// The account's principal name (its e-mail address), or an empty string.
        /// </summary>
        string GetUserPrincipalName(string userName);
    }
}
