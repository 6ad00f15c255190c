namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A level of a cube query dimension (a measure, for the Measures dimension).
    /// </summary>
    public interface IMdxLevel
    {
        string Name { get; }
        string Caption { get; }

        /// <summary>
        /// The unique name ([Measures].[Sales Amount] …).
        /// </summary>
        string FullName { get; }
    }
}
