namespace RenmeDor.OEMServices
{
    /// <summary>
    /// Designer toolbar buttons an OEM client can hide; All hides every button.
    /// </summary>
    public enum ToolbarButton
    {
        All = -1
    }
}
