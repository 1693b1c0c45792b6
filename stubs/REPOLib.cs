// Stand-in for REPOLib (the modding library cannot be had here): enemy registration into the
// director's tier lists, refilled into each later director as it wakes, and spawning of a registered enemy.
using System.Collections.Generic;
using System.Linq;
using REPOLib.Objects;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects
{
    public sealed class PrefabRef
    {
        public GameObject Prefab { get; }
        public PrefabRef(GameObject prefab) { Prefab = prefab; }
    }
}

namespace REPOLib.Objects.Sdk
{
    public sealed class EnemyContent : ScriptableObject
    {
#pragma warning disable CS0649 // set by reflection, as the plug-in does
        private EnemySetup _setup;
#pragma warning restore CS0649
        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects = new List<GameObject>();
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        static readonly List<EnemySetup> registered = new List<EnemySetup>();
        public static IReadOnlyList<EnemySetup> RegisteredEnemies => registered;

        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            if (setup == null || registered.Contains(setup) || content.SpawnObjects.Count == 0) return;
            setup.spawnObjects = content.SpawnObjects.Select(o => new PrefabRef(o)).ToList();
            registered.Add(setup);
            if (EnemyDirector.instance) AddTo(EnemyDirector.instance, setup);
        }

        // Called from each EnemyDirector.Awake; the first director's setups are registered after it.
        internal static void Refill(EnemyDirector director) { foreach (var setup in registered) AddTo(director, setup); }

        static void AddTo(EnemyDirector director, EnemySetup setup)
        {
            var difficulty = setup.spawnObjects[0].Prefab.GetComponent<EnemyParent>().difficulty;
            (difficulty == EnemyParent.Difficulty.Difficulty1 ? director.enemiesDifficulty1 :
             difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2 : director.enemiesDifficulty3).Add(setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            if (!registered.Contains(enemySetup)) return null;
            return enemySetup.spawnObjects.Select(o => Object.Instantiate(o.Prefab, position, rotation).GetComponent<EnemyParent>()).ToList();
        }
    }
}
