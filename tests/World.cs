// A fresh plug-in and level for each test, joined as the example host joins them, with the log
// captured.
using System;
using System.IO;
using System.Linq;
using PriveTec;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class World : IDisposable
{
    internal readonly string Folder;
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;
    internal PlayerAvatar Player;
    internal string Log => log.ToString();
    internal Plugin Plugin => Plugin.Instance;

    /// <summary>Without start, only the folder and the log: the caller starts the plug-in.</summary>
    internal World(bool start = true, string folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("worms").FullName;
        Console.SetOut(log);
        if (!start) return;
        Host.LoadPlugin(Folder);
        Player = Host.BuildLevel(Host.AnimalSetup());
        Frames.Step(Host.Frame);
    }

    internal void Summon() { Input.Press(KeyCode.F7); Frames.Step(Host.Frame); }
    internal EnemyHealth Enemy => UnityEngine.Object.FindObjectsOfType<EnemyHealth>().FirstOrDefault();
    internal Mesh Mesh => UnityEngine.Object.FindObjectsOfType<MeshFilter>().Single().sharedMesh;
    /// <summary>Killed worms are drawn with every vertex at the origin.</summary>
    internal int Drawn => ((Vertex[])Mesh.vertexData).Chunk(Skin.Sides * Skin.Rings).Count(w => w.Any(v => v.position.Sq > 0));

    public void Dispose() { Frames.Quit(); Console.SetOut(console); }
}
