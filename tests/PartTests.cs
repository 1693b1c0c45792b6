/*
 * Unit tests for the plug-in's parts, each taken alone without a level: vector math, surface
 * probes, the worm colony, neighbour flow, the Alranix-N predictor, retreat choice, the tube mesh
 * and the looping sound. Each test builds its part directly and checks worked values, ranges and
 * edge cases.
 */
using System;
using System.IO;
using System.Linq;
using PriveTec;
using Xunit;

public class PartTests
{
    /// <summary>
    /// Only the first and last arguments change, the last always half the first, so a test varies
    /// one number.
    /// </summary>
    static AlranixN.Observation Sidestep(double lateral) => new AlranixN.Observation(lateral, 0.2, 2, lateral / 2);

    [Fact]
    public void VectorUnitLimitAndCross()
    {
        // A length of 1e-7 counts as zero, so Unit gives the zero vector. Limit cuts the 3-4-5
        // vector to length 2, squared 4, and leaves a length-2 vector under a limit of 5
        // untouched.
        Assert.Equal(0f, new V(1e-7f, 0, 0).Unit.Sq);
        Assert.Equal(1f, new V(3, 0, 4).Unit.Sq, 5);
        Assert.Equal(4f, new V(3, 0, 4).Limit(2f).Sq, 4);
        Assert.Equal(2f, new V(0, 2, 0).Limit(5f).y);
        // X crossed with Up gives +Z, which fixes the handedness.
        var z = V.Cross(new V(1, 0, 0), V.Up);
        Assert.Equal((0f, 0f, 1f), (z.x, z.y, z.z));
    }

    [Fact]
    public void SurfacesFloorProjectWallAndBank()
    {
        var g = new Surfaces();
        // A wall 1.5 east (ray 0) with a ledge top at 0.6, one 2 north (ray 8), and a raised cell.
        g.Normals[0] = new V(-1, 0, 0); g.Distances[0] = 1.5f; g.Tops[0] = 0.6f;
        g.Normals[8] = new V(0, 0, -1); g.Distances[8] = 2f;
        g.Upper[Surfaces.Index(-3, 0)] = 0.5f;
        // The raised cell's 0.5 counts only near its top: a point 0.2 up still reads floor 0, one
        // 0.45 up reads 0.5.
        Assert.Equal(0f, g.FloorAt(new V(-0.81f, 0.2f, 0)));
        Assert.Equal(0.5f, g.FloorAt(new V(-0.81f, 0.45f, 0)));
        var p = new V(1.6f, -0.3f, 0);
        // The point is held 0.05 short of the wall at 1.5 and lifted 0.05 above the floor, so the
        // second argument is the margin on both.
        g.Project(ref p, 0.05f);
        Assert.Equal(1.45f, p.x, 4); Assert.Equal(0.05f, p.y, 4);
        var over = new V(1.6f, 0.7f, 0);
        // Above the ledge top of 0.6 the wall no longer holds the point back. Once a ceiling at
        // 0.7 is set, the point is pushed down to 0.65.
        g.Project(ref over, 0.05f);
        Assert.Equal(1.6f, over.x, 4);
        g.Ceiling = 0.7f; g.Project(ref over, 0.05f);
        Assert.Equal(0.65f, over.y, 4);
        // From x = 1 the east wall at 1.5 is 0.5 away, and its normal (-1, 0, 0) is handed back.
        Assert.Equal(0.5f, g.Wall(new V(1f, 0, 0), out var nearest), 4);
        Assert.Equal(-1f, nearest.x);
        // Bank(0) gives 8, the other wall's ray, while -1 and 8 both give 0.
        Assert.Equal(0, g.Bank(-1));
        Assert.Equal(8, g.Bank(0));
        Assert.Equal(0, g.Bank(8));
        // At height 0.2 the probe meets the east wall 1.5 along. At 0.8 it passes over the ledge
        // and finds nothing.
        Assert.True(g.Seek(new V(0, 0.2f, 0), new V(2, 0, 0), out var met, out float distance) && met.x == -1f && Math.Abs(distance - 1.5f) < 1e-4f);
        Assert.False(g.Seek(new V(0, 0.8f, 0), new V(2, 0, 0), out _, out _));
    }

