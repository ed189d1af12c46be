/*
 * Opens an OpenTK window that paints a shaded background quad and a coloured triangle, then draws
 * a two-line sample string in seven font families at two sizes, scrolling vertically, with a fixed
 * FPS readout. OnLoad creates the fonts, counts the sample's lines and sets the starting scroll
 * state. OnResize sets the viewport and the scroll start and wrap positions from the window
 * height. OnUpdateFrame turns key presses into scroll speed. OnRenderFrame moves the text by speed
 * times elapsed time, wraps it, and draws everything, and OnUnload releases the fonts and the
 * printer.
 */
using System;
using System.Drawing;

using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using OpenTK.Graphics;

namespace Test
{
    public class Game : GameWindow
    {
        /// <summary>
        /// Point sizes shared by every family: size1 is used for the narrow left column and size2
        /// for the wide right column.
        /// </summary>
        private float size1 = 9.0f;
        private float size2 = 23.0f;
        private Font printerFont11;
        private Font printerFont12;

        private Font printerFont21;
        private Font printerFont22;

        private Font printerFont31;
        private Font printerFont32;

        private Font printerFont41;
        private Font printerFont42;

        private Font printerFont51;
        private Font printerFont52;

        private Font printerFont61;
        private Font printerFont62;

        private Font printerFont71;
        private Font printerFont72;

        private TextPrinter text = new TextPrinter();
        /// <summary>
        /// Contains one '\n', so OnLoad sets lines to 1 and the block is two rows tall.
        /// </summary>
        private string poem = "Hello out there!!!... Are you feeling fine?\n0123456789 $£€&";
        /// <summary>
        /// Number of newlines in poem, so the text has lines + 1 rows.
        /// </summary>
        private int lines;

        /// <summary>
        /// Pixels per second; negative moves the text down the screen, positive moves it up, zero
        /// stops it.
        /// </summary>
        private float scroll_speed;
        /// <summary>
        /// Y offset just below the bottom edge, set in OnResize as Height plus one small-font row.
        /// </summary>
        private float initial_position;
        /// <summary>
        /// Y offset where the text sits fully above the top edge: -(lines + 1) rows of the small
        /// font.
        /// </summary>
        private float wraparound_position;
        private float current_position;
        
        /// <summary>
        /// Running mean of frame rate, fed by avgCNT, the number of frames seen so far.
        /// </summary>
        private float avgFPS;
        private float avgCNT = 0;

        public Game()
            : base(1200, 600)
        { }

        protected override void OnLoad(EventArgs e)
        {
            printerFont11 = new Font("Droid Serif", size1, FontStyle.Bold);
            printerFont12 = new Font("Droid Serif", size2, FontStyle.Bold);

            printerFont21 = new Font("DejaVu Serif", size1);
            printerFont22 = new Font("DejaVu Serif", size2);

            printerFont31 = new Font("Open Sans", size1);
            printerFont32 = new Font("Open Sans", size2);

            printerFont41 = new Font("Tinos", size1, FontStyle.Bold);
            printerFont42 = new Font("Tinos", size2, FontStyle.Bold);

            printerFont51 = new Font("Anonymous Pro", size1);
            printerFont52 = new Font("Anonymous Pro", size2);

            printerFont61 = new Font("Luxi Sans", size1, FontStyle.Bold);
            printerFont62 = new Font("Luxi Sans", size2, FontStyle.Bold);

            printerFont71 = new Font("Ubuntu Mono", size1, FontStyle.Bold);
            printerFont72 = new Font("Ubuntu Mono", size2, FontStyle.Bold);

            GL.ClearColor(Color.MidnightBlue);

            // Copies whatever initial_position holds at this point; OnResize later derives it from
            // Height.
            current_position = initial_position;
            // Starts with a slow downward drift of 1 pixel per second.
            scroll_speed = -1f;

            foreach (var c in poem)
                if (c == '\n')
                    lines++;
            // Example: with 1 newline and a small-font height of 15, the wrap point is -2 * 15 =
            // -30.
            wraparound_position = -(lines + 1) * printerFont11.Height;
        }

