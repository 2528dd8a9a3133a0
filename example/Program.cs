/*
 * Reads the mode, port and optional game folder, builds a World from them and loads its plugin,
 * then runs frames of World.FrameSeconds paced to the wall clock. A background thread moves
 * standard-input lines into a blocking queue. Between frames the loop hands queued lines to
 * World.Execute until one returns false or sets a wait.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Example;

/// <summary>
/// dotnet run --project example -- solo|host PORT|client PORT [GAME_FOLDER]
/// Runs 50 frames a second; commands come from standard input, one a line, between frames.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var mode = args.Length > 0 ? args[0] : "";
        var networked = mode == "host" || mode == "client";
        // Exits with 2 unless the mode is solo, or is host or client followed by a port that fits
        // a ushort.
        if (mode != "solo" && !networked || networked && (args.Length < 2 || !ushort.TryParse(args[1], out _)))
        {
            Console.Error.WriteLine("usage: Example solo|host PORT|client PORT [GAME_FOLDER]");
            return 2;
        }
        var folderArg = networked ? 2 : 1;
        var folder = args.Length > folderArg ? args[folderArg] : Path.Combine(Path.GetTempPath(), "torteros-game");
        var world = new World(mode, networked ? int.Parse(args[1]) : 0, folder, Console.Out);
        world.LoadPlugin();
        Console.WriteLine($"{mode} running, game folder {folder}");

        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        long frames = 0;
        var running = true;
        while (running)
        {
            world.Step();
            frames++;
            if (world.Waiting > 0f) world.Waiting -= World.FrameSeconds;
            while (running && world.Waiting <= 0f && lines.TryTake(out var line)) running = world.Execute(line);
            // End of input stops the loop only once any pending wait has run out, so a trailing
            // wait still plays out.
            if (world.Waiting <= 0f && lines.IsCompleted) running = false;
            // Milliseconds the frame count is ahead of the clock: after 100 frames (2000 ms) with
            // 1990 ms elapsed it sleeps 10 ms; when behind, it does not sleep.
            var ahead = frames * World.FrameSeconds * 1000 - clock.ElapsedMilliseconds;
            if (ahead > 0) Thread.Sleep((int)ahead);
        }
        world.Step(); // one more frame, so what the last commands asked for is printed
        world.Close();
        return 0;
    }
}
