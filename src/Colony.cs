/*
 * Advances a whole worm colony by one fixed Dt per Step call, with every worm stored as Links
 * consecutive entries (index w * Links + l, l = 0 the head) in shared per-point arrays. Reset
 * seeds a ring of bodies and per-worm state, and Step calls it again itself when the player jumps
 * more than 2.5 units. Each Step copies Points into Start as the previous frame, applies
 * casualties and samples Flow. Each live worm then either runs the wall and ceiling route machine
 * (Traverse, Canopy, SurfaceStroke), which places points directly, or integrates per-point
 * velocities toward a target taken from a delayed trail of player positions. Bend, link-length,
 * separation and surface-projection passes follow, and velocity is rebuilt from the displacement.
 */
using System;

namespace PriveTec;

// The whole colony, advanced as one system. All points of every worm live in a single array of
// Count * Links entries and all neighbour queries come out of one spatial hash, so the cost is
// linear in the total point count no matter how many worms there are.
internal sealed class Colony
{
    /// <summary>
    /// Points are this step's positions. Start is the copy taken at the top of Step, so every
    /// per-worm read sees last frame and writes go only to Points; Casualties also uses Start heads
    /// to order kills.
    /// </summary>
    internal readonly V[] Points, Start;
    /// <summary>
    /// Per-worm traits. Length is the rest distance between neighbouring points, for example radius
    /// 0.041 with a zero draw gives (0.69 + 0.15) / 9 ≈ 0.093.
    /// </summary>
    internal readonly float[] Radius, Phase, Length;
    internal readonly int Count;
    /// <summary>
    /// Casualty level: 255 kills every worm, and other values scale to at most 57 percent, so Loss
    /// 128 with Count 100 gives round(28.6) = 29.
    /// </summary>
    internal byte Loss { get; set; }
    /// <summary>
    /// Only grows between Resets, because Casualties never revives a worm.
    /// </summary>
    internal int Dead { get; private set; }
    /// <summary>
    /// Number of worms on the overhead route (3) during the last Step.
    /// </summary>
    internal int Overhead { get; private set; }
    internal bool Regrouping { get; private set; }

    /// <summary>
    /// Several places hard-code 9 or l / 9f as the last link index, so changing this also means
    /// changing those.
    /// </summary>
    internal const int Links = 10;
    internal const float Dt = 1f / 30f;
    static float Sat(float x) => MathF.Min(1f, MathF.Max(0f, x));

    readonly V[] velocity;
    internal readonly float[] Compression;
    readonly V[] headings, bend;
    /// <summary>
    /// tempo ranges 0.76 to 1.31 and gates routes. climb is remaining wall-climb time, cooldown
    /// blocks new climbs while above zero, and grip is the grounded fraction from the last step.
    /// </summary>
    readonly float[] tempo, climb, cooldown, grip;
    /// <summary>
    /// Spatial-hash chains: each entry holds the next point index plus one, and zero ends the
    /// chain.
    /// </summary>
    readonly int[] next;
    internal readonly Surfaces World = new Surfaces();
    /// <summary>
    /// One bucket per Hash value, so its length must match the &amp; 8191 mask.
    /// </summary>
    readonly int[] heads = new int[8192];
    /// <summary>
    /// Ring buffer of recent player positions written at cursor; delayed reads give each worm a
    /// lagged target.
    /// </summary>
    readonly V[] trail = new V[48];
    V anchor;
    /// <summary>
    /// Smoothed horizontal player velocity, capped at 9 before blending.
    /// </summary>
    V drift;
    /// <summary>
    /// Wall normal a worm committed to when a climb or route started, compared by dot product to
    /// reject a different face.
    /// </summary>
    readonly V[] wallNormals;
    readonly float[] excursion;
    /// <summary>
    /// Route state per worm: 0 floor, 1 start on the wall, 2 rising, 3 arching along the ceiling, 4
    /// coming back down.
    /// </summary>
    readonly byte[] route;
    internal readonly AlranixFlow Flow;
    readonly float[] strokePhase, turnBias;
    /// <summary>
    /// Size shrinks only for killed worms, and every constraint loop skips a worm once it reaches
    /// zero.
    /// </summary>
    internal readonly float[] Gape, Size;
    readonly bool[] killed;
    readonly float[] alarm;
    readonly V[] shock;
    /// <summary>
    /// Sideways commitment of -1, 0 or +1 set when a tall wall blocks the way; only Reset clears
    /// it.
    /// </summary>
    readonly float[] branch;
    /// <summary>
    /// Copy of this step's forward, read by Casualties and Canopy.
    /// </summary>
    V front;
    bool hunting;
    int cursor;
    float streaming;
    float clock, splitTime, settled;
    /// <summary>
    /// Previous mood, used to detect the first step of a rush or scatter.
    /// </summary>
    Mood last;
    internal float Tension { get; private set; }
    internal bool Reduced { get; set; }
    internal float Speed => MathF.Sqrt(drift.Sq);

    /// <summary>
    /// Allocates every array and draws per-worm traits from a seeded Random, so one seed always
    /// gives the same colony. Positions stay at zero until Reset runs.
    /// </summary>
    internal Colony(int count, int seed)
    {
        Count = count;
        var rng = new Random(seed);
        Points = new V[count * Links]; Start = new V[Points.Length];
        velocity = new V[Points.Length]; Compression = new float[Points.Length]; bend = new V[Points.Length];
        next = new int[Points.Length]; headings = new V[count]; wallNormals = new V[count];
        excursion = new float[count]; route = new byte[count]; Flow = new AlranixFlow(count);
        strokePhase = new float[count]; turnBias = new float[count]; Gape = new float[count]; Size = new float[count];
        killed = new bool[count]; alarm = new float[count]; shock = new V[count]; branch = new float[count];
        Radius = new float[count]; Phase = new float[count]; Length = new float[count];
        tempo = new float[count]; climb = new float[count]; cooldown = new float[count];
        grip = new float[count];
        for (int w = 0; w < count; w++)
        {
            Radius[w] = 0.041f + 0.032f * (float)rng.NextDouble();
            Length[w] = (0.69f + 0.31f * (float)rng.NextDouble() + 3.65f * Radius[w]) / 9f;
            Phase[w] = (float)rng.NextDouble() * MathF.PI * 2f;
            tempo[w] = 0.76f + (float)rng.NextDouble() * 0.55f;
            // Spreads turnBias over -1 to 1 so neighbouring indices tend to turn different ways.
            turnBias[w] = MathF.Sin(w * 2.399963f + Phase[w]);
        }
    }

