using System.Collections.Generic;
using System.Linq;

namespace RenmeDor.Template
{
    /// <summary>
    /// The templates by what they can make.
    /// </summary>
    public static class TemplateRegistry
    {
        /// <summary>
        /// The ids of the templates that can make business insights.
        /// </summary>
        public static List<string> CompatibleTemplates()
        {
            return TemplateLister.Read().Where(t => t.Insight).Select(t => t.Id).ToList();
        }
    }
}
