using System;
using System.Collections.Generic;
using System.Linq;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// Creates dashboard components by their type name (the component types of this assembly).
    /// </summary>
    public class ComponentRegistry
    {
        private static readonly Dictionary<string, Type> types = typeof(ComponentRegistry).Assembly.GetTypes()
            .Where(t => typeof(DashboardComponent).IsAssignableFrom(t) && !t.IsAbstract)
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        private readonly Type type;

        private ComponentRegistry(Type type)
        {
            this.type = type;
        }

        public static DashboardComponent Create(string typeName)
        {
            Type type;
            if (!types.TryGetValue(typeName, out type))
            {
                throw new Exception("Unknown component type: " + typeName);
            }
            return (DashboardComponent)Activator.CreateInstance(type);
        }

        /// <summary>
        /// The registry of the component type of that name, or null.
        /// </summary>
        public static ComponentRegistry Find(string typeName)
        {
            Type type;
            return typeName != null && types.TryGetValue(typeName, out type) ? new ComponentRegistry(type) : null;
        }

        /// <summary>
        /// A new component of the registered type.
        /// </summary>
        public object CreateInstance()
        {
            return Activator.CreateInstance(type);
        }
    }
}
