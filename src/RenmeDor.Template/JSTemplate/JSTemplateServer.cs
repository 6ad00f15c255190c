namespace RenmeDor.Template.JSTemplate
{
    /// <summary>
    /// The server side of a JavaScript report template: a template library
    /// (~/dashboard/templates/templates/{id}/{template}.dll) derives "{id}.TemplateServer" from it.
    /// </summary>
    public abstract class JSTemplateServer
    {
        protected JSTemplateServer(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The template's id (its folder).
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// True once the caller has gone away; CreateReport stops at its next step.
        /// </summary>
        public bool Aborted { get; private set; }

        /// <summary>
        /// Builds the report (runs on a worker of the request).
        /// </summary>
        public abstract void CreateReport();

        public virtual void Abort()
        {
            Aborted = true;
        }
    }
}
