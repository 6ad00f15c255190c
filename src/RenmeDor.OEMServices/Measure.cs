namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A measure shown in a pivot table.
    /// </summary>
    public class Measure
    {
        public Measure()
        {
        }

        public Measure(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Unique name of the measure.
        /// </summary>
        public string Name { get; set; }
    }
}
