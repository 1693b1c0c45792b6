/*
 * The surroundings Mantle surveys and Colony reads. Thirty-two level rays around Origin hold the
 * nearest near-vertical wall in each direction (its flattened normal, facing the room, and its
 * perpendicular distance) with an optional ledge top; a 23x23 grid of 0.27-unit cells around
 * cell (X, Z) holds floor heights and overhead surfaces; Ceiling and RoofReach describe a slab
 * above; Banks, Rises, Positive and Negative describe up to two walls worth climbing.
 */
using System;

namespace PriveTec
{
    internal sealed class Surfaces
    {
        internal const int Reach = 11, Size = 2 * Reach + 1;
        internal const float Spacing = 0.27f;
        internal V Origin;
        internal int X, Z;
        internal readonly V[] Rays = new V[32], Normals = new V[32];
        internal readonly float[] Tops = new float[32], Distances = new float[32];
        internal readonly float[] Heights = new float[Size * Size], Upper = new float[Size * Size];
        internal float Ceiling = float.PositiveInfinity;
        internal readonly float[] RoofReach = new float[8];
        internal readonly int[] Banks = { -1, -1 };
        internal readonly float[] Positive = new float[2], Negative = new float[2], Rises = new float[2];

        /// <summary>
        /// Until a survey fills them, the surroundings are open level floor at height 0.
        /// </summary>
        internal Surfaces()
        {
            for (int i = 0; i < Rays.Length; i++)
            {
                float angle = i * MathF.PI * 2f / Rays.Length;
                Rays[i] = new V(MathF.Cos(angle), 0f, MathF.Sin(angle));
                Tops[i] = float.PositiveInfinity; Distances[i] = 5f;
            }
            for (int c = 0; c < Upper.Length; c++) Upper[c] = float.NegativeInfinity;
        }

        /// <summary>
        /// Cells wrap around the grid, so a cell keeps its slot while the survey moves and a slot
        /// is shared only by cells 23 apart.
        /// </summary>
        internal static int Index(int x, int z) => Wrap(x) + Size * Wrap(z);
        static int Wrap(int n) => (n % Size + Size) % Size;

        static bool IsWall(V normal) => normal.Sq > 0.5f;

        /// <summary>
        /// Signed distance from a wall ray's plane, positive on the room side.
        /// </summary>
        float Gap(int ray, V p) => Distances[ray] + V.Dot(p - Origin, Normals[ray]);

        /// <summary>
        /// The nearest wall, skipping every ray on the face of exclude (normals within about 18
        /// degrees); -1 when there is none.
        /// </summary>
        internal int Bank(int exclude)
        {
            int best = -1;
            for (int i = 0; i < Rays.Length; i++)
            {
                if (!IsWall(Normals[i]) || exclude >= 0 && V.Dot(Normals[i], Normals[exclude]) >= 0.95f) continue;
                if (best < 0 || Distances[i] < Distances[best]) best = i;
            }
            return best;
        }

        /// <summary>
        /// The ray pointing most nearly toward p from Origin.
        /// </summary>
        internal int HighSide(V p)
        {
            var offset = p - Origin;
            int best = 0;
            for (int i = 1; i < Rays.Length; i++) if (V.Dot(Rays[i], offset) > V.Dot(Rays[best], offset)) best = i;
            return best;
        }

        /// <summary>
        /// Floor height in p's cell, clamped into the surveyed square; a point within 0.12 below
        /// an overhead surface or above it stands on that surface.
        /// </summary>
        internal float FloorAt(V p)
        {
            int x = Math.Max(X - Reach, Math.Min(X + Reach, (int)MathF.Round(p.x / Spacing)));
            int z = Math.Max(Z - Reach, Math.Min(Z + Reach, (int)MathF.Round(p.z / Spacing)));
            int c = Index(x, z);
            return p.y >= Upper[c] - 0.12f ? MathF.Max(Upper[c], Heights[c]) : Heights[c];
        }

        /// <summary>
        /// Keeps a body of the given radius above the floor, below the ceiling and out of the wall
        /// on its side while it is below that wall's top.
        /// </summary>
        internal void Project(ref V p, float radius)
        {
            p.y = MathF.Max(p.y, FloorAt(p) + radius);
            p.y = MathF.Min(p.y, Ceiling - radius);
            int side = HighSide(p);
            if (!IsWall(Normals[side]) || p.y >= Tops[side]) return;
            float gap = Gap(side, p) - radius;
            if (gap < 0f) p -= Normals[side] * gap;
        }

        /// <summary>
        /// How far the ceiling reaches in a direction, from the nearest of the eight RoofReach
        /// probes; no ceiling gives no reach.
        /// </summary>
        internal float Support(V direction)
        {
            if (float.IsInfinity(Ceiling)) return 0f;
            int best = 0;
            for (int i = 1; i < RoofReach.Length; i++) if (V.Dot(Rays[i * 4], direction) > V.Dot(Rays[best * 4], direction)) best = i;
            return RoofReach[best];
        }

        /// <summary>
        /// Gap from p to the nearest wall plane, with that wall's normal; infinite with a zero
        /// normal when no wall was surveyed.
        /// </summary>
        internal float Wall(V p, out V nearest)
        {
            float best = float.PositiveInfinity; nearest = default(V);
            for (int i = 0; i < Rays.Length; i++)
            {
                if (!IsWall(Normals[i])) continue;
                float gap = Gap(i, p);
                if (gap < best) { best = gap; nearest = Normals[i]; }
            }
            return best;
        }

        /// <summary>
        /// Casts from a point along a probe, as far as the probe is long, against the walls whose
        /// top lies above that point; the first one met gives its normal and distance.
        /// </summary>
        internal bool Seek(V from, V probe, out V normal, out float distance)
        {
            normal = default(V); distance = float.PositiveInfinity;
            float reach = MathF.Sqrt(probe.Sq); var direction = probe.Unit;
            for (int i = 0; i < Rays.Length; i++)
            {
                float closing = -V.Dot(direction, Normals[i]);
                if (!IsWall(Normals[i]) || closing <= 0f || from.y >= Tops[i]) continue;
                float t = Gap(i, from) / closing;
                if (t >= 0f && t <= reach && t < distance) { distance = t; normal = Normals[i]; }
            }
            return normal.Sq > 0f;
        }
    }
}
