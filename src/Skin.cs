/*
 * Turns each worm of a Colony into a tube of 15 rings by 10 sides closed at both ends. The
 * constructor fixes texture coordinates and triangle indices once, and Build rewrites positions
 * and normals from the colony's spine points, blended between Start and Points and placed relative
 * to origin. Pigment maps a texture coordinate to a skin colour, and SwarmSound synthesizes a
 * seamless slither loop from seeded filtered noise.
 */
using UnityEngine;

namespace PriveTec
{
    internal sealed class Skin
    {
        internal const int Sides = 10, Rings = 15, Atlas = 256;
        internal readonly Vertex[] Vertices;
        internal readonly int[] Indices;
        private readonly Colony swarm;
        /// <summary>
        /// Each worm's ring-0 normal is kept between Build calls so the cross-section frame doesn't
        /// flip from one call to the next.
        /// </summary>
        private readonly V[] frames;
        private readonly V[] spine = new V[Sides];
        private readonly float[] sine = new float[Sides], cosine = new float[Sides];

        internal Skin(Colony swarm)
        {
            this.swarm = swarm;
            frames = new V[swarm.Count];
            Vertices = new Vertex[swarm.Count * Sides * Rings];
            // The last ring has no ring after it, so each worm has 14 bands of Sides quads at six
            // indices each.
            Indices = new int[swarm.Count * Sides * 14 * 6];
            for (int i = 0; i < Sides; i++)
            { sine[i] = Mathf.Sin(i * 0.62831855f); cosine[i] = Mathf.Cos(i * 0.62831855f); }
            int index = 0;
            for (int worm = 0; worm < swarm.Count; worm++) for (int ring = 0; ring < Rings; ring++) for (int side = 0; side < Sides; side++)
            {
                int next = (worm * Rings + ring) * Sides;
                int left = next + side, right = next + ((side + 1) % Sides);
                // Rings 0–4 get fixed head coordinates; rings 5–14 spread from 0.14 to 0.995, ring
                // 14 giving 0.14 + 0.855·9/9.
                Vertices[left].u = ring == 0 ? 0.006f : ring == 1 ? 0.031f : ring == 2 ? 0.075f : ring == 3 ? 0.107f : ring == 4 ? 0.126f : 0.14f + 0.855f * (ring - 5) / (Rings - 6);
                // v picks one of 8 rows by (worm·13) mod 8 and spreads the sides over 0.6 of it;
                // worm 1 at side 0 gives (5 + 0.18)/8 = 0.6475.
                Vertices[left].v = (((worm * 13) % 8) + 0.18f + 0.6f * side / Sides) / 8f;
                if (ring != Rings - 1)
                {
                    // Two triangles join each side to the next ring; the modulo wraps the last
                    // side back to side 0.
                    Indices[index++] = left; Indices[index++] = right; Indices[index++] = left + Sides;
                    Indices[index++] = left + Sides; Indices[index++] = right; Indices[index++] = right + Sides;
                }
            }
        }

        /// <summary>
        /// Rows come from v·8; u below 0.134 gives flat head bands, otherwise the row colour is
        /// striped along u, dimmed to 0.66 on a wavy seam near 0.46 of the row, tinted between u
        /// 0.29 and 0.38, and darkened as u grows.
        /// </summary>
        internal static V Pigment(float u, float v)
        {
            int cell = (int)(v * 8); float local = v * 8 - cell;
            if (u < 0.048f) return new V(0.035f, 0.004f, 0.009f);
            if (u < 0.091f) return new V(1f, 0.82f, 0.55f);
            if (u < 0.119f) return new V(0.43f, 0.038f, 0.048f);
            if (u < 0.134f) return new V(0.93f, 0.25f, 0.108f);
            V fill = cell == 0 ? new V(0.97f, 0.59f, 0.42f) : cell == 1 ? new V(0.54f, 0.078f, 0.09f) : cell == 2 ? new V(0.82f, 0.26f, 0.23f) :
                cell == 3 ? new V(0.42f, 0.046f, 0.08f) : cell == 4 ? new V(0.92f, 0.34f, 0.27f) : cell == 5 ? new V(0.64f, 0.14f, 0.135f) :
                cell == 6 ? new V(0.78f, 0.195f, 0.14f) : new V(0.47f, 0.083f, 0.123f);
            float separator = Mathf.Cos(Mathf.PI * 2 * (u * 24 + 0.083f * Mathf.Sin(10 * local + cell)));
            float gaps = Mathf.Abs(local - 0.46f - 0.04f * Mathf.Sin(u * 19f));
            float shade = (0.79f + 0.19f * separator - 0.26f * Mathf.Max(0f, separator * 4 - 3)) * (gaps < 0.04f ? 0.66f : 1f);
            if (u > 0.29f && u < 0.38f) fill = fill * 0.62f + new V(0.37f, 0.19f, 0.12f);
            return fill * (shade * (1.07f - 0.34f * u));
        }

