/*
 * Produces every figure's pose for any moment of a looping show of three scenes: slopes, rink and
 * quilt. Timeline turns absolute time into a scene index, a local time and a blend weight that
 * rises over the last TRANS seconds of each scene. Evaluate fills buffer a with the current scene
 * and, while blending, fills b with the next scene, then merges b into a per figure with staggered
 * timing. Finish then layers Spin and per-kind motion on top. Kind, a and b grow together through
 * Ensure, which every scene calls before it writes.
 */
using System;

namespace WinterSaver {
    internal class Choreo {
        public const float CAM_D = 3f;
        /// <summary>
        /// KWEIGHT and KSIZE each hold KINDS entries. The weights sum to 1.00, so PickKind covers
        /// the whole range of Hash.
        /// </summary>
        public const int KINDS = 10;
        /// <summary>
        /// Length in seconds of the cross-fade at the end of each scene. Evaluate also uses it to
        /// keep the quilt's local clock continuous.
        /// </summary>
        const float TRANS = 4.5f;
        /// <summary>
        /// Period of Beat. Three pulses repeat every BAR seconds.
        /// </summary>
        public const float BAR = 1.6f;

        /// <summary>
        /// Public and read on every scene call, so a changed Aspect takes effect at the next
        /// Evaluate.
        /// </summary>
        public float Aspect;
        readonly float dens;
        readonly float sceneLen;

        static readonly float[] KWEIGHT = {0.10f, 0.11f, 0.09f, 0.12f, 0.09f, 0.10f, 0.11f, 0.10f, 0.10f, 0.08f};
        static readonly float[] KSIZE = {1.15f, 0.80f, 1.00f, 0.75f, 0.80f, 0.65f, 0.75f, 0.60f, 0.70f, 0.75f};

        /// <summary>
        /// a holds the current scene's poses and, once merged, the output. b holds the incoming
        /// scene's poses only during a blend.
        /// </summary>
        Pose[] a = new Pose[0];
        Pose[] b = new Pose[0];
        /// <summary>
        /// Indexed in step with a and b. An entry depends only on its index, so growing the arrays
        /// never changes existing kinds.
        /// </summary>
        public int[] Kind = new int[0];

        public Choreo(float aspect, Settings st) {
            Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;
            // BuildCurves is static and returns early once mittenShape exists, so every instance
            // shares one curve.
            BuildCurves();
        }

        // ---------- helpers ----------
        static float Hash(int i, int salt) { double v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453; return (float)(v - Math.Floor(v)); }
        /// <summary>
        /// Smoothstep on a clamped input. For example, 0.25 gives 0.0625 × 2.5 = 0.156, and 0.5
        /// gives 0.5.
        /// </summary>
        static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3f - 2f * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Remainder that is never negative. For example, Mod(-0.5, 1.6) = 1.1, which lets negative
        /// delayed times feed Beat.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }
        /// <summary>
        /// Sums three pulses per bar at offsets 0, 0.4 and 0.8, weighted 1, 0.55 and 0.35. Each
        /// pulse rises over 0.04 and decays with time constant 0.22. A pulse's tail is cut when u
        /// wraps, but by then exp(-1.6/0.22) has made it negligible.
        /// </summary>
        public static float Beat(float t) {
            float u = Mod(t, BAR);
            Func<float,float> env = x => x < 0 ? 0 : Smooth(x / 0.04f) * (float)Math.Exp(-x / 0.22f);
            return env(u) + 0.55f * env(u - 0.4f) + 0.35f * env(u - 0.8f);
        }

        /// <summary>
        /// Walks the cumulative weights. For h = 0.25 the totals are 0.10, 0.21 and 0.30, so the
        /// result is kind 2. Returning 9 covers h landing at or above a sum that rounds just below
        /// 1.
        /// </summary>
        static int PickKind(float h) {
            float acc = 0;
            for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; }
            return 9;
        }
        /// <summary>
        /// Facing (1, 2, 6) and FrontOn (0, 3, 4) are disjoint. Kinds 5, 7, 8 and 9 fall in neither
        /// set.
        /// </summary>
        static bool Facing(int k) { return k == 1 || k == 2 || k == 6; }
        static bool FrontOn(int k) { return k == 0 || k == 3 || k == 4; }

