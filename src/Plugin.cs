/*
 * Registers a WORMS enemy and handles host-side testing and saving around it. A Harmony postfix on
 * EnemyDirector.Awake builds the enemy once by cloning the prefab of the "Enemy - Animal" setup,
 * switching off its own scripts and visuals and adding WormMind. A prefix and postfix pair on
 * EnemyHealth.Hurt forwards each health drop to that WormMind. Update saves the lazily loaded
 * Brain while its sample count has changed, reports whether the enemy reached the tier 2 pool, and
 * handles the summon key.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace PriveTec
{
    [BepInPlugin("Belririx.Worms", "WORMS", "1.0.0")]
    [BepInDependency("REPOLib", "4.5.1")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so the static Harmony callbacks can reach the config entries, the logger
        /// and the built setup.
        /// </summary>
        internal static Plugin Instance;
        internal ConfigEntry<int> Count;
        internal ConfigEntry<int> Damage;
        internal ConfigEntry<int> Health;
        internal ConfigEntry<float> Volume;
        internal ConfigEntry<bool> Monitor;
        private ConfigEntry<KeyboardShortcut> summon;
        private EnemySetup setup;
        private EnemyDirector checkedDirector;
        private Harmony patches;
        private float nextSummon;
        private float saveAt;
        /// <summary>
        /// Sample count as of the last load or save; Flush compares it with Brain.Samples to skip
        /// writes when nothing new was learned.
        /// </summary>
        private int stored;
        private string modelPath;
        private AlranixN brain;
        internal ConfigEntry<bool> Adaptive;

        /// <summary>
        /// Created on first access and loaded from PriveTec.en1 in the BepInEx config folder; if
        /// loading throws, the fresh model is kept with a warning.
        /// </summary>
        internal AlranixN Brain
        {
            get
            {
                if (brain != null) return brain;
                brain = new AlranixN();
                modelPath = System.IO.Path.Combine(Paths.ConfigPath, "PriveTec.en1");
                try { brain.Load(modelPath); stored = brain.Samples; }
                catch (System.Exception e) { Logger.LogWarning("Alranix-N started fresh. " + e.Message); }
                return brain;
            }
        }

        /// <summary>
        /// stored only moves after a successful save, so a failed write is tried again in Update's
        /// next 12-second window or on quit.
        /// </summary>
        private void Flush()
        {
            if (brain == null || stored == brain.Samples) return;
            try { brain.Save(modelPath); stored = brain.Samples; }
            catch (System.Exception e) { Logger.LogWarning("Alranix-N save failed. " + e.Message); }
        }

        private void Awake()
        {
            Instance = this;
            Count = Config.Bind("Display", "Worms per colony", 144, new ConfigDescription("Local detail, applied at spawn.", new AcceptableValueRange<int>(32, 240)));
            Volume = Config.Bind("Audio", "Volume", 0.8f, new ConfigDescription("Slither volume at spawn.", new AcceptableValueRange<float>(0f, 1f)));
            Monitor = Config.Bind("Performance", "Log usage", false, "Report local simulation and mesh cost in the BepInEx log every 15 seconds.");
            Adaptive = Config.Bind("Gameplay", "Alranix-N", true, "Learn from visible sidesteps and anticipate future rushes. Host only.");
            // Health is copied into the prefab only once in Build, which is why a change needs a
            // reload.
            Health = Config.Bind("Gameplay", "Colony health", 360, new ConfigDescription("Host health per colony. Reload the game after changing.", new AcceptableValueRange<int>(50, 1500)));
            Damage = Config.Bind("Gameplay", "Bite damage", 20, new ConfigDescription("Host damage per rush.", new AcceptableValueRange<int>(1, 50)));
            summon = Config.Bind("Testing", "Summon", new KeyboardShortcut(KeyCode.F7), "Summon a colony ahead in a mission. Host only. Clear to disable.");
            patches = new Harmony(Info.Metadata.GUID);
            // Register runs after every EnemyDirector.Awake but returns once setup exists, so the
            // enemy is built a single time.
            patches.Patch(AccessTools.Method(typeof(EnemyDirector), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin), "Register"));
            patches.Patch(AccessTools.Method(typeof(EnemyHealth), "Hurt"),
                prefix: new HarmonyMethod(typeof(Plugin), "BeforeHurt"),
                postfix: new HarmonyMethod(typeof(Plugin), "AfterHurt"));
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the postfix, so AfterHurt can compare the
        /// private healthCurrent before and after Hurt.
        /// </summary>
        private static void BeforeHurt(int ___healthCurrent, out int __state)
        {
            __state = ___healthCurrent;
        }

        /// <summary>
        /// Only real drops on objects carrying WormMind reach Impact, so other enemies and
        /// zero-damage hits are ignored; 360 falling to 340 calls Impact(360, 340).
        /// </summary>
        private static void AfterHurt(EnemyHealth __instance, int ___healthCurrent, int __state)
        {
            WormMind mind;
            if (___healthCurrent < __state && __instance.TryGetComponent(out mind))
                mind.Impact(__state, ___healthCurrent);
        }

        private static void Register(EnemyDirector __instance)
        {
            // Exceptions are logged instead of escaping into the director's Awake; setup stays
            // unset, so the next Awake tries again.
            if (!Instance || Instance.setup) return;
            try { Instance.Build(__instance); }
            catch (System.Exception e) { Instance.Logger.LogError(e); }
        }

        /// <summary>
        /// Turns off only inspector-wired listeners that target the animal's scripts, leaving other
        /// persistent listeners and any added at runtime untouched.
        /// </summary>
        private static void Detach(UnityEngine.Events.UnityEvent signal)
        {
            if (signal == null) return;
            for (int i = 0; i < signal.GetPersistentEventCount(); i++)
            {
                Object target = signal.GetPersistentTarget(i);
                if (target is EnemyAnimal || target is EnemyAnimalAnim)
                    signal.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            }
        }

        private void Build(EnemyDirector director)
        {
            EnemySetup source = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3)
                .FirstOrDefault(x => x && x.name == "Enemy - Animal");
            if (!source || source.spawnObjects.Count != 1)
                throw new System.InvalidOperationException("Animal physics rig unavailable.");

            GameObject bank = new GameObject("WORMS Prefabs");
            // The inactive holder keeps the cloned rig inactive, so nothing on it runs while it
            // serves as a template.
            bank.SetActive(false); bank.transform.SetParent(transform, false);
            GameObject rig = Object.Instantiate(source.spawnObjects[0].Prefab, bank.transform, false);
            rig.name = "Enemy - WORMS";
            EnemyParent parent = rig.GetComponent<EnemyParent>();
            parent.enemyName = "WORMS";
            parent.enemyNameLocalized = null;
            parent.difficulty = EnemyParent.Difficulty.Difficulty2;
            Enemy enemy = rig.GetComponentInChildren<Enemy>(true);
            enemy.GetComponent<EnemyAnimal>().enabled = false;
            foreach (var anim in rig.GetComponentsInChildren<EnemyAnimalAnim>(true)) anim.enabled = false;
            foreach (var animator in rig.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (var renderer in rig.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var hurt in rig.GetComponentsInChildren<HurtCollider>(true)) hurt.enabled = false;
            EnemyHealth health = enemy.GetComponent<EnemyHealth>();
            health.health = Health.Value;
            Detach(health.onHurt);
            Detach(health.onDeath);
            Detach(health.onDeathStart);
            Detach(enemy.GetComponent<EnemyStateSpawn>()?.OnSpawn);
            Detach(enemy.GetComponent<EnemyStateDespawn>()?.OnDespawn);
            Detach(enemy.GetComponent<EnemyVision>()?.onVisionTriggered);
            Detach(enemy.GetComponent<EnemyStateInvestigate>()?.onInvestigateTriggered);
            Detach(rig.GetComponentInChildren<EnemyRigidbody>(true)?.onGrabbed);
            enemy.gameObject.AddComponent<WormMind>();

            // The copied setup reaches REPOLib through a throwaway EnemyContent whose private
            // _setup field is set by reflection; the wrapper is destroyed once RegisterEnemy
            // returns.
            EnemySetup custom = Object.Instantiate(source);
            custom.name = "Enemy - WORMS";
            custom.status = EnemySetup.Status.Disabled;
            custom.runsPlayed = 0;
            custom.levelsCompletedCondition = false;
            EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, custom);
            content.SpawnObjects.Add(rig);
            Enemies.RegisterEnemy(content);
            Object.Destroy(content);

            // Success means the copy is in RegisteredEnemies with this rig as its spawn prefab;
            // throwing here leaves setup null for a retry.
            if (!Enemies.RegisteredEnemies.Contains(custom) || custom.spawnObjects[0].Prefab != rig)
                throw new System.InvalidOperationException("REPOLib failed to resolve WORMS.");
            setup = custom;
            Logger.LogInfo("Registered Enemies/Enemy - WORMS with REPOLib.");
        }

        private void Update()
        {
            // Saves are throttled to one per 12 unscaled seconds while unsaved samples exist, so
            // pauses or time scale don't delay them.
            if (brain != null && stored != brain.Samples && Time.unscaledTime >= saveAt)
            { saveAt = Time.unscaledTime + 12f; Flush(); }
            if (!setup || !EnemyDirector.instance) return;
            // The pool check runs once per director instance.
            if (checkedDirector != EnemyDirector.instance)
            {
                checkedDirector = EnemyDirector.instance;
                if (checkedDirector.enemiesDifficulty2.Contains(setup)) Logger.LogInfo("WORMS is in the tier 2 enemy pool.");
                else Logger.LogError("WORMS missing from enemy pool.");
            }
            // Summoning needs the key, a 3-second cooldown, a generated level during a level run,
            // and the host or a single-player game.
            if (!summon.Value.IsDown() || Time.time < nextSummon || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated ||
                !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            Transform origin = GameDirector.instance.MainCamera.transform;
            // Forward is flattened so the search stays level; distances 7 down to 2 are sampled on
            // the NavMesh within 1.8 of a point one unit below, and the first spot whose point
            // 0.35 above is unblocked from the camera in WormMind.Mask wins, so a spot behind a
            // wall gives way to a nearer one.
            Vector3 ahead = Vector3.ProjectOnPlane(origin.forward, Vector3.up).normalized;
            for (int range = 7; range >= 2; range--)
            {
                NavMeshHit hit;
                if (NavMesh.SamplePosition(origin.position + ahead * range - Vector3.up, out hit, 1.8f, NavMesh.AllAreas) &&
                     !Physics.Linecast(origin.position, hit.position + Vector3.up * 0.35f, WormMind.Mask, QueryTriggerInteraction.Ignore))
                {
                    // The cooldown starts once a spot is found, whether or not SpawnEnemy returns
                    // an enemy.
                    nextSummon = Time.time + 3f;
                    var spawned = Enemies.SpawnEnemy(setup, hit.position, Quaternion.identity, false);
                    if (spawned != null && spawned.Count == 1) Logger.LogInfo("Summoned WORMS at " + hit.position);
                    return;
                }
            }
            Logger.LogWarning("Aim toward an open stretch of floor.");
        }
        internal void Log(string line) { Logger.LogInfo(line); }
        private void OnApplicationQuit() { Flush(); }
        /// <summary>
        /// Flushing before unpatching writes learned samples even when the plugin object is
        /// destroyed.
        /// </summary>
        private void OnDestroy() { Flush(); patches?.UnpatchAll(patches.Id); }
    }
}
