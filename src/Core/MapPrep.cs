using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using static BloodborneLauncher.Core.Workspace;

namespace BloodborneLauncher.Core;

/// <summary>Builds the optional custom map locally: game files in, atlas/ and baked/ out.
/// The game folder is never modified.</summary>
public static class MapPrep
{
    public enum Phase { Off, Waiting, Preparing, Ready, Failed }

    public static Phase State { get; private set; } = Phase.Off;
    public static int Percent { get; private set; }
    public static string Step { get; private set; } = "";
    public static string Error { get; private set; } = "";
    public static event Action? Changed;
    const string InputMarker = "nightwatch-map-input.txt";
    public const string UnlinkedText = "Map: the game's 1.09 update folder could not be linked (it is on another drive than " +
        "Nightwatch, or the drive has no hard links), so the map leaves out The Old Hunters' areas. To get them, copy the " +
        "update into the game folder: Setup guide, \"Choose update folder…\".";

    public static string GeneratorDir => Path.Combine(Paths.PortDir, "map-generator");
    public static string Generator => Path.Combine(GeneratorDir, "generate_atlas_lite.exe");
    public static string Parchment => Path.Combine(GeneratorDir, "parchment.bbra");
    public static string Baker => Path.Combine(Paths.BinariesDir, Paths.Program("bb-map-bake"));
    public static bool Supported => File.Exists(Generator) && File.Exists(Baker) && File.Exists(Parchment);
    public static bool Enabled(LauncherSettings s) => Supported && s.Bool("map_enabled");

    public static void SetEnabled(LauncherSettings s, bool on)
    {
        s.Set("map_enabled", on);
        // Phase.Off must be set here: when Stop kills the tool, Make's catch reads it to treat the
        // abort as no failure.
        if (!on) { Stop(); Set(Phase.Off); return; }
        Start(s);
    }

    /// <summary>Where this game's maps live (and where a player can make them).</summary>
    public static string Root(LauncherSettings s) => Path.Combine(GameEnvironment.SavesRoot(s), "maps");
    static string Atlas(LauncherSettings s) => Path.Combine(Root(s), "atlas");
    public static string Baked(LauncherSettings s) => Path.Combine(Root(s), "baked");
    static string Stamp(LauncherSettings s) => Path.Combine(Root(s), "made-from.txt");

    /// <summary>
    /// The stamp must name the current game folder, so pointing the launcher at another game folder
    /// makes the map again.
    /// </summary>
    public static bool IsReady(LauncherSettings s) =>
        File.Exists(Path.Combine(Baked(s), "atlas2-index.json")) && File.Exists(Stamp(s)) &&
        File.ReadAllText(Stamp(s)).Trim() == Source(s);
    static string Source(LauncherSettings s) => Path.GetFullPath(GameEnvironment.GameDir(s));

    /// <summary>The pool of baked maps and the parchment papers key off the running game.</summary>
    public static void AddEnvironment(LauncherSettings s, IDictionary<string, string> env)
    {
        // Without a game folder the game gets no map variables and runs without the map.
        if (!Enabled(s) || GameEnvironment.GameDir(s).Length == 0) return;
        env["BB_MAP_DIR"] = Baked(s);
        env["BB_MAP_PARCHMENT"] = Parchment;
    }

    static Process? _running;
    static Task? _task;

    public static void Start(LauncherSettings s)
    {
        // Only one Make runs at a time; calling Start while it works does nothing.
        if (!Enabled(s) || _task is { IsCompleted: false }) return;
        if (IsReady(s)) { Set(Phase.Ready, 100); return; }
        Error = "";
        Set(Phase.Preparing, step: Localization.T("Starting"));
        var game = Source(s);
        var root = Root(s);
        var atlas = Atlas(s);
        var baked = Baked(s);
        var stamp = Stamp(s);
        _task = Task.Run(() => Make(game, root, atlas, baked, stamp));
    }

    /// <summary>Kills the generator or the baker if the launcher is closed mid-way.</summary>
    public static void Stop()
    {
        try { _running?.Kill(true); } catch { }
    }

