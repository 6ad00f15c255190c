namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Package processing as the application tracks it.
    /// </summary>
    public class DataPackageProcessor
    {
        /// <summary>
        /// The Application key of the ids (a List&lt;int&gt;) of the packages being processed.
        /// </summary>
        public const string ProcessingListKey = "__DataPackagesInProcess";
    }
}
