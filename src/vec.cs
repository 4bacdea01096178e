/*
 * Small 3D maths for the figures: V3 adds, subtracts, scales, normalises, crosses and lerps
 * vectors, and Q holds a rotation as a quaternion built from an axis and an angle, composed by the
 * Hamilton product and blended by slerp. Pose gathers one figure's position, rotation and scalars;
 * the renderer sizes its disc by S and mixes its colour by Glow.
 */
using System;

namespace WinterSaver {
    internal struct V3 {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator *(V3 a, float k) { return new V3(a.X * k, a.Y * k, a.Z * k); }
        public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
        /// <summary>
        /// A zero vector gives NaN components, since 1/0 is infinity and 0 times infinity is NaN.
        /// </summary>
        public V3 Norm { get { return this * (1f / Len); } }
        public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    }

    internal struct Q {
        public float X, Y, Z, W;
        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Q Id = new Q(0f, 0f, 0f, 1f);
        public static Q Axis(V3 axis, float angle) {
            // The axis is normalised first, so its length does not matter, and the half angle is
            // stored because a quaternion turns a vector by twice its own angle; a quarter turn
            // about z gives (0, 0, 0.707, 0.707).
            V3 v = axis.Norm * (float)Math.Sin(angle / 2); return new Q(v.X, v.Y, v.Z, (float)Math.Cos(angle / 2));
        }
        // The Hamilton product: a * b turns by b first, then by a.
        public static Q operator *(Q a, Q b) {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }
        public static Q Slerp(Q a, Q b, float t) {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and -q are the same turn; flipping b keeps to the shorter arc.
            if (d < 0) { b = new Q(-b.X, -b.Y, -b.Z, -b.W); d = -d; }
            float ka = 1f - t, kb = t;
            // Nearly equal turns would divide by a sine close to 0, and a straight mix is as good.
            if (d < 0.9995f) {
                // th is the angle between the two on the 4D unit sphere; from the identity to a
                // quarter turn about z, d is 0.707, th is pi/4, and at t = 0.5 both weights come
                // to 0.541.
                double th = Math.Acos(d), s = Math.Sin(th);
                ka = (float)(Math.Sin(ka * th) / s); kb = (float)(Math.Sin(kb * th) / s);
            }
            var q = new Q(a.X * ka + b.X * kb, a.Y * ka + b.Y * kb, a.Z * ka + b.Z * kb, a.W * ka + b.W * kb);
            // The straight mix shortens the quaternion, so the result is brought back to unit
            // length.
            float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Q(q.X / l, q.Y / l, q.Z / l, q.W / l);
        }
    }

    internal struct Pose {
        public V3 P;
        public Q R;
        public float S, Glow, Calm, A, Tint;
    }
}
