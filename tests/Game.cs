using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Example;
using GameNetcodeStuff;
using TorteRo;
using UnityEngine;

namespace Tests;

/// <summary>
/// A session started as the example starts it: the game's part, then the plugin through the
/// stand-in Chainloader, run until the four suits are registered. Log holds everything printed.
/// </summary>
public sealed class Game : IDisposable
{
    public readonly World World;
    public readonly StringWriter Log = new StringWriter();
    public readonly string Folder;
    private readonly TextWriter console = Console.Out;

    public Game(bool load = true, string folder = null, string mode = "solo", int port = 0)
    {
        Console.SetOut(Log);
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "torteros-tests", Guid.NewGuid().ToString("N"));
        World = new World(mode, port, Folder, Log);
        if (!load) return;
        World.LoadPlugin();
        Until(() => Log.ToString().Contains("suits loaded and registered"), 2f);
    }

    public PlayerControllerB P(int i) => World.Players[i];
    public TelvaVioBody Body(int i) => P(i).GetComponent<TelvaVioBody>();
    public GameObject Model(int i) => Body(i) ? Body(i).replacementModel : null;
    public TelvaVioReactionFace Face(int i) => Model(i).GetComponent<TelvaVioReactionFace>();
    public void Run(float seconds) => World.Run(seconds);

    /// <summary>Runs the commands, then the given seconds; returns what was printed meanwhile.</summary>
    public string Do(float seconds, params string[] commands)
    {
        var start = Log.ToString().Length;
        foreach (var command in commands) World.Execute(command);
        Run(seconds);
        return Log.ToString().Substring(start);
    }

    /// <summary>Runs frames until the condition holds or the seconds pass.</summary>
    public bool Until(Func<bool> condition, float seconds)
    {
        for (var t = 0f; t < seconds; t += World.FrameSeconds)
        {
            if (condition()) return true;
            World.Step();
        }
        return condition();
    }

    /// <summary>Like Until, but at the example's pace of wall time, so other processes keep up.</summary>
    public bool Live(Func<bool> condition, float seconds)
    {
        var clock = Stopwatch.StartNew();
        for (var frame = 1; frame * World.FrameSeconds <= seconds; frame++)
        {
            if (condition()) return true;
            World.Step();
            var ahead = frame * World.FrameSeconds * 1000 - clock.ElapsedMilliseconds;
            if (ahead > 0) Thread.Sleep((int)ahead);
        }
        return condition();
    }

    public static SkinnedMeshRenderer Renderer(GameObject model, string path = "Body") => model.transform.Find(path).GetComponent<SkinnedMeshRenderer>();

    public static float Shape(GameObject model, string shape, string path = "Body")
    {
        var renderer = Renderer(model, path);
        return renderer.GetBlendShapeWeight(renderer.sharedMesh.GetBlendShapeIndex(shape));
    }

    /// <summary>A float of the property block on the material slot whose name holds the text.</summary>
    public static float SlotFloat(GameObject model, string material, string property)
    {
        var renderer = Renderer(model);
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block, Array.FindIndex(renderer.sharedMaterials, m => m.name.Contains(material)));
        return block.GetFloat(property);
    }

    public static Transform Bone(GameObject model, HumanBodyBones bone) => model.GetComponent<Animator>().GetBoneTransform(bone);

    public void Dispose()
    {
        World.Close();
        Console.SetOut(console);
    }
}
