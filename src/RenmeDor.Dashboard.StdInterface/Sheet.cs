namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A tab of a dashboard.
    /// </summary>
    public class Sheet
    {
        public int Id;
        public string Name = string.Empty;
    }
}
