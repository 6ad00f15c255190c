namespace RenmeDor.OEMServices
{
    /// <summary>
    /// The axes to lay out in a cube-based component.
    /// </summary>
    public class PivotTable
    {
        public Dimension[] Slicer { get; set; }

        public Dimension[] Rows { get; set; }

        public Dimension[] Columns { get; set; }

        public Measure[] Measures { get; set; }

        /// <summary>
        /// The arguments of the component's InitializeAxes: slicer, rows, columns and measures.
        /// </summary>
        public object[] ToParameter()
        {
            return new object[] { Slicer, Rows, Columns, Measures };
        }
    }
}
