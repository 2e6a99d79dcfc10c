using System.Drawing;
using System.Windows.Forms;
namespace Ponte { sealed class Card : Panel { public Card() { DoubleBuffered = true; BackColor = Color.White; } protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (Pen pen = new Pen(Color.FromArgb(222,230,226))) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); } } }
