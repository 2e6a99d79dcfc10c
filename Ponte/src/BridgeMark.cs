/*
 * Draws a green bridge outline (two posts, a sagging arch and a base line) on a transparent
 * background. Coordinates are laid out on a 40 by 40 grid and scaled to the control's actual size,
 * so resizing enlarges the drawing instead of clipping it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ponte
{
    internal sealed class BridgeMark : Control
    {
        public BridgeMark() { Size = new Size(40, 40); SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Maps the 40-unit design grid onto the current size; at 80 by 80 each unit becomes
            // two pixels.
            e.Graphics.ScaleTransform(Width / 40f, Height / 40f);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen green = new Pen(Color.FromArgb(164, 229, 198), 3f))
            {
                e.Graphics.DrawLine(green, 7, 30, 7, 12);
                e.Graphics.DrawLine(green, 32, 30, 32, 12);
                // Runs from the top of the left post to the top of the right post, with both
                // control points at y 28 pulling the curve downward.
                e.Graphics.DrawBezier(green, 7, 13, 13, 28, 26, 28, 32, 13);
                e.Graphics.DrawLine(green, 7, 30, 32, 30);
            }
        }
    }
}
