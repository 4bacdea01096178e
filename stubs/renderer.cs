// Stand-in for the GPU renderer (the user of src/mesh.cs), which is not rebuilt here. It draws each
// figure as a filled disc, far figures first; rotation, A, Tint and swoop are left to the real one.
using System;
using System.Drawing;
using System.Linq;

namespace WinterSaver {
    internal class Renderer {
        public static Color Rgb(float[] c, int at) { return Color.FromArgb((int)(255 * c[at]), (int)(255 * c[at + 1]), (int)(255 * c[at + 2])); }

        // The camera sits at z = CAM_D looking down -z; at z = 0 the screen spans y from -1 to 1.
        public void Draw(Graphics g, Size size, Choreo ch, Pose[] poses, int n, float[] pal) {
            float half = size.Height / 2f;
            foreach (int i in Enumerable.Range(0, n).OrderBy(i => poses[i].P.Z)) {
                Pose p = poses[i];
                float k = Choreo.CAM_D / (Choreo.CAM_D - p.P.Z) * half, r = p.S * ch.KindSize(ch.Kind[i]) * k;
                float x = size.Width / 2f + p.P.X * k, y = half - p.P.Y * k;
                // Glow takes the disc from the palette's first colour toward its second.
                float gl = Math.Max(0f, Math.Min(1f, p.Glow));
                var c = new float[3];
                for (int j = 0; j < 3; j++) c[j] = pal[j] + (pal[3 + j] - pal[j]) * gl;
                using (var br = new SolidBrush(Rgb(c, 0)))
                    g.FillEllipse(br, x - r, y - r, 2 * r, 2 * r);
            }
        }
    }
}
