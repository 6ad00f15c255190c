using RenmeDor.Dashboard.StdInterface;

namespace RenmeDor.Template.Dashboard
{
    /// <summary>
    /// A report's business-insight part as a template reaches it.
    /// </summary>
    public class BusinessInsight
    {
        public BusinessInsight(CubeBasedComponent instance)
        {
            Instance = instance;
        }

        public CubeBasedComponent Instance { get; private set; }
    }
}
