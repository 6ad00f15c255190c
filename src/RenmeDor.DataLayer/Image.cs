namespace RenmeDor.DataLayer
{
    /// <summary>
    /// The company images of the site; SessionKey names the session entry holding the company
    /// whose images a session shows.
    /// </summary>
    public class Image
    {
        public const string SessionKey = "___ImageCompanyId";
    }
}
