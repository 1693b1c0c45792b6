/*
 * Integration tests for the plug-in's game-facing side: registering the enemy by cloning the
 * game's Animal, the rules for summoning, config ranges, the usage report and the brain's
 * persistence across runs. They also cover the mesh, flash, sound and distance culling of the
 * drawn colony. World gives each test a fresh plug-in, level and captured log.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using PriveTec;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

public class PluginTests
{
    [Fact]
    public void RegistrationRetriesAfterMissingRigAndSwitchesAnimalOff()
    {
        using var world = new World(start: false);
        Host.LoadPlugin(world.Folder);
        Host.BuildLevel();
        // A level built with no Animal setup must log that the rig is unavailable rather than
        // register.
        Assert.Contains("Animal physics rig unavailable.", world.Log);
        var source = Host.AnimalSetup();
        var level = new GameObject("Next level");
        // The director is added while the object is inactive, so the Animal setup is already in
        // its difficulty-3 list when activation leads to registration.
        level.SetActive(false);
        level.AddComponent<EnemyDirector>().enemiesDifficulty3.Add(source);
        level.SetActive(true);
        Assert.Contains("Registered Enemies/Enemy - WORMS", world.Log);
        var setup = Enemies.RegisteredEnemies.Last();
        // The clone goes into the tier-2 list, though the source came from the difficulty-3 list.
        Assert.Contains(setup, EnemyDirector.instance.enemiesDifficulty2);
        // The next level's director gets the registered enemy too, once.
        Host.Run(Host.Frame);
        new GameObject("Later level").AddComponent<EnemyDirector>();
        Host.Run(Host.Frame);
        // Two log lines and a single entry show that the next level's director gets the enemy too,
        // and only once.
        Assert.Equal(2, Regex.Matches(world.Log, "WORMS is in the tier 2 enemy pool.").Count);
        Assert.DoesNotContain("WORMS missing from enemy pool.", world.Log);
        Assert.Single(EnemyDirector.instance.enemiesDifficulty2, setup);
        var rig = setup.spawnObjects.Single().Prefab;
        Assert.Equal("WORMS", rig.GetComponent<EnemyParent>().enemyName);
        var enemy = rig.GetComponentInChildren<Enemy>(true);
        Assert.NotNull(enemy.GetComponent<WormMind>());
        // On the clone the Animal's own behaviour, renderer, animator and hurt collider are
        // switched off and health is 360. The first onHurt and OnSpawn listeners are off, while
        // onDeath keeps its listener.
        Assert.False(enemy.GetComponent<EnemyAnimal>().enabled);
        Assert.False(rig.GetComponentInChildren<Renderer>(true).enabled || rig.GetComponentInChildren<Animator>(true).enabled || rig.GetComponentInChildren<HurtCollider>(true).enabled);
        var health = enemy.GetComponent<EnemyHealth>();
        Assert.Equal(360, health.health);
        Assert.Equal(UnityEventCallState.Off, health.onHurt.GetPersistentListenerState(0));
        Assert.Equal(UnityEventCallState.Off, enemy.GetComponent<EnemyStateSpawn>().OnSpawn.GetPersistentListenerState(0));
        Assert.NotEqual(UnityEventCallState.Off, health.onDeath.GetPersistentListenerState(0));
        // The game's own Animal stays as it was.
        var animal = source.spawnObjects[0].Prefab.GetComponentInChildren<EnemyHealth>(true);
        // The source prefab keeps EnemyAnimal enabled and its onHurt listener, so the changes land
        // on the clone only.
        Assert.True(animal.GetComponent<EnemyAnimal>().enabled);
        Assert.NotEqual(UnityEventCallState.Off, animal.onHurt.GetPersistentListenerState(0));
    }

    [Fact]
    public void SummonNeedsOpenFloorHostAndCooldown()
    {
        using var world = new World();
        var camera = GameDirector.instance.MainCamera.transform;
        // With the camera 11 units along z there is no open floor in view, so the summon is
        // refused with a hint.
        camera.position = new Vector3(0, 1.6f, 11);
        world.Summon();
        Assert.Contains("Aim toward an open stretch of floor.", world.Log);
        camera.position = new Vector3(0, 1.6f, 0);
        PhotonNetwork.InRoom = true; PhotonNetwork.LocalPlayer.IsMasterClient = false;
        // A client in a room that is not master gets no summon. The finally block restores the
        // flags so later steps run as host.
        try { world.Summon(); } finally { PhotonNetwork.InRoom = false; PhotonNetwork.LocalPlayer.IsMasterClient = true; }
        world.Summon();
        world.Summon();
        // Two presses in a row give one summon, the second held back by the cooldown. After 3
        // seconds another one succeeds.
        Assert.Single(Regex.Matches(world.Log, "Summoned WORMS"));
        Host.Run(3f);
        world.Summon();
        Assert.Equal(2, Regex.Matches(world.Log, "Summoned WORMS").Count);
    }

    [Fact]
    public void ConfigClampsToRangesAndClearedSummonIsOff()
    {
        var folder = Directory.CreateTempSubdirectory("worms").FullName;
        File.WriteAllText(Path.Combine(folder, "Belririx.Worms.cfg"),
            "[Display]\nWorms per colony = 999\n[Audio]\nVolume = 3\n[Gameplay]\nColony health = 10\nBite damage = 0\n[Testing]\nSummon = \n");
        using var world = new World(folder: folder);
        Assert.Equal((240, 1f, 50, 1), (world.Plugin.Count.Value, world.Plugin.Volume.Value, world.Plugin.Health.Value, world.Plugin.Damage.Value));
        world.Summon();
        Assert.DoesNotContain("Summoned", world.Log);
    }

    [Fact]
    public void UsageReportWhenLogUsageOn()
    {
        using var world = new World();
        world.Plugin.Monitor.Value = true;
        world.Summon();
        Host.Run(16f);
        // With Monitor on, 16 seconds of running produce a report line that names the 144-worm
        // colony.
        Assert.Matches(@"Colony \d+ \(144\) over \d+ frames, motion and mesh [\d.]+ ms/frame, peak [\d.]+ ms, [\d.]+ surface probes/frame, \d+ overhead\.", world.Log);
    }

    [Fact]
    public void BrainSavedWhileLearningLoadedNextRunAndBadFileStartsFresh()
    {
        int samples;
        string folder;
        using (var world = new World())
        {
            world.Summon();
            Host.Run(3f, t => world.Player.transform.position = new Vector3(2f * Mathf.Sin(t * 3f), 0, 0));
            // The brain file exists before the World is disposed, so it is written while learning.
            Assert.True(File.Exists(Path.Combine(world.Folder, "PriveTec.en1")));
            samples = world.Plugin.Brain.Samples;
            folder = world.Folder;
        }
        using (var world = new World(folder: folder))
            Assert.Equal(samples, world.Plugin.Brain.Samples);
        // Here 159 zero bytes, one short of a full file, make the load fail, so the brain starts
        // with no samples.
        File.WriteAllBytes(Path.Combine(folder, "PriveTec.en1"), new byte[159]);
        using (var world = new World(folder: folder))
        {
            Assert.Equal(0, world.Plugin.Brain.Samples);
            Assert.Contains("Alranix-N started fresh.", world.Log);
        }
    }

    [Fact]
    public void MantleDrawsFlashesSoundsAndSleepsFar()
    {
        using var world = new World();
        world.Summon();
        Host.Run(0.5f);
        var renderer = Object.FindObjectsOfType<MeshRenderer>().Single(r => r.sharedMaterial != null);
        var texture = (Texture2D)renderer.sharedMaterial.mainTexture;
        Assert.True(renderer.enabled);
        // The texture is 256 by 64 and not readable, the mesh holds Sides × Rings vertices for
        // each of 144 worms, and the sound plays a 7-second clip.
        Assert.Equal((256, 64, false), (texture.width, texture.height, texture.isReadable));
        Assert.Equal(144 * Skin.Sides * Skin.Rings, world.Mesh.vertexCount);
        var sound = Object.FindObjectsOfType<AudioSource>().Single(a => a.clip != null);
        Assert.True(sound.isPlaying && sound.volume > 0f && sound.clip.length == 7f);
        world.Enemy.Hurt(1, Vector3.zero);
        Frames.Step(Host.Frame);
        // A hit lifts the material's red above 2 on the next frame, and it is back to 1 within
        // half a second.
        Assert.True(renderer.sharedMaterial.color.r > 2f);
        Host.Run(0.5f);
        Assert.Equal(1f, renderer.sharedMaterial.color.r);
        GameDirector.instance.MainCamera.transform.position = new Vector3(0, 1.6f, -40);
        Frames.Step(Host.Frame);
        // With the camera 40 units away, the renderer is switched off.
        Assert.False(renderer.enabled);
    }
}
