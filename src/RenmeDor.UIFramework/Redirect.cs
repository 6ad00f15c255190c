namespace RenmeDor.UIFramework
{
    /// <summary>
    /// An AJAX answer (XML-serialized) telling the client page which page to open next.
    /// </summary>
    public class Redirect
    {
        public string Url;

        public Redirect()
        {
        }

        public Redirect(string url)
        {
            Url = url;
        }
    }
}