        internal void Build(V origin, float blend)
        {
            int index = 0;
            for (int worm = 0; worm < swarm.Count; worm++)
            {
                // A worm with no size has all its positions zeroed, leaving degenerate triangles;
                // its normals keep their last values.
                if (swarm.Size[worm] <= 0f)
                {
                    int end = index + Rings * Sides;
                    while (index < end) Vertices[index++].position = default(V);
                    continue;
                }
                int point0 = worm * Sides;
                // Sides doubles as the number of spine points per worm, read from index
                // worm·Sides.
                for (int p = 0; p < Sides; p++) spine[p] = swarm.Start[point0 + p] + (swarm.Points[point0 + p] - swarm.Start[point0 + p]) * blend - origin;
                V normalFrame = frames[worm], tangent = (spine[1] - spine[0]).Unit;
                if (tangent.Sq < 0.5f) tangent = V.Up;
                float radius = swarm.Radius[worm] * swarm.Size[worm];
                float gape = swarm.Gape[worm];
                for (int ring = 0; ring < Rings; ring++)
                {
                    // Rings 0–4 form the head around spine point 0 with the first segment's
                    // tangent; ring r from 5 sits on point r − 5, its tangent taken across its
                    // neighbours and clamped at the tail.
                    int curve = Mathf.Max(0, ring - 5);
                    if (curve > 0)
                    {
                        tangent = (spine[Mathf.Min(curve + 1, Sides - 1)] - spine[curve - 1]).Unit;
                        if (tangent.Sq < 0.5f) tangent = V.Up;
                    }
                    // Projecting the previous normal off the new tangent carries the frame along
                    // the body without twisting; a vanishing normal is rebuilt from the x-axis
                    // when the tangent is near vertical, else from up.
                    normalFrame -= tangent * V.Dot(normalFrame, tangent);
                    if (normalFrame.Sq < 0.0001f)
                        normalFrame = V.Cross(tangent, Mathf.Abs(tangent.y) > 0.86f ? new V(1, 0, 0) : V.Up);
                    normalFrame = normalFrame.Unit;
                    if (ring == 0) frames[worm] = normalFrame;
                    V binormal = V.Cross(tangent, normalFrame);
                    float scale;
                    switch (ring)
                    {
                        case 0: scale = 0f; break;
                        case 1: scale = 0.46f; break;
                        case 2: scale = 0.71f; break;
                        case 3: scale = 0.83f; break;
                        case 4: scale = 1.14f; break;
                        case 5: scale = 1f; break;
                        case 7: scale = 1.13f; break;
                        case 12: scale = 0.81f; break;
                        case 13: scale = 0.53f; break;
                        case 14: scale = 0f; break;
                        default: scale = 0.94f; break;
                    }
                    // For gape 0 to 1, rings 0–3 widen from 0.59 to 1.15 times their profile and
                    // ring 4 from 0.95 to 1.15; body rings swell 17% per unit of compression.
                    if (ring < 5) scale *= ring < 4 ? 0.59f + 0.56f * gape : 0.95f + 0.2f * gape;
                    else scale *= 1f + 0.17f * swarm.Compression[point0 + curve];
                    V center = spine[curve];
                    float lean = (ring >= 5 && curve > 0 && curve < Sides - 1) ? (swarm.Compression[point0 + curve - 1] - swarm.Compression[point0 + curve + 1]) * 0.16f : 0f;
                    float push = ring == 0 ? 0.15f : ring == 1 ? 0.58f : ring == 2 ? 1.15f : ring == 3 ? 1.32f : ring == 4 ? 1.05f : 0f;
                    center -= tangent * (radius * push);
                    for (int side = 0; side < Sides; side++)
                    {
                        // On ring 2 every other side is pulled in to 47% of the radius and back
                        // 0.17 radii, notching that ring.
                        float jaw = ring == 2 && side % 2 == 0 ? 1f : 0f;
                        V dorsoventral = normalFrame * cosine[side] + binormal * sine[side];
                        Vertices[index].position = center + dorsoventral * (scale * radius * (1f - jaw * 0.53f)) - tangent * (jaw * radius * 0.17f);
                        V biased;
                        if (ring == 14) biased = tangent;
                        else if (ring == 0) biased = tangent * -1f;
                        else if (ring == 1) biased = dorsoventral * -0.76f - tangent * 0.65f;
                        else if (ring == 2) biased = dorsoventral * -0.48f - tangent * 0.87f;
                        else if (ring == 3) biased = tangent * -1f;
                        else if (ring == 4) biased = dorsoventral * 0.86f - tangent * 0.5f;
                        else biased = dorsoventral + tangent * lean;
                        Vertices[index++].normal = biased;
                    }
                }
            }
        }
    }

