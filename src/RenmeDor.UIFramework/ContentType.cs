namespace RenmeDor.UIFramework
{
    /// <summary>
    /// The kind of an AJAX answer, which the client framework reads before the content.
    /// </summary>
    public enum ContentType
    {
        ErrorMessage,
        ExceptionMessage,
        ReturnSuccess,
        json
    }
}
