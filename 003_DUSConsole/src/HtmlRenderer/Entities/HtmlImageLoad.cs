using System.Drawing;

namespace HtmlRenderer.Entities
{
    /// <summary>
    /// Callback used for loading image from file path.
    /// </summary>
    /// <param name="path">the illegal src path</param>
    /// <param name="image">the image</param>
    /// <param name="imageRectangle">custom rectangle to render the image in (empty for real size)</param>
    public delegate void HtmlImageLoadCallback(string path, Image image, Rectangle imageRectangle);
}