    // Spawn in a ring with every head ahead of its tail, so nothing overlaps on the first frame.
    internal void Reset(V center)
    {
        // Flow is reset here as well, so a teleport reset also clears the current field.
        anchor = center; drift = default; streaming = 0; Dead = 0; Flow.Reset();
        for (int w = 0; w < Count; w++)
        {
            strokePhase[w] = Phase[w];
            Gape[w] = alarm[w] = branch[w] = 0f;
            Size[w] = 1f; killed[w] = false; shock[w] = default;
        }
        // Filling the trail with the centre makes early delayed reads point at the player rather
        // than at zero.
        for (int i = 0; i < trail.Length; i++) trail[i] = center;
        settled = splitTime = clock = Tension = 0f;
        Regrouping = false; last = Mood.Rest;
        Array.Clear(velocity, 0, velocity.Length);
        for (int w = 0; w < Count; w++)
        {
            float ring = w * 2.399963f;
            // The square root spreads worms evenly over the disc area: with Count 100, worm 0 sits
            // at 0.09 and worm 99 at 1.27.
            float r = 1.27f * MathF.Sqrt((w + 0.5f) / Count);
            var outward = new V(MathF.Cos(ring), 0, MathF.Sin(ring));
            // Heading is tangent to the ring, and odd and even worms circle in opposite
            // directions.
            var heading = new V(-outward.z, 0, outward.x); if (w % 2 == 0) heading *= -1f;
            headings[w] = heading;
            cooldown[w] = climb[w] = excursion[w] = 0f; route[w] = 0; grip[w] = 1f;
            var head = center + outward * r + V.Up * (Radius[w] + 0.32f * (1f - r * 0.75f) * (0.55f + 0.45f * MathF.Sin(Phase[w])) + 0.077f * (w % 3));
            for (int l = 0; l < Links; l++)
            {
                // Points span +4.5 to -4.5 lengths around the computed head, so neighbours start
                // exactly Length apart along the heading before the small wiggle.
                float behind = (4.5f - l) * Length[w];
                var p = head + heading * behind + outward * (0.085f * MathF.Sin(behind * 7f + Phase[w])) + V.Up * (0.055f * MathF.Cos(behind * 8f + ring));
                World.Project(ref p, Radius[w]);
                // Writing Start as well keeps the first Step's velocity derivation free of a jump.
                Points[w * Links + l] = Start[w * Links + l] = p;
            }
        }
    }

    /// <summary>
    /// Runs every Step, but does work only when Loss asks for more dead than already exist. It
    /// kills outward in bands from a point ahead of the player and then jolts the survivors.
    /// </summary>
    void Casualties(V center)
    {
        int wanted = Loss == 255 ? Count : (int)MathF.Round(Count * 0.57f * Loss / 255f);
        if (wanted <= Dead) return;
        // The sid works in a direction. Order casualties by their ring across it, then the live
        // volume bridges into the hole and reforms around the survivors.
        V killPoint = center + front * 0.37f;
        float best = float.MaxValue;
        for (int w = 0; w < Count; w++) { float d = (Start[w * Links] - killPoint).Sq; if (!killed[w] && d < best) best = d; }
        // Band and distances are squared lengths. The first band takes the nearest live head plus
        // 0.035.
        float band = best + 0.035f;
        while (Dead < wanted)
        {
            // This local shadows the hash-chain field of the same name inside the loop.
            float next = float.MaxValue;
            for (int w = 0; w < Count && Dead < wanted; w++)
            {
                if (killed[w]) continue;
                float d = (Start[w * Links] - killPoint).Sq;
                // Heads outside the band set the next band, which widens to that nearest remaining
                // distance plus 0.075. Since wanted never exceeds Count, live worms remain while
                // the loop runs.
                if (d > band) { next = MathF.Min(next, d); continue; }
                killed[w] = true; Dead++; route[w] = 0;
            }
            band = next + 0.075f;
        }
        for (int w = 0; w < Count; w++) if (!killed[w])
        {
            var offset = Start[w * Links] - killPoint;
            // Weight falls with distance from the kill point: at 0.5 units it is 0.89, giving a
            // 3.4 shove, and past about 2.03 units it is zero.
            float weight = Sat(1.18f - 0.58f * MathF.Sqrt(offset.Sq));
            alarm[w] = weight; shock[w] = offset.Unit * (3.8f * weight); shock[w].y = 0f;
        }
    }

    // Bodies also bridge upside-down under slabs. The head looks for a low soft layer above the
    // player and carries the whole animal level with it, winding only around the body axis.
    bool Canopy(int w, V center, float wave, float time)
    {
        // Only engages when the head is within 0.28 of ceiling height and within 2.2 units
        // horizontally; beyond 0.7 units the slab must report support of at least 0.6.
        int h = w * Links; var head = Start[h];
        float ceiling = World.Ceiling - Radius[w];
        var offset = head - center; offset.y = 0f;
        if (MathF.Abs(head.y - ceiling) > 0.28f || offset.Sq > 4.84f || offset.Sq > 0.49f && World.Support(offset) < 0.6f)
            return false;
        // Stop before the slab edge so the load path is still there even as the body narrows.
        var lateral = new V(-front.z, 0, front.x);
        var want = front * (0.89f + 0.42f * MathF.Sin(time * 2.2f + Phase[w])) +
                   lateral * (turnBias[w] * 0.83f + 0.26f * MathF.Sin(wave * 0.6f));
        // Limit shortens the target by the support value reported in that direction.
        want = want.Limit(World.Support(want));
        var current = Flow[w] * 0.86f; current.y = 0f;
        // Moves with the player's drift plus a spring toward the target, with the spring part
        // capped at 4.45 per second.
        var move = (drift + ((want - offset) * 4f + current).Limit(4.45f)) * Dt;
        // Vertical motion is set to snap straight to the ceiling line instead of being integrated.
        move.y = ceiling - head.y;
        SurfaceStroke(w, move, V.Up * -1f, wave);
        return true;
    }

