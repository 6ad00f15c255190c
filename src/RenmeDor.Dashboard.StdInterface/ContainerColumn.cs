namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A place of the dashboard that holds one component.
    /// </summary>
    public class ContainerColumn
    {
        public string Id = string.Empty;
        public DashboardComponent InnerComponent;
    }
}
