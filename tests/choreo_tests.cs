/*
 * xUnit checks of the choreography and its maths: scene cycling and blend, palette mixing, the
 * beat, each scene's layout, crossfades, stable figure kinds, tint scaling, quaternion rotation
 * and the closed curve. Make builds a Choreo with 40 s scenes at a given aspect, and Eval runs
 * Evaluate at one time and returns a copy of the poses, so a held result stays as it was after
 * later calls. Only the first n poses of a result are checked.
 */
using System;
using System.Linq;
using Xunit;

namespace WinterSaver {
    public class ChoreoTests {
        const float L = 40f;
        static Choreo Make(float aspect) { return new Choreo(aspect, new Settings { SceneSeconds = L }); }
        static Pose[] Eval(Choreo ch, double t, out int n, out float swoop) { Pose[] p; n = ch.Evaluate(t, out p, out swoop); return (Pose[])p.Clone(); }
        static Pose[] Eval(Choreo ch, double t, out int n) { float swoop; return Eval(ch, t, out n, out swoop); }
        /// <summary>
        /// Compares each component to the given number of decimal digits.
        /// </summary>
        static void Near(V3 e, V3 v, int digits = 3) { Assert.Equal(e.X, v.X, digits); Assert.Equal(e.Y, v.Y, digits); Assert.Equal(e.Z, v.Z, digits); }

        [Fact]
        public void TimelineCyclesScenesAndBlendsAtTheEnd() {
            var ch = Make(1f); int sc; float lt, bl;
            // Scene indices run 0, 1, 2 and back to 0 at 3L + 1, so the cycle has three scenes of
            // L seconds.
            int[] scenes = new[] { 1, L + 1, 2 * L + 1, 3 * L + 1 }.Select(t => { ch.Timeline(t, out sc, out lt, out bl); return sc; }).ToArray();
            Assert.Equal(new[] { 0, 1, 2, 0 }, scenes);
            // The blend is 0 at 4.6 s before a scene ends, halfway at 2.25 s before and nearly 1
            // at the end.
            ch.Timeline(L - 4.6, out sc, out lt, out bl); Assert.Equal(0f, bl);
            ch.Timeline(L - 2.25, out sc, out lt, out bl); Assert.Equal(0.5f, bl, 3);
            ch.Timeline(L - 0.001, out sc, out lt, out bl); Assert.Equal(1f, bl, 2);
            // Before time 0 the cycle runs on backward: the scene before 0 is 2.
            ch.Timeline(-1, out sc, out lt, out bl);
            // lt is the time since the scene began, here L - 1 into scene 2.
            Assert.Equal(2, sc); Assert.Equal(L - 1, lt, 3);
        }

        [Fact]
        public void PaletteIsTheScenesOwnThenMixesIntoTheNext() {
            var ch = Make(1f);
            Assert.Equal(0.45f, ch.Palette(10)[0]);
            Assert.Equal(0.75f, ch.Palette(L + 10)[0]);
            // Halfway through the blend the first entry is 0.60, the mean of scene 0's 0.45 and
            // scene 1's 0.75.
            Assert.Equal(0.60f, ch.Palette(L - 2.25)[0], 3);
            // The last scene fades back into the first.
            Assert.Equal(0.50f, ch.Palette(3 * L - 2.25)[0], 3);
            // The palette is always nine floats: the renderer mixes entries 0 to 2 toward 3 to 5,
            // and the window's background comes from 6 to 8.
            Assert.Equal(9, ch.Palette(-5).Length);
        }