    /// <summary>
    /// Returning true means the worm was placed by SurfaceStroke and Step skips its physics; false
    /// hands it back, and Step then clears the route and sets a cooldown.
    /// </summary>
    bool Traverse(int w, V center, float wave, float time)
    {
        if (route[w] == 3 && hunting) return Canopy(w, center, wave, time);
        int h = w * Links; var head = Start[h];
        // Local balance runs away on one side when the source and finish both pull that way.
        int lateral = turnBias[w] < 0 ? 0 : 1;
        // Worms with tempo under 0.85 never start a route. Others start only while the sine stays
        // under the threshold, and the higher hunting threshold lets them start more often.
        if (route[w] == 0 && (tempo[w] < 0.85f || MathF.Sin(Phase[w] * 3.7f + clock * 0.91f) > (hunting ? 0.53f : 0.17f)))
            return false;
        int wall = World.Banks[lateral];
        // A negative bank index means no wall on that side. A worm already on a route swaps sides
        // if this bank's normal differs from its committed one by more than about 18 degrees.
        if (wall < 0 || route[w] != 0 && V.Dot(World.Normals[wall], wallNormals[w]) < 0.95f)
        {
            lateral = 1 - lateral;
            wall = World.Banks[lateral];
        }
        if (wall < 0) return false;

        var normal = World.Normals[wall];
        float radius = Radius[w];
        float wallDistance = World.Distances[wall];
        // Gap from the body surface to the wall plane, computed like wallSignedDistance in Step
        // minus the radius.
        float wallPosition = wallDistance + V.Dot(head - World.Origin, normal) - radius;
        float topOffset = World.Rises[lateral];
        // Only worms with tempo above 0.905 go over the top when the wall reaches the ceiling.
        bool roof = topOffset >= World.Ceiling - 0.06f && tempo[w] > 0.905f;
        float top = roof ? World.Ceiling - radius
                         : MathF.Min(topOffset - radius, center.y + 1.08f + 0.95f * tempo[w]);
        float floorY = World.FloorAt(head) + radius;
        if (top - floorY < 0.7f) return false;

        // Once it has left the floor it stays with this wall and finishes the route. This
        // prevents one passive vertex deciding halfway across that the sid has taken the wrong
        // face, while still allowing shape noise in the form of the traversal.
        if (route[w] == 0)
        {
            // A route starts only from near the floor (head within 0.48) and after cooldown has
            // run out.
            if (head.y - floorY > 0.48f || cooldown[w] > 0f) return false;
            wallNormals[w] = normal; route[w] = 1; climb[w] = 0; excursion[w] = 0;
        }
        else if (V.Dot(normal, wallNormals[w]) < 0.95f || head.y > top + 0.28f ||
                 route[w] == 3 && (!roof || head.y < top - 0.28f)) return false;

        var side = new V(-normal.z, 0, normal.x);
        float phase = Phase[w], pace = tempo[w];
        float alignment = V.Dot(Flow[w], side);
        float want = 1.17f * turnBias[w] + 0.58f * MathF.Sin(phase * 3.1f + time * 1.43f) + 0.18f * MathF.Sin(wave * 0.66f);
        float along = V.Dot(head - center, side);
        float span = along > 0 ? World.Positive[lateral] : World.Negative[lateral];
        // Route 1 may begin beyond the wall's side extent, but later stages abort once the head is
        // 0.3 past it.
        if (route[w] != 1 && MathF.Abs(along) > span + 0.3f) return false;
        want = MathF.Max(-World.Negative[lateral], MathF.Min(World.Positive[lateral], want));
        float floor = floorY;
        float offset = 0f;
        // With tempo 1, no hunting and no current, speed swings between 2.43 and 4.47 per second
        // with the stroke.
        float speed = (hunting ? 1.36f : 1f) * (3.45f + 1.02f * MathF.Cos(wave) + 0.61f * Flow[w].y) * pace;
        // An ascending load path comes with a very small forward budget. Gravity, compression
        // and sid advance have to fit inside the same traction limit while the worm is rising;
        // it is not thrown through on surface speed alone.
        if (route[w] == 2 || route[w] == 4)
        {
            float slope = MathF.Sin(head.y * 2.3f - time * 3.1f + phase);
            // The factor ranges 0.52 to 1.0: slope -1 gives Sat(-0.19) = 0, so 0.52, and any slope
            // above about -0.23 gives full speed.
            speed *= 0.52f + 0.48f * Sat(1.36f + slope * 1.55f);
        }

        // Route 2 begins once the gap is under 0.09, and ends at the top in 3 with a roof or 4
        // without.
        if (route[w] == 1 && wallPosition < 0.09f) route[w] = 2;
        if (route[w] == 2)
        {
            if (wallPosition > 0.32f) return false;
            floor = top;
            if (head.y >= top - 0.1f) { route[w] = roof ? (byte)3 : (byte)4; excursion[w] = 0f; }
        }
        if (route[w] == 3)
        {
            floor = top;
            excursion[w] += Dt * pace;
            // u runs 0 to 1 over (1.63 + 0.74 sin phase) / pace seconds, so sin(πu) rises to 1
            // halfway and returns to 0.
            float u = Sat(excursion[w] / (1.63f + 0.74f * MathF.Sin(phase)));
            float arch = MathF.Sin(MathF.PI * u);
            // The arch bulges toward the room first. Its side position still follows the sid.
            offset = MathF.Min(wallDistance + 0.24f, 0.88f + 0.93f * pace) * arch *
                     (0.82f + 0.12f * MathF.Sin(wave) + 0.12f * V.Dot(Flow[w], normal));
            want += arch * 0.48f * turnBias[w];
            if (u >= 1f && wallPosition < 0.12f) route[w] = 4;
        }
        if (route[w] == 4)
        {
            if (wallPosition > 0.32f) return false;
            floor = floorY;
            // Landing sets a cooldown of at least 0.41 and returns false, so Step clears the
            // route.
            if (head.y <= floorY + 0.14f) { cooldown[w] = 0.24f + 0.22f * pace; return false; }
        }

        // Small gait variation rather than a freely drifting sideways position. The follow term
        // keeps the body inside the ready band while both ends agree on a direction.
        float sidePosition = V.Dot(center - head, side) + want;
        // Sideways speed follows the player's drift plus a spring toward the chosen side slot,
        // clamped to ±3.6.
        float lateralSpeed = V.Dot(drift, side) + MathF.Max(-3.6f, MathF.Min(3.6f, sidePosition * 3.2f + alignment * 1.37f));
        var move = side * lateralSpeed * Dt;
        // Offset and vertical target both carry their own traction budget.
        move += normal * MathF.Max(-speed * Dt, MathF.Min(speed * Dt, offset - wallPosition));
        move.y = MathF.Max(-speed * Dt, MathF.Min(speed * Dt, floor - head.y));

        // Route 1 strokes against up, route 3 against down, and routes 2 and 4 against the wall
        // normal.
        var stroke = route[w] == 1 ? V.Up : route[w] == 3 ? V.Up * -1f : normal;
        SurfaceStroke(w, move, stroke, wave);
        return true;
    }

