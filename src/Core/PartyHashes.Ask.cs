using System.ComponentModel;
using System.Diagnostics;

namespace BloodborneLauncher.Core;

public static partial class PartyHashes
{
    /// <summary>
    /// Asks the engine's start program for the party folders' hashes, with the environment the
    /// fingerprint was taken from, and keeps its answer for that fingerprint. No answer keeps the
    /// last hashes, and the next refresh asks again.
    /// </summary>
    private static void Ask(LauncherSettings s, string fingerprint)
    {
        try
        {
            var psi = new ProcessStartInfo(Paths.Start)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
                WorkingDirectory = Paths.EngineDir,
            };
            foreach (var arg in new[] { "--game-dir", GameEnvironment.GameDir(s), "--party-hashes" }) psi.ArgumentList.Add(arg);
            foreach (var (key, value) in GameEnvironment.Build(s, false)) psi.Environment[key] = value;
            using var probe = new Process { StartInfo = psi };
            // Kept under the lock, so a game start in between still finds it to stop.
            lock (Gate) { probe.Start(); _process = probe; }
            Hashes? answer = null;
            while (probe.StandardOutput.ReadLine() is { } line) answer = ParseAnswer(line) ?? answer;
            probe.WaitForExit();
            if (answer is { } hashes) Set(hashes, fingerprint);
        }
        catch (Exception e) when (e is IOException or Win32Exception or InvalidOperationException) { }
        finally { lock (Gate) { _process = null; _running = null; } }
    }

    /// <summary>The game takes the party folders over: a probe still running is ended first.</summary>
    public static void StopForGameStart()
    {
        Process? probe;
        lock (Gate) probe = _process;
        // The probe may exit, and be disposed, meanwhile.
        try
        {
            if (probe is { HasExited: false })
            {
                probe.Kill(entireProcessTree: true);
                probe.WaitForExit(2000);
            }
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }
}
