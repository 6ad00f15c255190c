using System.Collections;

namespace RenmeDor.Dashboard.Snapshot
{
    /// <summary>
    /// As RenderBinarySizzer, for the background attributes of table cells in snapshots.
    /// </summary>
    public class RenderBinarySizzerTdBackground : RenderBinarySizzer
    {
        public RenderBinarySizzerTdBackground(Hashtable bag)
            : base(bag, @"(?<=<td\b[^>]*background=[""'])")
        {
        }
    }
}
