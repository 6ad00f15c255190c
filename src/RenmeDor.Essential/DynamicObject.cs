using System;

namespace RenmeDor.Essential
{
    /// <summary>
    /// The object that AJAX callers post as the requestdata XML, and that handlers answer with.
    /// </summary>
    public class DynamicObject
    {
        public static DynamicObject Deserialize(string xml)
        {
            throw new NotImplementedException();
        }

        public string Serialize()
        {
            throw new NotImplementedException();
        }
    }
}
