using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using BloodborneLauncher.Views;

namespace BloodborneLauncher.Core;

/// <summary>
/// Everything the launcher owns: the settings, the trophies, the running game and its
/// console. Views bind to this and to <see cref="Settings"/>; the launching and stopping
/// of the game is shared by every page that starts it.
/// </summary>
public sealed class Workspace
{
    public const int MaxOutputLines = 5000;

    public LauncherSettings Settings { get; } = new(null);
    public IniFile Ini { get; } = new();
    public GameRunner Game { get; } = new();
    public TrophyTracker Trophies { get; } = new();

    public static Workspace Current { get; } = new();

    public event Action? TrophiesChanged;
    public event Action<string, LogLevel>? Logged;
    public event Action? Saved;
    public event Action? GameStateChanged;
    public event Action<IReadOnlyList<string>>? GameOutput;
    public event Action? OutputCleared;
    public event Action? PortChanged;

    public List<string> OutputLines { get; } = [];
    public SessionStats? Session { get; private set; }

    /// <summary>Raised with the exit code and the finished session when the game dies on its own, a crash rather than a quit.</summary>
    public event Action<int, SessionStats>? GameCrashed;

    private DispatcherTimer? _trophyTimer;
    private DispatcherTimer? _outputTimer;
    private DispatcherTimer? _saveTimer;
    private DispatcherTimer? _playBackupTimer;
    private readonly ConcurrentQueue<string> _pendingOutput = new();
    private List<WindowsHdr.Display> _hdrBefore = [];
    private bool _iniWarned;
    private bool _stopping;
    private bool _rejoining;

    public void Initialise()
    {
        // Unsubscribe first so calling Initialise again leaves exactly one handler.
        SettingsFile.Warned -= OnSettingsWarned;
        SettingsFile.Warned += OnSettingsWarned;
        Settings.Load();
        ResolvePort();
        MoveWorldSaves();
        Trophies.SetUserDir(GameEnvironment.UserDir(Settings));

        _trophyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _trophyTimer.Tick += (_, _) =>
        {
            // Follow the signed-in account so the launcher reads the log file of the current profile.
            string dir = GameEnvironment.UserDir(Settings);
            // Compared without case because Windows paths differ only in letter case; a profile
            // switch re-points the tracker and refreshes the views.
            if (!string.Equals(Trophies.LogPath, Path.Combine(dir, TrophyTracker.LogName), StringComparison.OrdinalIgnoreCase))
            {
                Trophies.SetUserDir(dir);
                TrophiesChanged?.Invoke();
            }
            Announce(Trophies.Poll(!Game.Running));
            // A guest's game is followed for a join the host refused over its mods.
            if (Game.Running && WorldRejoin.LastJoin is not null && !_rejoining) _ = RejoinIfRefusedAsync();
        };
        _trophyTimer.Start();

        _playBackupTimer = new DispatcherTimer { Interval = SaveBackups.PlayEvery };
        _playBackupTimer.Tick += (_, _) => BackUpDuringPlay();
        _playBackupTimer.Start();

        // Output may arrive off the UI thread; lines wait in the concurrent queue and the 100 ms
        // timer hands them to the views in batches.
        Game.Output += line => _pendingOutput.Enqueue(line);
        _outputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _outputTimer.Tick += (_, _) => FlushOutput();
        _outputTimer.Start();
        Game.Exited += code => Dispatch(() =>
        {
            Log(code == 0 ? Localization.T("The game exited normally.") : Localization.F($"The game exited with code {code}."), code == 0 ? LogLevel.Good : LogLevel.Warn);
            _pendingOutput.Enqueue(Localization.F($"— the game exited (code {code}) —"));
            FlushOutput();
            // Restore Windows HDR where it was switched off during the game.
            if (_hdrBefore.Count > 0)
            {
                int reset = WindowsHdr.Restore(_hdrBefore);
                if (reset > 0)
                    Log(reset == 1 ? Localization.T("Windows HDR was switched off during the game; turned it back on.") : Localization.F($"Windows HDR was switched off on {reset} displays during the game; turned it back on."));
            }
            // Cleared so a later exit never restores from this run's snapshot.
            _hdrBefore = [];

            // The game writes back its own save as it exits; the safety copy comes after that.
            SecureSaves();

            // Read and clear the stop flag before the crash check, so a nonzero exit after
            // StopGameAsync counts as a quit and the next run starts clear.
            bool quit = _stopping;
            _stopping = false;
            SessionStats? session = Session;
            if (session != null)
            {
                session.Finish();
                // Runs of 10 seconds or less add no playtime and log no summary, but can still be
                // reported as a crash.
                if (session.Length > TimeSpan.FromSeconds(10))
                {
                    SessionStats.AddPlaytime(Settings, PlayerProfiles.Current(Settings), session.Length);
                    SaveSoon();
                    Log(Localization.T("Session: ") + session.Summary);
                }
                // A crash, not a quit.
                if (code != 0 && !quit)
                    GameCrashed?.Invoke(code, session);
            }
            GameStateChanged?.Invoke();
        });
    }

