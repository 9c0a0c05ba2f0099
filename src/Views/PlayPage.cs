using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using MenuItem = System.Windows.Controls.MenuItem;
using Grid = System.Windows.Controls.Grid;

// The landing page: the game at a glance with Play, then the game folder, the DLC folder, Steam, the player profile,
// where saves go and their backups.
namespace BloodborneLauncher.Views;

public sealed class PlayPage : LauncherPage
{
    readonly InfoBar _problem;
    readonly InfoBar _map;
    readonly ProgressBar _mapProgress;
    readonly Button _mapRetry;
    readonly SettingRow _engineCard;
    readonly Button _profileButton;
    readonly TextBlock _profileHint;
    readonly TextBlock _backupHint;
    readonly Button _restoreButton;
    readonly TextBlock _gameHint;
    readonly TextBlock _dlcHint;
    readonly TextBlock _userHint;
    readonly TextBlock _statGame, _statUpscaler, _statResolution, _statFps, _statTrophies;
    readonly SymbolIcon _gameIcon;
    readonly Button _play;
    readonly Button _resetUser;
    readonly Button _resetDlc;
    readonly TextBlock _playStatus;
    readonly DispatcherTimer _clock;
    GameStatus? _status;

    // Switching games (or pressing refresh) starts several checks at once (the game, the profile's saves, the
    // backups), and each hands its answer back on the dispatcher, where a check that had been looking at the old
    // folder or profile can end up writing after a newer one: reads come back late during exactly this kind of
    // switch. Each refresh numbers its own reads, and an answer only writes while its number is still the newest.
    int _refreshes, _profileReads, _backupReads;
    bool _mapWasPreparing;
    bool _mapSawRunning;                        // whether the game was running when the map note was last shown

    public PlayPage()
        : base(Localization.T("Play"), Localization.T("Check the game folder, choose where saves go, and start Bloodborne."))
    {
        // ---- This system at a glance (game, settings, trophies) with Play alongside. ----
        var hero = new Border
        {
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(18, 16, 18, 16),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1)
        };
        hero.SetResourceReference(Border.BackgroundProperty, "GlassPaneBrush");
        hero.SetResourceReference(Border.BorderBrushProperty, "GlassPaneStrokeBrush");
        var heroInside = new StackPanel();
        var stats = new UniformGrid { Rows = 1, Margin = new Thickness(0, 14, 0, 0) };
        stats.Children.Add(Stat(Localization.T("Game"), out _statGame));
        stats.Children.Add(Stat(Localization.T("Upscaler"), out _statUpscaler));
        stats.Children.Add(Stat(Localization.T("Output"), out _statResolution));
        stats.Children.Add(Stat(Localization.T("Frame rate"), out _statFps));
        stats.Children.Add(Stat(Localization.T("Trophies"), out _statTrophies));

