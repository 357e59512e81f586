namespace HtmlRenderer.Entities
{
    /// <summary>
    /// Specifies the valid units of Length
    /// </summary>
    internal enum CssUnit : int
    {
        /// <summary>
        /// No units
        /// </summary>
        None = 0,

        /// <summary>
        /// Length in ems
        /// </summary>
        Ems = 1,

        /// <summary>
        /// Length in pixels
        /// </summary>
        Pixels = 2,

        /// <summary>
        /// Length in exs
        /// </summary>
        Ex = 3,

        /// <summary>
        /// Length in inches
        /// </summary>
        Inches = 4,

        /// <summary>
        /// Length in centimeters
        /// </summary>
        Centimeters = 5,

        /// <summary>
        /// Length in millimeters
        /// </summary>
        Milimeters = 6,

        /// <summary>
        /// Length in points
        /// </summary>
        Points = 7,

        /// <summary>
        /// Length in picas
        /// </summary>
        Picas = 8
    }
}
