/*
 * Draws map line styles and rotated labels with GDI+. Each line style is a static method that
 * matches the DrawLine delegate, so callers can pick a style per object type and invoke it with a
 * colour and screen points. Most styles create and dispose their own pens on each call.
 * DrawSimpleLine and DrawString reuse static pen, format and state fields, so concurrent calls
 * would share them.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MapViewer
{
    public static class Roads
    {
        public delegate void DrawLine(Graphics gr, Color color, Point[] points);

        private static readonly Pen penSimpleLine = new Pen(System.Drawing.Color.Black);

        private static readonly StringFormat sf = new StringFormat();

        /// <summary>
        /// Holds the graphics state saved by the current DrawString call until that call restores
        /// it.
        /// </summary>
        private static GraphicsState gs;

        public static void DrawString(Graphics g, string s, int x, int y, int angle, SolidBrush brush, Font font)
        {
            if (font == null) return;

            gs = g.Save();
            g.TranslateTransform(x, y);

            // Rounds the angle to the nearest multiple of 5, away from zero when the remainder is
            // 3 or 4. For example, 13 gives 15, 12 gives 10 and -13 gives -15.
            if ((System.Math.Abs(angle)%5) > 2)
            {
                if (angle > 0)
                    angle = angle/5 + 1;
                else
                    angle = angle/5 -1;
                angle = 5*angle;
            }
            else
            {
                angle /= 5;
                angle = 5*angle;

            }
            g.RotateTransform(angle);
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            // A white copy offset by one pixel is drawn first as a halo, then the coloured text on
            // top. Both are centred on the rotated origin.
            g.DrawString(s, font, Brushes.White, 1, -6, sf);
            g.DrawString(s, font, brush, 0, -7, sf); 
            g.Restore(gs);
        }

        /// <summary>
        /// An empty renderer for objects that should not be drawn.
        /// </summary>
        public static void DrawNone(Graphics gr, Color color, Point[] points)
        {
        }

        public static void DrawSimpleLine(Graphics gr, Color color, Point[] points)
        {
            // The shared pen is recoloured on every call and keeps that colour until the next
            // call.
            penSimpleLine.Color = color;
            gr.DrawLines(penSimpleLine, points);
        }

        public static void DrawRoad(Graphics gr, Color color, Point[] points)
        {
            float[] pattern = new float[4] { 0.0f, 0.2f, 0.8f, 1.0f };
            
            Pen penBlack = new Pen(Brushes.Black, 3);
            Pen penGray = new Pen(Brushes.Gray, 3);

            // The compound array keeps only the outer 20% bands of the 3 px pen. Drawn over the
            // gray line, this gives black edges around a gray core.
            penBlack.CompoundArray = pattern;
            gr.DrawLines(penGray, points);
            gr.DrawLines(penBlack, points);
            penGray.Dispose();
            penBlack.Dispose();
        }

        public static void DrawMajorHightWay(Graphics gr, Color color, Point[] points)
        {
            float[] pattern = new float[4] { 0.0f, 0.2f, 0.8f, 1.0f };

            Pen penBlack = new Pen(Brushes.Black, 3);
            Pen penRed = new Pen(System.Drawing.Color.FromArgb(196, 100, 66), 3);

            penBlack.CompoundArray = pattern;
            gr.DrawLines(penRed, points);
            gr.DrawLines(penBlack, points);
            penRed.Dispose();
            penBlack.Dispose();
        }

        public static void DrawPrincipalHighWay(Graphics gr, Color color, Point[] points)
        {
            Pen penBlack = new Pen(System.Drawing.Color.FromArgb(100, 50, 50), 2);
            gr.DrawLines(penBlack, points);
            penBlack.Dispose();
        }

        public static void DrawRailRoad(Graphics gr, Color color, Point[] points)
        {
            float[] pattern = new float[4] { 0.0f, 0.2f, 0.8f, 1.0f };
            float[] dash = { 3, 3};
            Pen penDashed = new Pen(Brushes.Black, 2);
            Pen penBlack = new Pen(Brushes.Black, 3);
            Pen penWhite = new Pen(Brushes.White, 3);

            penBlack.CompoundArray = pattern;
            penDashed.DashStyle = DashStyle.Custom;
            penDashed.DashPattern = dash;
            // The white base is drawn first, then the dashed centre, then the black edge bands, so
            // each later stroke paints over the earlier ones.
            gr.DrawLines(penWhite, points);
            gr.DrawLines(penDashed, points);
            gr.DrawLines(penBlack, points);
            penWhite.Dispose();
            penDashed.Dispose();
            penBlack.Dispose();
        }

        public static void DrawElevation(Graphics gr, Color color, Point[] points)
        {
            // The dash lengths scale with the pen width. With width 1 this gives 5 px dashes and 5
            // px gaps in the caller's colour.
            float[] dash = { 5, 5 };
            Pen penDashed = new Pen(color, 1);

            penDashed.DashStyle = DashStyle.Custom;
            penDashed.DashPattern = dash;
            gr.DrawLines(penDashed, points);
            penDashed.Dispose();
        }
    }
}