    /// <summary>
    /// Re-resolves paths and re-reads bbport.ini. Called at startup and after the game folder
    /// changes.
    /// </summary>
    public void ResolvePort()
    {
        string saved = Settings.Str("port_dir");
        string game = Paths.Expand(Settings.Str("game_dir"));
        string? detected = Paths.DetectPortDir();
        if (detected != null)
            Paths.PortDir = detected;
        else if (Paths.IsPortDir(saved))
            Paths.PortDir = saved;
        else
        {
            // A checkout the game folder points into, else one next to it, else the detected one.
            string? beside = Paths.PortBesideGame(game) ?? Paths.PortNearGame(game) ?? Paths.DetectPortDir();
            if (beside != null)
            {
                Paths.PortDir = beside;
                Settings.Set("port_dir", beside);
            }
            else
                Paths.PortDir = saved;
        }
        // No game folder yet: default to the one beside the engine folder.
        if (Settings.Str("game_dir").Length == 0 && Paths.IsPortDir(Paths.PortDir))
        {
            // GetParent is null at a drive root, so the game folder then goes inside the engine
            // folder; an engine at C:\ports\bb gives C:\ports\CUSA03173.
            var parent = Directory.GetParent(Paths.PortDir)?.FullName ?? Paths.PortDir;
            Settings.Set("game_dir", Path.Combine(parent, "CUSA03173"));
        }

        Ini.Load();
        Ini.MigrateRev();
        // A DLSS preset kept in the launcher's settings moves into bbport.ini once.
        if (Paths.IsPortDir(Paths.PortDir))
        {
            string? value = Settings.Str("dlss_preset");
            // The value "k" is what stays behind after the move, so a stored "k" is never copied
            // and the move happens at most once.
            if (!string.IsNullOrEmpty(value) && value != "k")
            {
                Ini.Set("dlss_preset", value);
                Settings.Set("dlss_preset", "k");
                SaveSoon();
            }
        }
        // Presets E and F go back to auto, unless BB_DLSS_PRESET_RULES is "0".
        if (Paths.IsPortDir(Paths.PortDir) && Environment.GetEnvironmentVariable("BB_DLSS_PRESET_RULES") != "0"
            && Ini.Raw("dlss_preset")?.ToLowerInvariant() is "e" or "f")
        {
            Ini.Set("dlss_preset", "auto");
            SaveSoon();
        }
        // ini is the source of truth for seamless_coop; migrate a value set by an older build
        // into it once, then stop.
        if (Paths.IsPortDir(Paths.PortDir) && SeamlessSettings.MoveToIni(Settings, Ini))
        {
            SaveSoon();
        }

        // A new engine folder may warn again about an unwritten bbport.ini.
        _iniWarned = false;
        PortChanged?.Invoke();
    }

    public Updater.Release? Update { get; private set; }
    public Updater.Release? Latest { get; private set; }
    public DateTime? CheckedAt { get; private set; }

