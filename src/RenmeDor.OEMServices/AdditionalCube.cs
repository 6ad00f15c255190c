namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A further cube offered to a report instance.
    /// </summary>
    public class AdditionalCube
    {
        public int DataSourceId { get; set; }

        public string DatabaseName { get; set; }

        public string CubeName { get; set; }
    }
}
