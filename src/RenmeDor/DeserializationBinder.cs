using System;
using System.Runtime.Serialization;

namespace RenmeDor
{
    /// <summary>
    /// Resolves the types of a stored report definition when it is deserialized.
    /// </summary>
    public class DeserializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            return Type.GetType(typeName + ", " + assemblyName);
        }
    }
}