    [Fact]
    public void ColonyStepsEachMoodAndKillsByLoss()
    {
        var colony = new Colony(60, 5);
        colony.Reset(new V(0, 0, 0));
        // Reset puts each worm's first point, at index w times Colony.Links, within squared
        // distance 2.3 of the centre.
        Assert.All(Enumerable.Range(0, 60), w => Assert.InRange(colony.Points[w * Colony.Links].Sq, 0f, 2.3f));
        // Twenty steps in every mood must leave all points finite and on or above the floor, with
        // tension settled.
        foreach (Mood mood in Enum.GetValues(typeof(Mood)))
            for (int i = 0; i < 20; i++) colony.Step(new V(0.02f * i, 0, 0), new V(1, 0, 0), mood);
        Assert.All(colony.Points, p => Assert.True(float.IsFinite(p.x) && float.IsFinite(p.y) && p.y >= 0f));
        Assert.True(colony.Tension < 0.01f);
        colony.Loss = 128;
        colony.Step(new V(0.4f, 0, 0), new V(1, 0, 0), Mood.Hunt);
        // A loss of 128 out of 255 kills round(60 × 0.57 × 128 / 255) = round(17.17) = 17 worms in
        // one step. Full loss over ten steps then kills all 60 and shrinks every size to zero.
        Assert.Equal((int)MathF.Round(60 * 0.57f * 128 / 255f), colony.Dead);
        colony.Loss = 255;
        for (int i = 0; i < 10; i++) colony.Step(new V(0.4f, 0, 0), new V(1, 0, 0), Mood.Hunt);
        Assert.Equal(60, colony.Dead);
        Assert.All(colony.Size, s => Assert.Equal(0f, s));
        // A jump past 2.5 units respawns the colony whole around the new centre.
        colony.Loss = 0;
        colony.Step(new V(10, 0, 0), new V(1, 0, 0), Mood.Rest);
        Assert.Equal(0, colony.Dead);
        // After the jump every worm's first point lands within 3 units of x = 10 and none is left
        // dead.
        Assert.All(Enumerable.Range(0, 60), w => Assert.InRange(colony.Points[w * Colony.Links].x, 7f, 13f));
    }

    [Fact]
    public void ColonyRegroupsOnScatterAndSettles()
    {
        var colony = new Colony(40, 2);
        colony.Reset(default(V));
        // One Scatter step starts regrouping, and 150 Rest steps in place must be enough to end
        // it.
        colony.Step(default(V), new V(0, 0, 1), Mood.Scatter);
        Assert.True(colony.Regrouping);
        for (int i = 0; i < 150; i++) colony.Step(default(V), new V(0, 0, 1), Mood.Rest);
        Assert.False(colony.Regrouping);
    }

    [Fact]
    public void FlowCountsNeighboursWithinRadiusAndSkipsKilled()
    {
        // Only indices 0, 10 and 20 are set, one per heading, so the flow reads one point every
        // ten.
        var flow = new AlranixFlow(3);
        var points = new V[30]; var heading = new[] { new V(1, 0, 0), new V(1, 0, 0), new V(1, 0, 0) };
        points[0] = new V(0.1f, 0.1f, 0.1f); points[10] = new V(0.8f, 0.1f, 0.1f); points[20] = new V(1.0f, 0.1f, 0.1f);
        flow.Sample(points, heading, 0, false, new bool[3]);
        // The gaps are 0.7, 0.2 and 0.9. So 4 interactions are the two closer pairs, each counted
        // from both sides. Killing the middle agent leaves only the 0.9 pair, which counts none.
        Assert.Equal(4, flow.Interactions);
        flow.Sample(points, heading, 0, false, new[] { false, true, false });
        Assert.Equal(0, flow.Interactions);
        // Pulse keeps its value from earlier sampling until Reset clears it.
        Assert.NotEqual(0f, flow.Pulse(0));
        flow.Reset();
        Assert.Equal(0f, flow.Pulse(0));
        // The block around these two holds cells (-9,-2,0) and (-8,-1,0), which share a bucket.
        points[0] = new V(-12.9f, -1.7f, 1f); points[10] = new V(-13f, -1.7f, 1f); points[20] = new V(5, 5, 5);
        flow.Sample(points, heading, 0, false, new bool[3]);
        // Two points 0.1 apart make one pair counted from both sides, and their shared bucket must
        // add nothing more.
        Assert.Equal(2, flow.Interactions);
    }

