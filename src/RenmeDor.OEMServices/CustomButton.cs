namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A toolbar button an OEM client adds to a report instance.
    /// </summary>
    public class CustomButton
    {
        public string Id { get; set; }

        public string Caption { get; set; }

        /// <summary>
        /// Script run in the browser when the button is clicked.
        /// </summary>
        public string ClientScript { get; set; }
    }
}
