/*
 * Runs the built example game as a child dotnet process for end-to-end tests, each in its own copy
 * of the game folder made by NewFolder. The constructor starts the game with a unique trace file
 * and collects stdout and stderr into one buffer. Tests drive the game by typing console lines
 * with Send, then poll the buffer or the trace with WaitFor until the expected text appears. Kill,
 * WaitForExit and Dispose end the whole process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RoundsP2P.Tests;

/// <summary>
/// Starts the built example (example/bin/game) the way a user does, in a private copy of the game
/// folder so that config, cache and traces of one test never meet another's.
/// </summary>
internal sealed class GameProcess : IDisposable
{
    /// <summary>
    /// Resolved four directories above the test binaries' folder; NewFolder copies every file under
    /// it.
    /// </summary>
    private static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/bin/game"));
    private readonly Process _process;
    private readonly StringBuilder _stdout = new();
    internal string Folder { get; }
    internal string TracePath { get; }

    internal GameProcess(string folder, IDictionary<string, string> environment, params string[] args)
    {
        Folder = folder;
        // The GUID in the name keeps trace files apart when several games run from one folder, as
        // the Steam tests do for host and guest.
        TracePath = Path.Combine(folder, "trace-" + Guid.NewGuid().ToString("N") + ".log");
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(folder, "Rounds.dll"));
        start.ArgumentList.Add("--rounds-p2p-trace=" + TracePath);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // A test's own Steam settings never leak into a game that was started without them.
        foreach (string key in new[] { "STEAM_STANDIN_DIR", "STEAM_STANDIN_USER", "STEAM_STANDIN_LAUNCH" }) start.Environment.Remove(key);
        // Applied after the removal above, so a test that does pass these keys still gets them.
        if (environment != null) foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
        _process = Process.Start(start);
        // Both handlers run on pool threads and write into one builder, so every access to _stdout
        // takes its lock.
        _process.OutputDataReceived += (_, e) => { lock (_stdout) _stdout.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_stdout) _stdout.AppendLine(e.Data); };
        _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
    }

    /// <summary>A fresh copy of the built game folder, as a second install would be.</summary>
    internal static string NewFolder()
    {
        string target = Path.Combine(Path.GetTempPath(), "rounds-p2p-tests", Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(Built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        return target;
    }

    internal string Stdout { get { lock (_stdout) return _stdout.ToString(); } }
    internal string Trace => File.Exists(TracePath) ? File.ReadAllText(TracePath) : string.Empty;

    /// <summary>Types one console line, as the README lists them.</summary>
    internal void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

    /// <summary>
    /// Polls every 100 ms until source yields text or the seconds run out. Once the game has
    /// exited, it checks the source one last time instead of waiting out the clock, since nothing
    /// new can arrive.
    /// </summary>
    internal bool WaitFor(Func<string> source, string text, int seconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            if (source().Contains(text)) return true;
            if (_process.HasExited) return source().Contains(text);
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// The name must stand between tab characters, so a trace name that merely contains this one
    /// does not match.
    /// </summary>
    internal bool WaitForTrace(string name, int seconds = 30) => WaitFor(() => Trace, "\t" + name + "\t", seconds);

    internal int WaitForExit(int seconds)
    {
        // On timeout the whole process tree is killed and -1 is returned. Otherwise the untimed
        // wait also lets the redirected output finish being read before ExitCode is taken.
        if (!_process.WaitForExit(seconds * 1000)) { _process.Kill(true); return -1; }
        _process.WaitForExit();
        return _process.ExitCode;
    }

    internal void Kill() { if (!_process.HasExited) _process.Kill(true); _process.WaitForExit(); }

    internal static int FreeUdpPort()
    {
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)client.Client.LocalEndPoint).Port;
    }

    /// <summary>
    /// An InvalidOperationException from Kill is swallowed so the Process object is still disposed.
    /// </summary>
    public void Dispose() { try { Kill(); } catch (InvalidOperationException) { } _process.Dispose(); }
}