    /// <summary>Raised when the update-availability flag changes, so the sidebar card refreshes.</summary>
    public event Action? UpdateStateChanged;

    public async Task CheckForUpdatesAsync(bool quiet)
    {
        try
        {
            bool beta = Updater.BetaChannel(Settings);
            Latest = await Updater.LatestAsync(beta);
            CheckedAt = DateTime.Now;
            // On the stable channel while running a beta, any stable release is offered, even one
            // not newer; with CurrentBeta 2 and found.Beta 0 the update shows.
            Update = Latest is { } found && (found.IsNewerThan(Updater.Current, Updater.CurrentBeta)
                || (!beta && Updater.CurrentBeta > 0 && found.Beta == 0)) ? found : null;
            if (Update != null)
                Log(Localization.F($"Launcher update available: {Update.Tag} (you have {Updater.CurrentLabel})."), LogLevel.Good);
            else if (!quiet)
                Log(Latest == null ? Localization.T("No launcher release is published yet.") : Localization.F($"The launcher is up to date ({Updater.CurrentLabel})."), LogLevel.Good);
        }
        catch (Exception ex)
        {
            // Quiet checks drop failures silently; the state event below still fires either way.
            if (!quiet) Log(Localization.T("Could not check for updates: ") + ex.GetBaseException().Message, LogLevel.Warn);
        }
        UpdateStateChanged?.Invoke();
    }

    /// <summary>
    /// Trophies the save already holds: the named ones are listed in the log, and id 0 is
    /// announced.
    /// </summary>
    private void AnnounceFromSave(List<int> ids)
    {
        // An empty list raises no change event.
        if (ids.Count == 0)
            return;
        // Nonzero ids only go to the log; only id 0 is announced below, and unknown ids are
        // skipped.
        var named = ids.Where(id => id != TrophyTracker.PlatinumId && TrophyTracker.ById.ContainsKey(id))
            .Select(id => TrophyTracker.ById[id].Name).ToList();
        if (named.Count > 0)
            Log(Localization.F($"Trophies already earned in this save: {string.Join(", ", named)}"), LogLevel.Good);
        Announce(ids.Where(id => id == TrophyTracker.PlatinumId).ToList());
        TrophiesChanged?.Invoke();
    }

    private void Announce(List<int> ids)
    {
        if (ids.Count == 0)
            return;
        foreach (int id in ids)
            if (TrophyTracker.ById.TryGetValue(id, out Trophy? t))
            {
                Log(Localization.F($"Trophy unlocked: {t.Name} ({Trophy.GradeName(t.Grade)})"), LogLevel.Good);
                if (Settings.Bool("trophy_notifications"))
                    TrophyToast.Announce(t);
            }
        TrophiesChanged?.Invoke();
    }

    /// <summary>Persist soon, but not per keystroke: UI bindings update settings in bursts.</summary>
    public void SaveSoon()
    {
        // Restarting the timer on every call debounces: each call within 350 ms pushes the save
        // back.
        _saveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _saveTimer.Stop();
        // Removing then adding keeps a single handler however often this runs.
        _saveTimer.Tick -= OnSaveTimer;
        _saveTimer.Tick += OnSaveTimer;
        _saveTimer.Start();
    }

    private void OnSaveTimer(object? sender, EventArgs e)
    {
        ((DispatcherTimer)sender!).Stop();
        SaveNow();
    }