    static async Task Make(string game, string root, string atlas, string baked, string stamp)
    {
        var ws = Current;
        try
        {
            Directory.CreateDirectory(root);
            // Deleted first, so a run stopped midway never leaves IsReady true over a half-built
            // baked folder.
            File.Delete(stamp);
            // Generation is skipped when the atlas exists and its stamp names this game folder;
            // then only the bake runs again.
            if (!(File.Exists(Path.Combine(atlas, "maps", "generated-assets.json")) &&
                File.Exists(stamp + ".generated") && File.ReadAllText(stamp + ".generated").Trim() == game))
            {
                ws.Log(Localization.T("Map: making the maps from your game files (once, a few minutes; you can play meanwhile)"),
                    LogLevel.Step);
                if (Directory.Exists(atlas)) Directory.Delete(atlas, true);
                // Removed before generating, so an interrupted generation is not taken as finished
                // next time.
                File.Delete(stamp + ".generated");
                var info = new ProcessStartInfo(Generator) { WorkingDirectory = GeneratorDir };
                var input = PrepareInput(game, root, out var unlinked);
                if (unlinked) ws.Log(Localization.T(UnlinkedText), LogLevel.Warn);
                info.ArgumentList.Add("--game-dir"); info.ArgumentList.Add(input);
                info.ArgumentList.Add("--output-dir"); info.ArgumentList.Add(atlas);
                info.Environment["ATLAS_WORKERS"] = Workers().ToString();
                try
                {
                    await Run(info, line =>
                    {                   // the generator's JSON lines: progress, and an error stage
                        if (!line.StartsWith('{')) return;
                        try
                        {
                            using var doc = JsonDocument.Parse(line);
                            var json = doc.RootElement;
                            // When "stage" is missing, the stage variable stays Undefined, so
                            // progress lines without a stage are ignored.
                            if (json.TryGetProperty("stage", out var stage) && json.TryGetProperty("message", out var message) &&
                                stage.GetString() == "error") Error = message.GetString() ?? "";
                            else if (json.TryGetProperty("progress", out var p) && stage.ValueKind == JsonValueKind.String)
                                Set(Phase.Preparing, p.GetInt32() * 70 / 100, stage.GetString() ?? "");
                        }
                        catch (JsonException) { }
                    });
                }
                finally
                {
                    // Only a folder built by PrepareInput is removed; the game folder itself never
                    // is.
                    if (input != game) RemoveInput(input);
                }
                // Reached only when the generator exited with 0, because Run throws otherwise.
                File.WriteAllText(stamp + ".generated", game);
                try { Directory.Delete(Path.Combine(atlas, ".generation-staging"), true); }
                catch { /* exited with its staging folder; the next run clears it */ }
            }
            Set(Phase.Preparing, 70, Localization.T("Preparing the map for the game"));
            if (Directory.Exists(baked)) Directory.Delete(baked, true);
            // The baker announces each map as it has finished (16 lines), so the overlay counts
            // up smoothly across the whole second half of the progress bar (70 to 99%).
            var areas = 0;
            await Run(new ProcessStartInfo(Baker)
            {
                WorkingDirectory = Paths.BinariesDir,
                ArgumentList = { Path.Combine(atlas, "maps"), baked, Workers().ToString() }
            }, line =>
            {
                if (line.StartsWith("MAP_AREA_READY", StringComparison.Ordinal))
                    Set(Phase.Preparing, 70 + Math.Min(29, (++areas) * 29 / 16),
                        Localization.F($"Preparing the map for the game ({areas}/16)"));
                else if (line.StartsWith("MAP_BAKE_ERROR:", StringComparison.Ordinal))
                    Error = line["MAP_BAKE_ERROR:".Length..].Trim();
            });
            // Written last, so IsReady turns true only after the bake succeeded.
            File.WriteAllText(stamp, game);
            Set(Phase.Ready, 100);
            ws.Log(ws.Game.Running
                ? Localization.T("Map ready. It is on in the running game now (no restart): hold Options / Start or press M.")
                : Localization.T("Map ready: in the game, hold Options / Start or press M."), LogLevel.Good);
        }
        catch (Exception ex)
        {
            if (State == Phase.Off) return;     // turned off meanwhile: not a failure
            // An error reported by the tools is kept over the generic exception text.
            if (Error.Length == 0) Error = ex.Message;
            Set(Phase.Failed);
            ws.Log(Localization.T("Map: the maps could not be made: ") + Error, LogLevel.Warn);
        }
    }