        [Fact]
        public void BeatHitsThreeTimesABarWithFallingStrength() {
            // Hits are 0.4 s apart; each is checked to be stronger than the moment 0.05 s before
            // it, and Beat repeats every BAR.
            float h0 = Choreo.Beat(0.04f), h1 = Choreo.Beat(0.44f), h2 = Choreo.Beat(0.84f);
            Assert.True(h0 > h1 && h1 > h2);
            Assert.True(h1 > Choreo.Beat(0.39f) && h2 > Choreo.Beat(0.79f));
            Assert.Equal(h1, Choreo.Beat(0.44f + Choreo.BAR), 4);
            Assert.Equal(h1, Choreo.Beat(0.44f - Choreo.BAR), 4);
        }

        [Fact]
        public void SlopesFillTheScreenAndGrowWithTheAspect() {
            var ch = Make(1f); int n1, n2;
            Eval(ch, 1, out n1);
            ch.Aspect = 2f;
            Pose[] p = Eval(ch, 1, out n2);
            Assert.True(n2 > n1);
            var xs = p.Take(n2).Select(q => q.P.X).ToArray(); var ys = p.Take(n2).Select(q => q.P.Y).ToArray();
            // Per the renderer, the z = 0 view spans y from -1 to 1 and at aspect 2 x from -2 to
            // 2, so these bounds reach near every edge.
            Assert.True(xs.Min() < -1.8f && xs.Max() > 1.8f && ys.Min() < -0.9f && ys.Max() > 0.9f);
        }

        [Fact]
        public void RinkHasACentreFigureAndSixRings() {
            // Scene 1 at aspect 16:9 holds 97 figures, one centre figure and six rings of 16.
            int n; Pose[] p = Eval(Make(16f / 9f), L + 1, out n);
            Assert.Equal(1 + 6 * 16, n);
            Assert.Equal(0f, p[0].P.X, 3);
            Assert.True(p.Skip(1).Take(n - 1).All(q => q.S < p[0].S));
            // Each ring lies further out than the one before it.
            var r = Enumerable.Range(0, 6).Select(k => p.Skip(1 + 16 * k).Take(16).Average(q => Math.Abs(q.P.X))).ToArray();
            for (int k = 1; k < 6; k++) Assert.True(r[k] > r[k - 1]);
        }

        [Fact]
        public void QuiltHoldsTheSnowmanThenLiftsIntoTheLoop() {
            var ch = Make(1f); int n; float swoop;
            // 15 s into the quilt scene its 19 s cycle has just begun again: the figures lie flat.
            Pose[] p = Eval(ch, 2 * L + 15, out n, out swoop);
            // Picks the figure nearest to (x, y) by the sum of the x and y distances.
            Func<float, float, Pose> at = (x, y) => p.Take(n).OrderBy(q => Math.Abs(q.P.X - x) + Math.Abs(q.P.Y - y)).First();
            Assert.Equal(2.85f, at(0f, 0.1f).Tint, 3);
            Assert.Equal(4.85f, at(0f, 0.9f).Tint, 3);
            Assert.True(at(0.94f, 0.94f).Tint > 6.8f);
            Assert.Equal(0f, swoop);
            Assert.True(p.Take(n).All(q => Math.Abs(q.P.X) < 1f));
            // 7.5 s later every figure is in the loop, wider than the quilt, with its tint faded.
            p = Eval(ch, 2 * L + 22.5, out n, out swoop);
            Assert.True(swoop > 0f);
            // Once every tint is a whole number, no fraction of it is left.
            Assert.True(p.Take(n).All(q => q.Tint == (float)Math.Floor(q.Tint)));
            Assert.True(p.Take(n).Max(q => Math.Abs(q.P.X)) > 1.3f);
        }