    [Fact]
    public void BrainPredictsWithinBoundsLearnsAndRoundTrips()
    {
        var brain = new AlranixN();
        // Even sidesteps of ±50 keep the prediction within ±1.35.
        Assert.All(new[] { -50.0, -2, 0, 2, 50 }, l => Assert.InRange(brain.Predict(Sidestep(l)), -1.35f, 1.35f));
        // A NaN target and one of 6.5 are both refused, so Samples stays 0.
        brain.Learn(Sidestep(1), double.NaN);
        brain.Learn(Sidestep(1), 6.5);
        Assert.Equal(0, brain.Samples);
        // Two hundred samples at -1.2 must pull the prediction below -0.8.
        for (int i = 0; i < 200; i++) brain.Learn(Sidestep(1), -1.2);
        Assert.Equal(200, brain.Samples);
        Assert.True(brain.Predict(Sidestep(1)) < -0.8f);
        var path = Path.Combine(Directory.CreateTempSubdirectory("brain").FullName, "m.en1");
        brain.Save(path);
        // Saving twice still leaves 160 bytes, so Save replaces the file rather than adding to it.
        brain.Save(path);
        Assert.Equal(160, new FileInfo(path).Length);
        var copy = new AlranixN();
        copy.Load(path);
        Assert.Equal(brain.Samples, copy.Samples);
        Assert.Equal(brain.Predict(Sidestep(0.4)), copy.Predict(Sidestep(0.4)));
        var bytes = File.ReadAllBytes(path);
        // A file one byte short and one with its first byte flipped both throw
        // InvalidDataException. The refused loads keep the 200 samples and the same prediction as
        // before.
        File.WriteAllBytes(path, bytes.Take(159).ToArray());
        Assert.Throws<InvalidDataException>(() => copy.Load(path));
        bytes[0] ^= 1; File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => copy.Load(path));
        Assert.Equal(200, copy.Samples);
        Assert.Equal(brain.Predict(Sidestep(0.4)), copy.Predict(Sidestep(0.4)));
    }

    [Fact]
    public void RetreatHitsConsidersAndHandsOutBest()
    {
        var retreat = new Retreat();
        // A hit given 100 and 100 returns false. One given 100 and 0 returns true but leaves
        // nothing pending, and sets FlashUntil 0.32 after the time passed.
        Assert.False(retreat.Hit(100, 100, 1f));
        Assert.True(retreat.Hit(100, 0, 1f));
        Assert.False(retreat.Pending);
        Assert.Equal(1.32f, retreat.FlashUntil, 4);
        Assert.True(retreat.Hit(100, 60, 2f) && retreat.Pending);
        // Begin at time 2 sets Until to 13, eleven later.
        retreat.Begin(2f);
        Assert.Equal(13f, retreat.Until);
        // A candidate with third value 100 and flag true is dropped, so Next has nothing to give
        // yet.
        retreat.Consider(new V(1, 0, 0), 4f, 100f, true);
        Assert.False(retreat.Next(out _));
        retreat.Consider(new V(10, 0, 0), 25f, 16f, false);
        retreat.Consider(new V(11, 0, 0), 25f, 36f, false);
        for (int i = 0; i < 9; i++) retreat.Consider(new V(-20 * i - 20, 0, 0), 16f + i, 9f, false);
        retreat.Consider(new V(0, 0, 50), 9f, 9f, true);
        // The flagged candidate at z = 50 comes first, though its values match those ahead of it.
        // Among the others, x = 11 with 36 beats x = 10 with 16. Eight of the twelve offers are
        // handed out in all.
        Assert.True(retreat.Next(out var first) && first.z == 50);
        Assert.True(retreat.Next(out var second) && second.x == 11);
        int left = 0; while (retreat.Next(out _)) left++;
        Assert.Equal(6, left);
    }

    [Fact]
    public void SkinBuildsTubesAndPigmentStaysInRange()
    {
        var colony = new Colony(12, 1);
        colony.Reset(default(V));
        var skin = new Skin(colony);
        // Each of the 12 worms gets Sides × Rings vertices and Sides × 14 quads of six indices,
        // two triangles each. Every index must fall inside the vertex array.
        Assert.Equal(12 * Skin.Sides * Skin.Rings, skin.Vertices.Length);
        Assert.Equal(12 * Skin.Sides * 14 * 6, skin.Indices.Length);
        Assert.All(skin.Indices, i => Assert.InRange(i, 0, skin.Vertices.Length - 1));
        skin.Build(default(V), 1f);
        // After Build every vertex lies off the origin and within 3 units of it.
        Assert.All(skin.Vertices, v => Assert.InRange(v.position.Sq, 1e-6f, 9f));
        // Pigment is sampled on an offset grid with steps of 0.037 and 0.041, and every channel
        // must stay within 0 to 1.
        for (float u = 0.001f; u < 1; u += 0.037f) for (float v = 0.001f; v < 1; v += 0.041f)
        { var c = Skin.Pigment(u, v); Assert.True(c.x >= 0 && c.x <= 1 && c.y >= 0 && c.y <= 1 && c.z >= 0 && c.z <= 1); }
    }

    [Fact]
    public void SwarmSoundLoopsSevenSecondsWithoutJump()
    {
        var loop = SwarmSound.Create();
        // Seven seconds at 22050 samples per second.
        Assert.Equal(7 * 22050, loop.Length);
        float step = Enumerable.Range(1, loop.Length - 1).Max(i => Math.Abs(loop[i] - loop[i - 1]));
        // The step from the last sample back to the first may be no larger than the biggest step
        // inside the loop. A second Create must give the very same samples.
        Assert.True(Math.Abs(loop[0] - loop[^1]) <= step);
        Assert.Equal(loop, SwarmSound.Create());
    }
}