    /// <summary>
    /// Places a worm kinematically. The head moves by delta, and each later point is set exactly
    /// Length from its predecessor toward its own old position plus a sideways sway, so link length
    /// holds without the physics path. Step's end still derives velocity from the displacement.
    /// </summary>
    void SurfaceStroke(int w, V delta, V normal, float wave)
    {
        int h = w * Links;
        Points[h] = Start[h] + delta;
        if (delta.Sq > 0.00001f) headings[w] = delta.Unit;
        var lateral = V.Cross(normal, headings[w]).Unit;
        float amplitude = MathF.Sin(wave), compression = MathF.Cos(wave);
        for (int l = 0; l < Links; l++)
        {
            int i = h + l;
            if (l > 0)
            {
                var from = Start[i] - Points[i - 1];
                var along = from.Unit * Length[w];
                Points[i] = Points[i - 1] + along + lateral * (Length[w] * amplitude * 0.19f);
            }
            Compression[i] = compression;
            bend[i] = lateral * (amplitude * Length[w] * 0.71f) + normal * (compression * Length[w] * 0.11f);
            // Advance the body vibration one vertex per vertex so adjacent gaps can compress and
            // open without the tail ever settling to the same rhythm as the head.
            float cos = compression * 0.76604444f - amplitude * 0.64278764f;
            amplitude = amplitude * 0.76604444f + compression * 0.64278764f;
            compression = cos;
        }
    }

