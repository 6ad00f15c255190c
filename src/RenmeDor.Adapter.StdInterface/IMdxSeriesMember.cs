using System;

namespace RenmeDor.Adapter.StdInterface
{
    public enum ScorecardValueType
    {
        Measure,
        KPI,
        MDX
    }

    public enum ScorecardKPIType
    {
        Value,
        Goal
    }

    public enum ElementSize
    {
        Large,
        Medium,
        Small
    }

    /// <summary>
    /// What a series or scorecard element shows: a measure, a KPI's value or goal, or an MDX
    /// expression.
    /// </summary>
    [Serializable]
    public class ScorecardValue
    {
        public ScorecardValueType Type;
        public ScorecardKPIType KPIType;
        public string Measure = string.Empty;
        public string KPI = string.Empty;
        public string MDX = string.Empty;
    }

    /// <summary>
    /// A member of a series chart: a value shown for each member of its series dimension.
    /// </summary>
    public interface IMdxSeriesMember
    {
        /// <summary>
        /// The query dimension the member belongs to, or null.
        /// </summary>
        IMdxDimension Dimension { get; }

        IMdxDimension SeriesDimension { get; set; }

        string Caption { get; set; }

        ScorecardValue Value { get; }

        ElementSize Size { get; set; }
    }

    [Serializable]
    public class MdxSeriesMember : IMdxSeriesMember
    {
        public MdxSeriesMember()
        {
            Caption = string.Empty;
            Value = new ScorecardValue();
        }

        public IMdxDimension Dimension { get; set; }

        public IMdxDimension SeriesDimension { get; set; }

        public string Caption { get; set; }

        public ScorecardValue Value { get; private set; }

        public ElementSize Size { get; set; }
    }
}
