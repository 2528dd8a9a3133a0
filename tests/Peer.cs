/*
 * Runs another player's game as a separate dotnet process of Example.dll. Commands are written to
 * its standard input, and its output lines are collected in a blocking queue. The constructor
 * waits for the "registered." line before sending the initial commands, so tests only talk to a
 * started process. Expect consumes lines in order, dropping those that don't match. Dispose asks
 * the process to quit before killing it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests;

/// <summary>Another player's game: the example run as its own process, fed commands line by line.</summary>
public sealed class Peer : IDisposable
{
    private readonly Process process;
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Peer(string mode, int port, params string[] commands)
    {
        // Each peer gets its own folder, so its config and cache files are not shared with the
        // test process or other peers.
        var folder = Path.Combine(Path.GetTempPath(), "torteros-tests", Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {mode} {port} \"{folder}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        process = Process.Start(start);
        // Null Data marks the end of the output stream and is skipped. The handler is attached
        // before reading starts, so no line is missed.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.BeginOutputReadLine();
        Expect("registered.");
        Send(commands);
    }

    /// <summary>A loopback port that is free now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener stops at once, so the port is only
        // free at that moment and could be taken before use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Send(params string[] commands)
    {
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        // Flushing makes commands reach the child immediately instead of waiting in the buffer.
        process.StandardInput.Flush();
    }

    /// <summary>The next printed line that contains the text.</summary>
    public string Expect(string text, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The wait is recomputed on every take, so the whole search stays within the given
        // seconds. Non-matching lines are consumed and lost.
        while (lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (line.Contains(text)) return line;
        throw new TimeoutException("no line with '" + text + "'");
    }

    public string Show(int player) { Send("show " + player); return Expect("P" + player + " suit="); }

    public void Dispose()
    {
        // Writing fails with IOException if the pipe has closed. The process is killed only if it
        // hasn't exited within 5 s.
        try { Send("quit"); process.WaitForExit(5000); }
        catch (IOException) { }
        if (!process.HasExited) process.Kill();
    }
}