        protected override void OnUnload(EventArgs e)
        {
            if (printerFont11 != null) printerFont11.Dispose();
            if (printerFont12 != null) printerFont12.Dispose();

            if (printerFont21 != null) printerFont21.Dispose();
            if (printerFont22 != null) printerFont22.Dispose();

            if (printerFont31 != null) printerFont31.Dispose();
            if (printerFont32 != null) printerFont32.Dispose();

            if (printerFont41 != null) printerFont41.Dispose();
            if (printerFont42 != null) printerFont42.Dispose();

            if (printerFont51 != null) printerFont51.Dispose();
            if (printerFont52 != null) printerFont52.Dispose();

            if (printerFont61 != null) printerFont61.Dispose();
            if (printerFont62 != null) printerFont62.Dispose();

            if (printerFont71 != null) printerFont71.Dispose();
            if (printerFont72 != null) printerFont72.Dispose();

            text.Dispose();
        }

        protected override void OnResize(EventArgs e)
        {
            GL.Viewport(0, 0, Width, Height);

            // Both scroll bounds depend on printerFont11, so OnLoad must have created it before
            // this runs.
            initial_position = Height + printerFont11.Height;
            wraparound_position = -(lines + 1) * printerFont11.Height;
        }

        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            // Keys are polled once per update tick, and the game runs 30 ticks per second, so
            // holding Down for one second adds about 300 to the speed.
            if (Keyboard[Key.Space]) scroll_speed = 0;
            if (Keyboard[Key.Down]) scroll_speed += 10;
            if (Keyboard[Key.Up]) scroll_speed -= 10;
            if (Keyboard[Key.Escape]) Exit();
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            GL.Clear(ClearBufferMask.ColorBufferBit);

            // Example: at speed -1 and e.Time 0.5, the position grows by 0.5, which moves the text
            // downward.
            current_position -= scroll_speed * (float)e.Time;
            // A block moving down that passes below the bottom re-enters from above the top, and a
            // block moving up that passes above the top re-enters from below the bottom, so it
            // loops in either direction.
            if (scroll_speed < 0 && current_position > initial_position)
                current_position = wraparound_position;
            else if (scroll_speed > 0 && current_position < wraparound_position)
                current_position = initial_position;

            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadIdentity();
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadIdentity();
            // Top-left origin with y growing downward, in pixels; it is multiplied onto the
            // modelview matrix while the projection stays identity.
            GL.Ortho(0, Width, Height, 0, -1, 1);
            GL.Viewport(0, 0, Width, Height);

            GL.Begin(PrimitiveType.Quads);
            // Only the top-left corner is pure white, so the background shades slightly toward
            // light grey.
            GL.Color3(1.0f, 1.0f, 1.0f);
            GL.Vertex2(0, 0);
            GL.Color3(0.9f, 0.9f, 0.9f);
            GL.Vertex2(0, Height);
            GL.Color3(0.9f, 0.9f, 0.9f);
            GL.Vertex2(Width, Height);
            GL.Color3(0.9f, 0.9f, 0.9f);
            GL.Vertex2(Width, 0);
            GL.End();

            GL.Begin(PrimitiveType.Triangles);
            GL.Color3(Color.FromArgb(255, 255, 128, 128));
            GL.Vertex3(Width / 2, 10, 0);
            GL.Color3(Color.FromArgb(255, 128, 255, 128));
            GL.Vertex3(Width - 10, Height - 10, 0);
            GL.Color3(Color.FromArgb(255, 128, 128, 255));
            GL.Vertex3(10, Height - 10, 0);
            GL.End();

            float curFPS = (float)(1.0 / e.Time);

            // The first eleven frames (avgCNT 0 to 10) just take the current rate, which keeps the
            // early averages from swinging wildly.
            if (avgCNT <= 10)
                avgFPS = curFPS;
            else {
                // Incremental mean: with avgCNT 11, avgFPS 60 and curFPS 50, the average becomes
                // 60 - 10/11, about 59.09.
                avgFPS += ((curFPS - avgFPS) / avgCNT);
            }
            avgCNT++;

