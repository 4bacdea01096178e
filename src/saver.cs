/*
 * Runs the saver: Main opens a borderless window over the primary screen, and its 33 ms timer
 * drives every frame. Each tick takes the stopwatch's elapsed seconds and refreshes the
 * choreography's aspect from the client size. It then takes the poses, their count and the
 * palette, sets the background from palette entries 6 to 8, and invalidates so the next OnPaint
 * draws. A key press or a mouse click closes the window, and disposing it disposes the timer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WinterSaver {
    internal static class Program {
        [STAThread]
        static void Main() { Application.Run(new Saver(new Settings())); }
    }

    /// <summary>
    /// The full-screen saver window: it evaluates the choreography on a timer and hands each frame
    /// to the renderer. A key press or a mouse click closes it.
    /// </summary>
    internal class Saver : Form {
        readonly Choreo choreo;
        readonly Renderer renderer = new Renderer();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Timer timer = new Timer { Interval = 33 };
        Pose[] poses = new Pose[0];
        /// <summary>
        /// Null until the first tick, so OnPaint skips drawing before any frame exists.
        /// </summary>
        float[] pal;
        internal int Count;

        public Saver(Settings st) {
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds; DoubleBuffered = true;
            choreo = new Choreo(Width / (float)Height, st);
            timer.Tick += (s, e) => Frame();
            timer.Start();
            KeyDown += (s, e) => Close();
            MouseClick += (s, e) => Close();
        }

        void Frame() {
            double t = clock.Elapsed.TotalSeconds;
            choreo.Aspect = ClientSize.Width / (float)ClientSize.Height;
            float swoop;
            Count = choreo.Evaluate(t, out poses, out swoop);
            pal = choreo.Palette(t);
            BackColor = Renderer.Rgb(pal, 6);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (pal != null) renderer.Draw(e.Graphics, ClientSize, choreo, poses, Count, pal);
        }

        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
}