        /// <summary>
        /// Grows capacity to at least n, doubling where that is larger, and keeps existing poses.
        /// New Kind slots get hashed kinds. Kind[0] is forced to 0 on every growth, which Finish
        /// relies on.
        /// </summary>
        void Ensure(int n) {
            if (a.Length >= n) return;
            int newLen = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, newLen); Array.Resize(ref b, newLen);
            int oldLen = Kind.Length;
            Array.Resize(ref Kind, newLen);
            for (int i = oldLen; i < newLen; i++) Kind[i] = PickKind(Hash(i, 1));
            Kind[0] = 0;
        }

        public void Timeline(double t, out int scene, out float local, out float blend) {
            // The double modulo keeps scene in 0..2 even for negative t.
            double frac = t / sceneLen; scene = ((int)Math.Floor(frac) % 3 + 3) % 3;
            local = (float)(t - Math.Floor(frac) * sceneLen);
            // For example, with sceneLen 30 and t = 87: scene 2, local 27, 27 > 25.5, so blend =
            // Smooth(1.5/4.5) ≈ 0.259. If t were 100 it would be scene 0, local 10, blend 0.
            blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
        }

        public float[] Palette(double t) {
            int sc; float lt, bl; Timeline(t, out sc, out lt, out bl);
            var P = new float[][]{
                new[]{0.45f,0.75f,1.00f, 1.00f,0.55f,0.35f, 0.012f,0.020f,0.05f},
                new[]{0.75f,0.85f,1.00f, 0.95f,0.15f,0.20f, 0.010f,0.014f,0.04f},
                new[]{0.55f,0.50f,1.00f, 1.00f,0.75f,0.40f, 0.016f,0.012f,0.045f}
            };
            // Each scene owns one row of nine values. During a transition the row moves linearly
            // toward the next scene's row by the same blend that Evaluate uses.
            float[] p0 = P[sc], p1 = P[(sc + 1) % 3]; var res = new float[9];
            for (int i = 0; i < 9; i++) res[i] = p0[i] + (p1[i] - p0[i]) * bl;
            return res;
        }

        static void BuildCurves() {
            // The null check makes this a one-time build. Loop reads mittenShape, so the
            // constructor must have run before any quilt scene.
            if (mittenShape != null) return;
            mittenShape = new Curve(new float[]{
                -0.3f, -0.95f, 0.6f, -0.95f, 0.63f, 0.05f, 0.61f, 0.55f, 0.45f, 0.85f, 0.15f, 0.95f, -0.1f, 0.85f,
                -0.25f, 0.5f, -0.27f, 0.36f, -0.43f, 0.52f, -0.59f, 0.5f, -0.65f, 0.36f, -0.51f, 0.12f, -0.3f, -0.02f
            }, 0.95f, 0f);
        }

        static bool InEllipse(float x, float y, float cx, float cy, float rx, float ry) {
            float dx = (x - cx) / rx, dy = (y - cy) / ry;
            // Strict inequality, so points exactly on the rim count as outside.
            return dx * dx + dy * dy < 1f;
        }
        // 0 outside the snowman, 1 body, 2 top of the head
        static int SnowmanCell(V3 g) {
            // The head ellipse is tested first, so where it overlaps the middle one the point
            // counts as head. Only the head's part above y = 0.78 returns 2.
            if (InEllipse(g.X, g.Y, 0f, 0.66f, 0.36f, 0.3f)) return g.Y > 0.78f ? 2 : 1;
            if (InEllipse(g.X, g.Y, 0f, 0.1f, 0.55f, 0.34f)) return 1;
            if (InEllipse(g.X, g.Y, 0f, -0.58f, 0.74f, 0.42f)) return 1;
            return 0;
        }

        public static V3 Rot(Q q, V3 v) {
            // Treats q.X, q.Y, q.Z as a vector u and q.W as a scalar, then computes v + W·t + u×t
            // with t = 2(u×v).
            V3 u = new V3(q.X, q.Y, q.Z); V3 t = V3.Cross(u, v) * 2f; return v + t * q.W + V3.Cross(u, t);
        }
        static Q Spin(int i, float t) {
            // Three small sinusoidal tilts, with hashed rates and index-based phases so neighbours
            // drift out of step.
            Q s = Q.Axis(new V3(0f, 1f, 0f), 0.32f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1f, 0f, 0f), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0f, 0f, 1f), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            // Time is split into epochs of 9 to 17 s per figure, offset by a hashed start. In
            // about 30% of epochs a full turn about Y plays at the epoch's start.
            float dur = 9f + 8f * Hash(i, 26);
            float loc = t / dur + Hash(i, 27) * 7f;
            int epoch = (int)Math.Floor(loc);
            float ph = loc - epoch;
            // Mixing epoch and i gives each epoch its own draws for chance, length and direction.
            int sd = epoch * 7919 + i * 31;
            float len = (3f + 1.5f * Hash(sd, 28)) / dur;
            if (Hash(sd, 29) < 0.3f && ph < len) {
                // Eases from 0 to 1 over len. The turn therefore ends exactly one full revolution
                // away and leaves no jump when the window closes.
                float sw = 0.5f - 0.5f * Cos(Math.PI * ph / len);
                s = s * Q.Axis(new V3(0f, 1f, 0f), sw * (float)(2 * Math.PI) * (Hash(sd, 34) < 0.5f ? -1f : 1f));
            }
            return s;
        }

        // ---------- scenes ----------
        int SceneSlopes(bool toB, float t) {
            // Lays figures on lanes tilted by dir: W lanes across the slope and D slots along it.
            // Each lane drifts along u and wraps at the span's edge.
            float aspect = Aspect; const float dir = -0.30f;
            var u = new V3(Cos(dir), Sin(dir), 0); var uW = new V3(-Sin(dir), Cos(dir), 0);
            float SE = 0.27f * dens, ST = 0.34f * dens;
            float uSpan = 2f * aspect + 1.2f, wSpan = 2f + 2f * aspect * Math.Abs(Sin(dir)) + 0.4f;
            // For example, with aspect 1.6 and dens 1: uSpan 4.4, wSpan ≈ 3.35, W = 13 + 1 = 14, D
            // = 13, n = 182. A smaller dens gives more, smaller figures.
            int W = (int)Math.Ceiling(wSpan / SE) + 1, D = (int)Math.Ceiling(uSpan / ST), n = W * D;
            Ensure(n);
            Pose[] arr = toB ? b : a;
            var dv = new V3(0.65f * aspect * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0);
            const float po = (float)(2 * Math.PI / 15.0);
            // phase has derivative 1 + 0.9(1 − cos(po·t)), which ranges from 1 to 2.8. Drift
            // therefore surges every 15 s but never reverses, and dUp peaks at the same moments.
            float phase = t + 0.9f * (t - Sin(po * t) / po);
            float dUp = 0.5f - 0.5f * Cos(po * t);
            for (int i = 0; i < W; i++) {
                float w = -wSpan / 2 + i * SE;
                float speed = 0.11f + 0.05f * Hash(i, 3);
                float spacing = uSpan / D;
                float bow = 0.12f * Sin(i * 2.1) - 0.04f;
                for (int j = 0; j < D; j++) {
                    int ii = i * D + j;
                    int kind = Kind[ii];
                    // The hashed lane offset staggers lanes. Mod keeps ux within [−uSpan/2,
                    // uSpan/2).
                    float ux = Mod(j * spacing + phase * speed + Hash(i, 5) * uSpan, uSpan) - uSpan / 2;
                    float wd = 0.035f * Sin(ux * 5 + i * 1.7) * Sin(ux * 2.1 + i);
                    float slopeD = 0.035f * (5 * Cos(ux * 5 + i * 1.7) * Sin(ux * 2.1 + i) + 2.1f * Sin(ux * 5 + i * 1.7) * Cos(ux * 2.1 + i));
                    V3 basePos = u * ux + uW * (w + wd);
                    float be = Beat(t - (basePos - dv).Len * 0.5f);
                    var pos = basePos + new V3(0f, 0.012f * be, bow + 0.06f * be + 0.03f * Sin(t * 0.4 + ii) + 0.05f * dUp);
                    float slopeA = dir + (float)Math.Atan(slopeD);
                    Q ori = Facing(kind)
                        ? Q.Axis(new V3(0f, 0f, 1f), slopeA) * Q.Axis(new V3(0f, 1f, 0f), 0.3f + 0.1f * Sin(t * 0.3 + ii))
                        : FrontOn(kind)
                          ? Q.Axis(new V3(0f, 0f, 1f), 0.4f * slopeA + 0.1f * Sin(t * 0.7 + ii)) * Q.Axis(new V3(0f, 1f, 0f), 0.18f * Sin(t * 0.3 + ii))
                          : Q.Axis(new V3(0f, 0f, 1f), slopeA * 0.6f) * Q.Axis(new V3(0f, 1f, 0f), 0.3f + 0.15f * Sin(t * 0.3 + ii * 0.7)) * Q.Axis(new V3(1f, 0f, 0f), 0.1f * Sin(ux * 3 + ii));
                    arr[ii].P = pos; arr[ii].R = ori;
                    arr[ii].S = 0.105f / dens * (1 + 0.06f * be) * (0.92f + 0.16f * Hash(ii, 9));
                    arr[ii].Glow = 0.9f * be + 0.4f * dUp;
                    // Read by Finish as a floor on how strongly Spin is damped.
                    arr[ii].Calm = Facing(kind) || FrontOn(kind) ? 0.8f : 0.4f;
                }
            }
            return n;
        }

        int SceneRink(bool toB, float t) {
            float aspect = Aspect;
            // One centre figure plus 6 rings of at least 8. For example, dens 1 gives 16 per ring
            // and n = 97, while dens 2.5 gives round(6.4) = 6, raised to 8, so n = 49.
            int perRing = Math.Max(8, (int)Math.Round(16f / dens)), n = 1 + 6 * perRing;
            Ensure(n);
            Pose[] arr = toB ? b : a;
            float be = Beat(t);
            // Figure 0 keeps kind 0 from Ensure, so Finish applies no Spin to it.
            arr[0].P = new V3(0f, -0.2f + 0.01f * Sin(t * 0.5), 0.15f);
            arr[0].R = Q.Axis(new V3(0f, 1f, 0f), 0.25f * Sin(t * 0.2)) * Q.Axis(new V3(0f, 0f, 1f), 0.04f * Sin(t * 0.7));
            arr[0].S = 0.42f; arr[0].Glow = 0.3f + be; arr[0].Calm = 1.0f;
            for (int r = 0; r < 6; r++) {
                // Odd rings trace a figure-eight, with y following sin 2θ. Even rings trace a
                // tilted ellipse. In each case tangent is the derivative of off with respect to
                // th.
                bool tor = r % 2 == 1;
                float radius = (0.55f + 0.22f * r) * Math.Min(1.4f, aspect / 1.4f);
                float amp = 0.28f + 0.09f * r;
                float rate = (0.2f + 0.05f * Hash(r, 3)) * (r % 3 == 2 ? -1f : 1f);
                var cen = new V3(0.15f * Sin(r * 1.7), 0.1f * Cos(r * 2.3) - 0.05f, 0);
                for (int p = 0; p < perRing; p++) {
                    int ii = 1 + r * perRing + p;
                    int kind = Kind[ii];
                    float th = p / (float)perRing * (float)(2 * Math.PI) + rate * t + Hash(r, 5) * 6.28f;
                    V3 off, tangent;
                    if (tor) {
                        off = new V3(radius * Sin(th), amp * Sin(2 * th) * 0.8f, 0.45f * Cos(th));
                        tangent = new V3(radius * Cos(th), amp * 1.6f * Cos(2 * th), -0.45f * Sin(th));
                    } else {
                        off = new V3(radius * Cos(th), amp * Sin(th), 0.45f * Sin(th));
                        tangent = new V3(-radius * Sin(th), amp * Cos(th), 0.45f * Cos(th));
                    }
                    if (rate < 0) tangent = tangent * -1;
                    float bt = Beat(t - 0.2f * off.Len);
                    arr[ii].P = cen + off + new V3(0f, 0.012f * Sin(t * 2.2 + p), 0.05f * bt);
                    if (Facing(kind)) {
                        // Clamped pitch along the path. Figures moving left are turned π about Y
                        // and their tilts are mirrored.
                        float yaw = Math.Max(-0.5f, Math.Min(0.5f, (float)Math.Atan2(tangent.Y, Math.Abs(tangent.X))));
                        arr[ii].R = Q.Axis(new V3(0f, 0f, 1f), tangent.X < 0 ? -yaw : yaw) * Q.Axis(new V3(0f, 1f, 0f), tangent.X < 0 ? (float)Math.PI : 0f)
                                  * Q.Axis(new V3(1f, 0f, 0f), 0.25f * (tangent.X < 0 ? -1 : 1) * Sin(th * 2));
                    } else {
                        arr[ii].R = Q.Axis(new V3(0f, 0f, 1f), 0.2f * Sin(th)) * Q.Axis(new V3(0f, 1f, 0f), 0.3f * Sin(t * 0.4 + ii * 1.3));
                    }
                    // off.Z lies in ±0.45, so the depth factor runs from 0.85 to 1.1.
                    arr[ii].S = 0.10f / dens * (0.85f + 0.25f * (0.5f + 0.5f * off.Z / 0.45f)) * (0.92f + 0.16f * Hash(ii, 9));
                    arr[ii].Glow = bt;
                    arr[ii].Calm = Facing(kind) || FrontOn(kind) ? 0.8f : 0.5f;
                }
            }
            return n;
        }

        static Curve mittenShape;

        // a bowed loop that morphs into the mitten outline, tilting as it goes
        static V3 Loop(float th, float morph, float t) {
            // Blends a bowed loop with mittenShape sampled at th/2π. The tilt weakens as morph
            // rises while a Z roll grows, so the finished shape sways less.
            float so = Sin(th), co = Cos(th);
            float pr = 1.55f;
            V3 bow = new V3(pr * co, 0.62f * so * (1 + 0.2f * Sin(2 * th + t * 0.6)) + 0.10f * Sin(3 * th - t * 0.8),
                            0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            V3 m = mittenShape.At(th / (float)(2 * Math.PI)); var mit = new V3(m.X, m.Y, 0.12f * Sin(3 * th));
            V3 o = V3.Lerp(bow, mit, morph);
            return Rot(Q.Axis(new V3(0.3f, 1f, 0.1f), 0.30f * Sin(t * 0.17) * (1f - 0.7f * morph))
                     * Q.Axis(new V3(1f, 0f, 0f), 0.20f * Sin(t * 0.13 + 1) * (1f - 0.7f * morph))
                     * Q.Axis(new V3(0f, 0f, 1f), 0.10f * Sin(t * 0.5) * morph), o);
        }
        /// <summary>
        /// Zero for the first 8 s of each CYC cycle, eased to 1 by 10.5 s, then held to the cycle's
        /// end.
        /// </summary>
        static float Morph(float c) { return c < 8f ? 0f : c < 10.5f ? Smooth((c - 8f) / 2.5f) : 1f; }
        const float CYC = 19f;
        /// <summary>
        /// Returns 0 until 2.5 s, ramps to 1 by 5.5 s, holds until 13.5 s, falls by 16.5 s, then
        /// stays 0. The 2.5 and 13.5 boundaries match SceneQuilt's blend schedule.
        /// </summary>
        public float SwoopAmount(float lt) {
            float c = Mod(lt, CYC);
            if (c < 2.5f) return 0f;
            else if (c < 5.5f) return Smooth((c - 2.5f) / 3f);
            else if (c < 13.5f) return 1f;
            else if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3f);
            return 0f;
        }

        int SceneQuilt(bool toB, float t, float lt) {
            // Each figure gets two targets: S, a flat grid with a snowman stamped in, and C, a
            // place on three strands around Loop. They are blended per figure.
            Pose S = default(Pose), C = default(Pose);
            float aspect = Aspect; const int halfHeight = 1;
            float spacing = 0.235f * dens;
            // For example, with aspect 1.6 and dens 1: 14 columns × 9 rows = 126 figures, so
            // perStrand = ceil(126/3) = 42.
            int cols = (int)Math.Ceiling(2 * aspect / spacing), nRows = (int)Math.Ceiling(2 * halfHeight / spacing), n = cols * nRows;
            Ensure(n);
            Pose[] arr = toB ? b : a;
            int perStrand = (n + 3 - 1) / 3;
            float cyc = Mod(lt, CYC);
            float morphA = Morph(cyc);
            float span = (float)Math.Sqrt(aspect * aspect + halfHeight * halfHeight);
            for (int ii = 0; ii < n; ii++) {
                int iC = ii % cols, iR = ii / cols;
                var q = new V3((iC - (cols - 1) * 0.5f) * spacing, (iR - (nRows - 1) * 0.5f) * spacing, 0f);
                float dist = q.Len / span;
                int cell = SnowmanCell(q);
                bool inMan = cell > 0;
                // About 14% of cells outside the snowman twinkle.
                bool spark = cell == 0 && Hash(ii, 61) > 0.86f;

                float be = Beat(t - q.Len * 0.6f);
                float di = (q.X + aspect) / (2 * aspect), mix = Sin(di * 6 - t * 1.0 + q.Y * 1.7), mixC = Cos(di * 6 - t * 1.0 + q.Y * 1.7);
                // The fourth power turns a smooth wave into short bright flashes.
                float tw = spark ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(ii, 12) * 40f), 4) : 0f;
                int kind = Kind[ii];
                S.P = q + new V3(0f, 0.02f * mix, (inMan ? 0.12f : 0f) + 0.08f * mix + 0.05f * be);
                S.R = Q.Axis(new V3(0f, 1f, 0f), -0.3f * mixC + (Facing(kind) ? 0.35f : 0f)) * Q.Axis(new V3(1f, 0f, 0f), 0.10f * Sin(t * 0.5 + ii));
                S.S = 0.105f / dens * (inMan ? 1.04f + 0.08f * be : 0.92f + 0.12f * tw);
                S.Glow = inMan ? 0.45f + 0.5f * be : 0.15f + 0.9f * tw;
                S.A = 0;
                float tint = cell == 2 ? 2f : cell == 1 ? 1f : spark ? 4f : 3f;
                // Encodes a category as the even part (2, 4, 6 or 8) plus 0.85. TintScale later
                // scales only the fractional part and keeps the even part.
                S.Tint = 2f * tint + 0.85f;

                // ii % 3 picks the strand and ii / 3 spaces figures evenly around it. The t term
                // carries them along.
                int cr = ii % 3;
                float ang = (float)((ii / 3) / (float)perStrand * 2f * Math.PI + t * 0.16f);
                V3 basePos = Loop(ang, morphA, t);
                // Tangent by finite difference. trN and bin complete a frame around the curve.
                V3 tg = Loop(ang + 0.01f, morphA, t) - basePos; var tN = tg.Norm;
                V3 trN = V3.Cross(tN, new V3(0f, 0f, 1f)).Norm; var bin = V3.Cross(tN, trN);
                // Strands 0 and 1 wind helically around the curve, π apart. Their radius shrinks
                // from 0.18 to 0.03 as morph reaches 1, while strand 2 stays on the curve.
                if (cr < 2) {
                    float sp = ang * 6f + t * 0.8f + cr * 3.14159f;
                    basePos = basePos + (trN * Cos(sp) + bin * Sin(sp)) * (0.18f - 0.15f * morphA);
                }
                C.P = new V3(basePos.X * 1.05f, basePos.Y, basePos.Z - 0.15f);
                if (Facing(kind)) {
                    float yaw = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(tN.Y, Math.Abs(tN.X))));
                    C.R = Q.Axis(new V3(0f, 0f, 1f), tN.X < 0 ? -yaw : yaw) * Q.Axis(new V3(0f, 1f, 0f), tN.X < 0 ? (float)Math.PI : 0f);
                } else {
                    C.R = Q.Axis(new V3(0f, 0f, 1f), -0.2f * (float)Math.Atan2(tN.Y, tN.X) * (1f - morphA))
                        * Q.Axis(new V3(0f, 1f, 0f), 0.4f * Sin(ang * 2 + t * 0.4))
                        * Q.Axis(new V3(1f, 0f, 0f), 0.15f * Sin(t * 0.5 + ii));
                }
                C.S = (cr < 2 ? 0.12f : 0.105f) * (1f - 0.28f * morphA) / dens;
                C.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(ang * 4 - t * 1.6 + cr), 4);
                C.A = 0f; C.Tint = 0f;

                // Outbound figures leave the centre first, with a delay of 1.4·dist. For example,
                // with dist 0.5 at cyc 3.5, (1 − 0.7)/1.6 = 0.19, giving blend ≈ 0.09. Returns
                // start after hashed delays of up to 1.3 s, and the pieces meet continuously at
                // 2.5, 13.5 and the wrap.
                float blend;
                if (cyc < 2.5f) blend = 0f;
                else if (cyc < 13.5f) blend = Smooth((cyc - 2.5f - 1.4f * dist) / 1.6f);
                else blend = 1f - Smooth((cyc - 13.5f - 1.3f * Hash(ii, 13)) / 1.7f);

                // The sine term lifts figures forward mid-transit and is zero at both ends.
                arr[ii].P = V3.Lerp(S.P, C.P, blend) + new V3(0f, 0f, 0.6f * Sin(Math.PI * blend));
                arr[ii].R = Q.Slerp(S.R, C.R, blend);
                arr[ii].S = S.S + (C.S - S.S) * blend;
                arr[ii].Glow = S.Glow + (C.Glow - S.Glow) * blend;
                arr[ii].Calm = 0.5f;
                arr[ii].Tint = TintScale(S.Tint, 1f - blend);
            }
            return n;
        }

        int Scene(int id, bool toB, float t, float lt) {
            Pose[] arr = toB ? b : a;
            // Only SceneQuilt writes Tint, so without this reset stale quilt tints would linger in
            // the other scenes.
            for (int z = 0; z < arr.Length; z++) arr[z].Tint = 0;
            if (id == 0) return SceneSlopes(toB, t);
            if (id == 1) return SceneRink(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        public int Evaluate(double time, out Pose[] outp, out float swoop) {
            int scene; float lt, bl;
            Timeline(time, out scene, out lt, out bl);
            float t = (float)time;
            int next = (scene + 1) % 3;
            // The quilt appeared as the incoming scene with lt0 running from 0 to TRANS. Adding
            // TRANS once it is current keeps its CYC clock continuous.
            float lt1 = scene == 2 ? lt + TRANS : 0f;
            float lt0 = next == 2 ? Math.Max(0f, lt - (sceneLen - TRANS)) : 0f;
            int nA = Scene(scene, false, t, lt1);
            swoop = scene == 2 ? SwoopAmount(lt1) * (1f - bl) : next == 2 ? SwoopAmount(lt0) * bl : 0f;
            // outp is the internal buffer a. Only the first returned-count entries are valid, and
            // the next call overwrites them.
            if (bl <= 0f) { Finish(nA, t); outp = a; return nA; }
            else {
                int nB = Scene(next, true, t, lt0);
                int n = Math.Max(nA, nB);
                Ensure(n);
                for (int i = 0; i < n; i++) {
                    // When the two scenes have different counts, the missing side falls back to
                    // the other buffer's pose, and the size and tint lines below force those to
                    // zero so the extra figures grow from or shrink to nothing.
                    Pose pa = i < nA ? a[i] : b[i], pb = i < nB ? b[i] : a[i];
                    float sa = i < nA ? pa.S : 0f, sb = i < nB ? pb.S : 0f;
                    // Each figure starts after up to 0.35 of the blend and moves over 0.65. For
                    // example, a hash of 0.5 moves between bl 0.175 and 0.825, and every figure
                    // arrives by bl = 1.
                    float k = Smooth((bl - 0.35f * Hash(i, 17)) / 0.65f);
                    // Peaks at k = 0.5. It drives the mid-flight lift and the extra glow.
                    float arc = (float)Math.Sin(Math.PI * k);
                    a[i].P = V3.Lerp(pa.P, pb.P, k) + new V3(0.1f * arc * Sin(i), 0.12f * arc * arc, 0.5f * arc);
                    a[i].R = Q.Slerp(pa.R, pb.R, k); a[i].S = sa + (sb - sa) * k;
                    a[i].Glow = pa.Glow + (pb.Glow - pa.Glow) * k + 0.6f * arc * arc;
                    a[i].Calm = pa.Calm + (pb.Calm - pa.Calm) * k;
                    float pTa = i < nA ? pa.Tint : 0f, pTb = i < nB ? pb.Tint : 0f;
                    // The outgoing tint fades to its even base by k = 0.5, then the incoming
                    // tint's fraction grows back.
                    a[i].Tint = k < 0.5f ? TintScale(pTa, 1 - 2 * k) : TintScale(pTb, 2 * k - 1);
                }
                Finish(n, t); outp = a; return n;
            }
        }
        /// <summary>
        /// For example, w = 4.85 gives h = 2, so the result is 4 + 0.85·clamp(k). Any w below 2
        /// returns 0.
        /// </summary>
        public static float TintScale(float w, float k) { float h = (float)Math.Floor(w / 2f); return h > 0f ? h * 2f + (w - h * 2f) * Math.Max(0f, Math.Min(1f, k)) : 0f; }
        void Finish(int n, float t) {
            for (int i = 0; i < n; i++) {
                int ki = Kind[i];
                // A higher apply moves the Spin term closer to Q.Id. It is at least 0.3, at least
                // 0.75 for Facing and FrontOn kinds, and exactly 1 for figure 0 of kind 0.
                float apply = Math.Max(a[i].Calm, 0.3f);
                if (FrontOn(ki) || Facing(ki)) apply = Math.Max(apply, 0.75f);
                if (i == 0 && ki == 0) apply = 1f;
                a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, apply);
                if (ki == 9) a[i].R = a[i].R * Q.Axis(new V3(0f, 0f, 1f), 0.12f * Sin(t * 1.2 + Hash(i, 55) * 6.28));
                // A is 0 except for kind 0, which gets a continuous sine, and kind 6, which gets
                // the positive half of a faster sine gated on and off by a slower one.
                if (ki == 0) a[i].A = Sin(t * 1.6 + Hash(i, 61) * 6.28);
                else if (ki == 6) a[i].A = Math.Max(0f, Sin(t * 3 + Hash(i, 62) * 6.28)) * (Sin(t * 0.7 + i) > 0 ? 1f : 0f);
                else a[i].A = 0f;
            }
        }
        /// <summary>
        /// Kind entries come from PickKind or the forced 0, so they stay within KSIZE's range.
        /// </summary>
        public float KindSize(int k) { return KSIZE[k]; }
    }
}
