/*
 * The float vector the simulation runs on, the vertex layout Mantle declares for its buffer
 * (position, normal, u, v as floats), and the colony's moods.
 */
using System;
using System.Runtime.InteropServices;

namespace PriveTec
{
    internal struct V
    {
        internal float x, y, z;
        internal V(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal static readonly V Up = new V(0f, 1f, 0f);
        internal float Sq => x * x + y * y + z * z;
        /// <summary>
        /// A vector too short to have a direction gives zero, which callers test with Sq.
        /// </summary>
        internal V Unit { get { float s = Sq; return s > 1e-12f ? this * (1f / MathF.Sqrt(s)) : default(V); } }
        internal V Limit(float length) { float s = Sq; return s > length * length ? this * (length / MathF.Sqrt(s)) : this; }
        internal static float Dot(V a, V b) => a.x * b.x + a.y * b.y + a.z * b.z;
        internal static V Cross(V a, V b) => new V(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static V operator +(V a, V b) => new V(a.x + b.x, a.y + b.y, a.z + b.z);
        public static V operator -(V a, V b) => new V(a.x - b.x, a.y - b.y, a.z - b.z);
        public static V operator *(V a, float s) => new V(a.x * s, a.y * s, a.z * s);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Vertex
    {
        internal V position, normal;
        internal float u, v;
    }

    internal enum Mood { Rest, Hunt, Rush, Scatter }
}