    public void SaveNow()
    {
        // A pending debounced save is cancelled, as this one covers it.
        _saveTimer?.Stop();
        try
        {
            Settings.Save();
            // bbport.ini is written only when an engine folder or BB_CONFIG says where.
            if (Paths.IsPortDir(Paths.PortDir) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BB_CONFIG")))
                Ini.Save();
            else if (!_iniWarned)
            {
                // Warn once; ResolvePort clears the flag when the engine folder changes.
                _iniWarned = true;
                Log("bbport.ini not written: the engine folder is not set (More › Engine › Launch).", LogLevel.Warn);
            }
            Saved?.Invoke();
        }
        catch (Exception ex) { Log(Localization.T("Could not save settings: ") + ex.Message, LogLevel.Bad); }
    }

    /// <summary>
    /// Copies the saves into the launcher's vault, off the UI thread.
    /// </summary>
    public void SecureSaves()
    {
        // The path is read on the calling thread; Log from the worker is marshalled to the UI by
        // Dispatch.
        string savesRoot = GameEnvironment.SavesRoot(Settings);
        Task.Run(() =>
        {
            if (SaveGuard.Secure(savesRoot) > 0)
                Log(Localization.F($"Saves: safety copy made in {SaveGuard.VaultDir}."));
        });
    }

    /// <summary>
    /// Copies every profile's randomized-world saves out of the legacy shared folders into their
    /// own, off the UI thread and only while no game is running. The active world is also moved
    /// at launch by <see cref="MoveActiveWorldSaves"/>.
    /// </summary>
    private void MoveWorldSaves()
    {
        List<string> profiles;
        try
        {
            profiles = PlayerProfiles.All(Settings).Select(p => PlayerProfiles.Folder(Settings, p)).ToList();
            if (!profiles.Any(p => WorldSaves.LegacyFolders(p).Count > 0))
                return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Nothing to migrate, or a folder unreadable right now; the launch-time move retries.
            return;
        }
        Task.Run(() =>
        {
            // Every process handle is disposed; while any game from the engine folder runs,
            // nothing is migrated and nothing retries here.
            var running = ProcessTree.GamesIn(Paths.EngineDir);
            bool busy = running.Length != 0;
            foreach (var process in running)
                process.Dispose();
            if (busy)
                return;
            foreach (var moved in WorldSaves.MigrateAll(profiles))
                LogMoved(moved);
        });
    }

    private void LogMoved(WorldSaves.Moved moved)
    {
        if (moved.To != null && !string.Equals(moved.From, moved.To, StringComparison.OrdinalIgnoreCase))
            Log(Localization.F($"Saves: a randomized world's saves were copied to {moved.To} (the old folder {moved.From} stays as a backup)."));
        else if (moved.Error != null)
            Log(Localization.F($"Saves: a randomized world's saves could not be copied ({moved.Error}); the game keeps using {moved.From}."), LogLevel.Warn);
    }

    /// <summary>
    /// The launch-time half of <see cref="MoveWorldSaves"/>: the active world's legacy saves are
    /// copied into place before the game starts. Best effort.
    /// </summary>
    private void MoveActiveWorldSaves()
    {
        try
        {
            var active = Randomizer.Active(Settings);
            if (active == null)
                return;
            string profile = PlayerProfiles.Folder(Settings, PlayerProfiles.Current(Settings));
            // A world already migrated, or one that never wrote to the shared folder: nothing to do.
            if (WorldSaves.Find(profile, active.Code, active.Hash) != null
                || !Directory.Exists(WorldSaves.LegacyFolder(profile, active)))
                return;
            LogMoved(WorldSaves.MigrateWorld(profile, active));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Unreadable folder right now; the game's own pick decides this launch.
        }
    }

    public string? StartGame()
    {
        // Settings and bbport.ini are written before the game starts, so it sees the current
        // values.
        SaveNow();
        OutputLines.Clear();
        OutputCleared?.Invoke();
        MoveActiveWorldSaves();
        SecureSaves();

        if (Settings.Bool("save_backups"))
        {
            var settings = Settings;       // snapshot on the calling thread
            Task.Run(() =>
            {
                try
                {
                    if (SaveBackups.Create(settings, false) != null)
                        Log(Localization.F($"Saves backed up before playing (the newest {SaveBackups.Keep} are kept)."), LogLevel.Step);
                }
                catch (Exception ex)
                {
                    Log(Localization.T("Could not back up the saves: ") + ex.Message, LogLevel.Warn);
                }
            });
        }

        // Safe mode is one-shot: the flag is cleared once this run has started.
        bool safeMode = Settings.Bool("safe_mode_next");
        Session = new SessionStats();
        // The HDR state before launch, for the exit handler to turn back on displays the game
        // switched off.
        _hdrBefore = WindowsHdr.Displays();
        string? err = Game.Start(Settings);
        if (err != null)
        {
            Log(err, LogLevel.Bad);
            // On failure the one-shot flags stay set and no state change is raised.
            return err;
        }
        Log(GameRunner.Custom(Settings) ? Localization.T("Started the game with the custom command.") : Localization.T("Started Bloodborne."), LogLevel.Step);
        if (Settings.Bool("section_stats"))
        {
            // One-shot, like safe mode: the next launch is back to what the checkbox says.
            Settings.Set("section_stats", false);
            SaveSoon();
        }
        if (safeMode)
        {
            Settings.Set("safe_mode_next", false);
            SaveSoon();
            Log(Localization.T("Safe mode for this run: experimental engine options and mods are off."), LogLevel.Step);
        }
        GameStateChanged?.Invoke();
        return null;
    }

    /// <summary>
    /// Backs up the saves while the game runs, on the play-backup timer. A no-op unless a game
    /// is running and backups are on.
    /// </summary>
    private void BackUpDuringPlay()
    {
        if (!Game.Running || !Settings.Bool("save_backups"))
            return;
        var settings = Settings;
        Task.Run(() =>
        {
            try
            {
                if (SaveBackups.CreateDuringPlay(settings) != null)
                    Log(Localization.F($"Saves backed up while playing (the newest {SaveBackups.PlayKeep} of these are kept)."), LogLevel.Step);
            }
            catch (Exception ex)
            {
                Log(Localization.T("Could not back up the saves: ") + ex.Message, LogLevel.Warn);
            }
        });
    }

    /// <summary>
    /// Stops the game; its exit is then treated as a quit rather than a crash.
    /// </summary>
    public async Task StopGameAsync()
    {
        Log(Localization.T("Stopping the game…"), LogLevel.Step);
        // Set before stopping, because the exit handler can run while StopAsync is awaited.
        _stopping = true;
        await Game.StopAsync();
        GameStateChanged?.Invoke();
    }

    /// <summary>
    /// After a refused join: the host's world built and the join started again, through the workspace's own
    /// stop and start, its steps in the log. One at a time.
    /// </summary>
    private async Task RejoinIfRefusedAsync()
    {
        _rejoining = true;
        try
        {
            await WorldRejoin.RetryRefusedAsync(Settings, Ini, Game, StopGameAsync, () => StartGame(), line => Log(line, LogLevel.Step));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException or HttpRequestException
            or OperationCanceledException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Log(Localization.F($"The world could not be built: {e.Message}"), LogLevel.Warn);
        }
        finally { _rejoining = false; }
    }

    public void ClearOutput()
    {
        OutputLines.Clear();
        OutputCleared?.Invoke();
    }

    private void OnSettingsWarned(string message) => Log(message, LogLevel.Warn);

    public void Log(string message, LogLevel level = LogLevel.Info)
        => Dispatch(() => Logged?.Invoke(message, level));

    private void FlushOutput()
    {
        // Nothing queued means no empty batch is sent to the views.
        if (_pendingOutput.IsEmpty)
            return;
        var batch = new List<string>();
        // Drains what has arrived so far; later lines wait for the next tick.
        while (_pendingOutput.TryDequeue(out string? line))
            batch.Add(line);

        foreach (string line in batch)
        {
            // Trophies and session stats see each line before it joins the stored output.
            Announce(Trophies.Observe(line));
            AnnounceFromSave(Trophies.ObserveSave(line));
            Session?.Observe(line);
        }
        OutputLines.AddRange(batch);
        // Keeps the newest MaxOutputLines; at 5003 lines the first 3 are dropped.
        if (OutputLines.Count > MaxOutputLines)
            OutputLines.RemoveRange(0, OutputLines.Count - MaxOutputLines);
        GameOutput?.Invoke(batch);
    }

    /// <summary>Runs the action on the UI dispatcher, queued when called from another thread.</summary>
    internal static void Dispatch(Action action)
    {
        // With no WPF application, for example during shutdown, the action runs inline.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
