using System;

namespace RenmeDor
{
    /// <summary>
    /// A predefined set of report grid styles.
    /// </summary>
    [Serializable]
    public class DefaultStyleSet
    {
    }
}
