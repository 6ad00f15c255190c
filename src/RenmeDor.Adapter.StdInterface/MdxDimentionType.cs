namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// The dimension types under the names the schema tree gives them (Dimension.DimensionTypes).
    /// </summary>
    public static class MdxDimentionType
    {
        public const Dimension.DimensionTypes Unknown = Dimension.DimensionTypes.Unknown;
        public const Dimension.DimensionTypes Time = Dimension.DimensionTypes.Time;
        public const Dimension.DimensionTypes Measure = Dimension.DimensionTypes.Measure;
        public const Dimension.DimensionTypes Other = Dimension.DimensionTypes.Other;
    }
}
