// Stand-in helper for UnityEngine.Transform (Unity engine): the vector and rotation arithmetic that transforms compose with.
using System;

namespace UnityEngine
{
    internal static partial class TransformMath
    {
        private const double Deg = 180.0 / Math.PI;

        public static Vector3 Add(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 Sub(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Safe(a.x, b.x), Safe(a.y, b.y), Safe(a.z, b.z));
        private static float Safe(float a, float b) => b == 0f ? 0f : a / b;

        public static Quaternion Identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n == 0f ? Identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n < 1e-12f ? Identity : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }

        // Unity's Euler order: z, then x, then y (degrees).
        public static Quaternion Euler(Vector3 e)
        {
            double hx = e.x / Deg * 0.5, hy = e.y / Deg * 0.5, hz = e.z / Deg * 0.5;
            var qx = new Quaternion((float)Math.Sin(hx), 0f, 0f, (float)Math.Cos(hx));
            var qy = new Quaternion(0f, (float)Math.Sin(hy), 0f, (float)Math.Cos(hy));
            var qz = new Quaternion(0f, 0f, (float)Math.Sin(hz), (float)Math.Cos(hz));
            return Mul(Mul(qy, qx), qz);
        }

        public static Vector3 ToEuler(Quaternion q)
        {
            q = Normalize(q);
            double sinX = 2.0 * (q.w * q.x - q.y * q.z);
            double x = Math.Abs(sinX) >= 1.0 ? Math.PI / 2 * Math.Sign(sinX) : Math.Asin(sinX);
            double y, z;
            if (Math.Abs(sinX) > 0.9999)
            {
                y = Math.Atan2(2.0 * (q.w * q.y - q.x * q.z), 1.0 - 2.0 * (q.y * q.y + q.z * q.z));
                z = 0.0;
            }
            else
            {
                y = Math.Atan2(2.0 * (q.w * q.y + q.x * q.z), 1.0 - 2.0 * (q.x * q.x + q.y * q.y));
                z = Math.Atan2(2.0 * (q.w * q.z + q.x * q.y), 1.0 - 2.0 * (q.x * q.x + q.z * q.z));
            }
            return new Vector3(Wrap(x * Deg), Wrap(y * Deg), Wrap(z * Deg));
        }

        private static float Wrap(double degrees)
        {
            double d = degrees % 360.0;
            if (d < 0)
            {
                d += 360.0;
            }
            return (float)(d >= 360.0 - 1e-4 ? 0.0 : d);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = Unit(forward);
            if (Dot(f, f) < 1e-12f)
            {
                return Identity;
            }
            var r = Unit(Cross(up, f));
            if (Dot(r, r) < 1e-12f)
            {
                r = Unit(Cross(new Vector3(1f, 0f, 0f), f));
            }
            var u = Cross(f, r);
            // Rotation matrix with columns r, u, f to quaternion.
            float m00 = r.x, m01 = u.x, m02 = f.x;
            float m10 = r.y, m11 = u.y, m12 = f.y;
            float m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalize(q);
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 Unit(Vector3 v)
        {
            float m = (float)Math.Sqrt(Dot(v, v));
            return m < 1e-6f ? new Vector3(0f, 0f, 0f) : new Vector3(v.x / m, v.y / m, v.z / m);
        }
    }
}
