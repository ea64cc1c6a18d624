/*
 * Draws a round status indicator whose color follows a three-state value. Setting On repaints at
 * once. Null is grey, true is green and false is red.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace E36Scan
{
    /// <summary>Round status lamp: green = on, red = off, grey = unknown.</summary>
    public sealed class Lamp : Control
    {
        private bool? _on;
        /// <summary>
        /// Invalidate makes every assignment repaint the lamp, even when the value is unchanged.
        /// </summary>
        public bool? On { get { return _on; } set { _on = value; Invalidate(); } }

        public Lamp()
        {
            DoubleBuffered = true;
            Size = new Size(22, 22);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Color c = !_on.HasValue ? Color.Silver : (_on.Value ? Color.FromArgb(40, 190, 60) : Color.FromArgb(220, 40, 40));
            // The diameter follows the smaller side minus 3, so the default 22×22 gives a 19 px
            // circle drawn at offset 1, leaving room for the outline pen.
            int d = Math.Min(Width, Height) - 3;
            using (SolidBrush b = new SolidBrush(c)) e.Graphics.FillEllipse(b, 1, 1, d, d);
            using (Pen p = new Pen(Color.FromArgb(90, 0, 0, 0))) e.Graphics.DrawEllipse(p, 1, 1, d, d);
        }
    }
}
