/*
 * Runs a modal, seven-page wizard that checks a game dump and offers the fix for each problem it
 * finds. The pages are welcome, game folder, version, files, add-on, run style and ready.
 * CheckAsync builds a SetupReport on a worker thread whenever the folder settings change. Render
 * then rebuilds the right-hand page from the current step and that report, and ShowStepStates
 * paints the left rail from the same report. The disk search and the update copy share the _work
 * cancellation source: while it is set, other actions are disabled, and closing the window cancels
 * it. Every choice goes into the shared launcher settings and is saved through the workspace, and
 * Open is the only way in because the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BloodborneLauncher.Core;
using Button = Wpf.Ui.Controls.Button;
using Microsoft.Win32;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace BloodborneLauncher.Views;

/// <summary>
/// The setup guide: a wizard that checks the game step by step and offers the button
/// for whatever is missing.
/// </summary>
public sealed class SetupGuide : Window
{
    /// <summary>
    /// Both shortcuts read Workspace.Current on every access, so the guide uses whatever workspace
    /// is current at that moment.
    /// </summary>
    static Workspace Ws => Workspace.Current;
    static LauncherSettings S => Ws.Settings;

    /// <summary>
    /// The order is load-bearing. Back and Next move with _step - 1 and _step + 1, ShowStepStates
    /// casts each rail index to Step, and Go rejects anything outside Welcome..Ready, so the rail
    /// rows must be added in this same order.
    /// </summary>
    enum Step { Welcome, Folder, Version, Files, Dlc, Style, Ready }

    /// <summary>Open the guide; firstRun also offers the hardware settings afterwards.</summary>
    public static void Open(bool firstRun = false)
    {
        // The shown flag is set and a save is scheduled before the window opens, so it persists
        // even if the user closes the guide straight away.
        S.Set("setup_shown", true);
        Ws.SaveSoon();
        // ShowDialog blocks until the guide closes; only then does the main window switch to the
        // play page.
        new SetupGuide().ShowDialog();
        MainWindow.Instance?.Show("play");
        // The hardware offer comes only on a first run, only if it was not already made, and only
        // when the engine folder is found. DetectAsync sets hardware_offered once the Style step
        // has run detection, which suppresses this offer.
        if (firstRun && !S.Bool("hardware_offered") && Paths.IsPortDir(Paths.PortDir))
            MainWindow.Instance?.OfferBestSettings(firstRun: true);
    }

    /// <summary>
    /// Holds the latest finished check. It is null while a check is running, and Render and
    /// NeedsGame show that as "Checking…".
    /// </summary>
    SetupReport? _report;
    /// <summary>
    /// Counts the checks started. Each CheckAsync keeps its own number and discards its result if a
    /// newer check began meanwhile.
    /// </summary>
    int _checks;
    Step _step = Step.Welcome;
    /// <summary>
    /// One rail entry per Step in enum order, so index i belongs to step (Step)i.
    /// </summary>
    readonly List<(Button Row, SymbolIcon State)> _stepRows = [];
    /// <summary>
    /// Non-null while a disk search or an update copy runs. Render disables the action buttons
    /// then, and Closing cancels it.
    /// </summary>
    CancellationTokenSource? _work;
    /// <summary>
    /// Holds the folders from the last search. It is an empty list while a search runs, which makes
    /// the Folder page label its button "Stop searching", and null when there is nothing to list.
    /// </summary>
    List<string>? _searchResults;
    /// <summary>
    /// The style picked on the Style page. It is written to settings only when Apply is pressed.
    /// </summary>
    string _style;
    /// <summary>
    /// Detected at most once per guide, either by DetectAsync or by ApplyStyle, and reused
    /// afterwards.
    /// </summary>
    Hardware? _hardware;

    readonly TextBlock _title, _intro, _where, _status;
    readonly StackPanel _results, _extra;
    readonly WrapPanel _actions;
    readonly Button _back, _next, _close;
    readonly ProgressBar _progress;
    readonly ScrollViewer _scroll;

    SetupGuide()
    {
        // Falls back to "balanced" when no style is stored yet.
        _style = S.Str("play_style") is { Length: > 0 } style ? style : "balanced";

        // The main window becomes the owner only when it is loaded, visible and not minimized.
        // Otherwise the guide has no owner, shows in the taskbar and centres on the screen.
        var parent = System.Windows.Application.Current.MainWindow;
        var owner = parent is { IsLoaded: true, IsVisible: true, WindowState: not WindowState.Minimized }
            ? parent : null;
        Owner = owner;

        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);
        UseLayoutRounding = true;
        // A borderless, transparent window makes the rounded, shadowed dialog border the only
        // visible shape.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = owner == null;
        Title = Localization.T("Setup guide");
        SetResourceReference(FontFamilyProperty, "UiFont");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

        // Steps on the left.
        var steps = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        var heading = LauncherPage.Text(Localization.T("Setup guide"), "PageTitle");
        heading.Margin = new Thickness(8, 0, 0, 14);
        steps.Children.Add(heading);
        // Builds one rail row per step in the enum's order; clicking a row jumps straight to that
        // step.
        foreach (var (id, label) in new (Step, string)[]
        {
            (Step.Welcome, Localization.T("Before you start")), (Step.Folder, Localization.T("Game folder")),
            (Step.Version, Localization.T("Game version")), (Step.Files, Localization.T("Files check")),
            (Step.Dlc, Localization.T("The Old Hunters")), (Step.Style, Localization.T("How it should run")),
            (Step.Ready, Localization.T("Ready"))})
        {
            var dot = new SymbolIcon { Symbol = SymbolRegular.Circle20, FontSize = 16, Margin = new Thickness(0, 0, 10, 0) };
            var row = new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { dot, new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis } }
                },
                Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 7, 8, 7),
                Margin = new Thickness(0, 0, 0, 2),
            };
            var target = id;
            row.Click += (_, _) => Go(target);
            _stepRows.Add((row, dot));
            steps.Children.Add(row);
        }

        // Page on the right.
        var body = new StackPanel();
        // The title, intro and path lines are reused by every page; Render only swaps their text
        // and visibility.
        _title = LauncherPage.Text("", "PageTitle");
        body.Children.Add(_title);
        _intro = Wrapped(13, "TextFillColorSecondaryBrush");
        _intro.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(_intro);
        // Shows a folder path or the hardware summary in a monospaced font. It stays hidden unless
        // ShowWhere is called for the current page.
        _where = Wrapped(12, "TextFillColorPrimaryBrush");
        _where.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        _where.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(_where);
        // _results holds the check lines and style cards, _extra holds captions and found folders,
        // and _actions holds the page buttons. Render clears all three before drawing a page.
        _results = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        body.Children.Add(_results);
        _extra = new StackPanel();
        body.Children.Add(_extra);
        _actions = new WrapPanel { Margin = new Thickness(-6, 12, 0, 0) };
        body.Children.Add(_actions);
        // The range 0..1 matches the fraction that MergeUpdate reports. The bar is visible only
        // during an update copy, and Closing and Render test that visibility to tell a copy apart
        // from a search.
        body.Children.Add(_progress = new ProgressBar
        {
            Height = 4, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed,
        });
        body.Children.Add(_status = Wrapped(12, "TextFillColorSecondaryBrush"));
        _status.Margin = new Thickness(0, 8, 0, 0);
        _scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 8, 0) };

        // Footer.
        _close = new Button { Content = Localization.T("Close"), Appearance = Wpf.Ui.Controls.ControlAppearance.Transparent, MinWidth = 90 };
        _close.Click += (_, _) => Close();
        _back = new Button { Content = Localization.T("Back"), MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        // Back is hidden on Welcome, and Go ignores any step below Welcome as well.
        _back.Click += (_, _) => Go(_step - 1);
        _next = new Button { MinWidth = 120, Appearance = Wpf.Ui.Controls.ControlAppearance.Primary, IsDefault = true };
        // On Ready the primary button reads Finish and closes the window; on any other step it
        // advances one step.
        _next.Click += (_, _) => { if (_step == Step.Ready) Close(); else Go(_step + 1); };
        var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        DockPanel.SetDock(_close, Dock.Left);
        footer.Children.Add(_close);
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Children = { _back, _next } };
        DockPanel.SetDock(nav, Dock.Right);
        footer.Children.Add(nav);

        // Two columns, a fixed 200-unit rail and the page, over two rows: the page row and an
        // auto-height footer spanning both columns.
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new() { Width = new(200) });
        layout.ColumnDefinitions.Add(new());
        layout.RowDefinitions.Add(new());
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var rail = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0), Margin = new Thickness(0, 0, 18, 0), Child = steps,
        };
        rail.SetResourceReference(Border.BorderBrushProperty, "GlassDividerBrush");
        steps.Margin = new Thickness(0, 0, 12, 0);
        layout.Children.Add(rail);
        Grid.SetColumn(_scroll, 1);
        layout.Children.Add(_scroll);
        Grid.SetRow(footer, 1);
        Grid.SetColumnSpan(footer, 2);
        layout.Children.Add(footer);

        var dialog = new Border
        {
            Width = 820, Height = 580, Padding = new Thickness(22, 20, 22, 18),
            CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 40, ShadowDepth = 8, Direction = 270, Opacity = 0.55, Color = Colors.Black
            },
            Child = layout,
        };
        dialog.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        dialog.SetResourceReference(Border.BorderBrushProperty, "DialogStrokeBrush");

        // With an owner, the transparent window covers the owner's rectangle exactly, and the
        // dialog sits centred on a scrim inside it.
        if (owner != null)
        {
            // On the main window's own rectangle instead of covering the whole screen.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // PointToScreen returns device pixels, while Left and Top use device-independent
            // units. At 150% scaling, a screen point of (300,150) becomes (200,100); identity is
            // used when the owner has no presentation source.
            var from = PresentationSource.FromVisual(owner)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = from.Transform(owner.PointToScreen(new Point(0, 0)));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = owner.ActualWidth;
            Height = owner.ActualHeight;
            // The dialog shrinks to the owner's size minus 40 but never below 560×420. For an
            // owner 700 wide the width is min(820, max(560, 660)) = 660; for an owner 500 wide it
            // is 560.
            dialog.Width = Math.Min(dialog.Width, Math.Max(560, owner.ActualWidth - 40));
            dialog.Height = Math.Min(dialog.Height, Math.Max(420, owner.ActualHeight - 40));
            var frame = new Border { CornerRadius = new CornerRadius(8), Child = dialog };
            frame.SetResourceReference(Border.BackgroundProperty, "DialogScrimBrush");
            Content = frame;
        }
        else
        {
            // Without an owner, the window sizes to the dialog plus its 24-unit margin and centres
            // on the screen.
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
            dialog.Margin = new Thickness(24);
            // Dragging starts only when the press lands on a Border or Grid background, so clicks
            // on text and buttons keep their own behaviour.
            dialog.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Border or Grid) DragMove(); };
            Content = dialog;
        }

        // Escape goes through Close, so the Closing handler below still asks before stopping a
        // copy.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // While an update copy runs (the bar is visible and _work is set), the user must confirm
        // stopping, and declining cancels the close. In every other case any running work is
        // cancelled; a search shows no progress bar, so it is stopped without asking.
        Closing += (_, e) =>
        {
            if (_progress.Visibility == Visibility.Visible && _work != null
                && !Prompt.Confirm(Localization.T("Stop copying?"),
                    Localization.T("The update is not fully copied yet. Stopping leaves the game half updated until you copy it again."),
                    Localization.T("Stop")))
                e.Cancel = true;
            else _work?.Cancel();
        };
        // The Welcome page is drawn first, then the first check runs, so the rail fills in while
        // the user reads.
        Loaded += async (_, _) => { Go(Step.Welcome); await CheckAsync(); };
        UiScale.Attach(this);
    }

    /// <summary>
    /// Creates a wrapping text block whose foreground follows the named theme brush through a
    /// resource reference.
    /// </summary>
    static TextBlock Wrapped(double size, string brush)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = size };
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }

    // ----- Steps -----

    void Go(Step step)
    {
        // Steps outside the enum are ignored, which makes Back on Welcome and Next past Ready
        // harmless.
        if (step < Step.Welcome || step > Step.Ready) return;
        // Leaving a step drops the search list, so an old result list does not reappear on a later
        // visit to the Folder page.
        if (_step != step)
        {
            _searchResults = null;
        }
        _step = step;
        Render();
        _scroll.ScrollToTop();
        // Hardware detection starts the first time the Style page opens and is not awaited; the
        // page draws at once and fills in the summary later.
        if (step == Step.Style && _hardware == null) _ = DetectAsync();
    }

    /// <summary>Read the GPU, screen and processor off.</summary>
    async Task DetectAsync()
    {
        SetStatus(Localization.T("Looking at this PC…"));
        // Detect runs on the thread pool; the rest of the method resumes on the UI thread.
        var found = await Task.Run(Hardware.Detect);
        // If the window has closed meanwhile, the result is dropped and nothing is marked as
        // offered.
        if (!IsLoaded) return;
        _hardware = found;
        // Records that the hardware choice was shown, so the first-run offer in Open is skipped.
        S.Set("hardware_offered", true);
        S.Set("engine_preset_asked", true);
        Ws.SaveSoon();
        SetStatus("");
        // The summary appears only on the Style page, so other pages are not redrawn.
        if (_step == Step.Style) Render();
    }

    void Render()
    {
        // Takes a snapshot so that every branch of one render sees the same report.
        var report = _report;
        var game = GameEnvironment.GameDir(S);
        _results.Children.Clear();
        _extra.Children.Clear();
        _actions.Children.Clear();
        _where.Visibility = Visibility.Collapsed;
        // True during a disk search or an update copy, but not during a check; a running check is
        // shown by _report being null instead.
        var checking = _work != null;

        switch (_step)
        {
            case Step.Welcome:
                _title.Text = Localization.T("Set up your game");
                _intro.Text = Localization.T("This guide checks your Bloodborne files one step at a time, says what each part is for, and what to do when something is missing. It takes a minute or two.") + "\n\n" +
                              Localization.T("What you need:") + "\n" +
                              Localization.T("•  Bloodborne dumped from your own PS4: a folder with eboot.bin, sce_sys and dvdroot_ps4 inside. Nightwatch Co-op does not come with the game.") + "\n" +
                              Localization.T("•  The 1.09 update, dumped from your PS4 too (unless your dump has it already).") + "\n" +
                              Localization.T("•  About 40 GB free, on an SSD if you can: the game loads its world from the disk as you play.") + "\n\n" +
                              Localization.T("Nothing is downloaded, and the launcher only changes your game files when you press a button that says so.");
                break;

            case Step.Folder:
                _title.Text = Localization.T("1. Game folder");
                _intro.Text = Localization.T("The game folder is the one that holds eboot.bin (the game's program), sce_sys (its details, such as which edition and version it is) and dvdroot_ps4 (the world, sounds and pictures). Dumps usually name it CUSA03173. The launcher plays the game from where it is: nothing is moved or copied.");
                // Shows the configured path, or a placeholder when the game_dir setting is empty.
                ShowWhere(game.Length > 0 ? game : Localization.T("No folder chosen yet"));
                Lines(SetupStep.Folder);
                // "Choose folder" stays the primary button until a report confirms that eboot.bin
                // was found.
                _actions.Children.Add(ActionButton(Localization.T("Choose folder…"), SymbolRegular.FolderOpen20, ChooseGame, primary: report is not { HasEboot: true }));
                // While a search is running, this button becomes "Stop searching", and Search
                // treats a second press as cancel.
                _actions.Children.Add(ActionButton(checking && _searchResults != null ? Localization.T("Stop searching") : Localization.T("Find it for me"), SymbolRegular.Search20, Search));
                // Appears when the report found the game one folder level below the chosen one.
                if (report?.GameBelow is { } below)
                    _actions.Children.Add(ActionButton(Localization.T("Use this folder"), SymbolRegular.CheckmarkCircle20, () => UseGame(below), primary: true));
                if (Directory.Exists(game))
                    _actions.Children.Add(ActionButton(Localization.T("Open in Explorer"), SymbolRegular.Open20, () => Paths.OpenFolder(game)));
                if (_searchResults is { Count: > 0 } found)
                {
                    _extra.Children.Add(Caption(Localization.T("Bloodborne folders on this PC:")));
                    foreach (var dir in found) _extra.Children.Add(FoundRow(dir));
                }
                break;

            case Step.Version:
                _title.Text = Localization.T("2. Game version");
                _intro.Text = Localization.T("Bloodborne comes in several editions (each region has its own code, such as CUSA03173) and was updated after release. Nightwatch Co-op is made for version 1.09, the last update: its frame rate, resolution and engine patches only fit that version.") + "\n\n" +
                              Localization.T("The update is dumped from the PS4 apart from the game, as a folder of its own with its own eboot.bin and sce_sys (often named CUSA03173-patch).");
                // NeedsGame draws its own message and button when no game is found yet.
                if (NeedsGame())
                {
                    Lines(SetupStep.Version);
                    // The update help appears only when the effective version differs from the
                    // supported one and the title is a supported edition.
                    if (report!.Effective != GameCheck.SupportedVersion && GameCheck.SupportedTitles.Contains(report.Title))
                    {
                        _extra.Children.Add(Caption(
                            Localization.T("Two ways to add the update:") + "\n" +
                            Localization.T("•  Copy it into the game folder: press \"Choose update folder\" and the launcher does it. Its files replace the older ones, as installing it on a PS4 does.") + "\n" +
                            Localization.F($"•  Or put the update folder next to the game folder, named like it with -UPDATE at the end ({Path.GetFileName(report.GameDir)}-UPDATE). The engine lays it over the game at every start and the game folder stays as it is."))); 
                        _actions.Children.Add(ActionButton(Localization.T("Choose update folder…"), SymbolRegular.AppFolder20, ChooseUpdate, primary: true));
                    }
                    _actions.Children.Add(ActionButton(Localization.T("Open in Explorer"), SymbolRegular.Open20,
                        () => Paths.OpenFolder(Directory.GetParent(report.GameDir)?.FullName ?? report.GameDir)));
                }
                break;

            case Step.Files:
                _title.Text = Localization.T("3. Files check");
                _intro.Text = Localization.T("A copy can stop half way, an antivirus can take eboot.bin away, and OneDrive can keep files online only. This step looks for the files the engine reads before the game starts.") + "\n\n" +
                              Localization.T("When you press Play, the engine also checks that eboot.bin is exactly the 1.09 one, and if it is not, the Game output page says what to do.");
                if (NeedsGame())
                {
                    Lines(SetupStep.Files);
                    _actions.Children.Add(ActionButton(Localization.T("Check again"), SymbolRegular.ArrowClockwise20, () => _ = CheckAsync()));
                    _actions.Children.Add(ActionButton(Localization.T("Open in Explorer"), SymbolRegular.Open20, () => Paths.OpenFolder(report!.GameDir)));
                }
                break;

            case Step.Dlc:
                _title.Text = Localization.T("4. The Old Hunters");
                _intro.Text = Localization.T("The Old Hunters is Bloodborne's expansion. The Game of the Year edition (CUSA03173) has it built in. Other editions need the add-on dumped from the PS4 as well: a folder with its own sce_sys, named like SPEXPANSIONDLC03. This step is optional: the game plays without it.");
                if (NeedsGame())
                {
                    Lines(SetupStep.Dlc);
                    // CUSA03173 needs no add-on folder, so the choose button is hidden for it.
                    if (report!.Title != "CUSA03173")
                        _actions.Children.Add(ActionButton(Localization.T("Choose add-ons folder…"), SymbolRegular.FolderOpen20, ChooseDlc));
                    // Clearing removes dlc_dir, saves, and rechecks, so the add-on lines update.
                    if (S.Str("dlc_dir").Length > 0)
                        _actions.Children.Add(ActionButton(Localization.T("Clear"), SymbolRegular.Dismiss12, () => { S.Set("dlc_dir", ""); Ws.SaveSoon(); _ = CheckAsync(); }));
                }
                break;

            case Step.Style:
                _title.Text = Localization.T("5. How it should run");
                _intro.Text = Localization.T("Pick what matters most to you. Each choice is sized to this PC (its graphics card, screen and processor), and only changes the launcher's settings, never the game files. You can change any of it later on the Graphics and Display pages.");
                if (_hardware != null) ShowWhere(_hardware.Summary);
                // One card per style. Clicking a card only changes _style; Apply writes the
                // settings.
                foreach (var choice in Hardware.Styles) _results.Children.Add(StyleCard(choice));
                // Settings can only be written when the engine folder exists; otherwise a warning
                // replaces the Apply button.
                if (Paths.IsPortDir(Paths.PortDir))
                    _actions.Children.Add(ActionButton(Localization.T("Apply"), SymbolRegular.Checkmark24, ApplyStyle, primary: true));
                else
                    Line(Health.Warning, Localization.T("The engine folder was not found, so these settings cannot be saved yet. Reinstall the package, or choose the engine folder in Settings."));
                break;

            case Step.Ready:
                // With no report yet, the page counts as Bad and reads "Almost there".
                var worst = report?.Worst() ?? Health.Bad;
                _title.Text = worst == Health.Good ? Localization.T("Ready to play") : Localization.T("Almost there");
                _intro.Text = worst switch
                {
                    Health.Good => Localization.T("Everything the engine needs is in place. Press Finish, then Play."),
                    Health.Warning => Localization.T("The game can start, but read the notes below first."),
                    _ => Localization.T("These still need fixing before the game can start. You can finish now and come back any time with \"Setup guide\" on the Play page."),
                };
                // Without a usable game, only the first report item is shown (or the "no folder"
                // line), instead of every line that depends on it.
                if (report is not { HasEboot: true })
                    Line(Health.Bad, report?.Items.FirstOrDefault()?.Text ?? Localization.T("No game folder chosen yet."));
                else
                    foreach (var item in report.Items.Where(i => i.Health != Health.Good && !i.Optional))
                        Line(item.Health, item.Text);
                _extra.Children.Add(Caption(
                    Localization.T("Next, if you like:") + "\n" +
                    Localization.T("•  Have a character from shadPS4 or another port? Play page › Import saves.") + "\n" +
                    Localization.T("•  A controller works as it is. Keyboard and mouse keys are on the Controls page.")));
                break;
        }

        // Hidden rather than Collapsed keeps the footer layout steady, so Next does not move on
        // Welcome.
        _back.Visibility = _step == Step.Welcome ? Visibility.Hidden : Visibility.Visible;
        _next.Content = _step switch { Step.Welcome => Localization.T("Start"), Step.Ready => Localization.T("Finish"), _ => Localization.T("Next") };
        // During a search or copy, every page button is disabled except "Stop searching". The
        // match is on the localized text, so both uses must produce the same string.
        foreach (var button in _actions.Children.OfType<Button>())
            button.IsEnabled = !checking || button.Content as string == Localization.T("Stop searching");
        // Back and Next are locked only during an update copy; a search still lets the user move
        // between steps.
        _back.IsEnabled = _next.IsEnabled = _progress.Visibility != Visibility.Visible;
        ShowStepStates();
    }

    /// <summary>
    /// Returns true once eboot.bin is found. Otherwise it adds a Bad line, which reads "Checking…"
    /// before the first report arrives, and once a report exists it adds a button back to step 1.
    /// </summary>
    bool NeedsGame()
    {
        if (_report is { HasEboot: true }) return true;
        Line(Health.Bad, _report == null ? Localization.T("Checking…") : Localization.T("Choose the game folder first (step 1)."));
        if (_report != null)
            _actions.Children.Add(ActionButton(Localization.T("Go to step 1"), SymbolRegular.ArrowStepBack24, () => Go(Step.Folder), primary: true));
        return false;
    }

    /// <summary>One check state per left-hand step, with this step highlighted.</summary>
    void ShowStepStates()
    {
        // Folder shows its state as soon as any report exists, while Version, Files and Dlc show
        // theirs only after eboot.bin is found. Welcome, Style and Ready never carry a health
        // state.
        for (var i = 0; i < _stepRows.Count; i++)
        {
            var id = (Step)i;
            var health = id switch
            {
                Step.Folder => _report == null ? null : (Health?)_report.Worst(SetupStep.Folder),
                Step.Version => _report is { HasEboot: true } ? _report.Worst(SetupStep.Version) : null,
                Step.Files => _report is { HasEboot: true } ? _report.Worst(SetupStep.Files) : null,
                Step.Dlc => _report is { HasEboot: true } ? _report.Worst(SetupStep.Dlc) : null,
                _ => null,
            };
            var (row, icon) = _stepRows[i];
            icon.Symbol = health switch
            {
                Health.Good => SymbolRegular.CheckmarkCircle16,
                Health.Warning => SymbolRegular.WarningBadge20,
                Health.Bad => SymbolRegular.DismissBadge24,
                _ => id == Step.Ready ? SymbolRegular.FlagCheckered16 : SymbolRegular.Circle20,
            };
            icon.SetResourceReference(Control.ForegroundProperty, health switch
            {
                Health.Good => "GoodTextBrush",
                Health.Warning => "WarningTextBrush",
                Health.Bad => "DangerTextBrush",
                _ => "TextFillColorSecondaryBrush",
            });
            // Only the current step gets the selected background and semibold text.
            row.SetResourceReference(BackgroundProperty,
                id == _step ? "SidebarItemSelectedBrush" : "ControlFillColorTransparentBrush");
            row.FontWeight = id == _step ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    void ShowWhere(string text)
    {
        _where.Text = text;
        _where.Visibility = Visibility.Visible;
    }

    /// <summary>Add the lines the report has for one step.</summary>
    void Lines(SetupStep step)
    {
        // While a check runs, the page shows a single neutral "Checking…" line.
        if (_report == null)
        {
            Line(null, Localization.T("Checking…"));
            return;
        }
        foreach (var item in _report.Items.Where(i => i.Step == step))
            Line(item.Optional && item.Health == Health.Good ? null : item.Health, item.Text);
    }

    /// <summary>
    /// Appends one icon-and-text row to _results. A null health gives an info icon in the secondary
    /// colour.
    /// </summary>
    void Line(Health? health, string text)
    {
        var icon = new SymbolIcon
        {
            Symbol = health switch { Health.Good => SymbolRegular.CheckmarkCircle16, Health.Warning => SymbolRegular.WarningBadge20, Health.Bad => SymbolRegular.DismissBadge24, _ => SymbolRegular.Info20 },
            FontSize = 16,
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        icon.SetResourceReference(Control.ForegroundProperty, health switch
        {
            Health.Good => "GoodTextBrush",
            Health.Warning => "WarningTextBrush",
            Health.Bad => "DangerTextBrush",
            _ => "TextFillColorSecondaryBrush",
        });
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new());
        row.Children.Add(icon);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        _results.Children.Add(row);
    }

    /// <summary>
    /// Builds a secondary-coloured paragraph with top spacing, used for the help text under the
    /// check lines.
    /// </summary>
    static TextBlock Caption(string text)
    {
        var block = Wrapped(13, "TextFillColorSecondaryBrush");
        block.Text = text;
        block.Margin = new Thickness(0, 14, 0, 0);
        return block;
    }

    /// <summary>
    /// Adapts a plain Action to the shared small button, with Primary or Secondary appearance and
    /// spacing for the wrap panel.
    /// </summary>
    Button ActionButton(string text, SymbolRegular icon, Action click, bool primary = false)
    {
        var button = LauncherPage.SmallButton(text, icon, (_, _) => click(), primary ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary);
        button.Margin = new Thickness(6, 0, 0, 6);
        return button;
    }

    /// <summary>A folder the search found, with one button to use it.</summary>
    UIElement FoundRow(string dir)
    {
        // Reads the candidate's param.sfo for its title ID. The version comes from the update
        // folder when one is found, otherwise from the base game, with "?" for any missing key.
        var file = GameCheck.ReadSfo(Path.Combine(dir, "sce_sys", "param.sfo"));
        var update = GameCheck.UpdateFolder(dir);
        var version = update != null
            ? GameCheck.ReadSfo(Path.Combine(update, "sce_sys", "param.sfo")).GetValueOrDefault("APP_VER", "?")
            : file.GetValueOrDefault("APP_VER", "?");
        var label = new TextBlock
        {
            Text = $"{dir}\n{file.GetValueOrDefault("TITLE_ID", "?")}  ·  {version}",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        var use = ActionButton(Localization.T("Use"), SymbolRegular.CheckmarkCircle20, () => UseGame(dir), primary: true);
        use.Margin = new Thickness(10, 0, 0, 0);
        var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(label);
        Grid.SetColumn(use, 1);
        row.Children.Add(use);
        return row;
    }

    /// <summary>One performance style, as a selectable card.</summary>
    UIElement StyleCard(Choice choice)
    {
        // The card matching _style is drawn with an accent check and border; all the others are
        // drawn plain.
        var selected = choice.Value == _style;
        var dot = new SymbolIcon { Symbol = selected ? SymbolRegular.CheckmarkCircle16 : SymbolRegular.Circle20, FontSize = 18,
            Margin = new Thickness(0, 1, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        dot.SetResourceReference(Control.ForegroundProperty, selected ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = choice.Label, FontSize = 14, FontWeight = FontWeights.SemiBold });
        var note = Wrapped(12.5, "TextFillColorSecondaryBrush");
        note.Text = choice.Note;
        note.Margin = new Thickness(0, 3, 0, 0);
        text.Children.Add(note);
        var row = new Grid();
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.Children.Add(dot);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        var card = new Border
        {
            Child = row, Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
        card.SetResourceReference(Border.BackgroundProperty, selected ? "SidebarItemSelectedBrush" : "CardBackgroundFillColorDefaultBrush");
        card.SetResourceReference(Border.BorderBrushProperty, selected ? "AccentTextFillColorPrimaryBrush" : "CardStrokeColorDefaultBrush");
        // Clicking only selects and redraws, and clears the status so an earlier Apply message
        // does not linger.
        card.MouseLeftButtonUp += (_, _) => { _style = choice.Value; SetStatus(""); Render(); };
        return card;
    }

    /// <summary>Write the chosen style's settings and say what changed.</summary>
    void ApplyStyle()
    {
        // If Apply is pressed before DetectAsync finishes, detection runs here on the UI thread.
        var hardware = _hardware ?? Hardware.Detect();
        _hardware = hardware;
        var label = Hardware.Styles.First(c => c.Value == _style).Label;
        // Recommend returns the differences between the current settings and the style; nothing is
        // applied before the prompt below.
        var changes = hardware.Recommend(S, Ws.Ini, _style);
        // The style is stored before the prompt, so it is recorded even when there are no changes
        // or the user declines.
        S.Set("play_style", _style);
        Ws.SaveSoon();
        if (changes.Count == 0)
        {
            SetStatus(Localization.F($"Your settings already match {label}."));
            return;
        }
        // Each change becomes one line of the form "Label: From → To" in the confirmation prompt.
        var list = string.Join("\n", changes.Select(c => $"{c.Label}: {c.From} → {c.To}"));
        if (!Prompt.Confirm(label, Localization.F($"{hardware.Summary}\n\n{list}\n\nYou can change any of them later."), Localization.T("Apply")))
            return;
        // After the changes are applied and saved, the main window's pages reload so they show the
        // new values.
        foreach (var change in changes) change.Apply();
        Ws.SaveSoon();
        Ws.Log(Localization.F($"{label} applied: ") + string.Join(", ", changes.Select(c => $"{c.Label.ToLowerInvariant()} {c.To}")) + ".", LogLevel.Good);
        MainWindow.Instance?.ReloadPages();
        SetStatus(Localization.F($"{label} is set. Press Next."));
    }

    async Task CheckAsync()
    {
        // This run's number; any newer call to CheckAsync makes it stale.
        var check = ++_checks;
        var game = GameEnvironment.GameDir(S);
        // The add-on path is expanded when set and left empty otherwise.
        var dlc = S.Str("dlc_dir") is { Length: > 0 } d ? Paths.Expand(d) : "";
        // Clearing the report first makes Render show "Checking…" and blank the rail states, and
        // this first render happens before any await.
        _report = null;
        Render();
        SetStatus(Localization.T("Checking…"));
        SetupReport report;
        // Runs GameSetup.Check on the thread pool. Any exception becomes a single Bad folder line,
        // so the pages still have a report to draw.
        try { report = await Task.Run(() => GameSetup.Check(game, dlc, true)); }
        catch (Exception ex)
        {
            report = new SetupReport { GameDir = game };
            report.Items.Add(new(SetupStep.Folder, Health.Bad, Localization.T("The game folder could not be read: ") + ex.Message, false));
        }
        // A result from an older check, or one that arrives after the window closed, is thrown
        // away.
        if (check != _checks || !IsLoaded) return;
        _report = report;
        SetStatus("");
        Render();
    }

    /// <summary>
    /// An empty status text also collapses the line, so it takes no space.
    /// </summary>
    void SetStatus(string text)
    {
        _status.Text = text;
        _status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Starts the picker in the given folder when it exists and returns null on cancel. If setting
    /// the start folder throws ArgumentException, a fresh picker without a start folder is shown
    /// instead.
    /// </summary>
    string? PickFolder(string title, string start)
    {
        var dialog = new OpenFolderDialog { Title = title };
        try
        {
            if (Directory.Exists(start)) dialog.InitialDirectory = Path.GetFullPath(start);
            return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
        }
        catch (ArgumentException) { dialog = new OpenFolderDialog { Title = title }; return dialog.ShowDialog(this) == true ? dialog.FolderName : null; }
    }

    /// <summary>
    /// If the picked folder has no eboot.bin but GameBelow finds the game one level deeper, that
    /// deeper folder is used and logged.
    /// </summary>
    void ChooseGame()
    {
        var path = PickFolder(Localization.T("Game folder (the one with eboot.bin)"), GameEnvironment.GameDir(S));
        if (path == null) return;
        if (!File.Exists(Path.Combine(path, "eboot.bin")) && GameSetup.GameBelow(path) is { } deeper)
        {
            path = deeper;
            Ws.Log(Localization.T("The game was one level further in: using ") + deeper, LogLevel.Info);
        }
        UseGame(path);
    }

    /// <summary>
    /// Stores the folder and resolves the engine folder if it is missing, then drops any search
    /// list and starts a new check.
    /// </summary>
    void UseGame(string path)
    {
        S.Set("game_dir", path);
        if (!Paths.IsPortDir(Paths.PortDir)) Ws.ResolvePort();
        Ws.SaveSoon();
        Ws.Log(Localization.T("Game folder: ") + path, LogLevel.Step);
        _searchResults = null;
        _ = CheckAsync();
    }

    /// <summary>Search the disks for a dump. It can take a while, so it can be stopped.</summary>
    async void Search()
    {
        if (_work != null) { _work.Cancel(); return; }
        _work = new();
        // An empty list, not null, so Render labels the button "Stop searching" during the search.
        _searchResults = [];
        var token = _work.Token;
        var seen = 0;
        Render();
        SetStatus(Localization.T("Looking for Bloodborne on this PC (up to 20 seconds)…"));
        List<string> found;
        try
        {
            // GameSetup.Search gets a 20-second limit and calls back once per folder found,
            // possibly from worker threads. The count is kept with Interlocked, and the status
            // update is posted to the UI thread.
            found = await Task.Run(() => GameSetup.Search(TimeSpan.FromSeconds(20), _ =>
                Dispatcher.BeginInvoke(() =>
                    SetStatus(Localization.F($"Looking for Bloodborne on this PC (up to 20 seconds)… {Interlocked.Increment(ref seen)} found"))), token));
        }
        catch (Exception ex) { found = []; Ws.Log(Localization.T("Game search: ") + ex.Message, LogLevel.Warn); }
        // The token source is disposed and cleared before the IsLoaded test, so the busy state
        // resets even when the window has closed.
        _work.Dispose();
        _work = null;
        if (!IsLoaded) return;
        _searchResults = found;
        if (found.Count == 0)
        {
            SetStatus(Localization.T("No Bloodborne folder found. If you have not copied your dump to this PC yet, do that first; otherwise choose it with \"Choose folder\"."));
            Render();
        }
        else if (found.Count == 1 && !string.Equals(Path.TrimEndingDirectorySeparator(GameEnvironment.GameDir(S)), found[0], StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(Localization.F($"Found it: {found[0]}"));
            UseGame(found[0]);
            // UseGame clears the list, so it is set back here. The check's first render has
            // already run, and the list appears on the check's final render.
            _searchResults = found;
        }
        else
        {
            // One result that is already the game folder, or several results, are listed for the
            // user to pick from.
            SetStatus(found.Count == 1 ? Localization.T("Found one: it is already the game folder.")
                : Localization.F($"Found {found.Count} folders: press Use beside the one to play (the best one is first)."));
            Render();
        }
    }

    /// <summary>
    /// Works only when a game with eboot.bin is known. The picker starts at the game's parent
    /// folder, where dumps usually sit side by side.
    /// </summary>
    async void ChooseUpdate()
    {
        var report = _report;
        if (report is not { HasEboot: true }) return;
        var update = PickFolder(Localization.T("The dumped 1.09 update (the folder with its own eboot.bin)"), Directory.GetParent(report.GameDir)?.FullName ?? report.GameDir);
        if (update == null) return;
        // CheckUpdate returns a message when the folder is not the right update, and null when it
        // fits.
        if (GameSetup.CheckUpdate(update, report.GameDir, report.Title) is { } wrong)
        {
            Prompt.Tell(Localization.T("Not the 1.09 update"), wrong);
            return;
        }
        long size;
        double gb;
        try
        {
            // Sums every file under the update folder. Any read error stops here with a message
            // and nothing is copied.
            size = Directory.EnumerateFiles(update, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }
        catch (Exception ex) { Prompt.Tell(Localization.T("Add the 1.09 update"), Localization.T("The update folder could not be read: ") + ex.Message); return; }
        // Bytes divided by 1024³: for example, 3,221,225,472 bytes shows as 3.0 GB.
        gb = size / 1024.0 / 1024 / 1024;
        try
        {
            // Requires the update's size plus a 256 MiB margin free on the game's drive, so a 2
            // GiB update needs 2.25 GiB. If the free-space lookup itself throws, the check is
            // skipped and the copy goes ahead.
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(report.GameDir))!).AvailableFreeSpace;
            if (free < size + 256L * 1024 * 1024)
            {
                Prompt.Tell(Localization.T("Add the 1.09 update"),
                    Localization.F($"The update needs {gb:0.0} GB free on the game's drive, and it has {free / 1024.0 / 1024 / 1024:0.0} GB. Make room, or put the update folder next to the game named {Path.GetFileName(report.GameDir)}-UPDATE instead."));
                return;
            }
        }
        catch (Exception) { }
        if (!Prompt.Confirm(Localization.T("Add the 1.09 update"),
                Localization.F($"Copy the update ({gb:0.0} GB) into {report.GameDir}?") + "\n\n" +
                Localization.T("Its files replace the older ones there (eboot.bin, sce_sys and part of dvdroot_ps4), as installing the update on a PS4 does. The update folder itself stays as it is. This can take a few minutes."),
                Localization.T("Copy into the game folder")))
            return;
        // Setting _work and showing the bar makes Closing ask before stopping, and makes Render
        // disable the actions and navigation.
        _work = new();
        var token = _work.Token;
        _progress.Value = 0;
        _progress.Visibility = Visibility.Visible;
        Render();
        SetStatus(Localization.T("Copying the update…"));
        // The Progress is created on the UI thread, so its callback runs there. A fraction p of
        // 0.42 shows as 42%.
        var progress = new Progress<double>(p =>
        {
            _progress.Value = p;
            SetStatus(Localization.F($"Copying the update… {p * 100:0}%"));
        });
        string? failed = null;
        try
        {
            // Cancelling from Closing surfaces here as OperationCanceledException and becomes the
            // "Stopped" message, which is not logged.
            await Task.Run(() => GameSetup.MergeUpdate(update, report.GameDir, progress, token));
            Ws.Log(Localization.T("The 1.09 update was copied into the game folder: ") + report.GameDir, LogLevel.Good);
        }
        catch (OperationCanceledException) { failed = Localization.T("Stopped. Copy the update again to finish it."); }
        catch (Exception ex) { failed = Localization.T("Copying the update failed: ") + ex.Message; Ws.Log(failed, LogLevel.Warn); }
        // The busy state is cleared before the IsLoaded test, so it resets even when the window
        // has closed.
        _work.Dispose();
        _work = null;
        if (!IsLoaded) return;
        _progress.Visibility = Visibility.Collapsed;
        // The outcome message is set after the recheck, because CheckAsync clears the status when
        // it finishes.
        await CheckAsync();
        SetStatus(failed ?? Localization.T("The update is in the game folder."));
    }

    /// <summary>
    /// Starts the picker at the game folder's parent, then stores dlc_dir, saves, logs it, and
    /// rechecks.
    /// </summary>
    void ChooseDlc()
    {
        var start = GameEnvironment.GameDir(S);
        var path = PickFolder(Localization.T("Add-ons folder (holds SPEXPANSIONDLC03 or similar)"), Directory.GetParent(start)?.FullName ?? start);
        if (path == null) return;
        S.Set("dlc_dir", path);
        Ws.SaveSoon();
        Ws.Log(Localization.T("DLC folder: ") + path, LogLevel.Step);
        _ = CheckAsync();
    }
}