    internal void Step(V center, V forward, Mood mood)
    {
        var target = center - anchor;
        // A player jump of more than 2.5 units respawns the colony around the new position instead
        // of dragging it.
        if (target.Sq > 2.5f * 2.5f) Reset(center);
        clock += Dt;
        // Horizontal player velocity from the position change, taken before anchor is overwritten.
        var pull = (center - anchor) * (1f / Dt);
        pull.y = 0f;
        anchor = center;
        bool rush = mood == Mood.Rush, scatter = mood == Mood.Scatter;
        drift = drift + (pull.Limit(9f) - drift) * (rush ? 0.76f : 0.36f);
        // Eases toward 1 while rushing: 0.24 after one step and 0.42 after two.
        Tension += ((rush ? 1f : 0f) - Tension) * 0.24f;
        // In a run the heading comes from where it is actually going, so the body aligns into
        // the curve instead of the head swinging toward the player and the tail trailing behind.
        float speed = Speed;
        // Forward comes from drift whenever the player moves faster than 0.4 outside rush; a
        // near-zero forward falls back to +z.
        if (speed > 0.4f && !rush) forward = drift.Unit;
        if (forward.Sq < 0.1f) forward = new V(0, 0, 1);
        var lateral = new V(-forward.z, 0, forward.x);
        cursor = (cursor + 1) % trail.Length; trail[cursor] = center;
        // Reaches full strength at speed 1.43 or more, easing in by 9.5 percent per step.
        streaming += (Sat(speed * 0.7f) - streaming) * 0.095f;

        int together = 0, settledCount = 0;
        // From here on, reads use Start and writes use Points, so worm order does not change the
        // result before the constraint passes.
        Array.Copy(Points, Start, Points.Length);
        front = forward;
        hunting = mood == Mood.Hunt;
        Overhead = 0;
        // Casualties runs before Flow.Sample so the sample already sees this step's dead.
        Casualties(center);
        Flow.Sample(Start, headings, clock, Reduced, killed);
        for (int w = 0; w < Count; w++)
        {
            int h = w * Links;
            float radius = Radius[w], span = Length[w];
            if (killed[w])
            {
                // Size drops from 1 to 0 in about 0.26 seconds, roughly eight steps, after which
                // all constraint work skips the worm.
                Size[w] = MathF.Max(0f, Size[w] - Dt * 3.9f);
                // Relax the remains downward rather than chaining them to a living point.
                for (int l = h; l < h + Links; l++) { Points[l].y -= Dt * 1.5f; bend[l] = default; }
                continue;
            }
            // Alarm decays from full to zero in about 0.66 seconds.
            alarm[w] = MathF.Max(0f, alarm[w] - Dt * 1.52f);
            V head = Start[h], body = Start[h + 4] - center; body.y = 0;
            float phase = Phase[w], pace = tempo[w], time = clock * pace;
            var current = Flow[w]; float pressure = Flow.Pulse(w);

            // Retimed by the upstream/downstream current: members of a school oppose that
            // column, while locally exposed or shed members inherit its slower rhythm.
            float stride = strokePhase[w] + Dt * pace * (6.8f + MathF.Min(4f, speed * 0.9f) + pressure * 1.4f + (rush ? 4 : 0));
            if (stride > MathF.PI * 2f) stride -= MathF.PI * 2f;
            strokePhase[w] = stride;
            float gape = Sat(0.14f + pressure * 0.21f + 0.25f * MathF.Sin(stride * 0.98f) +
                             Tension * 0.77f + (scatter ? 0.41f : 0f));
            Gape[w] += (gape - Gape[w]) * 0.31f;
            // May go negative without harm, because every test uses <= 0.
            cooldown[w] -= Dt;

            // On the ceiling rush keeps the load-path route; only mixed states settle to the floor.
            bool ceilingRoute = rush && route[w] == 3;

            if (!scatter && !rush && Traverse(w, center, stride, time))
            {
                if (route[w] == 3) Overhead++;
                settledCount++;
                continue;
            }
            // Any worm leaving a route waits at least 0.38 seconds before climbing again.
            if (route[w] != 0) { route[w] = 0; cooldown[w] = MathF.Max(0.38f, cooldown[w]); }
            float strike = MathF.Sin(stride), compression = MathF.Cos(stride);

            float near = MathF.Sin(phase * 2.17f + time * 2.27f);
            float fast = MathF.Sin(phase + time * 1.85f);
            float climbCycle = 0.5f + 0.5f * MathF.Sin(time * 3.7f + phase * 2.1f);
            float anchorCycle = 0.5f + 0.5f * MathF.Sin(phase * 4.31f + time * 0.83f);
            // Trail delay: below speed 2 it reaches up to 43 samples, at speed 4 up to 21, and it
            // stays under the trail's 48 entries.
            int delay = (int)(anchorCycle * MathF.Min(44f, 87f / MathF.Max(2f, speed)));
            int source = (cursor + trail.Length - delay) % trail.Length;
            var off = trail[source] - center; off.y = 0;
            // Direction of the player's path over the four samples before the delayed one,
            // replaced by forward in rush or when nearly still.
            var forwardTrail = trail[source] - trail[(source + trail.Length - 4) % trail.Length];
            forwardTrail.y = 0;
            if (forwardTrail.Sq < 0.002f || rush) forwardTrail = forward; else forwardTrail = forwardTrail.Unit;
            var trailLateral = new V(-forwardTrail.z, 0, forwardTrail.x);
            float swim = 0.62f * turnBias[w] + 0.38f * MathF.Sin(phase * 3.2f + time * 0.73f);
            float nod = 0.31f * MathF.Sin(clock * 3.1f - delay * 0.17f);
            float phasePull = Sat(0.58f + 0.48f * MathF.Sin(clock * 1.83f - delay * 0.14f) + 0.19f * pressure);
            if (!rush) swim *= 0.79f + 1.02f * phasePull;
            var trailTarget = off.Limit(2.85f) + forwardTrail * (0.24f + 0.82f * (1f - anchorCycle)) +
                          trailLateral * (swim * (0.46f + 0.23f * fast) + nod);
            var local = lateral * (swim * 1.02f) +
                        forward * (rush ? 1.95f * (0.58f - anchorCycle) : 0.73f * fast - 0.18f);
            // Rush: take a direct line relative to the player's own heading. Solving a separate
            // U-turn heading independently sends each worm its own way based on its phase, and the
            // colony splits when the route changes. Sharing one heading per mood keeps it together.
            var worldSeek = rush ? local : trailTarget * streaming + local * (1f - streaming);
            // Measured from the middle point (index 4) relative to the player, both horizontal.
            var follow = worldSeek - body;
            if (follow.Sq > 2.2f * 2.2f) together++;
            if (follow.Sq < 1.6f * 1.6f) settledCount++;
            // Rises from 0 at 0.95 units of error to 1 at 1.75 units; an error of 1.5 gives 0.69.
            float catchUp = Sat((MathF.Sqrt(follow.Sq) - 0.95f) * 1.25f);

            // Feed the current back into the centre line that bends the body.
            current.y = 0;
            var inter = trailLateral * fast + forwardTrail * MathF.Cos(phase * 1.3f + time * 1.45f);
            inter = inter * 0.62f + current * 1.27f;
            var seek = forwardTrail * (0.32f + MathF.Min(1.9f, speed * 0.5f)) +
                       inter * 0.85f + follow * (0.68f + catchUp * 1.75f);
            if (!rush && !scatter)
            {
                var probe = head + seek.Unit * 0.42f;
                float gap = World.Wall(probe, out var nearest);
                // Steers along the wall when the probe 0.42 ahead is within 0.19 of it, picking
                // the side that agrees with seek after turnBias.
                if (gap < 0.19f && nearest.Sq > 0.5f && head.y < World.Tops[World.HighSide(probe)])
                {
                    var around = new V(-nearest.z, 0, nearest.x);
                    if (V.Dot(around, seek) + turnBias[w] * 0.64f < 0f) around *= -1f;
                    if (MathF.Abs(branch[w]) < 0.24f && World.Tops[World.HighSide(probe)] > center.y + 1.35f)
                        branch[w] = V.Dot(around, trailLateral) < 0 ? -1 : 1;
                    // The push grows as the gap closes, reaching about 1.2 at contact.
                    seek += around * (Sat((0.19f - gap) * 3f) * 2.1f);
                }
            }
            // Rush discards every steering term above and aims straight ahead plus a part of the
            // follow error.
            if (rush) seek = forward * 2.3f + follow * 0.77f;

            float below = World.FloorAt(head);
            float standingHeight = head.y - below;
            int bank = World.HighSide(head);
            var wallNormal = World.Normals[bank];
            float wallSignedDistance = World.Distances[bank] + V.Dot(head - World.Origin, wallNormal);
            float overhead = World.Tops[bank];
            // A wall whose top is less than 1.35 above the player is climbed over rather than only
            // up.
            bool upward = overhead - center.y < 1.35f;
            // Every fourth worm never climbs, and worms with index divisible by three also skip
            // the ahead probe.
            bool neverClimbs = w % 4 == 0;
            // Check for the nearest surface ahead instead of pairing with one remembered start.
            // Cooldown and rotation make top entry an intermittent approach rather than a mode.
            bool meets = false;
            if (!neverClimbs && !scatter && !rush && cooldown[w] <= 0f && w % 3 != 0 && overhead > head.y - 0.015f)
            {
                var probe = trailLateral * (swim < 0 ? -1 : 1) + forwardTrail * 0.43f;
                if (World.Seek(head, probe, out var hit, out _) && standingHeight < 0.8f)
                {
                    meets = true;
                    seek -= hit * 2.6f;
                }
            }
            if (!neverClimbs && !scatter && head.y < overhead && wallSignedDistance < 0.24f &&
                cooldown[w] <= 0f && standingHeight < 0.85f)
            {
                // A wall target is first returned without the slower escape refusal. This gives
                // burrows deliberate side entries; end or retry passes still take the cheap path.
                if (meets || V.Dot(seek, wallNormal) < -0.05f || near > 0.33f)
                {
                    // A climb lasts 0.92 to 1.46 seconds, and the cooldown outlasts it by 0.65 +
                    // 0.51 × tempo, so a climb cannot retrigger while running.
                    climb[w] = 0.92f + 0.54f * climbCycle;
                    wallNormals[w] = wallNormal;
                    cooldown[w] = climb[w] + 0.65f + 0.51f * tempo[w];
                }
            }
            // Climbing continues only while the head stays within 0.42 of the same face, with
            // normals agreeing to a dot of 0.6.
            bool onWall = climb[w] > 0f && wallSignedDistance < 0.42f && V.Dot(wallNormal, wallNormals[w]) > 0.6f && !scatter;
            float climbRate = 0f;
            if (onWall)
            {
                climb[w] -= Dt;
                // Local buckling/rotation per worm. The wall capsule below bounds the contact;
                // layering waves here makes the body roll and overtake itself.
                float ceilingClearance = 0.82f + 0.95f * (0.5f + 0.5f * MathF.Sin(phase * 3.6f));
                float desiredCentre = upward ? overhead - below + 0.18f
                                             : ceilingClearance * Sat(climb[w] * 2.1f);
                // Vertical rate is six times the height error, clamped to -2.7 to 2.9.
                climbRate = MathF.Max(-2.7f, MathF.Min(2.9f, (desiredCentre - standingHeight) * 6f));
                // The body walks into the wall under its own steering. The centre is fixed by
                // the local capsule afterward, so the abdomen follows instead of losing contact.
                seek -= wallNormal * V.Dot(seek, wallNormal);
                seek.y = climbRate;
                // Once above the wall top it pushes off along the negative wall normal, both in
                // seek and directly on the head velocity, and ends the climb.
                if (upward && standingHeight > overhead - below + 0.04f)
                {
                    seek -= wallNormal * 2.2f;
                    velocity[h] -= wallNormal * 2.15f;
                    meets = false;
                    onWall = false;
                    climb[w] = 0f;
                }
            }
            else
            {
                climb[w] = 0f;
                seek.y = 0.18f * near;
                // Off the wall, heads bob slightly and sink when more than 0.4 above the floor.
                if (standingHeight > 0.4f) seek.y -= 0.7f;
            }
            // Never let the remembered heading trail behind the target.
            headings[w] = (headings[w] + (seek.Unit - headings[w]).Limit(onWall ? 0.54f : rush ? 0.6f : 0.32f)).Unit;

            bool standing = !onWall;
            var normal = (standing ? V.Cross(V.Up, headings[w]) : V.Cross(wallNormal, headings[w])).Unit;
            // Falls back to the player's lateral when the heading is almost parallel to the cross
            // axis.
            if (normal.Sq < 0.1f) normal = lateral;
            var binormal = V.Cross(headings[w], normal);

            var currentPull = drift * (rush ? 0.94f : 0.78f + 0.12f * strike);
            var apiece = headings[w] * ((0.76f + 0.66f * climbCycle) * pace);
            // Regrouping strengthens the follow pull from 1.6 to 2.35, and catchUp adds up to 2.9
            // more.
            var pursuit = follow * ((Regrouping ? 2.35f : 1.6f) + catchUp * 2.9f);
            // The ready ring keeps a 4.8 m follow band. Directed vertical force over that whole
            // span reads as levitation, so let the slab support carry the height once they agree.
            if (!rush && !scatter) pursuit += current * (0.95f * (1f - catchUp));
            if (upward && head.y >= overhead - 0.01f && head.y <= overhead + 0.28f &&
                wallSignedDistance < 0.15f && wallSignedDistance > -0.3f)
                pursuit -= wallNormal * 1.85f;
            // Once a surface has been met ahead, the face owns the separating normal. Remove only
            // the into-wall part of forward speed; track-up, seek and sideways pursuit continue
            // instead of leaving one frozen DOF.
            if (meets && !onWall)
                pursuit = (pursuit - wallNormal * V.Dot(pursuit, wallNormal)) * 0.78f - wallNormal * 1.72f;
            if (!rush) pursuit += trailLateral * (branch[w] * 2.67f);
            // Scatter replaces the own stroke with a push outward from the player and keeps only 9
            // percent of pursuit.
            if (scatter) { apiece = body.Unit * 1.78f; pursuit *= 0.09f; }
            apiece += shock[w] * alarm[w];
            // Floor drop within 0.21 ahead; more than 0.24 near the floor drives the worm over the
            // lip and pulls the head down.
            float lipAhead = World.FloorAt(head) - World.FloorAt(head + headings[w] * 0.21f);
            if (lipAhead > 0.24f && standingHeight < 0.22f)
                apiece += headings[w] * 1.23f;
            // One forward kick on the first rush step only.
            if (rush && last != Mood.Rush) velocity[h] += forward * (1.6f + 2f * climbCycle);
            int grounded = 0;

            for (int l = 0; l < Links; l++)
            {
                int i = h + l;
                var p = Start[i];
                // Taper runs 0 at the head to 1 at the tail, so the stroke drive is strongest at
                // the head.
                float taper = l / 9f;
                float strokeBias = 1f - taper;
                var restVelocity = velocity[i];
                var tangent = l == 0 ? headings[w] : (Start[i - 1] - p).Unit;

                float floor = World.FloorAt(p);
                float clearance = p.y - floor;
                // A point rests when within 0.026 of the floor after its radius.
                bool rests = clearance <= radius + 0.026f;
                if (rests) grounded++;

                Compression[i] = compression;
                // state ranges 0.02 to 1 with compression, scaling resting drive and traction.
                float state = 0.51f + 0.49f * compression;

                float up = Sat((-compression - 0.2f) * 1.38f);
                var desired = currentPull + pursuit + apiece * (strokeBias * strokeBias * 1.65f) + tangent * (0.38f + 0.52f * state);
                if (rests && !rush && !onWall)
                {
                    desired *= 0.07f + 1.55f * state;
                    desired -= restVelocity * (up * 0.22f);
                }
                // The supported body should carry its compression without losing traction. Severe
                // sideways buckling costs propulsion, but launching partly into its own wall does
                // not read as rolling forward; it makes the burrow shake.
                float traction = rests ? 0.58f + 0.32f * state : 0.14f + 0.32f * strokeBias + 0.1f * grip[w];
                if (rush || catchUp > 0.65f) traction = MathF.Max(0.52f, traction);

                // The local wall keeps each capsule at its distance. Only a prolonged near field
                // is resolved from above rather than pushing across to a neighbouring interval.
                float lifting = -9.81f - restVelocity.y * 4.6f;
                if (!neverClimbs && !scatter) lifting += strokeBias * (2.4f + 4.1f * climbCycle);
                if (onWall)
                {
                    float distance = wallSignedDistance + V.Dot(p - head, wallNormal);
                    float toHead = MathF.Min(1.7f, distance * 4f);
                    float clamp = Sat(1.25f - distance * 2.2f);
                    // Removes any push away from the wall and adds a constant pull into it that
                    // grows with distance, capped at 1.7.
                    desired -= wallNormal * (V.Dot(desired, wallNormal) + 0.65f + toHead);
                    // The body polyline can be locally tangent even when the head has reached the
                    // face. Resolve only near the slab plane, otherwise a high ceiling re-levitates.
                    if (distance < 0.26f && p.y < overhead + 0.025f)
                    {
                        float liftTarget = (climbRate * strokeBias + (head.y - p.y) * 4f - restVelocity.y) * 12f;
                        // Near the face, vertical acceleration blends toward a target that follows
                        // the climb rate and the head's height.
                        lifting += (liftTarget - lifting) * clamp;
                    }
                }
                else if (clearance > 0.36f)
                {
                    // Extra downward pull above 0.36 clearance, for example 3.4 at 0.5, capped at
                    // 14.
                    lifting -= MathF.Min(14f, (clearance - 0.36f) * 24f);
                }
                if (ceilingRoute)
                {
                    restVelocity.y = -MathF.Max(2.2f, clearance * 2.75f);
                    lifting = -8f;
                }
                if (!onWall && i == h && lipAhead > 0.24f && standingHeight < 0.22f)
                    lifting -= 14f;
                // Resting points cannot keep falling; the floor stops their downward speed.
                if (rests && restVelocity.y < 0f) restVelocity.y = 0f;

                var acceleration = desired - restVelocity;
                // Steering is horizontal only. Height comes from the lifting acceleration added
                // next.
                acceleration.y = 0f;
                // The horizontal velocity change per step is capped at 1.55, or 3.4 in rush.
                restVelocity += (acceleration * traction).Limit(rush ? 3.4f : 1.55f);
                restVelocity.y += lifting * Dt;
                // Seed outward motion on the first scatter frame so the point carries there by
                // itself instead of snapping.
                if (scatter && last != Mood.Scatter)
                    restVelocity += body.Unit * (3.8f + climbCycle * 2.1f) + V.Up * climbCycle * 0.75f;
                Points[i] = p + restVelocity.Limit(rush ? 12 : 8) * Dt;

                // The bend field is the head-to-tail curvature that solves the centre line into
                // an S, plus the static camber for compression and expansion. Its lateral part
                // swings the tip by up to half a body length, so the centre being correct does
                // not mean the shape is: it is the whole of what the eye reads as a worm.
                bend[i] = (normal * strike + binormal * (0.32f * compression)) * (span * (0.61f + 0.19f * climbCycle));
                // Advance the body vibration one vertex per vertex, the same rotation the surface
                // stroke uses.
                float rotated = strike * 0.76604444f - compression * 0.64278764f;
                compression = compression * 0.76604444f + strike * 0.64278764f;
                strike = rotated;
            }
            // Three or more grounded points give full grip.
            grip[w] = MathF.Min(1f, grounded * 0.4f);
        }
        // Split and settled timers run on live worms. With 100 alive, more than 29 far away starts
        // the split timer, and at least 84 close starts the settled one.
        splitTime = together > (Count - Dead) * 0.29f ? splitTime + Dt : 0f;
        settled = settledCount >= (Count - Dead) * 0.84f ? settled + Dt : 0f;
        // Hysteresis: regrouping starts after 0.4 seconds split or on scatter, and stops only
        // after 0.42 seconds settled outside scatter.
        if (splitTime > 0.4f || scatter) Regrouping = true;
        if (settled > 0.42f && !scatter) Regrouping = false;
        last = mood;

        // Both pinned links are reasserted between passes, so dragging either still moves the
        // whole worm on the first pass.
        int passes = Reduced ? 2 : 3;
        for (int pass = 0; pass < passes; pass++)
        {
            for (int w = 0; w < Count; w++)
            {
                if (Size[w] <= 0f) continue;
                int b = w * Links;
                for (int l = b + 1; l < b + Links - 1; l++)
                {
                    // Moves the local second difference toward bend[l]. The three corrections
                    // change it by six times stretch, which removes 81 percent of the error.
                    var stretch = (bend[l] - (Points[l - 1] + Points[l + 1] - Points[l] * 2f)) * 0.135f;
                    Points[l - 1] += stretch; Points[l] -= stretch * 2f; Points[l + 1] += stretch;
                }
                for (int link = 1; link < Links; link++)
                {
                    // Pass 1 walks tail to head and the others head to tail, so neither end always
                    // wins.
                    int i = pass == 1 ? b + Links - link : b + link;
                    var step = Points[i] - Points[i - 1];
                    // Each end takes half of the length error.
                    var fix = (step - step.Unit * Length[w]) * 0.5f;
                    Points[i - 1] += fix; Points[i] -= fix;
                }
            }
            // Separation runs once, in the middle pass, and passes is always at least two.
            if (pass == 1) Separate();
            for (int w = 0; w < Count; w++)
            {
                if (Size[w] <= 0f) continue;
                int b = w * Links;
                // The tail point projects with 55 percent of the radius.
                for (int l = 0; l < Links; l++) World.Project(ref Points[b + l], Radius[w] * (l == 9 ? 0.55f : 1f));
            }
        }
        for (int w = 0; w < Count; w++)
        {
            if (Size[w] <= 0f) continue;
            int b = w * Links;
            for (int l = b + 1; l < b + Links; l++)
            {
                var span = Points[l] - Points[l - 1];
                // Final sweep from the head outward sets every link exactly to Length, with
                // coincident points placed behind along the heading.
                Points[l] = Points[l - 1] + (span.Sq < 1e-10f ? headings[w] * -1f : span.Unit) * Length[w];
                World.Project(ref Points[l], Radius[w] * (l == b + Links - 1 ? 0.55f : 1f));
            }
            // Scale 28.2 is a little under 1 / Dt, so rebuilt velocity is about 94 percent of the
            // true displacement rate, capped at 7 or 11 in rush.
            for (int l = b; l < b + Links; l++) velocity[l] = ((Points[l] - Start[l]) * 28.2f).Limit(rush ? 11 : 7);
        }
    }

