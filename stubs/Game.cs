// Stand-in for the game's own classes (the game cannot be had here): plain members that let the
// plug-in run, with no game logic beyond what its callers need.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using REPOLib.Objects;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    /// <summary>
    /// Awake calls REPOLib directly to fill the lists; the game's own class makes no call into
    /// REPOLib.
    /// </summary>
    private void Awake() { instance = this; REPOLib.Modules.Enemies.Refill(this); }
}

public sealed class EnemySetup : ScriptableObject
{
    public enum Status { Enabled, Disabled }
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public Status status;
    public int runsPlayed;
    public bool levelsCompletedCondition;
}

public sealed class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName, enemyNameLocalized;
    public Difficulty difficulty;
}

public sealed class Enemy : MonoBehaviour { }
public sealed class EnemyAnimal : MonoBehaviour { }
public sealed class EnemyAnimalAnim : MonoBehaviour { }
public sealed class HurtCollider : MonoBehaviour { }
public sealed class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new UnityEvent(); }
public sealed class EnemyStateDespawn : MonoBehaviour { public UnityEvent OnDespawn = new UnityEvent(); }
public sealed class EnemyVision : MonoBehaviour { public UnityEvent onVisionTriggered = new UnityEvent(); }
public sealed class EnemyStateInvestigate : MonoBehaviour { public UnityEvent onInvestigateTriggered = new UnityEvent(); }
public sealed class EnemyRigidbody : MonoBehaviour { public UnityEvent onGrabbed = new UnityEvent(); }

public sealed class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    private int healthCurrent;
    public UnityEvent onHurt = new UnityEvent(), onDeath = new UnityEvent(), onDeathStart = new UnityEvent();
    public int Current => healthCurrent;
    private void Awake() { healthCurrent = health; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (damage <= 0 || healthCurrent <= 0) return;
        healthCurrent = Math.Max(0, healthCurrent - damage);
        onHurt.Invoke();
        if (healthCurrent == 0) { onDeathStart.Invoke(); onDeath.Invoke(); }
    }
}

/// <summary>The game's enemy navigation: walks its object straight toward the destination on the NavMesh.</summary>
public sealed class EnemyNavMeshAgent : MonoBehaviour
{
    public float speed = 3f;
    Vector3 destination;
    bool moving;
    public void SetDestination(Vector3 target) { destination = target; moving = true; }
    public void Stop() { moving = false; }
    private void Update()
    {
        if (!moving) return;
        var p = transform.position; var to = destination - p; to.y = 0;
        float step = speed * Time.deltaTime;
        p += to.magnitude <= step ? to : to.normalized * step;
        if (NavMesh.SamplePosition(p, out var hit, 1f, NavMesh.AllAreas)) p = hit.position;
        transform.position = p;
    }
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public void Hurt(int damage) { health = Math.Max(0, health - damage); }
}

public sealed class PlayerAvatar : MonoBehaviour { public PlayerHealth playerHealth; }

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() { instance = this; }
}

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private void Awake() { Instance = this; }
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public bool levelIsRun;
    private void Awake() { instance = this; }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelIsRun;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
}
