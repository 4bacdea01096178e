using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WinterSaver {
    public class SaverTests {
        // The real window, under Xvfb: its timer evaluates and draws figures, and a key closes it.
        [Fact]
        public void WindowDrawsFiguresAndClosesOnKey() {
            Saver form = null;
            var ui = new Thread(() => { form = new Saver(new Settings()); Application.Run(form); });
            ui.IsBackground = true; ui.SetApartmentState(ApartmentState.STA); ui.Start();
            int count = 0, lit = 0;
            for (int i = 0; i < 100 && count == 0; i++) {
                Thread.Sleep(100);
                if (form != null && form.IsHandleCreated) form.Invoke((MethodInvoker)(() => count = form.Count));
            }
            Assert.True(count > 0);
            // A few frames later the screen shows discs on the palette's background.
            Thread.Sleep(300);
            form.Invoke((MethodInvoker)(() => {
                using (var bmp = new Bitmap(form.Width, form.Height)) {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(form.Location, Point.Empty, form.Size);
                    for (int x = 0; x < bmp.Width; x += 5) for (int y = 0; y < bmp.Height; y += 5) if (bmp.GetPixel(x, y).ToArgb() != form.BackColor.ToArgb()) lit++;
                }
            }));
            Assert.True(lit > 0);
            // A real key press through the X server, as a user's would come.
            Process.Start("xdotool", "key x").WaitForExit();
            Assert.True(ui.Join(5000));
        }
    }
}
