namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A hierarchy placed on a pivot table axis.
    /// </summary>
    public class Dimension
    {
        public Dimension()
        {
        }

        public Dimension(string name, DimensionTypes dimensionType)
        {
            Name = name;
            DimensionType = dimensionType;
        }

        /// <summary>
        /// Unique name of the hierarchy.
        /// </summary>
        public string Name { get; set; }

        public DimensionTypes DimensionType { get; set; }
    }
}
