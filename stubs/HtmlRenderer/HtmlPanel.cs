// Stand-in for HtmlRenderer.HtmlPanel of the HTML Renderer library, which is not in this repository.
// It renders no HTML: it draws the text of the HTML set as Text (tags dropped, <br>, </p>, </div>
// and </li> as line breaks, entities decoded), and keeps the three properties that ucListMin sets.
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HtmlRenderer
{
    public class HtmlPanel : Panel
    {
        public bool AvoidGeometryAntialias { get; set; }

        public bool AvoidImagesLateLoading { get; set; }

        public string BaseStylesheet { get; set; }

        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = Regex.Replace(Text ?? string.Empty, @"<br\s*/?>|</p>|</div>|</li>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
            TextRenderer.DrawText(e.Graphics, text, Font, DisplayRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