        [Fact]
        public void CrossfadeMovesFiguresAndShrinksOrGrowsTheExtraOnes() {
            var ch = Make(16f / 9f); int n, nRink;
            Pose[] rink = Eval(Make(16f / 9f), L, out nRink);
            // Just before L the blend is nearly 1, so the first nRink figures, checked every
            // seventh, sit where the rink puts them.
            Pose[] p = Eval(ch, L - 0.0001, out n);
            Assert.True(n > nRink);
            for (int i = 0; i < nRink; i += 7) Near(rink[i].P, p[i].P, 2);
            // Figures beyond the rink's count have shrunk to almost nothing.
            Assert.True(p.Skip(nRink).Take(n - nRink).All(q => q.S < 0.001f));
            // Entering the larger quilt, its extra figures start from nothing.
            p = Eval(ch, 2 * L - 4.45, out n);
            Assert.True(n > nRink);
            Assert.True(p.Skip(nRink).Take(n - nRink).All(q => q.S < 0.001f));
            // The quilt's swoop fades in with it, so it runs on into scene 2 without a jump.
            float before, after;
            // The swoop just before 2L and at 2L agree to two digits.
            Eval(ch, 2 * L - 0.001, out n, out before); Eval(ch, 2 * L, out n, out after);
            Assert.True(after > 0.5f);
            Assert.Equal(after, before, 2);
        }

        [Fact]
        public void KindsStayWhenTheArraysGrow() {
            var ch = Make(1f); int n;
            Eval(ch, L + 1, out n);
            int[] before = (int[])ch.Kind.Clone();
            ch.Aspect = 3f; Eval(ch, 1, out n);
            Assert.True(ch.Kind.Length > before.Length);
            Assert.Equal(0, ch.Kind[0]);
            // Growing the arrays keeps every kind already chosen and adds new ones only at the
            // end.
            Assert.Equal(before, ch.Kind.Take(before.Length));
        }

        [Fact]
        public void TintScaleScalesOnlyTheFraction() {
            // 4.85 scaled by 0.5 gives 4.425: the whole 4 stays and the fraction 0.85 halves to
            // 0.425.
            Assert.Equal(4.425f, Choreo.TintScale(4.85f, 0.5f), 4);
            Assert.Equal(8.85f, Choreo.TintScale(8.85f, 2f), 4);
            Assert.Equal(0f, Choreo.TintScale(1.9f, 1f));
        }

        [Fact]
        public void RotationsComposeAndInterpolate() {
            // The z axis is given length 2 because Axis normalises it.
            Q z = Q.Axis(new V3(0f, 0f, 2f), (float)Math.PI / 2), x = Q.Axis(new V3(1f, 0f, 0f), (float)Math.PI / 2);
            Near(new V3(0f, 1f, 0f), Choreo.Rot(z, new V3(1f, 0f, 0f)));
            // a * b turns by b first.
            Near(new V3(0f, 0f, 1f), Choreo.Rot(z * x, new V3(0f, 1f, 0f)));
            float h = (float)Math.Sqrt(0.5);
            // h is sqrt(0.5); halfway to a quarter turn is an eighth turn, taking x to (h, h, 0).
            Near(new V3(h, h, 0f), Choreo.Rot(Q.Slerp(Q.Id, z, 0.5f), new V3(1f, 0f, 0f)));
            // -z is the same turn as z; slerp takes the shorter arc to it.
            Near(new V3(h, h, 0f), Choreo.Rot(Q.Slerp(Q.Id, new Q(-z.X, -z.Y, -z.Z, -z.W), 0.5f), new V3(1f, 0f, 0f)));
        }

        [Fact]
        public void CurvePassesThroughItsPointsAndWraps() {
            // Four points at unit distance, scaled by 2 at depth 0.5; at u = 0.25, u times 4 lands
            // exactly on the second point, where the spline passes through it.
            var c = new Curve(new[] { 1f, 0f, 0f, 1f, -1f, 0f, 0f, -1f }, 2f, 0.5f);
            Near(new V3(2f, 0f, 0.5f), c.At(0f));
            Near(new V3(0f, 2f, 0.5f), c.At(0.25f));
            // 2.3 and -0.7 both wrap to 0.3, since only the fractional part of u is used.
            Near(c.At(0.3f), c.At(2.3f));
            Near(c.At(0.3f), c.At(-0.7f));
        }
    }
}
