namespace RenmeDor
{
    /// <summary>
    /// A dialog tab listing the measures and the attribute dimensions of the part's cube
    /// (CubeObjectsTab.ascx).
    /// </summary>
    public partial class CubeObjectsTab : CubeUserControl
    {
        public override void LoadProperties(DialogPageV2 hostForm)
        {
            base.LoadProperties(hostForm);
            ListMeasures(MeasureList);
            ListDimensions(DimensionList);
        }
    }
}
