/*
 * The worm enemy's own behaviour, on the Enemy object. On spawn it builds the colony's Mantle on a
 * child object. Each frame the host picks a Mood, walks the enemy with the game's navigation
 * toward the nearest visible player or along a retreat, bites on a rush and teaches Alranix-N the
 * sidesteps it sees; clients only draw what they see. Impact turns a health drop into a flash,
 * casualties and a retreat.
 */
using UnityEngine;
using UnityEngine.AI;

namespace PriveTec
{
    internal sealed class WormMind : MonoBehaviour
    {
        const float Sight = 14f, Reach = 1.8f, BiteEvery = 2f, Window = 0.5f;
        /// <summary>
        /// Sight lines stop at the layers Mantle surveys.
        /// </summary>
        internal static int Mask => LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        readonly Retreat retreat = new Retreat();
        EnemyHealth health;
        EnemyNavMeshAgent agent;
        Mantle mantle;
        byte casualties;
        bool fleeing, tracking, pending;
        V destination;
        float biteAt, sampleAt, lastLateral;
        Vector3 lastPlayer, pendingSide;
        AlranixN.Observation observation;

        private void Awake()
        {
            health = GetComponent<EnemyHealth>();
            agent = GetComponent<EnemyNavMeshAgent>();
        }

        private void Start()
        {
            var body = new GameObject("WORMS Colony");
            body.transform.SetParent(transform, false);
            mantle = body.AddComponent<Mantle>();
            mantle.Create(Plugin.Instance.Count.Value, GetInstanceID(), Plugin.Instance.Volume.Value);
            retreat.Reset();
        }

        /// <summary>
        /// Casualties grow with the share of EnemyHealth.health lost; only a lethal hit reaches
        /// 255, which kills every worm.
        /// </summary>
        internal void Impact(int before, int after)
        {
            if (!retreat.Hit(before, after, Time.time)) return;
            casualties = after <= 0 ? (byte)255 : (byte)(255 * Mathf.Max(0, health.health - after) / health.health);
        }

        private void Update()
        {
            if (!mantle) return;
            float now = Time.time;
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            float pulse = Mathf.Clamp01((retreat.FlashUntil - now) / 0.32f);
            Vector3 position = transform.position, direction = transform.forward;
            Mood mood = Mood.Rest;
            if (casualties == 255)
            {
                if (host && agent) agent.Stop();
                mantle.Animate(mood, direction, casualties, pulse);
                return;
            }
            PlayerAvatar player = Nearest(position, out float distance);
            if (retreat.Pending) Flee(now, position, player);
            if (fleeing && now < retreat.Until)
            {
                // Each point reached gives way to the next best one until none is left.
                var point = new Vector3(destination.x, destination.y, destination.z);
                if ((point - position).sqrMagnitude < 1f) fleeing = retreat.Next(out destination);
                mood = Mood.Scatter;
                direction = Flat(point - position);
                if (host && agent) agent.SetDestination(point);
            }
            else if (player)
            {
                fleeing = false;
                var target = player.transform.position;
                if (host && Plugin.Instance.Adaptive.Value) target += Lead(target, position, distance, now);
                mood = distance <= Reach ? Mood.Rush : Mood.Hunt;
                direction = Flat(target - position);
                if (host)
                {
                    if (mood == Mood.Rush && now >= biteAt && player.playerHealth)
                    { biteAt = now + BiteEvery; player.playerHealth.Hurt(Plugin.Instance.Damage.Value); }
                    // A hunt waits while the colony regroups; a rush goes on.
                    if (agent) { if (mood == Mood.Hunt && mantle.Regrouping) agent.Stop(); else agent.SetDestination(target); }
                }
            }
            else
            {
                fleeing = tracking = pending = false;
                if (host && agent) agent.Stop();
            }
            if (direction.sqrMagnitude > 0f) transform.forward = direction;
            mantle.Animate(mood, direction, casualties, pulse);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.normalized; }

        /// <summary>
        /// The nearest player within sight range whose line from 0.35 above the colony is clear.
        /// </summary>
        PlayerAvatar Nearest(Vector3 position, out float distance)
        {
            PlayerAvatar best = null; distance = Sight;
            if (!GameDirector.instance) return null;
            foreach (var player in GameDirector.instance.PlayerList)
            {
                if (!player) continue;
                var at = player.transform.position;
                float d = (at - position).magnitude;
                if (d < distance && !Physics.Linecast(position + Vector3.up * 0.35f, at + Vector3.up * 0.35f, Mask, QueryTriggerInteraction.Ignore))
                { best = player; distance = d; }
            }
            return best;
        }

        /// <summary>
        /// Opens the retreat window and offers NavMesh points in eight directions at 4 and 7 units,
        /// scored by the travel and the distance from the player, and first by lying out of that
        /// player's sight; the best becomes the destination.
        /// </summary>
        void Flee(float now, Vector3 position, PlayerAvatar player)
        {
            retreat.Begin(now); retreat.ClearRoutes();
            for (int i = 0; i < 8; i++) for (int range = 4; range <= 7; range += 3)
            {
                var ray = new Vector3(Mathf.Cos(i * Mathf.PI / 4f), 0f, Mathf.Sin(i * Mathf.PI / 4f));
                if (!NavMesh.SamplePosition(position + ray * range, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) continue;
                float playerSq = player ? (hit.position - player.transform.position).sqrMagnitude : float.PositiveInfinity;
                bool hidden = player && Physics.Linecast(player.transform.position + Vector3.up * 0.35f, hit.position + Vector3.up * 0.35f, Mask, QueryTriggerInteraction.Ignore);
                retreat.Consider(Mantle.ToV(hit.position), (hit.position - position).sqrMagnitude, playerSq, hidden);
            }
            fleeing = retreat.Next(out destination);
        }

        /// <summary>
        /// Every half second the player's move splits into a sidestep across the line from the
        /// colony and a step along it. The last window's observation learns the sidestep the player
        /// then made, and the new one predicts the next, which leads the target sideways.
        /// </summary>
        Vector3 Lead(Vector3 player, Vector3 position, float distance, float now)
        {
            var brain = Plugin.Instance.Brain;
            if (now >= sampleAt)
            {
                sampleAt = now + Window;
                var toward = Flat(player - position);
                var side = new Vector3(-toward.z, 0f, toward.x);
                var moved = player - lastPlayer;
                if (tracking)
                {
                    if (pending) brain.Learn(observation, Vector3.Dot(moved, pendingSide));
                    float lateral = Vector3.Dot(moved, side);
                    observation = new AlranixN.Observation(lateral, Vector3.Dot(moved, toward), distance, lastLateral);
                    lastLateral = lateral; pendingSide = side; pending = true;
                }
                tracking = true; lastPlayer = player;
            }
            return pending ? pendingSide * brain.Predict(observation) : Vector3.zero;
        }
    }
}
