// The example host: does the part that BepInEx and the game play, on the stand-ins in stubs/, and
// no more. It loads the plug-in, builds a small level, summons a colony, lets it hunt, hurts it
// twice and quits. Usage: dotnet run --project example -- [config folder]
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using REPOLib.Objects;
using UnityEngine;

public static class Host
{
    public const float Frame = 1f / 30f;

    /// <summary>Like BepInEx: finds the plug-in class in its assembly and adds it to a GameObject.</summary>
    public static Component LoadPlugin(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        var type = Assembly.Load("PriveTec").GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        return new GameObject("BepInEx_Manager").AddComponent(type);
    }

    static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    /// <summary>The "Enemy - Animal" setup with the parts Plugin.Build expects, wired like the inspector does.</summary>
    public static EnemySetup AnimalSetup()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var rig = new GameObject("Enemy - Animal");
        rig.transform.SetParent(holder.transform, false);
        rig.AddComponent<EnemyParent>().enemyName = "Animal";
        var enemy = new GameObject("Enemy");
        enemy.transform.SetParent(rig.transform, false);
        enemy.AddComponent<Enemy>();
        var animal = enemy.AddComponent<EnemyAnimal>();
        var health = enemy.AddComponent<EnemyHealth>();
        enemy.AddComponent<EnemyNavMeshAgent>();
        enemy.AddComponent<EnemyStateSpawn>().OnSpawn.AddPersistentListener(animal, "OnSpawn");
        enemy.AddComponent<EnemyStateDespawn>();
        enemy.AddComponent<EnemyVision>().onVisionTriggered.AddPersistentListener(animal, "OnVision");
        enemy.AddComponent<EnemyStateInvestigate>();
        var visuals = new GameObject("Visuals");
        visuals.transform.SetParent(rig.transform, false);
        visuals.AddComponent<Animator>();
        visuals.AddComponent<MeshRenderer>();
        visuals.AddComponent<AudioSource>();
        var anim = visuals.AddComponent<EnemyAnimalAnim>();
        health.onHurt.AddPersistentListener(anim, "OnHurt");
        health.onDeath.AddPersistentListener(rig.GetComponent<EnemyParent>(), "OnDeath");
        var body = new GameObject("Rigidbody");
        body.transform.SetParent(rig.transform, false);
        body.AddComponent<EnemyRigidbody>().onGrabbed.AddPersistentListener(animal, "OnGrabbed");
        body.AddComponent<HurtCollider>();
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - Animal";
        setup.spawnObjects.Add(new PrefabRef(rig));
        return setup;
    }

    /// <summary>
    /// Floor, two walls, a low ledge and a ceiling slab; a camera at the origin looking along +z,
    /// one player beside it, a generated level in a run, and an EnemyDirector holding the given
    /// setups, whose Awake runs last.
    /// </summary>
    public static PlayerAvatar BuildLevel(params EnemySetup[] setups)
    {
        Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(24, 1, 24));
        Box("Wall east", new Vector3(3.5f, 1.5f, 6), new Vector3(0.4f, 3, 6));
        Box("Wall north", new Vector3(0, 1.5f, 12), new Vector3(24, 3, 0.4f));
        Box("Ledge", new Vector3(-3, 0.3f, 7), new Vector3(1.2f, 0.6f, 3));
        Box("Ceiling slab", new Vector3(-1, 2.15f, 8), new Vector3(4, 0.3f, 4));
        var camera = new GameObject("Camera") { };
        camera.transform.position = new Vector3(0, 1.6f, 0);
        var player = new GameObject("Player").AddComponent<PlayerAvatar>();
        player.playerHealth = player.gameObject.AddComponent<PlayerHealth>();
        var game = new GameObject("Game");
        var director = game.AddComponent<GameDirector>();
        director.MainCamera = camera.AddComponent<Camera>();
        director.PlayerList.Add(player);
        game.AddComponent<LevelGenerator>().Generated = true;
        game.AddComponent<RunManager>().levelIsRun = true;
        var level = new GameObject("Level");
        level.SetActive(false);
        level.AddComponent<EnemyDirector>().enemiesDifficulty1.AddRange(setups);
        level.SetActive(true);
        return player;
    }

    public static void Run(float seconds, Action<float> each = null)
    {
        for (float t = 0; t < seconds; t += Frame) { each?.Invoke(t); Frames.Step(Frame); }
    }

    public static void Main(string[] args)
    {
        LoadPlugin(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
        Frames.Step(Frame);
        var player = BuildLevel(AnimalSetup());
        Run(0.5f);
        Input.Press(KeyCode.F7);
        Frames.Step(Frame);
        // The player sidesteps back and forth while the colony hunts.
        Run(6f, t => player.transform.position = new Vector3(1.2f * Mathf.Sin(t * 2f), 0, 0));
        var enemy = UnityEngine.Object.FindObjectsOfType<EnemyHealth>().FirstOrDefault();
        enemy?.Hurt(enemy.health / 4, Vector3.zero);
        Run(3f);
        enemy?.Hurt(enemy.health, Vector3.zero);
        Run(1f);
        Frames.Quit();
        Console.WriteLine($"Player health {player.playerHealth.health}, enemy health {(enemy ? enemy.Current : 0)}.");
    }
}
