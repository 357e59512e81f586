using System.Drawing;
using System.Drawing.Drawing2D;

namespace HtmlRenderer
{
    /// <summary>
    /// Interface for graphics operations used by HtmlRenderer for measuring and rendering graphics.<br/>
    /// Allows to use other graphic frameworks to render html.<br/>
    /// The object is stateful meaning the changes that are done to it are not "returned", the call for <see cref="Dispose"/> will revert the object to its original state.
    /// </summary>
    public interface IGraphics:System.IDisposable
    {
        #region Graphics/State

        /// <summary>
        /// Gets or sets a value specifying the smoothing mode. (AntiAlias, HighQuality..)<br/>
        /// Smoothing modes specify whether lines, curves, and the edges of filled areas use smoothing (also called antialiasing).<br/>
        /// One exception is that path gradient brushes do not obey the smoothing mode. <br/>
        /// Areas filled using a PathGradientBrush are rendered the same way (aliased) regardless of the SmoothingMode property.
        /// </summary>
        SmoothingMode SmoothingMode { get; set; }

        /// <summary>
        /// Returns the bounds of the current clipping region.<br/>
        /// The size and position are specified relative to its transform (so it is relative to <see cref="HtmlContainer.Location"/> only <see cref="HtmlContainer.ScrollOffset"/> was not set)
        /// </summary>
        /// <returns></returns>
        RectangleF GetClip();

        /// <summary>
        /// Updates the clipping region of this graphics to the intersection of the current clipping region and the specified rectangle.<br/>
        /// Most implementations will only support rectangle clipping.
        /// </summary>
        /// <param name="rect">the rectangle to apply to the current region</param>
        /// <param name="combineMode">the type of combine operation</param>
        void SetClip(RectangleF rect, CombineMode combineMode = CombineMode.Replace);

        #endregion

        #region String Functions

        /// <summary>
        /// Gets the size of the the given string in the given font.
        /// </summary>
        /// <param name="str">string to measure</param>
        /// <param name="font">font to measure string with</param>
        /// <returns>calculated size</returns>
        Size MeasureString(string str, Font font);

        /// <summary>
        /// Gets the size of the the given string in the given font. using the number of characters that will fit into the max width.<br/>
        /// Example: return the size and characters that fit into the given width
        /// </summary>
        /// <param name="str">string to measure</param>
        /// <param name="font">font to measure string with</param>
        /// <param name="maxWidth">the max width to calc the fit length</param>
        /// <param name="charFit">the number of characters that will fit into the given max width</param>
        /// <param name="charFitWidth">the max width that the calculated number of chars fit into</param>
        /// <returns></returns>
        Size MeasureString(string str, Font font, float maxWidth, out int charFit, out int charFitWidth);

        /// <summary>
        /// Draws the given string using the given font and brush at the given location.
        /// </summary>
        /// <param name="str">string to draw</param>
        /// <param name="font">font to draw string with</param>
        /// <param name="color">color to draw string with</param>
        /// <param name="point">the top-left location to start rendering the string at</param>
        /// <param name="size">the size of the string </param>
        void DrawString(string str, Font font, Color color, PointF point, SizeF size);

        #endregion

        #region Draw/Fill methods

        /// <summary>
        /// Draws a line connecting the two points specified.
        /// </summary>
        /// <param name="pen">pen to draw the line with</param>
        /// <param name="x1">x coordinate for the start of the line</param>
        /// <param name="y1">y coordinate for the start of the line</param>
        /// <param name="x2">x coordinate for the end of the line</param>
        /// <param name="y2">y coordinate for the end of the line</param>
        void DrawLine(Pen pen, float x1, float y1, float x2, float y2);

        /// <summary>
        /// Draws a rectangle specified by a coordinate pair, a width, and a height.
        /// </summary>
        /// <param name="pen">pen to draw the path with</param>
        /// <param name="x">x coordinate of the top-left corner of the rectangle to draw</param>
        /// <param name="y">y coordinate of the top-left corner of the rectangle to draw</param>
        /// <param name="width">width of the rectangle to draw</param>
        /// <param name="height">height of the rectangle to draw</param>
        void DrawRectangle(Pen pen, float x, float y, float width, float height);

        /// <summary>
        /// Fills the interior of a rectangle with a <see cref="Brush"/>, specified by a pair of coordinates, a width, and a height.
        /// </summary>
        /// <param name="getSolidBrush">brush to fill the rectangle with</param>
        /// <param name="left">x coordinate of the top-left corner of the rectangle to fill</param>
        /// <param name="top">y coordinate of the top-left corner of the rectangle to fill</param>
        /// <param name="width">width of the rectangle to fill</param>
        /// <param name="height">height of the rectangle to fill</param>
        void FillRectangle(Brush getSolidBrush, float left, float top, float width, float height);

        /// <summary>
        /// Fills the interior of a <see cref="GraphicsPath"/> with a <see cref="Brush"/>.
        /// </summary>
        /// <param name="brush">brush to fill the path with</param>
        /// <param name="path">graphics path to fill</param>
        void FillPath(Brush brush, GraphicsPath path);

        /// <summary>
        /// Fills the interior of a polygon defined by an array of points specified by Point structures.
        /// </summary>
        /// <param name="brush">brush to fill the points with</param>
        /// <param name="points">array of points that specify the points representing the path</param>
        void FillPolygon(Brush brush, PointF[] points);

        /// <summary>
        /// Draws the <see cref="GraphicsPath"/>.
        /// </summary>
        /// <param name="pen">the pen that determines the color, width, and style of the path.</param>
        /// <param name="path">The <see cref="GraphicsPath"/> to draw</param>
        void DrawPath(Pen pen, GraphicsPath path);
        #endregion

        /// <summary>
        /// Draws the specified portion of the specified <see cref="Image"/> 
        /// </summary>
        /// <param name="image">the Image to draw.</param>
        /// <param name="destRect">the rectangle in which to draw the image.</param>
        /// <param name="srcRect">the portion of the image object to draw.</param>
        void DrawImage(Image image, RectangleF destRect, RectangleF srcRect);

        /// <summary>
        /// Draws the specified image at the specified rectangle.
        /// </summary>
        /// <param name="image">the Image to draw.</param>
        /// <param name="destRect">the rectangle in which to draw the image.</param>
        void DrawImage(Image image, RectangleF destRect);
    }
}
