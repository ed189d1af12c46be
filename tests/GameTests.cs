/*
 * Drives a real Game window in two ways: through its own loop (Main or Run), with a background
 * task acting as the user, or by calling its protected handlers through reflection in the order
 * GameWindow.Run would. Start must come first so OnLoad and OnResize have run before any Update or
 * Render. Keys go to the X server, and screenshots come back as PNG bytes on a child process's
 * stdout. Private game state is read and written by field name, so renaming a field in Game breaks
 * these tests at run time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using Xunit;

namespace Test
{
    // Each test opens a real window on the X display that xvfb-run gives, one at a time. The game is
    // driven as GameWindow.Run drives it, keys go in through the X server with xdotool, and what it
    // shows is read from the window with ImageMagick's import.
    public class GameTests
    {
        /// <summary>
        /// Top y of each of the seven sample rows on the first frame; colors[i] is the text colour
        /// expected in row i, and colors[6] is also the colour of the fps line.
        /// </summary>
        private static readonly int[] rows = { 40, 120, 190, 270, 340, 400, 480 };
        private static readonly Color[] colors =
        {
            Color.FromArgb(26, 26, 26), Color.FromArgb(26, 26, 128), Color.FromArgb(128, 26, 26),
            Color.FromArgb(26, 128, 26), Color.FromArgb(77, 77, 26), Color.FromArgb(77, 26, 77),
            Color.FromArgb(26, 77, 77)
        };

        [Fact]
        public void MainOpensTheTitledWindowAndDrawsTheScene()
        {
            string name = null, geometry = null;
            Bitmap screen = null;
            // Main blocks in its loop on this thread while the look action runs on a worker; the
            // one-second sleep lets frames be drawn before the screenshot.
            RunToEscape(Game.Main, window =>
            {
                name = Text("xdotool", "getwindowname " + window);
                geometry = Text("xdotool", "getwindowgeometry " + window);
                Thread.Sleep(1000);
                screen = Screen(window);
            });

            Assert.Equal("OpenTK | Font rendering (advanced) 2: Fonts", name);
            Assert.Contains("Geometry: 1200x600", geometry);
            Assert.Equal(Color.FromArgb(255, 255, 255), screen.GetPixel(1, 1));
            Color bottom = screen.GetPixel(1, 598);
            // The bottom edge must be a grey within 2 of 230.
            Assert.True(bottom.R == bottom.G && bottom.G == bottom.B && Math.Abs(bottom.R - 230) <= 2, "bottom " + bottom);
            Color top = screen.GetPixel(600, 37), right = screen.GetPixel(1180, 585), left = screen.GetPixel(20, 585);
            // Each corner vertex must be dominated by one channel, more than 60 above both others:
            // red at the top, green at lower right, blue at lower left.
            Assert.True(top.R > top.G + 60 && top.R > top.B + 60, "top vertex " + top);
            Assert.True(right.G > right.R + 60 && right.G > right.B + 60, "lower right vertex " + right);
            Assert.True(left.B > left.R + 60 && left.B > left.G + 60, "lower left vertex " + left);
        }

        [Fact]
        public void KeysChangeTheScrollSpeedOnEachUpdateTheyAreHeld()
        {
            using (Game game = Start())
            {
                Hold(game, Key.Down, "Down", () => { Update(game); Update(game); });
                // Speeds are read only after the key is released, so they reflect just the updates
                // run inside Hold.
                Assert.Equal(19f, Get<float>(game, "scroll_speed"));
                Hold(game, Key.Up, "Up", () => Update(game));
                Assert.Equal(9f, Get<float>(game, "scroll_speed"));
                Hold(game, Key.Space, "space", () => Update(game));
                // An update with no key held must leave the speed at zero.
                Update(game);
                Assert.Equal(0f, Get<float>(game, "scroll_speed"));

                float stopped = Get<float>(game, "current_position");
                Render(game, 0.1);
                // At zero speed a 0.1 s frame must not move the rows.
                Assert.Equal(stopped, Get<float>(game, "current_position"));
            }
        }

        [Fact]
        public void ResizeMovesTheViewportStartAndWrapPositions()
        {
            using (Game game = Start())
            {
                game.ClientSize = new Size(800, 400);
                // The resize reaches the window through X, so events are pumped until the new
                // width shows up.
                Until(game, () => game.Width == 800);
                Call(game, "OnResize", EventArgs.Empty);

                int[] viewport = new int[4];
                GL.GetInteger(GetPName.Viewport, viewport);
                Assert.Equal(new[] { 0, 0, 800, 400 }, viewport);
                int height = Get<Font>(game, "printerFont11").Height;
                // Both positions depend on the font height; a height of 20 would give 420 and -40
                // for a 400-pixel window.
                Assert.Equal(400f + height, Get<float>(game, "initial_position"));
                Assert.Equal(-2f * height, Get<float>(game, "wraparound_position"));
            }
        }

        [Fact]
        public void EscapeEndsRunAndUnloadFreesTheFonts()
        {
            // Declared outside the using so Exists and the fonts can be checked after Dispose.
            Game game;
            using (game = new Game())
            {
                RunToEscape(() => game.Run(30.0, 0.0), window => { });
            }
            Assert.False(game.Exists);
            // A disposed GDI+ Font throws ArgumentException when its Height is read, which proves
            // unloading released it.
            Assert.Throws<ArgumentException>(() => Get<Font>(game, "printerFont72").Height);
        }

        [Fact]
        public void FirstFrameShowsTheFourteenSamplesAtTheirRows()
        {
            using (Game game = Start())
            {
                Render(game, 0.02);
                Bitmap screen = Screen(Window(game));
                for (int i = 0; i < rows.Length; i++)
                {
                    // Left samples are searched in a 400-pixel-wide band 24 high, right samples in
                    // the rest of the width with 36 rows, to allow for the larger text.
                    Rectangle left = Ink(screen, new Rectangle(0, rows[i], 400, 24), colors[i]);
                    Rectangle right = Ink(screen, new Rectangle(400, rows[i], 800, 36), colors[i]);
                    Assert.True(left.Left >= 10 && left.Left < 16 && left.Top < rows[i] + 8, "left " + i + " " + left);
                    // Right-hand text must end past x 1180, as right-aligned text does, and must
                    // start after x 420.
                    Assert.True(right.Right > 1180 && right.Left > 420 && right.Top < rows[i] + 12, "right " + i + " " + right);
                }
            }
        }

        [Fact]
        public void FpsLineAveragesAfterTenFramesAndStaysPutWhileRowsScroll()
        {
            using (Game game = Start())
            {
                // Eleven 0.02 s frames are 50 fps each, so the average settles at exactly 50.
                for (int i = 0; i < 11; i++)
                    Render(game, 0.02);
                Assert.Equal(50f, Get<float>(game, "avgFPS"), 2);
                Render(game, 0.04);
                // A 0.04 s frame is 25 fps and moves the average by one eleventh of the
                // difference: 50 - 25/11 ≈ 47.73.
                Assert.Equal(50f + (25f - 50f) / 11, Get<float>(game, "avgFPS"), 2);
                Rectangle fps = Ink(Screen(Window(game)), new Rectangle(400, 0, 800, 36), colors[6]);
                Assert.True(fps.Right > 1180 && fps.Left > 420, "fps " + fps);

                Set(game, "current_position", 200f);
                Set(game, "scroll_speed", 0f);
                Render(game, 0.04);
                Bitmap screen = Screen(Window(game));
                // The fps line keeps its top while the rows move, so it is drawn outside the
                // scrolled rows.
                Assert.Equal(fps.Top, Ink(screen, new Rectangle(400, 0, 800, 36), colors[6]).Top);
                Assert.True(Ink(screen, new Rectangle(400, 240, 800, 36), colors[0]).Right > 1180, "first row moved");
            }
        }

        [Fact]
        public void RowsWrapAtTheEdgeTheyMoveToward()
        {
            using (Game game = Start())
            {
                float initial = Get<float>(game, "initial_position");
                float wraparound = Get<float>(game, "wraparound_position");

                Set(game, "scroll_speed", 600f);
                Set(game, "current_position", wraparound + 10);
                // 600 × 0.05 moves the position 30 pixels: from wraparound + 10 it passes
                // wraparound and must reset to initial, so positive speed moves toward the
                // wraparound position.
                Render(game, 0.05);
                Assert.Equal(initial, Get<float>(game, "current_position"));

                Set(game, "scroll_speed", -600f);
                Set(game, "current_position", initial - 10);
                // With negative speed, initial - 10 plus 30 passes initial and must reset to
                // wraparound.
                Render(game, 0.05);
                Assert.Equal(wraparound, Get<float>(game, "current_position"));

                Set(game, "scroll_speed", 0f);
                Set(game, "current_position", initial + 50);
                Render(game, 0.05);
                // At zero speed a position beyond initial is left as is, so a wrap happens only
                // when the rows are moving.
                Assert.Equal(initial + 50, Get<float>(game, "current_position"));
            }
        }

        // OnLoad, then OnResize, on a shown window, as GameWindow.Run starts.
        private static Game Start()
        {
            var game = new Game();
            // The window is shown and its events are pumped so it is mapped before GL calls or
            // screenshots use it.
            game.Visible = true;
            game.ProcessEvents();
            Call(game, "OnLoad", EventArgs.Empty);
            Call(game, "OnResize", EventArgs.Empty);
            return game;
        }

        private static void Update(Game game)
        {
            // A fixed 1/30 s step, the same update rate passed to Run elsewhere.
            Call(game, "OnUpdateFrame", new FrameEventArgs(1.0 / 30));
        }

        private static void Render(Game game, double time)
        {
            Call(game, "OnRenderFrame", new FrameEventArgs(time));
            // Waits until every GL command has finished, so a screenshot taken next sees the
            // frame.
            GL.Finish();
        }

        // Presses the key in the focused window as a user does, runs the updates while it is held, then lets it go.
        private static void Hold(Game game, Key key, string keysym, Action updates)
        {
            // With --sync, the key goes down only after the window has focus; the key state then
            // arrives asynchronously, so Until polls for it.
            Text("xdotool", "windowfocus --sync " + Window(game) + " keydown " + keysym);
            Until(game, () => game.Keyboard[key]);
            updates();
            Text("xdotool", "keyup " + keysym);
            Until(game, () => !game.Keyboard[key]);
        }

        private static void Until(Game game, Func<bool> done)
        {
            // Gives up silently after about 2 s (100 tries, 20 ms apart); the assertions that
            // follow catch a timeout.
            for (int i = 0; i < 100 && !done(); i++)
            {
                game.ProcessEvents();
                Thread.Sleep(20);
            }
        }

        // Runs the program; once its window shows and look has seen it, Escape is held down in it
        // until the run ends.
        private static void RunToEscape(Action run, Action<string> look)
        {
            Task user = Task.Run(() =>
            {
                // Waits until any visible window with a non-empty name exists; run() has not
                // created one yet when the task starts.
                string window = Text("xdotool", "search --sync --onlyvisible --name .");
                try
                {
                    look(window);
                }
                finally
                {
                    // Sent even if look throws; without it run() would never return and the test
                    // would hang.
                    Text("xdotool", "windowfocus --sync " + window + " keydown Escape");
                }
            });
            run();
            user.Wait();
            // Releases Escape so the next test does not start with it still held.
            Text("xdotool", "keyup Escape");
        }

        private static string Window(Game game)
        {
            // On X11 this handle is the X window id that xdotool and import accept.
            return game.WindowInfo.Handle.ToString();
        }

        private static Bitmap Screen(string window)
        {
            // "png:-" makes import write PNG to stdout, and Output buffers it into a stream the
            // Bitmap can read.
            return new Bitmap(Output("import", "-window " + window + " png:-"));
        }

        // The smallest rectangle around the pixels of the area that are within 40 of the colour.
        private static Rectangle Ink(Bitmap screen, Rectangle area, Color color)
        {
            // Stays empty when no pixel matches, so callers then see 0 for Left, Right and Top.
            Rectangle ink = Rectangle.Empty;
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                {
                    Color c = screen.GetPixel(x, y);
                    if (Math.Abs(c.R - color.R) <= 40 && Math.Abs(c.G - color.G) <= 40 && Math.Abs(c.B - color.B) <= 40)
                        ink = ink.IsEmpty ? new Rectangle(x, y, 1, 1) : Rectangle.Union(ink, new Rectangle(x, y, 1, 1));
                }
            return ink;
        }

        private static MemoryStream Output(string command, string arguments)
        {
            var info = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                var output = new MemoryStream();
                // Stdout is fully read before WaitForExit, so a large PNG cannot fill the pipe and
                // stall the child.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                // Rewound so readers start at the first byte.
                output.Position = 0;
                return output;
            }
        }

        private static string Text(string command, string arguments)
        {
            // Trim drops the trailing newline that xdotool prints.
            return new StreamReader(Output(command, arguments)).ReadToEnd().Trim();
        }

        private static FieldInfo Field(string name)
        {
            // Returns null for an unknown name, and Get or Set then throws NullReferenceException.
            return typeof(Game).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private static T Get<T>(Game game, string name)
        {
            // The unboxing cast needs T to match the field type exactly, for example float and not
            // double.
            return (T)Field(name).GetValue(game);
        }

        private static void Set(Game game, string name, object value)
        {
            Field(name).SetValue(game, value);
        }

        private static void Call(Game game, string handler, EventArgs e)
        {
            // Exceptions thrown by the handler arrive wrapped in TargetInvocationException.
            typeof(Game).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, new object[] { e });
        }
    }
}