            // Printed before the translation, so it stays fixed at the top; the string changes
            // every frame, so it uses NoCache.
            text.Print("FPS average: " + avgFPS.ToString("F2") + " - FPS current: " + curFPS.ToString("F2"), printerFont72, Color.FromArgb(255, 26, 77, 77), new RectangleF(400, 0, Width - 400, 0), TextPrinterOptions.NoCache, TextAlignment.Far);

            // Shifts every later print by the scroll offset.
            GL.Translate(0.0f, current_position, 0.0f);

            // Each family gets a small copy in a 400-pixel-wide column at x 10 and a large copy
            // aligned to the far side of the area from x 400 to the right edge, at the same y.
            text.Print(poem + " (Droid Serif)", printerFont11, Color.FromArgb(255, 26, 26, 26), new RectangleF(10, 40, 400, 0));
            text.Print(poem + " (Droid Serif)", printerFont12, Color.FromArgb(255, 26, 26, 26), new RectangleF(400, 40, Width - 400, 0), TextPrinterOptions.Default, TextAlignment.Far);

            text.Print(poem + " (DejaVu Serif)", printerFont21, Color.FromArgb(255, 26, 26, 128), new RectangleF(10, 120, 400, 0));
            text.Print(poem + " (DejaVu Serif)", printerFont22, Color.FromArgb(255, 26, 26, 128), new RectangleF(400, 120, Width - 400, 0), TextPrinterOptions.Default, TextAlignment.Far);

            text.Print(poem + " (Open Sans)", printerFont31, Color.FromArgb(255, 128, 26, 26), new RectangleF(10, 190, 400, 0));
            text.Print(poem + " (Open Sans)", printerFont32, Color.FromArgb(255, 128, 26, 26), new RectangleF(400, 190, Width - 400, 0), TextPrinterOptions.Default, TextAlignment.Far);

            text.Print(poem + " (Tinos)", printerFont41, Color.FromArgb(255, 26, 128, 26), new RectangleF(10, 270, 400, 0));
            text.Print(poem + " (Tinos)", printerFont42, Color.FromArgb(255, 26, 128, 26), new RectangleF(400, 270, Width - 400, 0), TextPrinterOptions.Default, TextAlignment.Far);

            text.Print(poem + " (Anonymous Pro)", printerFont51, Color.FromArgb(255, 77, 77, 26), new RectangleF(10, 340, 400, 0));
            text.Print(poem + " (Anonymous Pro)", printerFont52, Color.FromArgb(255, 77, 77, 26), new RectangleF(400, 340, Width - 400, 0), TextPrinterOptions.Default, TextAlignment.Far);

            text.Print(poem + " (Luxi Sans)", printerFont61, Color.FromArgb(255, 77, 26, 77), new RectangleF(10, 400, 400, 0));
            text.Print(poem + " (Luxi Sans)", printerFont62, Color.FromArgb(255, 77, 26, 77), new RectangleF(400, 400, Width - 400, 0), TextPrinterOptions.Default, TextAlignment.Far);

            text.Print(poem + " (Ubuntu Mono)", printerFont71, Color.FromArgb(255, 26, 77, 77), new RectangleF(10, 480, 400, 0));
            text.Print(poem + " (Ubuntu Mono)", printerFont72, Color.FromArgb(255, 26, 77, 77), new RectangleF(400, 480, Width - 400, 0), TextPrinterOptions.Default, TextAlignment.Far);

            GL.MatrixMode(MatrixMode.Modelview);
            GL.MatrixMode(MatrixMode.Projection);

            SwapBuffers();
        }

        [STAThread]
        public static void Main()
        {
            using (Game game = new Game())
            {
                game.Title = String.Format("OpenTK | {0} {1}: {2}", "Font rendering (advanced)", 2, "Fonts");
                // Updates run at 30 per second, and a render rate of 0 lets OpenTK draw frames as
                // fast as it can.
                game.Run(30.0, 0.0);
            }
        }
    }
}
