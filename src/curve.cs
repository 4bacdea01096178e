using System;

namespace WinterSaver {
    /// <summary>
    /// A closed Catmull-Rom spline through (x, y) pairs, scaled and set at depth z.
    /// </summary>
    internal class Curve {
        readonly V3[] pts;

        public Curve(float[] xy, float scale, float z) {
            pts = new V3[xy.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale, z);
        }

        // u counts turns round the curve, so any real u wraps to the same place.
        public V3 At(float u) {
            int n = pts.Length;
            float f = (u - (float)Math.Floor(u)) * n; int i = (int)f; float s = f - i;
            V3 p0 = pts[(i + n - 1) % n], p1 = pts[i % n], p2 = pts[(i + 1) % n], p3 = pts[(i + 2) % n];
            return (p1 * 2f + (p2 - p0) * s + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * (s * s) + (p1 * 3f - p0 - p2 * 3f + p3) * (s * s * s)) * 0.5f;
        }
    }
}
