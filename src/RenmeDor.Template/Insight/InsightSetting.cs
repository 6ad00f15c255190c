using System;
using System.Collections.Generic;

namespace RenmeDor.Template.Insight
{
    /// <summary>
    /// A business insight of a report: a measure looked at by an attribute (over the last years of
    /// a time hierarchy); its instances are the findings of the last analysis.
    /// </summary>
    [Serializable]
    public class InsightSetting
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string PrimaryAttribute { get; set; } = string.Empty;
        public string PrimaryMeasure { get; set; } = string.Empty;
        public InsightDate Date { get; set; }
        public InsightInstanceCollection Instances { get; set; } = new InsightInstanceCollection();
    }

    /// <summary>
    /// The time an insight looks at: a hierarchy and a number of years (-1: all).
    /// </summary>
    [Serializable]
    public class InsightDate
    {
        public string Hierarchy { get; set; } = string.Empty;
        public int Range { get; set; } = -1;
    }

    /// <summary>
    /// The findings of an insight by number; a number it has not found gives null.
    /// </summary>
    [Serializable]
    public class InsightInstanceCollection : List<InsightInstance>
    {
        public new InsightInstance this[int index]
        {
            get { return index >= 0 && index < Count ? base[index] : null; }
        }
    }

    /// <summary>
    /// One finding: what it says and the details (with their members) it rests on.
    /// </summary>
    [Serializable]
    public class InsightInstance
    {
        public string Caption { get; set; } = string.Empty;
        public List<InsightDetail> Details { get; set; } = new List<InsightDetail>();
    }

    [Serializable]
    public class InsightDetail
    {
        public double Value { get; set; }
        public List<InsightMember> Members { get; set; } = new List<InsightMember>();
    }

    [Serializable]
    public class InsightMember
    {
        public string Caption { get; set; }
        public string UniqueName { get; set; }
    }
}
