namespace RenmeDor.Template.Client
{
    /// <summary>
    /// What the user had selected in the report a template is opened from (posted as JSON with
    /// the catalog's initcatalog).
    /// </summary>
    public class ClientSelection
    {
        public string Measure { get; set; }
    }
}