        var playRow = new Grid();
        playRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        playRow.ColumnDefinitions.Add(new ColumnDefinition());
        _play = new Button
        {
            Appearance = ControlAppearance.Primary,
            Content = Localization.T("Play"),
            Icon = Icon(SymbolRegular.Play24),
            Padding = new Thickness(40, 13, 40, 13),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold
        };
        // The window decides between Play and Stop from the game's state; UpdateRunning only
        // changes the button's face.
        _play.Click += async (_, _) => await MainWindow.Instance.PlayOrStopAsync();
        playRow.Children.Add(_play);
        _playStatus = Text("", "Muted");
        _playStatus.Margin = new Thickness(16, 0, 0, 0);
        _playStatus.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_playStatus, 1);
        playRow.Children.Add(_playStatus);
        heroInside.Children.Add(playRow);

        var divider = new Border { Height = 1, Margin = new Thickness(0, 16, 0, 0) };
        divider.SetResourceReference(Border.BackgroundProperty, "GlassPaneStrokeBrush");
        heroInside.Children.Add(divider);
        heroInside.Children.Add(stats);
        hero.Child = heroInside;
        Body.Children.Add(hero);

        // ---- The jobs that need doing first. ----
        _problem = new()
        {
            IsClosable = false,
            IsOpen = false,
            Margin = new Thickness(0, 12, 0, 0),
            Content = SmallButton(Localization.T("Open the setup guide"), SymbolRegular.BookOpen24,
                (_, _) => SetupGuide.Open())
        };
        Body.Children.Add(_problem);

        _mapProgress = new() { Minimum = 0, Maximum = 100, Height = 4, Margin = new Thickness(0, 8, 0, 4), MinWidth = 320 };
        // Retry asks MapPrep to start again with the current settings; ShowMap then follows its
        // Changed event.
        _mapRetry = SmallButton(Localization.T("Try again"), SymbolRegular.ArrowClockwise24, (_, _) => MapPrep.Start(S));
        var mapInside = new StackPanel();
        mapInside.Children.Add(_mapProgress);
        mapInside.Children.Add(_mapRetry);
        _map = new() { IsClosable = false, IsOpen = false, Margin = new Thickness(0, 12, 0, 0), Content = mapInside };
        Body.Children.Add(_map);
        MapPrep.Changed += ShowMap;

        // The package can carry an older engine than this launcher; the button updates it and keeps settings, saves
        // and mods. Hidden unless one is flagged.
        _engineCard = Card(
            SymbolRegular.ArrowDownload24,
            Localization.T("Engine update available"),
            Localization.T("This package has an older engine than this launcher: the crash fixes since then are missing. ") +
            Localization.T("Updating downloads the latest package and keeps your settings, saves and mods."),
            SmallButton(Localization.T("Update engine"), SymbolRegular.ArrowDownload24,
                async (_, _) => await MainWindow.Instance.UpdateEngineAsync(), ControlAppearance.Primary),
            out _);
        Body.Children.Add(Notice(_engineCard));

        // Once hidden, it stays hidden (discord_hidden).
        if (!S.Bool("discord_hidden"))
        {
            // Declared before it is assigned so the Hide handler below can capture the card it
            // belongs to.
            SettingRow discord = null;
            discord = Card(SymbolRegular.ChatMultiple24, Localization.T("Join the Discord"),
                Localization.T("Help, news, co-op partners and beta feedback"),
                Row(
                    SmallButton(Localization.T("Join"), SymbolRegular.Open24, (_, _) => OpenDiscord(), ControlAppearance.Primary),
                    IconButton(SymbolRegular.Dismiss24, Localization.T("Hide"),
                        (_, _) =>
                        {
                            S.Set("discord_hidden", true);
                            Ws.SaveSoon();
                            // Body holds the pane made by Notice, not the card itself, so the
                            // card's parent is what comes out.
                            Body.Children.Remove((UIElement)discord.Parent);
                        })),
                out _);
            Body.Children.Add(Notice(discord));
        }

        // ---- The game folder. ----
        Group(Localization.T("Game"));
        var game = Card(SymbolRegular.Folder24, Localization.T("Game folder"), "",
            Row(
                SmallButton(Localization.T("Setup guide"), SymbolRegular.BookOpen24, (_, _) => SetupGuide.Open()),
                SmallButton(Localization.T("Browse"), SymbolRegular.FolderOpen24, (_, _) => ChooseGame()),
                IconButton(SymbolRegular.Open24, Localization.T("Open in Explorer"),
                    (_, _) => Paths.OpenFolder(GameEnvironment.GameDir(S)))),
            out _gameHint);
        _gameIcon = game.Icon;
        game.ShowIcon = true;
        Add(game);

        // The pause menu's own Settings page. Off shows the game's System list with the PC pages instead.
        var screen = new ToggleSwitch { IsChecked = Ini.Get("settings_screen", "1") != "0", VerticalAlignment = VerticalAlignment.Center, ToolTip = Localization.T("New Settings screen") };
        screen.Click += (_, _) => { Ini.Set("settings_screen", screen.IsChecked == true ? "1" : "0"); Ws.SaveSoon(); };

        // Turns off the PC menus Nightwatch Co-op adds to the game ([game] pc_menus); takes effect at the next start.
        var pcMenus = new ToggleSwitch { IsChecked = Ini.Get("pc_menus", "1") != "0", VerticalAlignment = VerticalAlignment.Center };

        // Grays itself out while the menus are off, so it never reads as a second thing the switch does on its own.
        var screenLabel = Text(Localization.T("New Settings screen"), "Muted");
        screenLabel.VerticalAlignment = VerticalAlignment.Center;
        screenLabel.Margin = new Thickness(0, 0, 8, 0);
        pcMenus.Click += (_, _) => { Ini.Set("pc_menus", pcMenus.IsChecked == true ? "1" : "0"); Ws.SaveSoon(); Gray(); };
        // Run once here so the label and switch match the stored pc_menus value before any click.
        Gray();

        void Gray()
        {
            // IsChecked is nullable; only true counts as on.
            screen.IsEnabled = pcMenus.IsChecked == true;
            screenLabel.Opacity = screen.IsEnabled ? 1 : 0.45;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(screenLabel);
        row.Children.Add(screen);
        row.Children.Add(new Border { Width = 24 });       // space between the two switches
        row.Children.Add(pcMenus);

        Add(Card(SymbolRegular.Game24, Localization.T("Nightwatch menus in the game"),
            Localization.T("The PC menus Nightwatch Co-op adds to the game: the extra pages in System (PC graphics, controls, camera), the title ") +
            Localization.T("screen's entries and the Altar of Despair's rebirth. Off: only the game's own menus, as on PS4; the launcher and the ") +
            Localization.T("overlay (Insert or L3 + R3) still change every setting. Takes effect at the next start") + " " +
            Localization.T("New Settings screen: the pause menu's Settings page; off shows the game's System list with the PC pages instead. Only with the menus on."), row, out _));

        // ---- The DLC folder (optional). ----
        _resetDlc = IconButton(SymbolRegular.Dismiss24, Localization.T("No DLC folder"), (_, _) =>
        {
            S.Set("dlc_dir", "");
            Ws.SaveSoon();
            Refresh();
        });
        Add(Card(SymbolRegular.FolderOpen24, Localization.T("DLC folder"), "",
            Row(
                SmallButton(Localization.T("Browse"), SymbolRegular.FolderOpen24, (_, _) => ChooseDlc()),
                IconButton(SymbolRegular.Open24, Localization.T("Open in Explorer"),
                    (_, _) => Paths.OpenFolder(GameEnvironment.DlcDir(S))),
                _resetDlc),
            out _dlcHint));

        Add(Card(SymbolRegular.Library24, Localization.T("Add to Steam"),
            Localization.T("Nightwatch Co-op as a non-Steam game in your Steam library: Steam Input, the overlay and Big Picture work with it"),
            SmallButton(Localization.T("Add to Steam"), SymbolRegular.AppFolder24, (_, _) => AddToSteam()),
            out _));

        // ---- The player's profile: each one keeps its own saves, so several people can play on this PC. ----
        _profileButton = SmallButton("Main", SymbolRegular.Person24, (_, _) => ShowProfileMenu());
        Add(Card(SymbolRegular.PersonAccounts24, Localization.T("Player profile"),
            Localization.T("Each profile has its own save files and trophies, so several people can play their own runs on this PC"),
            Row(
                _profileButton,
                SmallButton(Localization.T("New…"), SymbolRegular.Add24, (_, _) => NewProfile()),
                Tip(SmallButton(Localization.T("Rename"), SymbolRegular.Edit24, (_, _) => RenameProfile()),
                    Localization.T("Rename this profile")),
                Tip(SmallButton(Localization.T("Remove"), SymbolRegular.Delete24, (_, _) => RemoveProfile()),
                    Localization.T("Remove this profile from the list (its saves stay on disk)"))),
            out _profileHint));

        // ---- Where the saves live. ----
        _resetUser = IconButton(SymbolRegular.ArrowReset24, Localization.T("Back to the default folder"),
            (_, _) =>
            {
                if (GameBlocksProfiles()) return;
                S.Set("user_dir", "");
                Ws.SaveSoon();
                Refresh();
            });
        Add(Card(SymbolRegular.Save24, Localization.T("Saves folder"), "",
            Row(
                SmallButton(Localization.T("Browse"), SymbolRegular.FolderOpen24, (_, _) => ChooseUser()),
                IconButton(SymbolRegular.Open24, Localization.T("Open in Explorer"),
                    (_, _) => Paths.OpenFolder(GameEnvironment.SavesRoot(S))),
                _resetUser),
            out _userHint));

        // ---- Backups of the saves, taken before every start and every few minutes while playing. ----
        _restoreButton = SmallButton(Localization.T("Restore…"), SymbolRegular.ArrowUndo24, (_, _) => ShowBackupMenu());
        var backupToggle = new ToggleSwitch { IsChecked = S.Bool("save_backups"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        backupToggle.Click += (_, _) =>
        {
            S.Set("save_backups", backupToggle.IsChecked == true);
            Ws.SaveSoon();
            // The hint reads the setting, so it changes at once.
            RefreshBackups();
        };
        Add(Card(SymbolRegular.ShieldDismiss24, Localization.T("Save backups"),
            Localization.F($"Before every start and every {SaveBackups.PlayEvery.TotalMinutes:0} minutes while playing, when this profile's saves changed. The newest {SaveBackups.Keep} and {SaveBackups.PlayKeep} from play are kept"),
            Row(_restoreButton,
                // The editor's window takes the main window as its owner itself.
                SmallButton(Localization.T("Save editor"), SymbolRegular.Edit24, (_, _) => new SaveEditorWindow(S).Show()),
                SmallButton(Localization.T("Import saves"), SymbolRegular.ArrowDownload24, (_, _) => SeamlessPage.ImportSaves()),
                IconButton(SymbolRegular.Open24, Localization.T("Open the backups folder"),
                    (_, _) =>
                    {
                        // Created first so Explorer has a folder to open before the first backup
                        // exists. CreateDirectory does nothing when it is already there.
                        Directory.CreateDirectory(SaveBackups.Folder(S));
                        Paths.OpenFolder(SaveBackups.Folder(S));
                    }),
                backupToggle),
            out _backupHint));

        ComboRow(SymbolRegular.Translate24, Localization.T("In-game menu language"), Localization.T("The port's settings menu (Insert or L3 + R3)"),
            Choices.MenuLanguages,
            () => Ini.Get("menu_language", "en"), v => Ini.Set("menu_language", v));

        // The clock only redraws the running time. It runs only while the game is running (started
        // and stopped in UpdateRunning).
        _clock = new() { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => UpdateRunning();
        Ws.PortChanged += Refresh;
        // A game start or stop can change the saves and the backups, so both hints are reread.
        Ws.GameStateChanged += () => { RefreshProfile(); RefreshBackups(); };
        Ws.Saved += RefreshSummary;           // the hero card's trophy count follows the saves folder
        Ws.TrophiesChanged += RefreshSummary;
    }

    static Border Notice(SettingRow row)
    {
        var pane = Pane(row);
        pane.Margin = new Thickness(0, 12, 0, 0);
        // The pane copies the card's Visibility. Collapsing the card, as Refresh does for the
        // engine card, also removes the pane and its margin, leaving no empty gap.
        pane.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = row });
        return pane;
    }

    static StackPanel Stat(string label, out TextBlock value)
    {
        var stat = new StackPanel { Margin = new Thickness(0, 0, 10, 0), Children = { Text(label, "StatLabel") } };
        value = Text("—", "StatValue");
        stat.Children.Add(value);
        return stat;
    }

    public override void OnShown() => Refresh();

    /// <summary>Rereads every filesystem fact on the page. Called when the page is shown and when the port changes.</summary>
    void Refresh()
    {
        var gameDir = GameEnvironment.GameDir(S);
        var dlcChosen = S.Str("dlc_dir");
        SetHint(_gameHint, string.IsNullOrEmpty(gameDir) ? Localization.T("Not chosen") : gameDir);

        // The saves folder, and whether it is the default one.
        var custom = S.Str("user_dir").Length > 0;
        var saves = GameEnvironment.SavesRoot(S);
        SetHint(_userHint, (custom ? saves : Localization.F($"Default: {saves}")) + Localization.T("  ·  every profile's saves live here"));
        _resetUser.IsEnabled = custom;
        // Resetting only makes sense when a DLC folder was picked; a found folder has nothing to
        // reset.
        _resetDlc.IsEnabled = dlcChosen.Length > 0;

        RefreshProfile();
        RefreshBackups();

        // The pane from Notice follows this through its binding.
        _engineCard.Visibility = Updater.EngineOutdated ? Visibility.Visible : Visibility.Collapsed;

        // The hero card's figures; these are plain settings, nothing to wait on.
        RefreshSummary();
        UpdateRunning();

        // Reading the folder asks Windows about every file; the window stays responsive while it does.
        _ = CheckGameAsync(gameDir, dlcChosen);
    }

    async Task CheckGameAsync(string gameDir, string dlcChosen)
    {
        var refresh = ++_refreshes;
        GameStatus status;
        string dlc;
        try
        {
            (status, dlc) = await Task.Run(() =>
                (GameCheck.Inspect(gameDir), dlcChosen.Length > 0 ? Paths.Expand(dlcChosen) : GameEnvironment.FoundDlc(gameDir) ?? ""));
        }
        catch (Exception ex)
        {
            // A read failure counts as Warning, not Bad. The problem bar then shows the message,
            // and ShowGame still starts map preparation, since only Bad holds it back.
            status = new GameStatus(Health.Warning, Localization.T("The game folder could not be read: ") + ex.Message, "", "");
            dlc = "";
        }

        // The counter was raised before the await above, so any Refresh that started later has
        // raised it again. A slow read of an old folder then drops its answer here instead of
        // overwriting the newer one.
        if (refresh != _refreshes) return;          // the folder changed while it was being read
        ShowGame(status, dlc, dlcChosen.Length > 0);
    }

    void ShowGame(GameStatus status, string dlc, bool chosen)
    {
        _status = status;
        // Only Good gets the check mark. Warning and Bad share the question mark and differ only
        // in colour.
        _gameIcon.Symbol = status.Health == Health.Good ? SymbolRegular.CheckmarkCircle24 : SymbolRegular.Question24;
        _gameIcon.SetResourceReference(ForegroundProperty, status.Health switch
        {
            Health.Good => "GoodTextBrush",
            Health.Warning => "WarningTextBrush",
            _ => "DangerTextBrush"
        });
        _gameIcon.ToolTip = status.Summary;

        _problem.IsOpen = status.Health != Health.Good;
        // Every status that is not Bad, including an unknown one, is shown as a warning.
        _problem.Severity = status.Health == Health.Bad ? InfoBarSeverity.Error : InfoBarSeverity.Warning;
        _problem.Title = status.Health == Health.Bad
            ? Localization.T("The game folder needs attention")
            : Localization.T("Check the game");
        _problem.Message = status.Summary;

        SetHint(_dlcHint, dlc.Length > 0
            ? (chosen ? dlc : Localization.F($"Found next to the game: {dlc}"))
            : Localization.T("Only with a base-game dump: the folder of your dumped add-ons, one folder each (The Old Hunters: SPEXPANSIONDLC03). ") +
              Localization.T("Found on its own when it is beside the game folder. The Game of the Year edition (CUSA03173) has it already"));

        // Trim drops the joining space when the title id or the version is empty, so a status
        // without them shows "" rather than a lone space.
        _statGame.Text = status.Health == Health.Bad
            ? Localization.T("Not found")
            : $"{status.TitleId} {status.Version}".Trim();

        UpdateRunning();
        // Map preparation starts only for a game folder that is not Bad. ShowMap still runs either
        // way, so a note left from an earlier folder follows the current state.
        if (status.Health != Health.Bad)
            MapPrep.Start(S);
        ShowMap();
    }

    void ShowMap()
    {
        _mapProgress.Visibility = MapPrep.State == MapPrep.Phase.Preparing ? Visibility.Visible : Visibility.Collapsed;
        _mapRetry.Visibility = MapPrep.State == MapPrep.Phase.Failed ? Visibility.Visible : Visibility.Collapsed;
        switch (MapPrep.State)
        {
            case MapPrep.Phase.Preparing:
                // This is set and never cleared, so after one preparation every later Ready state
                // shows the note again.
                _mapWasPreparing = true;
                _map.Severity = InfoBarSeverity.Informational;
                _map.Title = Localization.F($"Making the map: {MapPrep.Percent}%");
                _map.Message = MapPrep.Step + "\n" + (Ws.Game.Running
                    ? Localization.T("The game is running: the map turns on in it by itself when this is done, no restart needed.")
                    : Localization.T("Once, from your game files, a few minutes. You can play meanwhile: the map turns on in the game by itself when it is ready, no restart needed."));
                _mapProgress.Value = MapPrep.Percent;
                _map.IsOpen = true;
                break;
            case MapPrep.Phase.Failed:
                _map.Severity = InfoBarSeverity.Warning;
                _map.Title = Localization.T("The map could not be made");
                _map.Message = MapPrep.Error + "\n" + Localization.T("The game plays as usual without it.");
                _map.IsOpen = true;
                break;
            // The success note appears only once this page has seen Preparing. A map that was
            // already Ready before the page saw any preparation falls through to default and keeps
            // the bar closed.
            case MapPrep.Phase.Ready when _mapWasPreparing:
                // The game asks whenever it is started, so a game that was already running when this finished makes
                // its own map with no restart; a closed game makes it at the next start.
                _map.Severity = InfoBarSeverity.Success;
                _map.Title = Localization.T("Map ready");
                _map.Message = Ws.Game.Running
                    ? Localization.T("It is on in the running game now (no restart): hold Options / Start or press M. Change the button under Controls.")
                    : Localization.T("In the game, hold Options / Start or press M. Change the button under Controls.");
                _map.IsOpen = true;
                break;
            default:
                _map.IsOpen = false;
                break;
        }
    }

    void RefreshSummary()
    {
        _statUpscaler.Text = Label(Choices.Upscalers, Ini.Get("upscaler", ""));
        // With no output_res setting, 1920x1080 is what gets shown.
        var (w, h) = Choices.OutputSize(Ini.Get("output_res", "1920x1080"));
        _statResolution.Text = $"{w} × {h}";
        _statFps.Text = Label(Choices.FpsModes, GameEnvironment.Fps(S));
        // Completion is a fraction shown as a whole percent: 0.426 becomes "43%".
        _statTrophies.Text = $"{Ws.Trophies.Count} / {TrophyTracker.All.Length} · {Ws.Trophies.Completion * 100:0}%";
    }
    static string Label(IReadOnlyList<Choice> choices, string value) =>
        choices.FirstOrDefault(c => c.Value == value)?.Label.Split(" (")[0] ?? value;

    public void UpdateRunning()
    {
        var game = Ws.Game;

        // The game's start is what loads the map files, so the note about the map turning on by itself has to change
        // here, where the start is seen, not only when the preparation changes its state.
        if (game.Running != _mapSawRunning)
        {
            _mapSawRunning = game.Running;
            ShowMap();
        }

        _play.Content = game.Running ? Localization.T("Stop") : Localization.T("Play");
        _play.Icon = Icon(game.Running ? SymbolRegular.Stop24 : SymbolRegular.Play24);
        _play.Appearance = game.Running ? ControlAppearance.Danger : ControlAppearance.Primary;
        if (game.Running)
        {
            // Minutes are the total and seconds are the remainder, so hours fold into minutes: 1 h
            // 15 min 5 s shows as "75:05".
            var ran = DateTime.Now - game.StartedAt;
            _playStatus.Text = Localization.F($"Running for {(int)ran.TotalMinutes}:{ran.Seconds:00}  ·  output on the Game output page");
            _clock.Start();
        }
        else
        {
            _clock.Stop();
            _playStatus.Text = _status?.Health == Health.Bad
                ? Localization.T("Choose the game folder first")
                : Ws.Session is { Length.TotalSeconds: > 10 } lastSession
                    ? Localization.T("Last session: ") + lastSession.Summary
                    : Localization.T("Settings are saved as you change them");
        }
    }

    /// <summary>Opens the project's Discord invite in the default browser (plain web address, no installed handler
    /// needed).</summary>
    void OpenDiscord()
    {
        try { Process.Start(new ProcessStartInfo("https://discord.gg/EXAMPLE") { UseShellExecute = true }); }
        catch (Exception ex) { Ws.Log(Localization.T("Could not open the Discord link: ") + ex.Message, LogLevel.Warn); }
    }

    /// <summary>Points the launcher at the folder that has eboot.bin, so it does not have to be found on its own (a
    /// PS4 dump, or a folder kept outside the launcher's own tree). This replaces where the launcher looks for the
    /// game; it does not copy anything.</summary>
    void ChooseGame()
    {
        var picked = PickFolder(Localization.T("Game folder (the one with eboot.bin)"), GameEnvironment.GameDir(S));
        if (picked is null) return;
        S.Set("game_dir", picked);
        // The port folder is looked for again only when the current one does not pass the check. A
        // working port folder stays as it is.
        if (!Paths.IsPortDir(Paths.PortDir))
            Ws.ResolvePort();

        // Saved here too, so closing the window a second later does not ask about a setting the user just changed.
        Ws.SaveSoon();
        Ws.Log(Localization.T("Game folder: ") + picked, LogLevel.Step);
        Refresh();
    }

    /// <summary>Adds Nightwatch Co-op to Steam as a non-Steam game, through the launcher's own writing of Steam's
    /// files. Steam has to be closed while this happens.</summary>
    void AddToSteam()
    {
        var exe = Path.Combine(Paths.PortDir, "Bloodborne.exe");
        if (!File.Exists(exe))
        {
            Prompt.Tell(Localization.T("Add to Steam"), Localization.T("Bloodborne.exe is missing from the Nightwatch Co-op folder: reinstall the package."));
            return;
        }

        if (SteamShortcut.SteamDir() is null)
        {
            Prompt.Tell(Localization.T("Add to Steam"), Localization.T("Steam is not installed for this Windows user."));
            return;
        }

        // Steam is checked again after every Try again. The loop ends only once Steam is closed or
        // the user cancels.
        while (SteamShortcut.SteamRunning())
        {
            var choice = Prompt.Choose(Localization.T("Close Steam first"),
                Localization.T("Steam rewrites its list of non-Steam games when it closes, so it has to be closed while Nightwatch Co-op is added. ") +
                Localization.T("Exit Steam (Steam › Exit, or right-click its tray icon › Exit), then press Try again."),
                [Localization.T("Cancel"), Localization.T("Try again")]);
            // Index 0 is Cancel; any lower value also ends without adding.
            if (choice <= 0) return;
        }

        try
        {
            SteamShortcut.Add(exe);
            Ws.Log(Localization.T("Added Nightwatch Co-op to Steam as a non-Steam game"), LogLevel.Good);
            Prompt.Tell(Localization.T("Added to Steam"),
                Localization.T("Nightwatch Co-op is in your Steam library after Steam starts again. It starts the game with this launcher's settings; ") +
                Localization.T("Steam shows it as running until the game ends."));
        }
        catch (Exception ex) { Prompt.Tell(Localization.T("Add to Steam"), ex.Message); }
    }

    /// <summary>Points the launcher at the folder that holds your dumped add-ons (your own files), so The Old Hunters runs alongside the base game; the base-game-only edition (CUSA03119) needs it. The game folder's own
    /// add-ons count on their own and are the only DLC with the Game of the Year edition (CUSA03173).</summary>
    void ChooseDlc()
    {
        var picked = PickFolder(Localization.T("DLC folder (your dumped add-ons, like SPEXPANSIONDLC03)"), GameEnvironment.DlcDir(S));
        if (picked is null) return;
        S.Set("dlc_dir", picked);

        // Saved here too (see ChooseGame).
        Ws.SaveSoon();
        Ws.Log(Localization.T("DLC folder: ") + picked, LogLevel.Step);
        Refresh();
    }

    /// <summary>Fills the profile line with who is playing and how far.</summary>
    async void RefreshProfile()
    {
        var refresh = ++_profileReads;
        var profile = PlayerProfiles.Current(S);
        _profileButton.Content = profile;

        // Whether the current profile already has saves: each profile has its own folder, so this tells a new
        // character apart from one that will carry on with theirs.
        var dir = GameEnvironment.UserDir(S);
        var saves = Path.Combine(dir, "savedata");
        // Read before the await, so it belongs to the same profile as the folder being checked.
        var played = SessionStats.Playtime(S, profile);
        bool hasSaves;
        // A missing folder, or one that cannot be read, counts as no saves. Any entry, file or
        // subfolder, counts as saves.
        try { hasSaves = await Task.Run(() => Directory.Exists(saves) && Directory.EnumerateFileSystemEntries(saves).Any()); }
        catch { hasSaves = false; }
        if (refresh != _profileReads) return;       // the profile changed while it was being read
        SetHint(_profileHint, dir +
            (hasSaves ? Localization.T("  ·  saves found") : Localization.T("  ·  no saves yet; the game creates them here")) +
            Localization.F($"  ·  {Ws.Trophies.Count} / {TrophyTracker.All.Length} trophies") +
            (played.TotalMinutes >= 1 ? Localization.F($"  ·  {SessionStats.Duration(played)} played") : ""));
    }

    // The backups folder is read off the dispatcher: a folder on a synced disk can take a while to read.
    async void RefreshBackups()
    {
        var refresh = ++_backupReads;
        var folder = SaveBackups.Folder(S);
        var profile = PlayerProfiles.Current(S);
        List<SaveBackups.Backup> list;
        // A read failure is shown like an empty folder: Restore is disabled and the hint says none
        // yet.
        try { list = await Task.Run(() => SaveBackups.ListIn(folder)); }
        catch { list = []; }
        if (refresh != _backupReads) return;        // the profile or the setting changed while it was being read

        _restoreButton.IsEnabled = list.Count > 0;
        // The Off message wins over the count, so existing backups are not listed while backups
        // are off.
        SetHint(_backupHint, !S.Bool("save_backups")
            ? Localization.T("Off: no backups are made")
            : list.Count == 0
                ? Localization.T("None yet: the first is made when you next press Play")
                : Localization.F($"{list.Count} for {profile}  ·  newest {list[0].When:d MMM, HH:mm}"));
    }

    /// <summary>The restore menu: each backup of this profile with when it was taken and how big it is.</summary>
    void ShowBackupMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _restoreButton, Placement = PlacementMode.Bottom };
        // This lists afresh rather than reusing RefreshBackups' list, so the menu matches the disk
        // at the moment it opens.
        foreach (var backup in SaveBackups.List(S))
        {
            var item = new MenuItem
            {
                Header = Localization.F($"{backup.When:d MMM yyyy, HH:mm}  ·  {backup.Bytes / 1048576.0:0.0} MB") +
                         (backup.MadeBeforeRestore ? Localization.T("  ·  before a restore")
                          : backup.MadeDuringPlay ? Localization.T("  ·  while playing") : "")
            };
            var chosen = backup;
            item.Click += (_, _) => RestoreBackup(chosen);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // The game has the saves open while it runs, so a restore then would leave mixed state.
    void RestoreBackup(SaveBackups.Backup backup)
    {
        if (Ws.Game.Running)
        {
            Prompt.Tell(Localization.T("Restore saves"), Localization.T("Close the game first: it has the saves open."));
            return;
        }

        if (!Prompt.Confirm(Localization.T("Restore saves"),
            Localization.F($"{PlayerProfiles.Current(S)}'s saves go back to {backup.When:d MMM yyyy, HH:mm}. ") +
            Localization.T("What is there now is backed up first, so you can undo this from the same list."),
            Localization.T("Restore")))
            return;

        try
        {
            SaveBackups.Restore(S, backup);
            Ws.Log(Localization.F($"Saves restored from {backup.When:d MMM yyyy, HH:mm}."), LogLevel.Good);
        }
        catch (Exception ex)
        {
            Ws.Log(Localization.T("Could not restore the saves: ") + ex.Message, LogLevel.Bad);
            Prompt.Tell(Localization.T("Restore saves"), Localization.T("Could not restore: ") + ex.Message);
        }
        // Runs whether or not the restore succeeded, so the hints show whatever is on disk now.
        Refresh();
    }

    // ---- Player profiles ----

    /// <summary>Opens the profile list as a menu under the button: one entry per profile, a tick on the one that is in use.
    /// Picking one switches straight away, so using a profile is never more than open, pick, play.</summary>
    void ShowProfileMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _profileButton, Placement = PlacementMode.Bottom };
        var current = PlayerProfiles.Current(S);
        foreach (var name in PlayerProfiles.All(S))
        {
            var chosen = name;
            // Profile names are compared without case, as SwitchProfile does, so the tick lands on
            // the current one whatever its casing.
            var item = new MenuItem { Header = chosen, IsCheckable = true, IsChecked = chosen.Equals(current, StringComparison.OrdinalIgnoreCase) };
            item.Click += (_, _) => SwitchProfile(chosen);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>The game has the current profile's saves open while it runs, so no profile can change until it is closed.</summary>
    bool GameBlocksProfiles()
    {
        if (!Ws.Game.Running) return false;
        Prompt.Tell(Localization.T("Player profile"), Localization.T("Close the game before changing profiles: it is using this profile's saves."));
        return true;
    }

    void SwitchProfile(string name)
    {
        // Choosing the profile already in use does nothing, and the running-game prompt is skipped
        // for it because the equality test comes first.
        if (name.Equals(PlayerProfiles.Current(S), StringComparison.OrdinalIgnoreCase) || GameBlocksProfiles()) return;

        // Main is stored as an empty setting. Any other name is stored as given.
        S.Set("player_profile", PlayerProfiles.IsMain(name) ? "" : name);
        // The profile's folder is created before the trophy tracker is pointed at it, so the
        // tracker never gets a folder that does not exist.
        Directory.CreateDirectory(GameEnvironment.UserDir(S));
        Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S));

        // Saved here too, so closing the window a second later does not ask about a setting the user just changed.
        Ws.SaveSoon();
        Ws.Log(Localization.F($"Player profile: {name}."), LogLevel.Step);
        Refresh();
    }

    void NewProfile()
    {
        if (GameBlocksProfiles()) return;

        var answer = Prompt.Ask(Localization.T("New player profile"),
            Localization.T("Its own save files and trophies. The game starts a new character the first time."),
            new Prompt.Field(Localization.T("Name"), "", Localization.T("e.g. Alex")));
        if (answer is null) return;

        // Validate returns the name to use, or null with a reason in why. The returned name, not
        // the raw answer, is what gets added and switched to.
        var valid = PlayerProfiles.Validate(S, answer[0], out var why);
        if (valid is null) { Prompt.Tell(Localization.T("New player profile"), why); return; }

        PlayerProfiles.Add(S, valid);
        SwitchProfile(valid);
    }

    void RenameProfile()
    {
        var current = PlayerProfiles.Current(S);
        // Main is refused before the running-game check, so Main's own message is the one shown.
        if (PlayerProfiles.IsMain(current))
        {
            Prompt.Tell(Localization.T("Rename profile"), Localization.T("Main is the original saves folder and keeps its name."));
            return;
        }
        if (GameBlocksProfiles()) return;

        var answer = Prompt.Ask(Localization.T("Rename profile"), null, new Prompt.Field(Localization.T("Name"), current));
        if (answer is null) return;

        var valid = PlayerProfiles.Validate(S, answer[0], out var why, renaming: current);
        if (valid is null) { Prompt.Tell(Localization.T("Rename profile"), why); return; }

        // If the folder cannot be renamed, nothing else changes: trophies keep their folder and
        // nothing is saved.
        try { PlayerProfiles.Rename(S, current, valid); }
        catch (Exception ex) { Prompt.Tell(Localization.T("Rename profile"), Localization.T("Could not rename its folder: ") + ex.Message); return; }

        // The profile's folder has a new name, so the tracker follows it.
        Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S));
        Ws.SaveSoon();
        Refresh();
    }

    void RemoveProfile()
    {
        var current = PlayerProfiles.Current(S);
        if (PlayerProfiles.IsMain(current))
        {
            Prompt.Tell(Localization.T("Remove profile"), Localization.T("Main is the original saves folder and can't be removed."));
            return;
        }
        if (GameBlocksProfiles()) return;

        if (!Prompt.Confirm(Localization.T("Remove profile"),
            Localization.F($"{current} is taken off the list and the launcher switches to Main. Its saves and trophies are not deleted: ") +
            Localization.F($"they stay in {GameEnvironment.UserDir(S)}, and adding a profile with the same name brings them back."),
            Localization.T("Remove")))
            return;

        PlayerProfiles.Remove(S, current);
        // An empty value selects Main (see SwitchProfile).
        S.Set("player_profile", "");
        // Points trophies at Main's folder now that the setting has changed.
        Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S));

        // Saved here too, so closing the window a second later does not ask about a setting the user just changed.
        Ws.SaveSoon();
        Refresh();
    }

    void ChooseUser()
    {
        // The saves root holds every profile's folder, so it cannot move while the game has one of
        // them open.
        if (GameBlocksProfiles()) return;
        var picked = PickFolder(Localization.T("Saves folder"), GameEnvironment.SavesRoot(S));
        if (picked is null) return;
        S.Set("user_dir", picked);

        // Saved here too (see ChooseGame).
        Ws.SaveSoon();
        Refresh();
    }
}
