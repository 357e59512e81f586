/*
 * Draws grid cells as progress bars: the column gives each row this cell, whose Paint lets the
 * base text cell draw the background and borders, then fills a green bar sized to the clamped
 * value and writes the rounded percentage over it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DUSConsole.View
{
    /// <summary>
    /// Grid column that paints its bound value (Download.Progress, 0-100) as a bar with the
    /// percentage over it.
    /// </summary>
    public class DataGridViewProgressColumn : DataGridViewColumn
    {
        public DataGridViewProgressColumn()
            : base(new DataGridViewProgressCell())
        {
        }
    }

    public class DataGridViewProgressCell : DataGridViewTextBoxCell
    {
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // Empty formatted text stops the base cell from drawing the raw number under the bar.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, string.Empty, errorText, cellStyle, advancedBorderStyle, paintParts);

            // Null paints as 0%; 150 clamps to 100, and -5 clamps to 0.
            double progress = Math.Max(0, Math.Min(100, Convert.ToDouble(value ?? 0)));
            // For a cell 105 px wide at 40%, the bar is (105-5)*40/100 = 40 px, inset 2 px.
            graphics.FillRectangle(Brushes.LimeGreen, cellBounds.X + 2, cellBounds.Y + 2, (int)((cellBounds.Width - 5) * progress / 100), cellBounds.Height - 5);
            TextRenderer.DrawText(graphics, string.Format("{0:0}%", progress), cellStyle.Font, cellBounds, Color.Black);
        }
    }
}