    internal static class SwarmSound
    {
        internal const int Rate = 22050;
        internal static float[] Create()
        {
            // The fixed seed makes every call return the same clip.
            System.Random random = new System.Random(2371);
            int duration = 7 * Rate, gap = Rate / 2;
            float[] source = new float[duration + gap];
            float n1 = 0, n2 = 0, n3 = 0, wind = 0, slow = 0, p1 = 0, p2 = 0;
            for (int i = 0; i < source.Length; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)random.NextDouble() * 2 - 1;
                float churn = 0.5f + 0.23f * Mathf.Sin(3.4f * t) + 0.16f * Mathf.Sin(7.2f * t + 0.7f) + 0.11f * Mathf.Sin(11.7f * t);
                // Three cascaded one-pole low-pass filters shape the white noise, while wind and
                // slow drift far more slowly to swell the volume.
                n1 += (noise - n1) * 0.31f; n2 += (n1 - n2) * 0.058f; n3 += (n2 - n3) * 0.024f;
                wind += (noise - wind) * 0.0013f; slow += 0.001f * (wind - slow);
                float centre = 105f + 97f * churn + 45f * Mathf.Sin(t * 4.7f);
                float w = Mathf.PI * 2 * centre / Rate;
                // A two-state resonator driven by n2 rings at a centre frequency wandering around
                // 105 + 97·churn Hz.
                p1 += w * (n2 - p2 - 0.32f * p1); p2 += w * p1;
                float formant = (p2 - n3) * 0.47f + (n2 - n3) * 0.34f;
                float tissue = (n1 - n2) * (0.046f + 0.072f * churn);
                float swell = 0.56f + 0.55f * churn + Mathf.Min(0.45f, Mathf.Abs(slow) * 17f);
                source[i] = (formant + tissue) * swell;
            }
            float[] loop = new float[duration];
            System.Array.Copy(source, gap, loop, 0, duration);
            // The first half-second, which precedes the loop's start in source, is faded in over
            // the loop's last half-second with an equal-power cos/sin curve, so the end runs
            // straight into sample 0.
            for (int i = 0; i < gap; i++)
            {
                float u = Mathf.PI * 0.5f * i / (gap - 1);
                int target = duration - gap + i;
                loop[target] = loop[target] * Mathf.Cos(u) + source[i] * Mathf.Sin(u);
            }
            return loop;
        }
    }
}
