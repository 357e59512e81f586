namespace HtmlRenderer.Entities
{
    /// <summary>
    /// In what way the generated html style elements are outputted.
    /// </summary>
    public enum HtmlGenerationStyle
    {
        /// <summary>
        /// No style information will be in the generated html.<br/>
        /// Use to set the style manually.
        /// </summary>
        None,

        /// <summary>
        /// Inline style will be generated for each html element.
        /// </summary>
        Inline,

        /// <summary>
        /// Style will be generated in the header of the html as style section. And will use the assigned class for the html element.
        /// </summary>
        InHeader
    }
}
