using System.Diagnostics;
using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>The child environment for the game process.</summary>
public static partial class GameEnvironment
{
    public static string GameDir(LauncherSettings s) => Paths.Expand(s.Str("game_dir"));

    /// <summary>Where profiles live: the folder the profile folders sit in, parents of the actual saves.</summary>
    public static string SavesRoot(LauncherSettings s)
    {
        var set = s.Str("user_dir");
        return string.IsNullOrEmpty(set) ? Path.Combine(Paths.DataDir, "user") : Paths.Expand(set);
    }

    /// <summary>The folder the game actually reads saves from: the active profile, and inside it the active world.</summary>
    public static string UserDir(LauncherSettings s)
    {
        var profile = PlayerProfiles.Folder(s, PlayerProfiles.Current(s));
        return Randomizer.Active(s) is { } world ? WorldSaves.Folder(profile, world, ModsDir(s)) : profile;
    }

    /// <summary>The add-on folder, or an empty string when there is none and none was found.</summary>
    public static string DlcDir(LauncherSettings s)
    {
        var set = s.Str("dlc_dir");
        return string.IsNullOrEmpty(set) ? FoundDlc(GameDir(s)) ?? "" : Paths.Expand(set);
    }

    /// <summary>
    /// Not-found results are remembered too, so a game folder without add-ons is scanned only once
    /// per game folder.
    /// </summary>
    private static Tuple<string, string?> _foundDlc = Tuple.Create("", (string?)null);

    /// <summary>
    /// Finds an add-on folder when none has been chosen, looking beside the game folder and below its
    /// parent. The result is remembered for the last game folder asked about.
    /// </summary>
    public static string? FoundDlc(string game)
    {
        // A missing or empty folder returns null without touching the remembered result.
        if (game.Length == 0 || !Directory.Exists(game)) return null;
        if (_foundDlc.Item1 == game) return _foundDlc.Item2;
        string? found = null;
        try
        {
            // Trailing separators are trimmed first, otherwise the parent of "D:\Games\BB\" would
            // come back as the game folder itself.
            var parent = Directory.GetParent(Path.GetFullPath(game).TrimEnd('\\', '/'))?.FullName;
            // List first and look at what came back: the game folder's own children, the parent's
            // children and one level below them, and the layout under an "addcont" folder.
            var seen = Children(game).ToList();
            // The scan is capped at 200 of the parent's children and 50 below each, so a crowded
            // parent folder stays quick.
            if (parent is not null)
                foreach (var c in Children(parent).Take(200))
                {
                    seen.Add(c);
                    seen.AddRange(Children(c).Take(50));
                    // The "addcont" layout nests add-ons two levels down: addcont, then one folder
                    // per title, then the add-on folders.
                    if (string.Equals(Path.GetFileName(c), "addcont", StringComparison.OrdinalIgnoreCase))
                        foreach (var cusa in Children(c)) seen.AddRange(Children(cusa));
                }
            // The first match wins, so the game folder's own children are preferred over anything
            // found through the parent.
            var dir = seen.FirstOrDefault(IsAddon);
            if (dir is not null)
            {
                var here = Path.GetDirectoryName(dir);
                // An add-on sitting directly in the parent is returned itself; otherwise its
                // containing folder is. With parent D:\G, D:\G\DLC1 gives D:\G\DLC1, and
                // D:\G\DLC\X gives D:\G\DLC.
                found = parent is not null && string.Equals(here, parent, StringComparison.OrdinalIgnoreCase) ? dir : here;
            }
        }
        catch (Exception) { }
        // Also reached after an exception, so a failed scan is remembered as not found.
        _foundDlc = Tuple.Create(game, found);
        return found;

        static IEnumerable<string> Children(string dir)
        {
            try { return Directory.EnumerateDirectories(dir); }
            catch (Exception) { return Array.Empty<string>(); }
        }
    }

