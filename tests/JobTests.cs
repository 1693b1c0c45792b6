/*
 * End-to-end tests drive the whole plug-in through Host and World. Each builds a fresh level and
 * steps simulated time with Host.Run, then checks the log, the player's health, the drawn worm
 * count or the learned sample count.
 */
using System.IO;
using System.Linq;
using PriveTec;
using UnityEngine;
using Xunit;

public class JobTests
{
    [Fact]
    public void ExampleRegistersPoolsAndSummons()
    {
        using var world = new World(start: false);
        // With start false, startup is left to Host.Main, which must register, pool and summon on
        // its own and write both the config and the brain file into the folder.
        Host.Main(new[] { world.Folder });
        Assert.Contains("Registered Enemies/Enemy - WORMS with REPOLib.", world.Log);
        Assert.Contains("WORMS is in the tier 2 enemy pool.", world.Log);
        Assert.Contains("Summoned WORMS at (0.00, 0.00, 7.00)", world.Log);
        Assert.Contains("Bite damage = 20", File.ReadAllText(Path.Combine(world.Folder, "Belririx.Worms.cfg")));
        Assert.True(File.Exists(Path.Combine(world.Folder, "PriveTec.en1")));
    }

    [Fact]
    public void HuntingColonyBitesPlayerInReach()
    {
        using var world = new World();
        world.Plugin.Damage.Value = 7;
        world.Summon();
        // Six units away the player is within reach, so half a second of hunting must bring health
        // to 93 with bite damage set to 7.
        world.Player.transform.position = new Vector3(0, 0, 6);
        Host.Run(0.5f);
        Assert.Equal(93, world.Player.playerHealth.health);
    }

    [Fact]
    public void NonLethalHitRetreatsAndRaisesCasualties()
    {
        using var world = new World();
        world.Summon();
        var enemy = world.Enemy;
        Host.Run(0.2f);
        Assert.Equal(world.Plugin.Count.Value, world.Drawn);
        var before = enemy.transform.position;
        enemy.Hurt(90, Vector3.zero);
        Host.Run(1f);
        // The 90-point hit must kill between 10 and 30 worms, and the colony must end farther from
        // the player than it was before the hit.
        Assert.InRange(world.Drawn, world.Plugin.Count.Value - 30, world.Plugin.Count.Value - 10);
        Assert.True((enemy.transform.position - world.Player.transform.position).magnitude > (before - world.Player.transform.position).magnitude);
        enemy.Hurt(1000, Vector3.zero);
        Host.Run(0.5f);
        Assert.Equal(0, world.Drawn);
    }

    [Fact]
    public void AdaptiveLearnsFromSidesteps()
    {
        using var world = new World();
        world.Summon();
        int before = world.Plugin.Brain.Samples;
        // The player swings up to 2 units either side at 3 radians per second for 3 seconds,
        // giving the brain sidesteps to learn from.
        Host.Run(3f, t => world.Player.transform.position = new Vector3(2f * Mathf.Sin(t * 3f), 0, 0));
        Assert.True(world.Plugin.Brain.Samples >= before + 3);
    }
}
