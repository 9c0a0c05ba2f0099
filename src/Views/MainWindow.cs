using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using static BloodborneLauncher.Core.Localization;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

/// <summary>
/// The shell: a sidebar of pages beside the frame that shows them, the backdrop behind both, the
/// launcher's own log, the settings search and the update card. Starting and stopping the game,
/// updating and the crash dialog go through here, whichever page asks.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>The one main window; pages reach the shell through it.</summary>
    public static MainWindow Instance { get; private set; } = null!;

    static Workspace Ws => Workspace.Current;
    static LauncherSettings S => Ws.Settings;

    /// <summary>A sidebar entry: its key for <see cref="Show"/>, the page type it opens, its button.</summary>
    sealed record Nav(string Key, string Label, Type Type, RadioButton Item);

    readonly List<Nav> _nav = [];
    /// <summary>Built on first opening, keyed like the sidebar; <see cref="ReloadPages"/> empties it.</summary>
    readonly Dictionary<string, LauncherPage> _pages = [];
    readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden, Focusable = false };
    readonly Border _content = new();
    readonly Image _picture = new() { Stretch = Stretch.UniformToFill };
    readonly EldritchArt _art = new();
    readonly Border _shade = new();
    readonly TextBox _search = new() { PlaceholderText = T("Search settings"), Margin = new(12, 0, 12, 10) };
    readonly StackPanel _hits = new();
    readonly Popup _results;
    readonly ObservableCollection<LogItem> _log = [];
    readonly ListBox _logList = new() { Background = Brushes.Transparent, BorderThickness = new(0), MaxHeight = 170 };
    readonly Border _updateCard = new() { Padding = new(12, 10, 12, 10), Margin = new(12, 0, 12, 10), CornerRadius = new(8), Visibility = Visibility.Collapsed };
    readonly TextBlock _updateText = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    readonly DispatcherTimer _idle = new() { Interval = TimeSpan.FromMinutes(1) };
    LauncherPage? _shown;
    DateTime? _inactiveSince;
    bool _installing;

    /// <summary><paramref name="early"/> is what was logged before the window existed.</summary>
    public MainWindow(IEnumerable<(string Message, LogLevel Level)> early)
    {
        Instance = this;
        Title = "Nightwatch Co-op";
        Width = 1200; Height = 800; MinWidth = 900; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "WindowBaseBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "UiFont");
        SourceInitialized += (_, _) => WindowTheme.Apply(this, "WindowBaseBrush", "TextFillColorPrimaryBrush", "CardStrokeColorDefaultBrush");
        // Pages find the sidebar item and the frame by name (SeamlessPage opens the Workshop so).
        NameScope.SetNameScope(this, new NameScope());

        var sidebar = new DockPanel { Width = 220 };
        var brand = new TextBlock { Text = "Nightwatch Co-op", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new(18, 18, 12, 14) };
        DockPanel.SetDock(brand, Dock.Top);
        sidebar.Children.Add(brand);
        DockPanel.SetDock(_search, Dock.Top);
        sidebar.Children.Add(_search);

        // The launcher's own log at the foot of the sidebar, newest last.
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(LogItem.Message)));
        factory.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(LogItem.Color)));
        factory.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(LogItem.Time)));
        factory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        factory.SetValue(TextBlock.FontSizeProperty, 11.0);
        _logList.ItemTemplate = new DataTemplate { VisualTree = factory };
        _logList.ItemsSource = _log;
        ScrollViewer.SetHorizontalScrollBarVisibility(_logList, ScrollBarVisibility.Disabled);
        var logBox = new Border { Margin = new(8, 0, 8, 10), Child = _logList };
        DockPanel.SetDock(logBox, Dock.Bottom);
        sidebar.Children.Add(logBox);
        foreach (var (message, level) in early) AddLog(message, level);
        Ws.Logged += AddLog;

        _updateCard.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        var updateNow = new Button { Content = T("Update"), Appearance = ControlAppearance.Primary, Margin = new(0, 8, 0, 0) };
        updateNow.Click += async (_, _) => await InstallAsync(() => Task.FromResult(Ws.Update), Updater.NeedsPackageAsync);
        _updateCard.Child = new StackPanel { Children = { _updateText, updateNow } };
        DockPanel.SetDock(_updateCard, Dock.Bottom);
        sidebar.Children.Add(_updateCard);

        var items = new StackPanel();
        foreach (var (key, label, icon, type) in new (string, string, SymbolRegular, Type)[]
        {
            ("play", T("Play"), SymbolRegular.Play24, typeof(PlayPage)),
            ("graphics", T("Graphics"), SymbolRegular.Sparkle24, typeof(GraphicsPage)),
            ("display", T("Display"), SymbolRegular.Desktop24, typeof(DisplayPage)),
            ("controls", T("Controls"), SymbolRegular.Game24, typeof(ControlsPage)),
            ("coop", T("Co-op"), SymbolRegular.PersonAccounts24, typeof(SeamlessPage)),
            ("workshop", T("Workshop"), SymbolRegular.Library24, typeof(WorkshopPage)),
            ("more", T("More"), SymbolRegular.AppGeneric24, typeof(MorePage)),
            ("launcher", T("Launcher"), SymbolRegular.Settings16, typeof(SettingsPage)),
        })
        {
            var item = new RadioButton { GroupName = "nav", Style = SidebarItem(), Content = LauncherPage.Row(new SymbolIcon { Symbol = icon, FontSize = 18, Margin = new(0, 0, 12, 0) }, new TextBlock { Text = label }) };
            var nav = new Nav(key, label, type, item);
            item.Checked += (_, _) => Navigate(nav);
            _nav.Add(nav);
            items.Children.Add(item);
        }
        RegisterName("WorkshopItem", _nav.First(n => n.Key == "workshop").Item);
        sidebar.Children.Add(new ScrollViewer { Content = items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Every back entry goes: the sidebar is the navigation.
        _frame.Navigated += (_, _) => { while (_frame.CanGoBack) _frame.RemoveBackEntry(); };
        RegisterName("PageFrame", _frame);
        _content.Child = _frame;
        Grid.SetColumn(_content, 1);
        var layout = new Grid { ColumnDefinitions = { new() { Width = GridLength.Auto }, new() } };
        layout.Children.Add(sidebar);
        layout.Children.Add(_content);
        // Backdrop, then the art, then the shade that keeps text readable over both, then the shell.
        Content = new Grid { ClipToBounds = true, Children = { _picture, _art, _shade, layout } };

        _hits.Margin = new(6);
        var list = new Border { Child = _hits, CornerRadius = new(8), BorderThickness = new(1), Width = 440 };
        list.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        list.SetResourceReference(Border.BorderBrushProperty, "DialogStrokeBrush");
        _results = new Popup { PlacementTarget = _search, Placement = PlacementMode.Bottom, StaysOpen = false, Child = list };
        _search.TextChanged += (_, _) => Search();
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _hits.Children.Count > 0 && _hits.Children[0] is Border { Tag: SettingSearch.Hit hit }) Go(hit);
            else if (e.Key == Key.Escape) _search.Clear();
        };

        Ws.GameStateChanged += () =>
        {
            (_pages.GetValueOrDefault("play") as PlayPage)?.UpdateRunning();
            DiscordPresence.Update(S, Ws.Game.Running, Ws.Game.Running ? Ws.Game.StartedAt.ToUniversalTime() : null);
            Wake();
        };
        Ws.UpdateStateChanged += ShowUpdate;
        Ws.GameCrashed += Crashed;
        Activated += (_, _) =>
        {
            _inactiveSince = null;
            _ = Coop?.VpnIdleCheck(VpnIdleTrigger.WindowActivated, true, null);
            Wake();
        };
        Deactivated += (_, _) => { _inactiveSince = DateTime.UtcNow; Wake(); };
        StateChanged += (_, _) => Wake();
        _idle.Tick += (_, _) => _ = Coop?.VpnIdleCheck(VpnIdleTrigger.Tick, IsActive, _inactiveSince);
        _idle.Start();

        _nav[0].Item.IsChecked = true;
        UiScale.Attach(this);
    }

    /// <summary>The sidebar's look: a rounded row, tinted on hover and when selected.</summary>
    static Style? _sidebarItem;
    static Style SidebarItem() => _sidebarItem ??= (Style)XamlReader.Parse("""
        <Style TargetType="RadioButton" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Setter Property="Foreground" Value="{DynamicResource TextFillColorPrimaryBrush}" />
          <Setter Property="Margin" Value="8,1" />
          <Setter Property="Cursor" Value="Hand" />
          <Setter Property="Template">
            <Setter.Value>
              <ControlTemplate TargetType="RadioButton">
                <Border x:Name="Back" Background="Transparent" CornerRadius="6" Padding="12,9">
                  <ContentPresenter VerticalAlignment="Center" />
                </Border>
                <ControlTemplate.Triggers>
                  <Trigger Property="IsMouseOver" Value="True">
                    <Setter TargetName="Back" Property="Background" Value="{DynamicResource SidebarItemHoverBrush}" />
                  </Trigger>
                  <Trigger Property="IsChecked" Value="True">
                    <Setter TargetName="Back" Property="Background" Value="{DynamicResource SidebarItemSelectedBrush}" />
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """);

    // ---- pages ----

    LauncherPage PageOf(Nav nav)
    {
        if (!_pages.TryGetValue(nav.Key, out var page))
            _pages[nav.Key] = page = (LauncherPage)Activator.CreateInstance(nav.Type)!;
        return page;
    }

    void Navigate(Nav nav)
    {
        var page = PageOf(nav);
        if (_shown != page) _frame.Navigate(page);
        _shown = page;
        page.OnShown();
    }

    /// <summary>The co-op page, only once it has been built: it holds the VPN's state.</summary>
    SeamlessPage? Coop => _pages.GetValueOrDefault("coop") as SeamlessPage;

    SeamlessPage CoopPage() => (SeamlessPage)PageOf(_nav.First(n => n.Key == "coop"));

    /// <summary>Opens a sidebar page ("play", "coop"…) or a section of one ("output", "mods",
    /// "trophies", "engine"…). An unknown key does nothing.</summary>
    public void Show(string key)
    {
        if (_nav.FirstOrDefault(n => n.Key == key) is { } nav)
        {
            Open(nav);
            return;
        }
        foreach (var holder in _nav.Where(n => n.Type.IsSubclassOf(typeof(SectionPage))))
            if (PageOf(holder) is SectionPage sections && sections.SectionKeys.Contains(key))
            {
                Open(holder);
                sections.ShowSection(key);
                return;
            }
    }

    void Open(Nav nav)
    {
        // Checking the item navigates; one already checked is shown again.
        if (nav.Item.IsChecked == true) Navigate(nav);
        else nav.Item.IsChecked = true;
    }

    /// <summary>Builds the pages anew, so their rows show values changed behind them.</summary>
    public void ReloadPages()
    {
        _pages.Clear();
        _shown = null;
        if (_nav.FirstOrDefault(n => n.Item.IsChecked == true) is { } current) Navigate(current);
    }

    /// <summary>Goes to the co-op page and switches it to hosting.</summary>
    public void ShowHost()
    {
        Show("coop");
        CoopPage().StartHosting();
    }

    // ---- backdrop ----

    /// <summary>Whether a picture or the art shows behind the pages: the glass form of the look.</summary>
    internal static bool Glass(LauncherSettings s) => s.Str("ui_background") is "game" or "custom";

    /// <summary>Puts up the backdrop the settings ask for and the look that goes with it: the
    /// player's own picture (a missing one falls back to the game artwork), the game artwork, which
    /// the Eldritch look brings to life, or none; blurred as asked, and shaded.</summary>
    public void ApplyBackdrop()
    {
        var glass = Glass(S);
        var eldritch = LauncherTheme.Eldritch(S);
        var path = S.Str("ui_background_image");
        var own = S.Str("ui_background") == "custom" && File.Exists(path) ? Picture(path) : null;
        var radius = S.Str("ui_background_blur") switch { "strong" => 20, "off" or "none" or "" => 0, _ => 8 };
        LauncherTheme.Apply(S, glass);

        _art.Show(glass && own is null && eldritch);
        _art.Blur(radius);
        _picture.Source = own ?? (glass && !eldritch ? EldritchArt.Picture("backdrop.jpg", 2560) : null);
        _picture.Effect = radius > 0 ? new BlurEffect { Radius = radius, KernelType = KernelType.Gaussian } : null;
        // The blur's soft edges go outside the clipped grid.
        _picture.Margin = new(-radius * 1.5);
        _shade.Background = glass ? new SolidColorBrush(LauncherTheme.WithAlpha(LauncherTheme.ShadeColour(S), 150)) : null;
        if (glass) _content.Background = null;
        else _content.SetResourceReference(Border.BackgroundProperty, "ContentAreaBrush");
    }

    static BitmapSource? Picture(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new(path, UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 2560;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>The art's animations run only while they can be seen and the game isn't running.</summary>
    void Wake() => _art.Awake(IsActive && WindowState != WindowState.Minimized && !Ws.Game.Running);

    // ---- log and search ----

    void AddLog(string message, LogLevel level)
    {
        var brush = level switch
        {
            LogLevel.Step => "AccentTextFillColorPrimaryBrush",
            LogLevel.Good => "GoodTextBrush",
            LogLevel.Warn => "WarningTextBrush",
            LogLevel.Bad => "DangerTextBrush",
            _ => "TextFillColorSecondaryBrush",
        };
        _log.Add(new LogItem { Time = DateTime.Now.ToString("HH:mm:ss"), Message = message, Color = (Brush)FindResource(brush) });
        if (_log.Count > 200) _log.RemoveAt(0);
        _logList.ScrollIntoView(_log[^1]);
    }

    /// <summary>Every page and every section of one, as search places; builds those not built yet.</summary>
    IEnumerable<SettingSearch.Place> Places()
    {
        foreach (var nav in _nav)
        {
            var built = PageOf(nav);
            if (built is not SectionPage sections)
            {
                yield return new(nav.Label, built, () => Show(nav.Key));
                continue;
            }
            foreach (var key in sections.SectionKeys.ToList()) sections.MakeSection(key);
            foreach (var (key, header, page) in sections.MadeSectionPages().DistinctBy(s => s.Page))
                yield return new(nav.Label + " › " + header, page, () => Show(key));
        }
    }

    void Search()
    {
        _hits.Children.Clear();
        var query = _search.Text;
        if (query.Trim().Length == 0)
        {
            _results.IsOpen = false;
            return;
        }
        var found = SettingSearch.Find(Places().ToList(), query);
        foreach (var hit in found)
        {
            var row = SettingSearch.View(hit);
            row.MouseLeftButtonUp += (_, _) => Go(hit);
            _hits.Children.Add(row);
        }
        if (found.Count == 0) _hits.Children.Add(SettingSearch.Nothing(query));
        _results.IsOpen = true;
    }

    void Go(SettingSearch.Hit hit)
    {
        _results.IsOpen = false;
        hit.Place.Show();
        // Once the frame holds the page and it is laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => hit.Place.Page.Reveal(hit.Row));
    }

    // ---- the game ----

    /// <summary>Stops the running game, or runs the checks before a start and starts it. Awaited
    /// to the end, since callers clear their pending join afterwards.</summary>
    public async Task PlayOrStopAsync()
    {
        if (Ws.Game.Running)
        {
            await Ws.StopGameAsync();
            return;
        }
        if (SeamlessSettings.Validate(S) is { } invalid)
        {
            Prompt.Tell(T("Party"), invalid);
            return;
        }
        if (SeamlessPage.NeedsVpn(S))
        {
            SeamlessPage.TellVpnNeeded();
            return;
        }
        if (SeamlessPage.HostsOnline(S) && !await CoopPage().ReadyToHostOnline()) return;
        // Play brings an idle tunnel back, holding the start a little while it comes up.
        if (Coop is { } coop)
            await Task.WhenAny(coop.VpnIdleCheck(VpnIdleTrigger.Play, IsActive, null), Task.Delay(VpnIdle.PlayWait));
        if (!S.Bool("memory_check_off") && MemoryCheck.Problem(Ws.Ini) is { } memory
            && !Prompt.Confirm(T("Memory"), memory, T("Play anyway")))
            return;
        string root = GameEnvironment.SavesRoot(S), profile = PlayerProfiles.Current(S);
        if ((await Task.Run(() => SaveGuard.Elsewhere(root, profile))).FirstOrDefault() is { } found
            && !SaveGuard.Ask(S, found, (title, text, buttons) => Prompt.Choose(title, text, buttons), (title, text) => Prompt.Tell(title, text)).go)
            return;
        if (ModsPage.Switching is not null)
        {
            Prompt.Tell(T("Play"), T("The mods are being switched. Play once that is done."));
            return;
        }
        if (Ws.StartGame() is { } error)
        {
            Prompt.Tell(T("Play"), error);
            return;
        }
        // The splash waits for bb-probe's window, which a custom command need not open.
        SplashWindow.Open(() => Ws.Game.Running, off: GameRunner.Custom(S));
        if (S.Bool("switch_to_output")) Show("output");
    }

    /// <summary>The game died on its own: what went wrong, the report and logs to copy, and safe
    /// mode for the next start.</summary>
    async void Crashed(int code, SessionStats session)
    {
        var why = CrashReport.Explain(code);
        // The report detects the hardware and reads the log: off the UI thread.
        var report = await Task.Run(() => CrashReport.Build(S, Ws.Ini, code));
        LogCopy.SaveCrashReport(report);
        var note = "";
        while (true)
        {
            var choice = Prompt.Choose(T("The game crashed"),
                why + "\n\n" + T("Copy the report or the logs to paste them where you ask for help.") + note,
                T("Close"), T("Copy the report"), T("Copy the logs"), T("Safe mode next start"));
            if (choice == 1)
                note = "\n\n" + (LogCopy.CopyCrashReport() == true ? T("The report is copied.") : T("Could not copy the report."));
            else if (choice == 2)
                note = "\n\n" + (LogCopy.CopyLogs() is > 0 ? T("The logs are copied.") : T("Could not copy the logs."));
            else
            {
                if (choice == 3)
                {
                    // Experimental engine options and mods stay off for one start.
                    S.Set("safe_mode_next", true);
                    Ws.SaveSoon();
                    Ws.Log(T("The next start runs in safe mode."), LogLevel.Step);
                }
                return;
            }
        }
    }

    // ---- updates ----

    void ShowUpdate()
    {
        if (_installing) return;
        _updateCard.Visibility = Ws.Update is null ? Visibility.Collapsed : Visibility.Visible;
        if (Ws.Update is { } update) _updateText.Text = F($"{update.Name} is available (you have {Updater.CurrentLabel}).");
    }

    /// <summary>Brings the engine up to this launcher: the latest package, settings, saves and mods kept.</summary>
    public Task UpdateEngineAsync() =>
        InstallAsync(() => Updater.LatestAsync(Updater.BetaChannel(S)), _ => Task.FromResult(true));

    /// <summary>Moves to the chosen release, with its package when the switch needs one.</summary>
    public Task InstallVersionAsync(Updater.Release release) =>
        InstallAsync(() => Task.FromResult<Updater.Release?>(release), Updater.SwitchNeedsPackageAsync);

    /// <summary>Installs a release, then saves and closes: the installer starts the new launcher.</summary>
    async Task InstallAsync(Func<Task<Updater.Release?>> find, Func<Updater.Release, Task<bool>> needsPackage)
    {
        if (_installing) return;
        _installing = true;
        try
        {
            if (await find() is not { } release)
            {
                Prompt.Tell(T("Update"), T("No release is published yet."));
                return;
            }
            // Such a release carries the game itself, which must never land on an install.
            if (release.FreshDownload)
            {
                Prompt.Tell(T("Update"), F($"{release.Name} is a full download, not an update: get it from {release.Page} into a new folder."));
                return;
            }
            var package = await needsPackage(release);
            if (!Prompt.Confirm(T("Update"), package
                    ? F($"Install {release.Name} with its engine? Your settings, saves and mods stay. The launcher restarts.")
                    : F($"Install {release.Name}? The launcher restarts."), T("Install")))
                return;
            _updateCard.Visibility = Visibility.Visible;
            var skipped = await Updater.InstallAsync(release, package,
                new Progress<double>(done => _updateText.Text = F($"Downloading {release.Name}: {done:P0}")));
            if (skipped.Count > 0)
                Prompt.Tell(T("Update"), T("These files were in use and stay as they were:") + "\n" + string.Join("\n", skipped));
            Ws.SaveNow();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Ws.Log(T("The update failed: ") + ex.GetBaseException().Message, LogLevel.Bad);
            Prompt.Tell(T("Update"), T("The update failed: ") + ex.GetBaseException().Message);
        }
        finally
        {
            _installing = false;
            ShowUpdate();
        }
    }

    /// <summary>Offers the settings that suit this PC in the chosen play style, as the setup
    /// guide does; on the first run it stays quiet when nothing would change.</summary>
    public async void OfferBestSettings(bool firstRun)
    {
        var style = S.Str("play_style") is { Length: > 0 } chosen ? chosen : "balanced";
        var hardware = await Task.Run(() => Hardware.Detect());
        var label = Hardware.Styles.First(c => c.Value == style).Label;
        var changes = hardware.Recommend(S, Ws.Ini, style);
        S.Set("hardware_offered", true);
        Ws.SaveSoon();
        if (changes.Count == 0)
        {
            if (!firstRun) Prompt.Tell(label, F($"Your settings already match {label}."));
            return;
        }
        var list = string.Join("\n", changes.Select(c => $"{c.Label}: {c.From} → {c.To}"));
        if (!Prompt.Confirm(label, F($"{hardware.Summary}\n\n{list}\n\nYou can change any of them later."), T("Apply")))
            return;
        foreach (var change in changes) change.Apply();
        Ws.SaveSoon();
        Ws.Log(F($"{label} applied: ") + string.Join(", ", changes.Select(c => $"{c.Label.ToLowerInvariant()} {c.To}")) + ".", LogLevel.Good);
        ReloadPages();
    }
}
