using System;
using System.Collections.Generic;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// An object of a package's Analysis Services database; OriginalName holds its name before an
    /// unsaved rename.
    /// </summary>
    [Serializable]
    public abstract class AnalysisObject
    {
        public string Name = string.Empty;
        public string OriginalName = string.Empty;
    }

    /// <summary>
    /// The cube of a package's database.
    /// </summary>
    [Serializable]
    public class AnalysisCube : AnalysisObject
    {
        public List<string> DrillthroughAttributes = new List<string>();
        public List<string> DrillthroughMeasures = new List<string>();
    }
}
