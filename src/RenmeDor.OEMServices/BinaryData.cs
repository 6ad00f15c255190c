namespace RenmeDor.OEMServices
{
    /// <summary>
    /// An image or other rendered resource sent with report HTML; equal when the keys are equal.
    /// </summary>
    public class BinaryData
    {
        public BinaryData()
        {
        }

        public BinaryData(BinaryDataType dataType, string key, object value)
        {
            DataType = dataType;
            Key = key;
            Value = value;
        }

        public BinaryDataType DataType { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// A byte array or a string, as DataType says.
        /// </summary>
        public object Value { get; set; }

        public override bool Equals(object obj)
        {
            BinaryData other = obj as BinaryData;
            return other != null && other.Key == Key;
        }

        public override int GetHashCode()
        {
            return Key == null ? 0 : Key.GetHashCode();
        }
    }
}