    /// <summary>The folder the generator reads. The game is never changed: when it has a 1.09 update
    /// folder, the input folder gets its own dvdroot_ps4 (junctions for folders only one side has,
    /// hard links for files; without hard links, the base game's tree alone).</summary>
    public static string PrepareInput(string game, string root, out bool unlinked)
    {
        unlinked = false;
        var update = GameCheck.UpdateFolder(game);
        // No update folder: the generator reads the game folder directly, and nothing is built
        // that needs removing.
        if (update is null) return game;
        var input = Path.Combine(root, "input");
        // Clears what a previous, possibly interrupted, run left.
        RemoveInput(input);
        Directory.CreateDirectory(Path.Combine(input, "sce_sys"));
        File.WriteAllText(Path.Combine(input, InputMarker), "");   // what marks it ours to delete
        var bottomTree = Path.Combine(game, "dvdroot_ps4");
        var view = Path.Combine(input, "dvdroot_ps4");
        if (Directory.Exists(Path.Combine(update, "dvdroot_ps4")))
        {
            try { Overlay(bottomTree, Path.Combine(update, "dvdroot_ps4"), view); }
            catch (NotLinkable)
            {   // no hard links: the base game's tree alone, through a junction
                // The partial view must go first, because mklink /J fails when the link path
                // already exists.
                unlinked = true; RemoveView(new DirectoryInfo(view)); LinkFolder(bottomTree, view);
            }
        }
        else LinkFolder(bottomTree, view);
        // The update's eboot.bin always; param.sfo from the update when it has one, else the base
        // game's.
        File.Copy(Path.Combine(update, "eboot.bin"), Path.Combine(input, "eboot.bin"), true);
        File.Copy(File.Exists(Path.Combine(update, "sce_sys", "param.sfo"))
            ? Path.Combine(update, "sce_sys", "param.sfo") : Path.Combine(game, "sce_sys", "param.sfo"),
            Path.Combine(input, "sce_sys", "param.sfo"), true);
        return input;
    }

