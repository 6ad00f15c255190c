namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Cube connection settings for a report instance; 0 or empty means not given.
    /// </summary>
    public class ConnectionParameters
    {
        public int Timeout { get; set; }

        public int ConnectTimeout { get; set; }

        public string CustomData { get; set; }
    }
}
