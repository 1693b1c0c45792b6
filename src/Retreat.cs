/*
 * Tracks a hurt flash, a pending retreat and an 11-second retreat window, plus up to 8 scored
 * candidate points; Hit arms the retreat, Begin opens the window, Consider offers points and Next
 * removes the best one.
 */
namespace PriveTec
{
    internal sealed class Retreat
    {
        const int Capacity = 8;
        readonly V[] points = new V[Capacity];
        readonly float[] scores = new float[Capacity];
        int count;
        internal bool Pending { get; private set; }
        internal float Until { get; private set; }
        internal float FlashUntil { get; private set; }
        internal void Reset() { Pending = false; Until = FlashUntil = 0f; count = 0; }
        /// <summary>
        /// A lethal drop (after is 0) still flashes for 0.32 but sets no pending retreat; a
        /// non-drop returns false and changes nothing.
        /// </summary>
        internal bool Hit(int before, int after, float now)
        {
            if (after >= before) return false;
            FlashUntil = now + 0.32f;
            Pending = after > 0;
            Until = 0f;
            return true;
        }
        internal void Begin(float now) { Pending = false; Until = now + 11f; }
        internal void ClearRoutes() { count = 0; }
        /// <summary>
        /// Moves with travelSq under 9 are ignored; a point whose difference from a kept one has Sq
        /// below 16 replaces it only if it scores higher. travelSq 25 and playerSq 16 give 16·0.8 +
        /// 25·0.2 = 17.8.
        /// </summary>
        internal void Consider(V point, float travelSq, float playerSq, bool different)
        {
            if (travelSq < 9f) return;
            float score = System.MathF.Min(travelSq, playerSq) * 0.8f + travelSq * 0.2f + (different ? 10000 : 0);
            for (int i = 0; i < count; i++)
            {
                if ((point - points[i]).Sq >= 16f) continue;
                if (score <= scores[i]) return;
                count--; points[i] = points[count]; scores[i] = scores[count];
                break;
            }
            int slot = count;
            if (count == Capacity)
            {
                slot = 0;
                for (int i = 1; i < count; i++) if (scores[i] < scores[slot]) slot = i;
                if (score <= scores[slot]) return;
            }
            else count++;
            scores[slot] = score; points[slot] = point;
        }
        internal bool Next(out V point)
        {
            point = default(V);
            if (count == 0) return false;
            int best = 0;
            for (int i = 1; i < count; i++) if (scores[i] > scores[best]) best = i;
            point = points[best];
            count--; points[best] = points[count]; scores[best] = scores[count];
            return true;
        }
    }
}