    /// <summary>
    /// An add-on folder: its param.sfo names a category starting with "ac".
    /// </summary>
    private static bool IsAddon(string dir)
    {
        try
        {
            var sfo = Path.Combine(dir, "sce_sys", "param.sfo");
            // Files over 64 KiB are rejected before the whole file is read into memory.
            if (!File.Exists(sfo) || new FileInfo(sfo).Length > 65536) return false;
            var b = File.ReadAllBytes(sfo);
            int U32(int at) => BitConverter.ToInt32(b, at);
            // A 20-byte header that opens with 0 followed by "PSF" is required before any offsets
            // are read.
            if (b.Length < 20 || b[0] != 0 || b[1] != 'P' || b[2] != 'S' || b[3] != 'F') return false;
            // Key table offset, data table offset and entry count, read from header offsets 8, 12
            // and 16.
            int keys = U32(8), data = U32(12), entries = U32(16);
            // Entries are 16 bytes from offset 20; the loop stops at the first entry that would
            // run past the end of the file.
            for (int i = 0; i < entries && 20 + 16 * (i + 1) <= b.Length; i++)
            {
                int e = 20 + 16 * i;
                // The key's 16-bit little-endian offset counts from the key table.
                var key = keys + (b[e] | (b[e + 1] << 8));
                // The value's offset, at entry byte 12, counts from the data table.
                int at = data + U32(e + 12);
                // Only the first two bytes of the category are compared, so any category beginning
                // "ac" counts. Out-of-range offsets that slip past this check end in the catch
                // below.
                if (key + 9 <= b.Length && at + 2 <= b.Length &&
                    System.Text.Encoding.ASCII.GetString(b, key, 9) == "CATEGORY\0")
                    return b[at] == 'a' && b[at + 1] == 'c';
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>Staged mods and patches. They live in the launcher's folder, not inside the game's.</summary>
    public static string ModsDir(LauncherSettings s)
    {
        var set = s.Str("mods_dir");
        return string.IsNullOrEmpty(set) ? Path.Combine(Paths.DataDir, "mods") : Paths.Expand(set);
    }

    public static string PatchesDir(LauncherSettings s)
    {
        var set = s.Str("patches_dir");
        return string.IsNullOrEmpty(set) ? Path.Combine(Paths.DataDir, "patches") : Paths.Expand(set);
    }

    public static string Fps(LauncherSettings s)
    {
        var v = s.Str("fps_mode");
        // Any other value, an empty one included, falls back to "60".
        return v is "30" or "90" or "120" or "144" or "uncap" ? s.Str("fps_mode") : "60";
    }

    /// <summary>The region patch chosen for the launch being prepared.</summary>
    public static string? RegionPatchOnline { get; set; }

    /// <summary>The resolution patch chosen for the launch being prepared.</summary>
    public static string? ResolutionPatchChoice { get; set; }

    /// <summary>
    /// Extra VAR=value pairs from the Extra environment variables box. Pairs without
    /// a name before the '=' are ignored.
    /// </summary>
    public static IEnumerable<(string Key, string Value)> ExtraVariables(LauncherSettings s)
    {
        // Pairs are separated by spaces, so a value cannot contain one; repeated spaces are
        // skipped.
        foreach (var tok in s.Str("extra_env").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = tok.IndexOf('=');
            // Split at the first '=', so "A=b=c" gives A and "b=c", "A=" gives an empty value, and
            // "=x" is skipped.
            if (i > 0) yield return (tok[..i], tok[(i + 1)..]);
        }
    }

    /// <summary>
    /// SDL hints the game is started with: no DirectInput joystick driver, the HIDAPI PS3 driver on,
    /// and the engine's controller mapping file when there is one.
    /// </summary>
    public static IEnumerable<(string Key, string Value)> SdlHints()
    {
        yield return ("SDL_JOYSTICK_DIRECTINPUT", "0");
        yield return ("SDL_JOYSTICK_HIDAPI_PS3", "1");
        yield return ("SDL_JOYSTICK_HIDAPI_PS3_SIXAXIS_DRIVER", "1");
        var mapping = Path.Combine(Paths.EngineDir, "gamecontrollerdb.txt");
        if (File.Exists(mapping)) yield return ("SDL_GAMECONTROLLERCONFIG_FILE", mapping);
    }

    /// <summary>Every switch that tells the runner to attempt an improvement first. Safe mode removes these.</summary>
    internal static readonly string[] ExperimentalVariables =
        ["BB_FAST_LOADING", "BB_HOT_PAGES", "BB_GUEST_IN_PLACE", "BB_NATIVE_CALLS", "BB_CAMERA_FIX"];
}

/// <summary>Starts the game and keeps the output.</summary>
public sealed class GameRunner
{
    private Process? _process;
    private StreamWriter? _log;
    // The party link's folder, read while the game is still running, for the save check once it exits.
    private string? _partyUserDir;

    public event Action<string>? Output;
    public event Action<int>? Exited;

    /// <summary>True when Custom launch is chosen.</summary>
    public static bool Custom(LauncherSettings s) => s.Str("launch_method") == "custom";

    /// <summary>
    /// True when <paramref name="dir"/> accepts a new file in this account's own permissions.
    /// </summary>
    private static bool Writable(string dir)
    {
        try
        {
            // Creates the folder when missing. Exceptions other than IO and access errors are not
            // caught here.
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // Kept beside the engine; the one below the launcher's config folder is only the fallback when
    // the engine folder is not set.
    public static string SessionLog
    {
        get
        {
            // Falls back to the config folder whenever the engine folder is not a valid port
            // folder.
            var logDir = Paths.IsPortDir(Paths.PortDir) ? Paths.PortDir : Paths.ConfigDir;
            return Path.Combine(logDir, "logs", "last_session.log");
        }
    }

    public bool Running => _process is not null;
    public DateTime StartedAt { get; private set; }

    public string Start(LauncherSettings s)
    {
        // Only one game process at a time.
        if (_process is not null) return Localization.T("The game is already running.");
        // The party relay and the launcher's own pad reading stop before the game takes over.
        PartyHashes.StopForGameStart();
        SdlPad.Stop();

        // The Chalice's glyph catalogue, refreshed in the background without holding the launch up.
        if (Workspace.Current?.Ini.Get("chalice_glyphdb", "1") == "1")
            ChaliceGlyphDb.StartRefresh(GameEnvironment.UserDir(s), line => { Workspace.Current?.Log(line, LogLevel.Info); }, false);

        ProcessStartInfo psi;
        string program;
        if (Custom(s))
        {
            program = Paths.Expand(s.Str("custom_command").Trim());
            if (program.Length == 0)
                return Localization.T("No custom command is set. Choose one in More › Engine › Launch.");
            psi = new ProcessStartInfo(program) { Arguments = s.Str("custom_args") };
        }
        else
        {
            if (!Paths.IsPortDir(Paths.PortDir))
                return "The engine folder is not set. Choose it in More › Engine › Launch.";
            // The runner writes into its folder, so it is checked for being writable first.
            if (!Writable(Path.Combine(Paths.EngineDir, "out")))
                return "Windows does not let the game write into its own folder (" + Paths.PortDir + "), " +
                       "which it needs for its prepared files, logs and saves. This happens under Program Files: " +
                       "move the Nightwatch Co-op folder somewhere else, such as C:\\Games or your Documents.";
            if (File.Exists(Paths.Start))
                psi = new ProcessStartInfo(Paths.Start);
            else
            {
                // Without a bundled Python the "py" launcher is used, with -3 to pick Python 3.
                var python = File.Exists(Paths.Python) ? Paths.Python : "py";
                psi = new ProcessStartInfo(python);
                if (python == "py") psi.ArgumentList.Add("-3");
                psi.ArgumentList.Add(Path.Combine(Paths.EngineDir, "scripts", "run_windows.py"));
            }
            psi.ArgumentList.Add("--game-dir");
            psi.ArgumentList.Add(GameEnvironment.GameDir(s));
        }
        // A user engine folder is the working folder; otherwise the launcher's own current folder is kept.
        psi.WorkingDirectory = Paths.IsPortDir(Paths.PortDir) ? Paths.EngineDir : Environment.CurrentDirectory;
        // The Python switches below are set after these values and after safe mode, so they always
        // override them.
        foreach (var (key, value) in GameEnvironment.Build(s, true))
            psi.Environment[key] = value;
        // Safe mode for this launch: every experimental switch goes.
        if (s.Bool("safe_mode_next"))
            foreach (var key in GameEnvironment.ExperimentalVariables)
                psi.Environment.Remove(key);
        // Unbuffered Python output, so the log arrives line by line.
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        // And UTF-8 rather than the system code page, so non-ASCII text in the output survives the redirect.
        psi.Environment["PYTHONUTF8"] = "1";
        psi.Environment["PYTHONIOENCODING"] = "utf-8";

        // Shell execution must be off for redirection and a custom environment.
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
        psi.StandardErrorEncoding = System.Text.Encoding.UTF8;

        try
        {
            var process = new Process { StartInfo = psi };
            // The log is opened before the output handlers are attached, so the first lines are
            // not lost.
            OpenLog();
            // Which launcher and engine wrote this, and when, so a report names what it came from.
            Emit($"Nightwatch Co-op {Updater.CurrentLabel}, engine {Updater.LocalEngine() ?? "unknown"}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Lines the live game view takes are not written to the log.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                if (!LiveGame.Take(e.Data)) Emit(e.Data);
            };
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Emit(e.Data); };
            process.Exited += (_, _) =>
            {
                int? code = null;
                // Waiting without a timeout lets the redirected output drain, so the last lines
                // reach the log before it is closed.
                try { process.WaitForExit(); code = process.ExitCode; } catch { }
                // Only when this is still the process the launcher started: a quit followed at once by a
                // launch hands over a new process before the old one's exit is reported.
                if (ReferenceEquals(_process, process))
                {
                    // The check runs before the log closes, so its result is written there too.
                    var party = _partyUserDir;
                    if (party != null)
                        try
                        {
                            // This blocks the thread the exit is reported on until the save tool
                            // finishes.
                            foreach (var line in SeamlessSession.RunSaveTool(party, "check").GetAwaiter().GetResult().Split('\n'))
                                Emit($"Party save check: {line.TrimEnd()}");
                        }
                        catch (InvalidOperationException e)
                        {
                            // A check that found a damaged save gives its lines, as one that passed.
                            foreach (var line in e.Message.Split('\n'))
                                Emit($"Party save check: {line.TrimEnd()}");
                        }
                        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception)
                        {
                            // The game has already ended, so reporting keeps to the log.
                            Emit("Party save check could not finish: " + e.Message);
                        }
                    LiveGame.Clear();
                    CloseLog();
                    _partyUserDir = null;
                    _process = null;
                    // -1 stands for an exit code that could not be read.
                    Exited?.Invoke(code ?? -1);
                }
            };
            // The process and party folder are recorded before exit events are enabled, so the
            // exit handler sees both.
            process.Start();
            _process = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _partyUserDir = SeamlessSettings.Enabled(s) ? GameEnvironment.UserDir(s) : null;
            StartedAt = DateTime.Now; process.EnableRaisingEvents = true;

            // Null means the game started; any text returned is the reason it did not.
            return null!;
        }
        catch (Exception e)
        {
            // A failed start leaves the runner idle and the log closed, so another start can be
            // tried.
            _process = null;
            CloseLog();
            return Localization.T("Could not start: ") + e.Message;
        }
    }

    /// <summary>Keeps at most this many archived sessions; older ones are removed.</summary>
    public const int KeptSessionLogs = 10;

    /// <summary>Asks a process to end with SIGTERM; true when kill reported success within two seconds.</summary>
    private static bool Terminate(int pid)
    {
        var psi = new ProcessStartInfo("kill", $"-TERM {pid}") { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi);
        if (p is null) return false;
        p.WaitForExit(2000);
        // A kill still running after two seconds counts as failure.
        return p.HasExited && p.ExitCode == 0;
    }

    /// <summary>
    /// Copies <paramref name="log"/> into a sessions folder beside it under a name with its last write
    /// time, and keeps the newest <paramref name="keep"/> of those.
    /// </summary>
    public static void ArchiveSessionLog(string log, int keep)
    {
        var archive = Path.Combine(Path.GetDirectoryName(log)!, "sessions");
        Directory.CreateDirectory(archive);
        var stamp = File.GetLastWriteTime(log);
        // Fixed-width digits make ordinal name order follow time order.
        var name = $"session-{stamp:yyyyMMdd-HHmmss}.log";
        // A restart inside the same second would otherwise overwrite the session before it.
        for (var n = 2; File.Exists(Path.Combine(archive, name)); n++)
            name = $"session-{stamp:yyyyMMdd-HHmmss}-{n}.log";
        // Copied, not moved, so the log stays for OpenLog to copy again. The new archive counts
        // among the kept ones, so a keep of 0 removes it as well.
        File.Copy(log, Path.Combine(archive, name));
        // Ordinal, so which archives are kept does not depend on the culture.
        foreach (var old in new DirectoryInfo(archive).GetFiles("session-*.log")
                     .OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(keep))
            try { old.Delete(); } catch (IOException) { }
    }

    // Last session only. Before replacing it, the previous session is archived and kept as
    // previous_session.log.
    private void OpenLog()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionLog)!);
            try
            {
                if (File.Exists(SessionLog))
                {
                    // Both copies happen before FileMode.Create below empties the file.
                    ArchiveSessionLog(SessionLog, KeptSessionLogs);
                    File.Copy(SessionLog, Path.Combine(Path.GetDirectoryName(SessionLog)!, "previous_session.log"), overwrite: true);
                }
            }
            catch (IOException) { /* a locked log is not archived */ }
            // Shared for reading, writing and deletion by other processes.
            var file = new FileStream(SessionLog, FileMode.Create, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            // No byte order mark; AutoFlush keeps every line on disk if the launcher stops
            // abruptly.
            _log = new StreamWriter(file, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }
        catch { _log = null; }
    }

    private void Emit(string line)
    {
        // Output and error lines arrive on different threads; subscribers are called outside the
        // lock so they never hold it.
        lock (this) { try { _log?.WriteLine(line); } catch { } }
        Output?.Invoke(line);
    }

    private void CloseLog()
    {
        // Shares Emit's lock, so no line is written into a disposed writer.
        lock (this) { _log?.Dispose(); _log = null; }
    }


    public async Task StopAsync()
    {
        // A local copy, because the exit handler can clear the field meanwhile.
        var process = _process;
        if (process is null) return;

        // Ask the party link to say goodbye before the game is closed.
        var link = _partyUserDir;
        if (link != null)
            try { SeamlessSession.PostCommand(link, "quit", ""); } catch (IOException) { }
        // The game's child processes, each asked to close.
        var probes = ProcessTree.Descendants(process.Id).ToArray();
        try
        {
            bool requested = false;
            // Off Windows the children get SIGTERM; on Windows their main windows are asked to close.
            foreach (var child in probes)
                if (!OperatingSystem.IsWindows())
                    { try { requested |= Terminate(child.Id); } catch { } }
                else try { requested |= child.CloseMainWindow(); } catch { }
            // The wait is 6 seconds when any close request was accepted, 1.5 seconds otherwise.
            try { requested |= process.CloseMainWindow(); } catch { }
            var settle = requested ? 6000 : 1500;
            var exits = new List<Task> { process.WaitForExitAsync() };
            foreach (var child in probes) try { exits.Add(child.WaitForExitAsync()); } catch { }
            // Whichever comes first: every process has exited, or the wait runs out.
            await Task.WhenAny(Task.WhenAll(exits), Task.Delay(settle)).ConfigureAwait(false);
            await Task.Run(() =>
            {
                // Anything still running afterwards is killed together with its own children.
                foreach (var child in probes) try { if (!child.HasExited) child.Kill(entireProcessTree: true); } catch { }
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            }).ConfigureAwait(false);
        }
        finally
        {
            // Only the listed children are disposed here; the game process stays with the exit
            // handler.
            foreach (var child in probes) child.Dispose();
        }
    }
}
