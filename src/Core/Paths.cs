using System.Diagnostics;
using System.IO;

namespace BloodborneLauncher.Core;

public static class Paths
{
    /// <summary>
    /// Most paths below dereference this with '!', so it has to be set before any of them is read.
    /// </summary>
    public static string? PortDir { get; set; }

    /// <summary>
    /// Runs once, while the type initializes, so the move is decided before any other config path
    /// is formed.
    /// </summary>
    private static readonly (string Dir, ConfigMove Move) Config =
        ResolveConfig(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), OtherLaunchersRunning, true);
    /// <summary>Where the launcher's own files live.</summary>
    public static readonly string ConfigDir = Config.Move switch
    {
        ConfigMove.None or ConfigMove.Failed => Config.Dir,
        _ when Config.Dir == Path.Combine(Path.GetDirectoryName(Config.Dir)!, "nightwatch") => Config.Dir,
        _ => Path.Combine(Path.GetDirectoryName(Config.Dir)!, "nightwatch"),
    };
    public static readonly ConfigMove ConfigMoved = Config.Move;
    public static readonly string ConfigFile = Path.Combine(ConfigDir, "seamless-launcher.json");

    /// <summary>Moves the old config folder to the new one - by rename rather than copy.</summary>
    public static (string Dir, ConfigMove Move) ResolveConfig(string appData, Func<bool> othersRunning, bool mayMove)
    {
        var oldDir = Path.Combine(appData, "bloodborne-seamless");
        var newDir = Path.Combine(appData, "nightwatch");

        // Two launchers started at the same instant both find the old folder; only one may move it, and every later run finds
        // the new one. The mutex is what makes that true rather than luck.
        using var gate = new Mutex(false, @"Local\NightwatchConfigMove");
        // Only a mutex this thread acquired may be released. Releasing one it doesn't own throws.
        var held = false;
        try
        {
            // If another launcher holds the mutex for more than 5 seconds, held stays false and a
            // pending move is refused below.
            try { held = gate.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { held = true; }   // left behind by a launcher that was killed inside the move

            // An existing new folder always wins, even if the old one is still there.
            if (Directory.Exists(newDir)) return (newDir, Directory.Exists(oldDir) ? ConfigMove.OldKept : ConfigMove.None);
            if (!Directory.Exists(oldDir)) return (newDir, ConfigMove.None);       // a first run, not a move

            if (!held || !mayMove) return (oldDir, ConfigMove.Failed);             // never move out from under another launcher

            // Waits up to 15 × 200 ms = 3 seconds for other launchers to exit, then checks once
            // more.
            for (var i = 0; i < 15 && othersRunning(); i++) Thread.Sleep(200);
            if (othersRunning()) return (oldDir, ConfigMove.Failed);

            try
            {
                // Both folders sit under the same appData, so this is a rename on one volume with
                // nothing half-copied.
                Directory.Move(oldDir, newDir);
                return (newDir, ConfigMove.None);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The old folder stays where it was and stays in use.
                return (oldDir, ConfigMove.Failed);
            }
        }
        finally { if (held) gate.ReleaseMutex(); }
    }

    /// <summary>Whether another launcher's process is running.</summary>
    private static bool OtherLaunchersRunning()
    {
        using var self = Process.GetCurrentProcess();
        // Matches by process name only. A copy started from an exe with another name is not
        // counted.
        var procs = Process.GetProcessesByName(self.ProcessName);
        var others = procs.Any(p => p.Id != self.Id);
        // GetProcessesByName hands back Process objects holding handles, so every one is disposed.
        foreach (var p in procs) p.Dispose();
        return others;
    }
    /// <summary>Where the game's own data reads get redirected. Defaults to the port folder, which is right when
    /// the port IS the game install. Override with BB_DATA_DIR to point the data somewhere else.</summary>
    public static string DataDir => Environment.GetEnvironmentVariable("BB_DATA_DIR") is { Length: > 0 } v ? v : PortDir!;
    /// <summary>The bbport.ini the game reads. Override with BB_CONFIG.</summary>
    public static string IniPath => Environment.GetEnvironmentVariable("BB_CONFIG") is { Length: > 0 } v ? v : Path.Combine(DataDir, "bbport.ini");

    /// <summary>
    /// The suffix is added on every platform.
    /// </summary>
    public static string Program(string name) => name + ".exe";

    /// <summary>The engine lives in `engine` when the package root carries the launcher too; otherwise it is the folder itself.</summary>
    public static string EngineDirOf(string dir) =>
        !File.Exists(Path.Combine(dir, "engine", "out", Program("bb-probe"))) &&
        !File.Exists(Path.Combine(dir, "engine", "scripts", "run_windows.py"))
            ? dir
            : Path.Combine(dir, "engine");
    public static string EngineDir => EngineDirOf(PortDir!);
    public static string BinariesDir => Path.Combine(EngineDir, "out");

    /// <summary>The DLSS runtime beside the game binaries, or null. Never throws.</summary>
    public static string? DlssRuntime
    {
        get
        {
            // On Windows the runtime has one fixed name.
            if (OperatingSystem.IsWindows())
            {
                var f = Path.Combine(BinariesDir, "nvngx_dlss.dll");
                return File.Exists(f) ? f : null;
            }
            try
            {
                // Several versioned files may exist. The ordinally last is taken, e.g.
                // "…so.310.1.0" sorts after "…so.3.10.0". The order is ordinal, not numeric.
                return Directory.Exists(BinariesDir)
                    ? Directory.GetFiles(BinariesDir, "libnvidia-ngx-dlss.so.*").OrderBy(f => f, StringComparer.Ordinal).LastOrDefault()
                    : null;
            }
            catch (IOException) { return null; }
        }
    }

    /// <summary>The file version on Windows; the suffix after `libnvidia-ngx-dlss.so.` on Linux.</summary>
    public static string DlssVersion(string runtime) => OperatingSystem.IsWindows()
        ? FileVersionInfo.GetVersionInfo(runtime).FileVersion ?? ""
        : Path.GetFileName(runtime)[("libnvidia-ngx-dlss.so.".Length)..];
    /// <summary>
    /// Null or blank is never a port folder.
    /// </summary>
    public static bool IsPortDir(string? dir) => !string.IsNullOrWhiteSpace(dir)
        // The probe, and either the start program or the startup script.
        && File.Exists(Path.Combine(EngineDirOf(dir), "out", Program("bb-probe")))
        && (File.Exists(Path.Combine(EngineDirOf(dir), "out", Program("bb-start")))
            || File.Exists(Path.Combine(EngineDirOf(dir), "scripts", "run_windows.py")));
    public static string Start => Path.Combine(EngineDir, "out", Program("bb-start"));
    /// <summary>The engine's bundled interpreter.</summary>
    public static string Python => Path.Combine(EngineDir, "tools", "python", "python.exe");
    /// <summary>Where the seamless-port scripts live: under `seamless` in the port folder, else beside the engine.</summary>
    public static string SeamlessScripts =>
        File.Exists(Path.Combine(PortDir!, "seamless", "scripts", "party_save_tool.py")) ? Path.Combine(PortDir!, "seamless", "scripts")
        : Path.Combine(EngineDir, "scripts");
    /// <summary>The interpreter for the seamless-port scripts: the port's own, then the engine's, then `py`.</summary>
    public static string SeamlessPython =>
        File.Exists(Path.Combine(PortDir!, "seamless", "python", "python.exe")) ? Path.Combine(PortDir!, "seamless", "python", "python.exe")
        : File.Exists(Python) ? Python
        : "py";
    /// <summary>The port's network health check: under `seamless` in the port folder, else beside the engine.</summary>
    public static string NetDoctorBat =>
        File.Exists(Path.Combine(PortDir!, "seamless", "net_doctor.bat")) ? Path.Combine(PortDir!, "seamless", "net_doctor.bat")
        : Path.Combine(EngineDir, "net_doctor.bat");
    /// <summary>The port folder that holds the game folder, if it is one.</summary>
    public static string? PortBesideGame(string gameDir)
    {
        try
        {
            // Invalid or rootless paths fall to the catch and give null.
            var parent = string.IsNullOrWhiteSpace(gameDir) ? null : Directory.GetParent(gameDir)?.FullName;
            return IsPortDir(parent) ? parent : null;
        }
        catch { return null; }
    }

    /// <summary>A port folder beside the game folder, the one with the newest probe first.</summary>
    public static string? PortNearGame(string gameDir)
    {
        try
        {
            // The game folder is one of the parent's subfolders, so it is checked as well.
            var parent = string.IsNullOrWhiteSpace(gameDir) ? null : Directory.GetParent(gameDir)?.FullName;
            if (parent == null) return null;

            // DefaultIfEmpty keeps Max from throwing when neither probe exists. Ties keep the
            // directory listing order.
            return Directory.GetDirectories(parent)
                .Where(IsPortDir)
                .OrderByDescending(dir => new[] { "bin", "out" }
                    .Select(b => new FileInfo(Path.Combine(EngineDirOf(dir), b, Program("bb-probe"))))
                    .Where(f => f.Exists).Select(f => f.LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max())
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>
    /// Walks up from wherever the launcher actually is to the port folder around it. The working directory is tried too.
    /// </summary>
    public static string? DetectPortDir()
    {
        // The launcher's own folder is walked to the root first, then the working directory.
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (IsPortDir(d.FullName)) return d.FullName.TrimEnd(Path.DirectorySeparatorChar);
        return null;
    }

    public static string? SourceRoot =>
        BloodborneLauncher.Build.SourceStamp.LocateSources(AppContext.BaseDirectory);

    public static string Expand(string path)
    {
        // Only a leading "~" is replaced, e.g. "~\Games" becomes "<profile>\Games". %VAR%
        // references are expanded afterwards.
        var p = path.StartsWith("~") ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..] : path;
        return Environment.ExpandEnvironmentVariables(p);
    }

    public static void OpenFolder(string path)
    {
        try
        {
            // Created first so a folder that doesn't exist yet can still be opened. Any failure is
            // swallowed.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch { }
    }
}