    /// <summary>
    /// XOR of scaled cell coordinates, masked to 13 bits; different cells can share a bucket, which
    /// is harmless because Separate checks real distances and walks each bucket once.
    /// </summary>
    static int Hash(int x, int y, int z) => (x * 73856093 ^ y * 19349663 ^ z * 83492791) & 8191;

    /// <summary>
    /// Buckets fill as points are processed, so each point tests only points inserted before it and
    /// every pair is handled once. Cells are 1 / 3.6 ≈ 0.28 units wide. Killed points are neither
    /// tested nor inserted.
    /// </summary>
    void Separate()
    {
        Array.Clear(heads, 0, heads.Length);
        for (int i = 0; i < Points.Length; i++)
        {
            if (killed[i / Links]) continue;
            var p = Points[i];
            float sx = p.x * 3.6f, sy = p.y * 3.6f, sz = p.z * 3.6f;
            int x = (int)MathF.Floor(sx), y = (int)MathF.Floor(sy), z = (int)MathF.Floor(sz);
            // Eight-cell stencil centred on the point, so the ball always overlaps every cell it
            // can reach: radius 0.041 m is 0.148 cells and strictly less than half a cell.
            int ox = (int)MathF.Floor(sx - 0.5f), oy = (int)MathF.Floor(sy - 0.5f), oz = (int)MathF.Floor(sz - 0.5f);
            float radius = Radius[i / Links];
            for (int sector = 0; sector < 8; sector++)
            {
                int cell = Hash(ox + (sector & 1), oy + ((sector >> 1) & 1), oz + (sector >> 2)), earlier = 0;
                // A bucket that two cells of the stencil share is walked once.
                while (earlier < sector && Hash(ox + (earlier & 1), oy + ((earlier >> 1) & 1), oz + (earlier >> 2)) != cell) earlier++;
                if (earlier < sector) continue;
                // At most 22 chain entries per cell are examined, so neighbours past that are
                // skipped in this pass.
                int a = heads[cell], visited = 22;
                while (a != 0 && visited-- > 0)
                {
                    int j = a - 1; a = next[j];
                    // Points of the same worm never push each other; link constraints handle them.
                    if (j / Links == i / Links) continue;
                    var offset = p - Points[j];
                    float sq = offset.Sq, limit = (radius + Radius[j / Links]) * 1.09f;
                    if (sq >= limit * limit || sq < 1e-9f) continue;
                    // Each point moves half the overlap, making a contact distance of 1.09 × the
                    // summed radii.
                    var push = offset * (0.5f * (limit / MathF.Sqrt(sq) - 1f));
                    // Upper links fan outward while the body is still climbing. Above the
                    // settled route it becomes pure side softness, so slabs are not convex-lenses.
                    if (MathF.Abs(offset.y) < limit * 0.47f && p.y < anchor.y + 0.54f && last != Mood.Rush)
                    {
                        float fan = (limit - MathF.Sqrt(sq)) * 0.205f * Sat(1.46f - (p.y - anchor.y) * 2.6f);
                        // Near the anchor's height outside rush, the higher of two level contacts
                        // is lifted a little, with ties broken by index.
                        if (offset.y > 0f || offset.y == 0f && i > j) p.y += fan; else Points[j].y += fan;
                    }
                    p += push;
                    Points[j] = Points[j] - push;
                }
            }
            Points[i] = p;
            int insert = Hash(x, y, z);
            // The point is inserted only after its own query, under its unshifted cell.
            next[i] = heads[insert]; heads[insert] = i + 1;
        }
    }
}
