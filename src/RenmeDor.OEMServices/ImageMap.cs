namespace RenmeDor.OEMServices
{
    /// <summary>
    /// An HTML image map of a rendered chart.
    /// </summary>
    public class ImageMap
    {
        public ImageMap()
        {
        }

        public ImageMap(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