    /// <summary>bottom underneath, top on top: same folders are combined, folders on one side only
    /// are junctions, files are hard links (the top one wins), so no extra disk is used.</summary>
    static void Overlay(string bottom, string top, string view)
    {
        Directory.CreateDirectory(view);
        // Case-insensitive, so folders whose names differ only in case are combined, as Windows
        // treats them.
        var below = Directory.GetDirectories(bottom).ToDictionary(Path.GetFileName, p => p, StringComparer.OrdinalIgnoreCase);
        var above = Directory.GetDirectories(top).ToDictionary(Path.GetFileName, p => p, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, dir) in above)
            if (below.TryGetValue(name, out var other)) Overlay(other, dir, Path.Combine(view, name));
            else LinkFolder(dir, Path.Combine(view, name));
        foreach (var (name, dir) in below)
            if (!above.ContainsKey(name)) LinkFolder(dir, Path.Combine(view, name));
        var files = Directory.GetFiles(bottom).ToDictionary(Path.GetFileName, p => p, StringComparer.OrdinalIgnoreCase);
        // Top files replace bottom files of the same name, so the update's version is linked.
        foreach (var file in Directory.GetFiles(top)) files[Path.GetFileName(file)] = file;
        foreach (var (name, target) in files)
            if (!CreateHardLinkW(Path.Combine(view, name), target, 0)) throw new NotLinkable();
    }

    /// <summary>Deletes the input folder only when it is ours (marker, or the view is a junction);
    /// a folder someone put there by hand is left alone. Live roots come down the long way.</summary>
    public static void RemoveInput(string input)
    {
        if (!Directory.Exists(input)) return;
        var view = new DirectoryInfo(Path.Combine(input, "dvdroot_ps4"));
        if (!File.Exists(Path.Combine(input, InputMarker)) &&
            !(view.Exists && view.Attributes.HasFlag(FileAttributes.ReparsePoint))) return;
        RemoveView(new DirectoryInfo(input));
    }

    static void RemoveView(DirectoryInfo dir)
    {
        // A junction is removed on its own and not entered, so the game files it points at are
        // never deleted.
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) { dir.Delete(recursive: false); return; }
        foreach (var sub in dir.EnumerateDirectories()) RemoveView(sub);
        foreach (var file in dir.EnumerateFiles())
            if (file.IsReadOnly) DeleteReadOnly(file.FullName); else file.Delete();
        dir.Delete(recursive: false);
    }

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int infoClass, ref uint info, uint size);

    /// <summary>Deletes one file through its handle, past the Read-only bit (the game's
    /// files ship that way).</summary>
    static void DeleteReadOnly(string path)
    {
        // OPEN_REPARSE_POINT opens the link itself, not what it points to; the file goes once the
        // handle closes.
        using var handle = CreateFileW(path, 0x10000 /*DELETE*/, 7, 0, 3 /*OPEN_EXISTING*/, 0x200000 /*OPEN_REPARSE_POINT*/, 0);
        if (handle.IsInvalid) throw new System.ComponentModel.Win32Exception();
        const int DispositionInfoEx = 21; const uint DeleteIgnoringReadOnly = 0x13;
        uint info = DeleteIgnoringReadOnly;
        if (!SetFileInformationByHandle(handle, DispositionInfoEx, ref info, sizeof(uint)))
            throw new System.ComponentModel.Win32Exception();
    }

    static void LinkFolder(string target, string link)
    {
        var info = new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true };
        // mklink is built into cmd, so it runs through cmd.exe; quotes keep paths with spaces
        // whole.
        info.Arguments = "/c mklink /J \"" + link + "\" \"" + target + "\"";
        using var p = Process.Start(info) ?? throw new IOException("Cannot start mklink for the map");
        p.WaitForExit();
        if (p.ExitCode != 0) throw new IOException("Cannot link the game's files for the map: " + target);
    }

    sealed class NotLinkable : Exception { }

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string link, string existing, nint security);
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    static async Task Run(ProcessStartInfo info, Action<string> line)
    {
        info.UseShellExecute = false; info.CreateNoWindow = true;
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
        using var process = new Process { StartInfo = info };
        var tail = new Queue<string>();
        // Data is null when the stream ends.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } d) line(d); };
        process.ErrorDataReceived += (_, e) =>
        {   // stderr: its last lines, for the failure message
            if (e.Data is not { } d) return;
            // Only the last five stderr lines are kept; the lock is needed because this handler
            // runs on another thread while the failure path reads them.
            lock (tail) { tail.Enqueue(d); if (tail.Count > 5) tail.Dequeue(); }
        };
        process.Start();
        // Lets Stop reach whichever tool is running now.
        _running = process;
        // Setting the priority throws when the process has already exited; that is ignored.
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }  // keep the game and the desktop responsive
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        _running = null;
        if (process.ExitCode != 0)
        {
            string finalLine; lock (tail) { finalLine = tail.LastOrDefault(l => l.Trim().Length > 0) ?? ""; }
            // An error reported by the tool wins over the bare exit code.
            throw new InvalidOperationException(Error.Length > 0
                ? Error : Localization.F($"{Path.GetFileName(info.FileName)} stopped with code {process.ExitCode}. {finalLine}"));
        }
    }

    /// <summary>How many worker processes: about 1.5 GB each once 4 GB are kept free, two cores
    /// left over (only a quarter of the cores while the game runs), 1 to 14.</summary>
    static int Workers()
    {
        // 16 GB available gives (16 - 4) / 1.5 = 8; with 8 cores, byCpu is 6, so 6 workers, or 8 /
        // 4 = 2 while the game runs. Under 5.5 GB, byMemory is 0 or less, and the clamp gives 1.
        var byMemory = (int)((GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0 - 4) / 1.5);
        var byCpu = Environment.ProcessorCount - 2;
        if (Current.Game.Running) byCpu = Environment.ProcessorCount / 4;   // never freeze the game behind it
        return Math.Clamp(Math.Min(byMemory, byCpu), 1, 14);
    }

    static void Set(Phase phase, int percent = 0, string step = "")
    {
        (State, Percent, Step) = (phase, percent, step);
        // Set also runs from the background Make task and the output handlers, so subscribers are
        // reached through Dispatch.
        Dispatch(() => Changed?.Invoke());
    }
}
