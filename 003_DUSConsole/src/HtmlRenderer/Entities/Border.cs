namespace HtmlRenderer.Entities
{
    /// <summary>
    /// Border names.
    /// </summary>
    internal enum Border : int
    {
        /// <summary>
        /// Values run clockwise from Top, as in CSS shorthand, and 0 to 3 can serve as array
        /// indexes.
        /// </summary>
        Top = 0,
        Right = 1,
        Bottom = 2,
        Left = 3
    }
}
