namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// What the chart client can draw with.
    /// </summary>
    public class FusionAttributeDefinitions
    {
        private static readonly FusionAttributeDefinitions _current = new FusionAttributeDefinitions();

        public static FusionAttributeDefinitions Current
        {
            get { return _current; }
        }

        /// <summary>
        /// The fonts of chart texts, comma-separated.
        /// </summary>
        public string AvailableFonts
        {
            get { return "Arial,Courier New,Georgia,Tahoma,Times New Roman,Verdana"; }
        }
    }
}
