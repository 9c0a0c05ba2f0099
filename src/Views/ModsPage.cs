using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;
using ToggleSwitch = Wpf.Ui.Controls.ToggleSwitch;

namespace BloodborneLauncher.Views;

/// <summary>
/// Mods. Each mod folder is a plain mod: the game reads its files instead of
/// the original ones, and which one wins when two ship the same file is the
/// order they are listed in. The merger merges a set of them together,
/// keeping that same order.
/// </summary>
public sealed class ModsPage : LauncherPage
{
    readonly StackPanel _modList;
    readonly StackPanel _patchList;
    readonly TextBlock _modsHint;
    readonly TextBlock _patchesHint;
    List<Mods.Entry> _mods = [];
    List<(Patches.Patch patch, bool on)> _patches = [];
    Dictionary<string, List<Mods.Conflict>> _clashes = [];
    Dictionary<string, ModFeatureManifest.Verdict> _manifests = [];

    /// <summary>Offered choices, with the name the settings file keeps.</summary>
    static (string Label, string Id)[] ModeChoices() =>
    [
        (Localization.T("No mods"), "standard"),
        (Localization.T("My mods"), "my"),
        (Localization.T("Nocturne only"), "nocturne"),
        // Only offered while a randomized world is on.
        (Localization.T("Randomized world"), "world"),
    ];

    readonly ComboBox _modeBox;
    readonly ProgressRing _modeRing;
    readonly TextBlock _modeHint;
    bool _modeSetting;

    /// <summary>Lines the merge log shows before it stops printing.</summary>
    const int ShownLines = 3000;

    /// <summary>Width of the load order column.</summary>
    const double OrderWidth = 76;

    /// <summary>Where the curated mod's page is, linked from its offers.</summary>
    const string Nexus = "https://www.nexusmods.com/bloodborne/mods/747";

    readonly HashSet<string> _picked = [];
    readonly CheckBox _allBox;
    readonly List<FrameworkElement> _rows = [];
    readonly List<Border> _shades = [];
    RowDrag? _drag;
    readonly DispatcherTimer _dragScroll;
    Grid? _header;
    readonly TextBox? _nameBox;
    readonly Button? _merge;
    readonly TextBlock? _mergeStatus;
    readonly RichTextBox? _log;
    readonly Paragraph _lines;
    int _shown;
    bool _busy;

    /// <summary>What the shown list was last built from: a full rebuild throws
    /// away the rows.</summary>
    string? _modsShown;
    string? _patchesShown;

    /// <summary>Counts the reads, so only the latest one lands.</summary>
    int _modReads;
    int _patchReads;

    public ModsPage() : base(Localization.T("Mods"),
        Localization.T("Which mods load, in which order, merged into one if you like, and the patches to the game."))
    {
        _modeBox = new ComboBox { Width = 220, VerticalAlignment = VerticalAlignment.Center };
        foreach ((string label, string id) in ModeChoices())
            _modeBox.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        _modeBox.SelectionChanged += ModeChanged;
        _modeRing = new ProgressRing { Width = 20, Height = 20, Margin = new(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        Add(Card(SymbolRegular.Games16, Localization.T("Load mods"), null, Row(_modeRing, _modeBox), out _modeHint));

        Group(Localization.T("Mods"));
        Add(Card(SymbolRegular.Folder24, Localization.T("Mods folder"), Localization.T("Each folder in it is one mod"),
            Row(SmallButton(Localization.T("Browse"), SymbolRegular.FolderOpen24, PickModsFolder),
                IconButton(SymbolRegular.ArrowClockwise24, Localization.T("Read the folder again"), RefreshModsClicked),
                IconButton(SymbolRegular.Open24, Localization.T("Open in Explorer"), OpenModsFolder)),
            out _modsHint));
        _allBox = TickBox(Localization.T("Include every mod in the merge"));
        _header = ListHeader();
        Body.Children.Add(_header);
        _modList = new StackPanel();
        Body.Children.Add(_modList);
        // A drag held at an edge of the page scrolls it at about 60 steps a second.
        _dragScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _dragScroll.Tick += DragScrollTick;

        _lines = new Paragraph();
        // The merge rows exist only where the merger is installed; SyncMerge checks for them.
        if (Merger.Supported)
        {
            Group(Localization.T("Merge"));
            Body.Children.Add(Text(Localization.T("Tick two or more mods above to merge them into one new mod, in their load order."), "Faint"));
            _nameBox = new TextBox
            {
                PlaceholderText = Localization.T("Name of the new mod"), PlaceholderEnabled = true,
                Width = 240, VerticalAlignment = VerticalAlignment.Center,
            };
            _nameBox.TextChanged += NameChanged;
            _merge = SmallButton(Localization.T("Merge"), SymbolRegular.ArrowAutofitWidth20, MergeClicked, ControlAppearance.Primary);
            Add(Card(SymbolRegular.Archive24, Localization.T("New mod"), null, Row(_nameBox, _merge), out _mergeStatus));
            Add(Card(SymbolRegular.WindowConsole20, Localization.T("Merge log"), Localization.T("What the last merge did, file by file"),
                IconButton(SymbolRegular.Open24, Localization.T("Open the log file"), OpenLogClicked), out _));
            _log = new RichTextBox
            {
                IsReadOnly = true, Height = 220, Margin = new(0, 8, 0, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Document = new FlowDocument(_lines),
            };
            _log.SetResourceReference(FontFamilyProperty, "MonoFont");
            Body.Children.Add(_log);
            ShowPrevious();
        }

        Group(Localization.T("Patches"));
        Add(Card(SymbolRegular.Folder24, Localization.T("Patches folder"), Localization.T("XML patches to the game, applied when it starts"),
            Row(SmallButton(Localization.T("Browse"), SymbolRegular.FolderOpen24, PickPatchesFolder),
                IconButton(SymbolRegular.ArrowClockwise24, Localization.T("Read the folder again"), RefreshPatchesClicked),
                IconButton(SymbolRegular.Open24, Localization.T("Open in Explorer"), OpenPatchesFolder)),
            out _patchesHint));
        _patchList = new StackPanel();
        Body.Children.Add(_patchList);

        // A switch started on any page shows its steps here too.
        SwitchChanged += ShowMode;
        Loaded += PageLoaded;
    }

    void ShowMode()
    {
        string mode = Switching ?? CuratedMods.Mode(S);
        bool working = Switching is not null;
        _modeRing.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        // The ring shows a share only during a downloading switch with progress strictly between 0
        // and 1. Otherwise it spins.
        double? share = working && SwitchDownloads ? DownloadFraction() : null;
        _modeRing.IsIndeterminate = share is null;
        _modeRing.Progress = (share ?? 0) * 100;
        _modeSetting = true;
        // An unknown mode gives -1, leaving nothing selected.
        _modeBox.SelectedIndex =
            Array.FindIndex(ModeChoices(), c => c.Id == mode);
        _modeSetting = false;
        // A switch changes which rows can be edited: redraw them when the
        // list they were built from has moved on.
        if (_modsShown is not null && ModsKey() != _modsShown)
            DrawMods();
        // World is only offered while one is on.
        if (_modeBox.Items[_modeBox.Items.Count - 1] is ComboBoxItem world)
            world.Visibility = mode == "world" ? Visibility.Visible : Visibility.Collapsed;
        bool running = Ws.Game.Running;
        _modeBox.IsEnabled = !running && !working;
        SetHint(_modeHint, working
            ? (SwitchDownloads ? DownloadText() : "")
            : running
                ? Localization.T("Close the game to change which mods load.")
                : mode == "world" && Randomizer.Active(S) is { } seed
                ? Localization.F($"Randomized world {seed.Code}: the game loads it and the mods it was built on. Pick another mode to leave it.")
                : Localization.T("No mods: the game as it ships. My mods: the list below. "
                + "Nocturne only: the curated mod, with your mods paused. Applied when the game starts."));
    }

    async void ModePicked()
    {
        // Setting SelectedIndex in ShowMode lands here too, and so does a
        // pick while a switch runs: only a new choice goes on.
        if (_modeSetting || Switching is not null)
            return;
        if (_modeBox.SelectedItem is not ComboBoxItem { Tag: string mode }
            || mode == CuratedMods.Mode(S))
            return;
        await ChooseMode(mode);
    }

    async Task ChooseMode(string mode)
    {
        string? failed = await SwitchModeAsync(Ws, mode, null);
        ShowMode();
        if (failed is { Length: > 0 })
            Prompt.Tell(Localization.T("Load mods"), failed);
        // Forces a redraw even when the key matches, because the folder may have changed during
        // the switch.
        _modsShown = null;
        RefreshMods();
    }

    /// <summary>Sets the choice, downloading Nocturne first when the choice
    /// needs it. The caller's <paramref name="progress"/> hears the same steps
    /// that <see cref="SwitchChanged"/> announces to the pages.</summary>
    internal static async Task<string?> SwitchModeAsync(Workspace ws, string mode,
        IProgress<double>? progress, bool asked = false, bool update = false)
    {
        // Not during a game: editing a mod file under a running game is undefined.
        if (ws.Game.Running)
            return Localization.T("Close the game to change which mods load.");
        // An empty string means "nothing to tell". Callers only show a failure with length above
        // zero.
        if (Switching is not null)
            return "";
        Switching = mode;
        SwitchDownloads = mode == "nocturne" || update;
        SwitchProgress = 0;
        SwitchChanged?.Invoke();
        // Progress<T> reports on the context of the thread that builds it, so SwitchChanged and
        // the caller hear it there.
        var reporter = new Progress<double>(p =>
        {
            SwitchProgress = p;
            SwitchChanged?.Invoke();
            progress?.Report(p);
        });
        try
        {
            return await SwitchCoreAsync(ws, mode, reporter, asked, update);
        }
        finally
        {
            // These are static, shared by every page. The finally resets them on failure too, so a
            // later switch is not blocked.
            Switching = null;
            SwitchDownloads = false;
            SwitchChanged?.Invoke();
        }
    }

    /// <summary>One check per run.</summary>
    static bool _newsChecked;

    /// <summary>The version last offered: the offer does not come back until
    /// a newer one is out.</summary>
    const string ToldKey = "nocturne_told";

    async void NocturneNewsAsync()
    {
        // _newsChecked is static, so this runs once per process, however many times the page is
        // built.
        if (_newsChecked || Ws.Game.Running || Switching is not null)
            return;
        _newsChecked = true;
        // The curated mod's folder is named before anything else reads it.
        LauncherSettings settings = S;
        string dir = GameEnvironment.ModsDir(settings);
        // This runs before the listing is redrawn, so the rows show the folder under its settled
        // name.
        if (await Task.Run(() => CuratedMods.NameFolder(settings, dir)))
            Ws.SaveSoon();
        _modsShown = null;
        RefreshMods();
        ModManifest? manifest;
        try
        {
            manifest = await CuratedMods.FetchManifestAsync();
        }
        // Offline, or the download page is down: nothing to offer.
        catch (Exception) { return; }
        InstalledMod installed = await Task.Run(() => CuratedMods.Installed(dir, manifest));
        StartNews news = CuratedMods.StartNewsOf(manifest, installed, settings.Str(ToldKey));
        // One this launcher is too old to understand: with no start offer, say so,
        // once per version, so an unchanged newest is not named on every open.
        ModVersion? blocked = manifest?.NeedsNewer(Updater.Current);
        // The newer-launcher notice is shown only when there is no start offer. It is shown once
        // per blocked version.
        if (blocked is not null && news == StartNews.None
            && Ws.Game.Running is false && Switching is null
            && !string.Equals(settings.Str(BlockedToldKey), blocked.Version, StringComparison.OrdinalIgnoreCase))
        {
            settings.Set(BlockedToldKey, blocked.Version);
            Ws.SaveSoon();
            Prompt.Tell(Localization.T("Nocturne"),
                Localization.T("Nocturne {0} is out and needs Nightwatch {1} or newer. Update Nightwatch first; until then you keep the Nocturne your version runs.")
                    .Replace("{0}", blocked.Version).Replace("{1}", blocked.Requires!));
        }
        // Asked at most once per version, even when the answer was no, and not
        // while the game runs or a switch is under way.
        if (news == StartNews.None || Ws.Game.Running || Switching is not null)
            return;
        ModVersion version = manifest!.Newest;
        // This is recorded before asking, so "Not now" also stops the offer until a newer version
        // is out.
        settings.Set(ToldKey, version.Version);
        Ws.SaveSoon();
        // Rounded up to whole megabytes.
        string megabytes = ((int)Math.Ceiling(version.Size / 1_000_000d)).ToString(System.Globalization.CultureInfo.CurrentCulture);
        string? failed = null;
        if (news == StartNews.Try)
        {
            string offer = Localization.T("Nocturne {0} is out: an optional mod made by the devs of Nightwatch that restores cut bosses, and adds new weapons and hunter tools. See what it adds {link}.")
                               .Replace("{0}", version.Version) + Needs(version);
            if (Prompt.ChooseWithLink(Localization.T("Nocturne"), offer, Localization.T("here"), Nexus,
                    [Localization.T("Not now"), Localization.T("Try Nocturne")]) == 1)
                failed = await SwitchModeAsync(Ws, "nocturne", null);
        }
        else
        {
            string offer = Localization.T("Nocturne {0} is out (you have {1}). Update downloads it ({2} MB) and replaces your installed version. See what is new {link}.")
                               .Replace("{0}", version.Version).Replace("{1}", installed.Version!).Replace("{2}", megabytes)
                           + Needs(version);
            if (Prompt.ChooseWithLink(Localization.T("Nocturne"), offer, Localization.T("here"), Nexus,
                    [Localization.T("Not now"), Localization.T("Update")]) == 1)
                failed = await SwitchModeAsync(Ws, CuratedMods.Mode(settings), null, asked: true, update: true);
        }
        ShowMode();
        _modsShown = null;
        RefreshMods();
        if (failed is { Length: > 0 })
            Prompt.Tell(Localization.T("Nocturne"), failed);
    }

    /// <summary>The version last told as needing a newer launcher.</summary>
    const string BlockedToldKey = "nocturne_told_newer";

    /// <summary>The launcher version a download needs, or nothing when it names none.</summary>
    static string Needs(ModVersion version)
    {
        string? needed = version.Requires;
        if (needed is null)
            return "";
        return " " + Localization.T("Only for Nightwatch {0} or newer.").Replace("{0}", needed);
    }

    /// <summary>The mode being switched to, or null while no switch runs.</summary>
    internal static string? Switching { get; private set; }

    /// <summary>How far together the running switch has got, 0 to 1.</summary>
    internal static double SwitchProgress { get; private set; }

    /// <summary>Whether the running switch downloads Nocturne first, so its
    /// progress is worth showing.</summary>
    internal static bool SwitchDownloads { get; private set; }

    /// <summary>Raised when a switch starts, reports progress or ends.</summary>
    internal static event Action? SwitchChanged;

    /// <summary>The 0-to-1 fraction of the download, or <c>null</c> before it
    /// starts and once it is done, which is what makes the card's progress
    /// ring go indeterminate.</summary>
    internal static double? DownloadFraction()
    {
        double p = SwitchProgress;
        // This is null at exactly 0 and at 1 and above, which is what DownloadText uses to tell
        // waiting from installing.
        return p is > 0 and < 1 ? SwitchProgress : null;
    }

    /// <summary>The mode card's progress line while a switch is running.</summary>
    internal static string DownloadText()
    {
        return DownloadFraction() is { } p
            ? Localization.F($"Downloading Nocturne: {(int)(p * 100)}%")
            : SwitchProgress >= 1
                ? Localization.T("Installing Nocturne…")
                : Localization.T("Downloading Nocturne…");
    }

    /// <summary>Does the switch: on failure the old mode is put back and the
    /// reason returned.</summary>
    static async Task<string?> SwitchCoreAsync(Workspace ws, string mode,
        IProgress<double>? progress, bool asked, bool update)
    {
        LauncherSettings s = ws.Settings;
        string dir = GameEnvironment.ModsDir(s);
        // Remembered so a failed switch can put the old mode back.
        string before = s.Str("mod_profile");
        try
        {
            // A Nocturne switch or an update downloads the curated mod first
            // when it is missing or out of date.
            if (mode == "nocturne" || update)
            {
                // How the folder stands today: once Nocturne is in it, the
                // switch works without the network.
                ModManifest? manifest = null;
                string? unreachable = null;
                try
                {
                    manifest = await CuratedMods.FetchManifestAsync();
                }
                catch (Exception e) { unreachable = e.Message; }
                InstalledMod state = await Task.Run(() => CuratedMods.Installed(dir, manifest));
                ModVersion? wanted = manifest?.Newest;
                // A download is picked only when nothing is installed, or a known version differs
                // from the newest. Other installed kinds are left as they are.
                ModVersion? download = wanted is not null
                                       && (state.Kind == InstalledKind.None
                                           || state.Kind == InstalledKind.Known && state.Version != wanted.Version)
                    ? wanted : null;
                // An update with nothing to download says why, when the
                // download could not be reached.
                if (update && download is null && unreachable is not null)
                    return Localization.F($"The Nocturne download could not be reached: {unreachable}");
                // A switch to Nocturne with nothing installed and nothing to
                // download says what went wrong instead.
                if (mode == "nocturne" && state.Kind == InstalledKind.None && download is null)
                    return unreachable is not null
                        ? Localization.F($"Nocturne is not installed and its download could not be reached: {unreachable}")
                        : Localization.T("Nocturne is not installed and no download is set up.");
                if (download is not null)
                {
                    int megabytes = (int)Math.Ceiling(download.Size / 1_000_000d);
                    bool yes = asked || Prompt.Confirm(Localization.T("Nocturne"),
                        state.Kind == InstalledKind.None
                            ? Localization.F($"Nocturne {download.Version} is downloaded once ({megabytes} MB) and kept in your mods folder. Continue?") + Needs(download)
                            : Localization.F($"Nocturne {download.Version} is available ({megabytes} MB). It replaces your installed version. Continue?") + Needs(download), Localization.T("Download"));
                    // Declining with nothing installed abandons the switch. Declining an update
                    // keeps the installed version and goes on.
                    if (!yes && state.Kind == InstalledKind.None)
                        return "";
                    if (yes)
                        await CuratedMods.InstallAsync(download, dir, progress, CancellationToken.None);
                }
            }
            // The setting is written before Apply, which reads it.
            s.Set("mod_profile", mode);
            // Picking My mods turns the user's mods back on.
            if (mode == "my")
                s.Set("mods_enabled", true);
            CuratedMods.Apply(s, dir);
            ws.SaveSoon();
            return null;
        }
        catch (Exception e)
        {
            // Only mod_profile is put back on failure.
            s.Set("mod_profile", before);
            return Localization.F($"Nocturne could not be set up: {e.Message}");
        }
    }

    public override void OnShown()
    {
        ShowMode();
        RefreshMods();
        RefreshPatches();
    }

    /// <summary>Reads the mods folder off the UI thread; only the latest read
    /// lands.</summary>
    async void RefreshMods()
    {
        int read = ++_modReads;
        string dir = GameEnvironment.ModsDir(S);
        string requested = S.Str("mods_dir");
        // The default folder is created when none is set. A folder the user picked is never
        // created here.
        if (requested is not { Length: > 0 })
            try { Directory.CreateDirectory(dir); } catch (Exception) { }
        List<Mods.Entry> mods;
        Dictionary<string, List<Mods.Conflict>> clashes;
        Dictionary<string, ModFeatureManifest.Verdict> manifests;
        try
        {
            // Clashes only count while the user's own mods load.
            bool paused = CuratedMods.Mode(S) != "my";
            (mods, clashes, manifests) = await Task.Run(() =>
            {
                List<Mods.Entry> folders = Mods.Load(dir);
                // Disk order is reversed here, so row #1 is the mod that wins. SaveMods reverses
                // again before writing, and the two must stay paired.
                folders.Reverse();
                return (folders,
                    paused
                        ? new Dictionary<string, List<Mods.Conflict>>()
                        : Mods.Conflicts(dir,
                            folders.Where(m => m.Enabled && Listed(m)).Select(m => m.Name)),
                    folders.ToDictionary(m => m.Name,
                        m => ModFeatureManifest.Read(Path.Combine(dir, m.Name))));
            });
        }
        catch (Exception e)
        {
            Ws.Log(Localization.T("Could not read the mods folder: ") + e.Message, LogLevel.Warn);
            return;
        }
        // A newer read started while this one ran: its result replaces this one's.
        if (read != _modReads) return;
        _mods = mods;
        _clashes = clashes;
        _manifests = manifests;
        // A folder that went away leaves the selection with it.
        _picked.IntersectWith(_mods.Where(Listed).Select(m => m.Name));
        int shown = _mods.Count(Listed);
        int worlds = _mods.Count - shown;
        SetHint(_modsHint, shown switch
        {
            1 => Localization.F($"{dir} — 1 mod"),
            0 => Localization.F($"{dir} — no mods"),
            _ => Localization.F($"{dir} — {shown} mods"),
        } + (worlds == 0 ? ""
            : "\n" + (worlds == 1
                ? Localization.T("1 randomized world is on the Randomizer tab.")
                : Localization.F($"{worlds} randomized worlds are on the Randomizer tab."))));
        if (ModsKey() == _modsShown)
            return;
        DrawMods();
    }

    /// <summary>Randomized worlds are shown on their own tab, not as mods.</summary>
    static bool Listed(Mods.Entry mod) => !Randomizer.IsWorld(mod.Name);

    /// <summary>Everything the shown list is made from, so an unchanged list
    /// is not rebuilt.</summary>
    string ModsKey() => (Switching ?? CuratedMods.Mode(S)) + "|" + string.Join("|",
        _mods.Select(m => $"{m.Name}={m.Enabled}{ClashText(m)}{ManifestText(m)}"));

    /// <summary>The files a turned-on mod shares with others, and which side
    /// wins: the one higher in the list.</summary>
    string ClashText(Mods.Entry mod)
    {
        if (!mod.Enabled || !_clashes.TryGetValue(mod.Name, out List<Mods.Conflict>? clashes))
            return "";
        return string.Join("\n", clashes.Select(c =>
        {
            string files = string.Join(", ", c.Examples.Select(f => Path.GetFileName(f)));
            // A lower index is higher in the list, and so wins the shared files.
            return _mods.FindIndex(m => m.Name == mod.Name) < _mods.FindIndex(m => m.Name == c.With)
                ? Localization.F($"Overrides {c.With} files ({files})")
                : Localization.F($"{c.With} overrides these files ({files})");
        }));
    }

    /// <summary>What its manifest declares, and why it will not load when it
    /// will not: nothing without one.</summary>
    string ManifestText(Mods.Entry mod)
    {
        if (!_manifests.TryGetValue(mod.Name, out ModFeatureManifest.Verdict? verdict) || !verdict.HasManifest)
            return "";
        var lines = new List<string>();
        if (verdict.Manifest is { } manifest)
        {
            string author = manifest.Author;
            string needs = manifest.Requires;
            string features = string.Join(", ", manifest.Features);
            string named = (manifest.Name.Length > 0 ? manifest.Name : manifest.Id)
                               + (manifest.Version.Length > 0 ? " " + manifest.Version : "")
                               + (manifest.Author.Length > 0 ? " · " + Localization.F($"by {author}") : "");
            lines.Add(named);
            lines.Add(Localization.F($"Needs Nightwatch {needs} or newer") + " · "
                      + (manifest.Features.Count > 0
                          ? Localization.F($"Features: {features}")
                          : Localization.T("No features")));
        }
        string detail = verdict.Detail;
        lines.Add(verdict.Problem switch
        {
            ModFeatureManifest.Problem.Bad => Localization.F($"Will not load: nightwatch.json is not valid ({detail})"),
            ModFeatureManifest.Problem.TooNew => Localization.F($"Will not load: needs Nightwatch {detail} or newer, update Nightwatch"),
            ModFeatureManifest.Problem.UnknownFeature => Localization.F($"Will not load: uses feature {detail}, which this Nightwatch does not have"),
            _ => "",
        });
        return string.Join("\n", lines.Where(l => l.Length > 0));
    }

    /// <summary>Redoes the clashes after a mod is turned on or off: like the
    /// listing, only the latest walk lands.</summary>
    async void RefreshClashes()
    {
        // This shares the counter with RefreshMods, so a clash walk and a full listing supersede
        // each other. Whichever started last lands.
        int read = ++_modReads;
        string dir = GameEnvironment.ModsDir(S);
        // The enabled names are copied on the UI thread, because _mods may be replaced while the
        // walk runs.
        var enabled = _mods.Where(m => m.Enabled && Listed(m)).Select(m => m.Name).ToList();
        try
        {
            Dictionary<string, List<Mods.Conflict>> clashes =
                await Task.Run(() => Mods.Conflicts(dir, enabled));
            if (read != _modReads)
                return;
            _clashes = clashes;
            DrawMods();
        }
        catch (Exception e)
        {
            Ws.Log(Localization.T("Could not read the mods folder: ") + e.Message, LogLevel.Warn);
        }
    }

    /// <summary>Every tick on this page shows only where the merger is
    /// supported.</summary>
    static CheckBox TickBox(string tip) => new()
    {
        MinWidth = 0, Width = 24, Padding = new(0),
        VerticalAlignment = VerticalAlignment.Center, ToolTip = tip,
        Visibility = Merger.Supported ? Visibility.Visible : Visibility.Collapsed,
    };

    /// <summary>A mod row with its tick or the list's header box in the small
    /// column the shared line gives it.</summary>
    static Grid Line(UIElement tick, FrameworkElement rest)
    {
        var grid = new Grid { Margin = new(0, 0, 0, 4) };
        grid.ColumnDefinitions.Add(new() { Width = new(24) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.Children.Add(tick);
        Grid.SetColumn(rest, 1);
        grid.Children.Add(rest);
        return grid;
    }

    /// <summary>The header line above the rows: "Load order" over the load
    /// order's column, with a question mark whose tip explains it.</summary>
    Grid ListHeader()
    {
        _allBox.Click += (_, _) =>
        {
            _picked.Clear();
            if (_allBox.IsChecked == true)
                _picked.UnionWith(_mods.Where(Listed).Select(m => m.Name));
            DrawMods();
        };
        var label = Text(Localization.T("Name"), "Faint");
        label.Margin = new(14, 0, 0, 0);
        var help = new SymbolIcon
        {
            Symbol = SymbolRegular.Question24, FontSize = 12,
            Margin = new(6, 0, -18, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Localization.T("When mods load the same files, mod #1 wins, then #2 and so on."),
            Cursor = Cursors.Help,
        };
        help.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorTertiaryBrush");
        ToolTipService.SetInitialShowDelay(help, 150);
        var head = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var orderLabel = Text(Localization.T("Load order"), "Faint");
        orderLabel.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(orderLabel);
        head.Children.Add(help);
        var order = new Grid { MinWidth = OrderWidth, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 0, 62, 0), Children = { head } };
        var grid = new Grid { Margin = new(0, 6, 0, 2) };
        grid.Children.Add(label);
        grid.Children.Add(order);
        return Line(_allBox, grid);
    }

    /// <summary>Rebuilds the mod rows from the list.</summary>
    void DrawMods()
    {
        // The key is recorded before building, so RefreshMods and ShowMode skip an identical
        // rebuild.
        _modsShown = ModsKey();
        _modList.Children.Clear();
        _rows.Clear();
        _shades.Clear();
        // Turning mods on and off and reordering them only works under My mods.
        bool edit = (Switching ?? CuratedMods.Mode(S)) == "my";
        // Randomized worlds are left out of the list.
        List<int> listed = [..Enumerable.Range(0, _mods.Count).Where(i => Listed(_mods[i]))];
        for (int at = 0; at < listed.Count; at++)
        {
            int index = listed[at];
            int row = at;
            Mods.Entry mod = _mods[index];

            CheckBox tick = TickBox(Localization.T("Include in the merge"));
            tick.IsChecked = _picked.Contains(mod.Name);
            tick.Click += (_, _) => { if (tick.IsChecked == true) _picked.Add(mod.Name); else _picked.Remove(mod.Name); SyncMerge(); };

            var toggle = new Wpf.Ui.Controls.ToggleSwitch { IsChecked = mod.Enabled, IsEnabled = edit,
                VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) };
            // The captured index points into _mods. This holds because DrawMods rebuilds rows
            // whenever _mods is reordered.
            toggle.Click += (_, _) => { _mods[index] = mod with { Enabled = toggle.IsChecked == true }; SaveMods(); RefreshClashes(); };

            var grip = new Border
            {
                Child = new SymbolIcon { Symbol = SymbolRegular.ArrowMove24, FontSize = 18 },
                Background = Brushes.Transparent, Padding = new(6),
                Cursor = Cursors.SizeAll, IsEnabled = edit, Opacity = edit ? 1 : 0.4,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = Localization.T("Drag to change the load order"),
                Focusable = true, FocusVisualStyle = null,
            };
            grip.MouseLeftButtonDown += (_, e) =>
            {
                // Handled so the press does not reach the card beneath the grip.
                e.Handled = true;
                if (_busy || _drag is not null) return;
                // row is the position among listed rows, not the index in _mods. MoveTo works in
                // the same terms.
                _drag = new(grip, row, e.GetPosition(_modList).Y);
                grip.Focus();
                grip.CaptureMouse();
            };
            grip.MouseMove += (_, e) => { if (_drag?.Grip == grip) DragTo(e.GetPosition(_modList).Y); };
            grip.MouseLeftButtonUp += (_, e) => { if (_drag?.Grip == grip) { e.Handled = true; EndDrag(commit: true); } };
            // Losing capture, for example to another window, cancels the drag without moving
            // anything.
            grip.LostMouseCapture += (_, _) => { if (_drag?.Grip == grip) EndDrag(commit: false); };
            grip.KeyDown += (_, e) => { if (e.Key == Key.Escape && _drag?.Grip == grip) { e.Handled = true; EndDrag(commit: false); } };

            var order = new TextBlock { Text = (at + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), Width = OrderWidth,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            string hint = string.Join("\n", new[] { ManifestText(mod), ClashText(mod) }.Where(t => t.Length > 0));
            var controls = Row(grip, order, toggle);
            var card = Card(SymbolRegular.Archive24, mod.Name, hint.Length > 0 ? hint : null,
                controls, out _);
            if (!mod.Enabled)
                card.Opacity = 0.5;
            if (edit)
                card.ContextMenu = new()
                {
                    Items =
                    {
                        MoveItem(Localization.T("Move to top"), () => MoveTo(row, 0)),
                        MoveItem(Localization.T("Move to bottom"), () => MoveTo(row, listed.Count)),
                    },
                };

            Grid grid = Line(tick, card);
            // Shown over the row while it is dragged.
            var shade = new Border { Background = new SolidColorBrush(Color.FromArgb(85, 154, 154, 154)), CornerRadius = new(14), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            Grid.SetColumn(shade, 1);
            grid.Children.Add(shade);
            _shades.Add(shade);
            _rows.Add(grid);
            _modList.Children.Add(grid);
        }
        if (_header is not null)
            _header.Visibility = listed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SyncMerge();
    }

    /// <summary>The dragged row follows the pointer; the others slide aside
    /// to open the gap where it would land.</summary>
    void DragTo(double y)
    {
        RowDrag d = _drag!;
        if (!d.Live)
        {
            // Below the system drag distance this is still a click: no transforms, shade or
            // scrolling are set up.
            if (Math.Abs(y - d.StartY) < SystemParameters.MinimumVerticalDragDistance)
                return;
            d.Live = true;
            // Slots are taken once, before any transform, so later moves are measured against
            // where the rows really sit, not where they have slid.
            d.Slots = _rows.Select(r => LayoutInformation.GetLayoutSlot(r)).ToArray();
            d.Shift = new double[_rows.Count];
            foreach (FrameworkElement r in _rows)
                r.RenderTransform = new TranslateTransform();
            // Raised so the dragged row draws over the rows sliding under it.
            Panel.SetZIndex(_rows[d.From], 1);
            _shades[d.From].Visibility = Visibility.Visible;
            _dragScroll.Start();
        }
        Rect slot = d.Slots[d.From];
        // The offset is clamped so the dragged row never leaves the span from the first slot's top
        // to the last slot's bottom.
        double offset = Math.Clamp(y - d.StartY, d.Slots[0].Top - slot.Top, d.Slots[^1].Bottom - slot.Bottom);
        ((TranslateTransform)_rows[d.From].RenderTransform).Y = offset;

        // Final counts the other rows whose original midpoint lies above the pointer. With five
        // rows, From = 1 and the pointer below the midpoints of rows 0, 2 and 3, Final is 3.
        d.Final = Enumerable.Range(0, _rows.Count)
            .Count(j => j != d.From && d.Slots[j].Top + d.Slots[j].Height / 2 < y);
        for (int i = 0; i < _rows.Count; i++)
        {
            if (i == d.From)
                continue;
            // Rows between the start and the landing place slide one dragged-row height toward the
            // start. A row going down lifts the rows it passes, and one going up pushes them down.
            // All other rows return to 0.
            double to = i > d.From && i <= d.Final ? -slot.Height : i < d.From && i >= d.Final ? slot.Height : 0;
            // Shift remembers each row's target, so a mouse move that changes nothing does not
            // restart its animation.
            if (to == d.Shift[i])
                continue;
            d.Shift[i] = to;
            _rows[i].RenderTransform.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(to, TimeSpan.FromMilliseconds(140)) { EasingFunction = new QuadraticEase() });
        }
    }

    /// <summary>While a drag waits at the top or bottom edge, the page follows the pointer: nothing is in reach there otherwise.</summary>
    void DragScroll()
    {
        RowDrag? drag = _drag;
        if (drag is not { Live: true })
            return;
        double pointer = Mouse.GetPosition(Scroller).Y;
        // Within 48 px of an edge, speed grows linearly to 18 px per tick. A pointer 12 px from
        // the top scrolls by -(36/48)*18 = -13.5.
        double speed = pointer < 48 ? -(48 - pointer) / 48 * 18
            : pointer > Scroller.ActualHeight - 48 ? (pointer - Scroller.ActualHeight + 48) / 48 * 18 : 0;
        if (speed == 0)
            return;
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + speed);
        // Layout is updated so the list's position reflects the scroll. DragTo then recomputes,
        // because the pointer moved relative to the list even though the mouse did not.
        Scroller.UpdateLayout();
        DragTo(Mouse.GetPosition(_modList).Y);
    }

    void EndDrag(bool commit)
    {
        RowDrag? d = _drag;
        if (d is null)
            return;
        // Cleared before the capture is released: ReleaseMouseCapture raises LostMouseCapture,
        // whose handler sees no drag and does not end it a second time as a cancel.
        _drag = null;
        _dragScroll.Stop();
        d.Grip.ReleaseMouseCapture();
        if (!d.Live)
            return;
        if (commit && d.Final != d.From)
            MoveTo(d.From, d.Final < d.From ? d.Final : d.Final + 1);
        else
        {
            foreach (FrameworkElement r in _rows)
            {
                // A committed move is redrawn by DrawMods. Only a cancel has to put the slid rows
                // back by hand.
                r.RenderTransform = Transform.Identity;
                Panel.SetZIndex(r, 0);
            }
            foreach (Border shade in _shades)
                shade.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Moves one shown row before the given slot; randomized worlds
    /// keep their places in the list.</summary>
    void MoveTo(int from, int slot)
    {
        List<int> listed = [..Enumerable.Range(0, _mods.Count).Where(i => Listed(_mods[i]))];
        slot = Math.Clamp(slot, 0, listed.Count);
        // Inserting before a row's own slot or the one after it leaves the order unchanged.
        if (from < 0 || from >= listed.Count || slot == from || slot == from + 1)
            return;
        var order = listed.Select(i => _mods[i]).ToList();
        Mods.Entry moved = order[from];
        order.RemoveAt(from);
        // After the removal, every slot past the old position has moved up by one.
        order.Insert(slot > from ? slot - 1 : slot, moved);
        // The new order is written only into the listed positions, so randomized worlds keep their
        // indexes in _mods.
        for (int i = 0; i < listed.Count; i++)
            _mods[listed[i]] = order[i];
        SaveMods();
        DrawMods();
    }

    static MenuItem MoveItem(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>The ticked mods, lowest in the load order first.</summary>
    List<string> Picked() => [.. _mods.Where(m => Listed(m) && _picked.Contains(m.Name)).Reverse().Select(m => m.Name)];

    void SyncMerge()
    {
        int worth = _mods.Count(Listed);
        int picked = Picked().Count;
        // null shows the box indeterminate when only some mods are ticked.
        _allBox.IsChecked = picked == 0 ? false : picked == worth ? true : null;
        _allBox.IsEnabled = worth > 0 && !_busy;
        _modList.IsEnabled = !_busy;
        // Runs before the merge controls exist, too.
        if (_nameBox is null || _merge is null || _mergeStatus is null)
            return;
        bool okName = Merger.ValidName(_nameBox.Text, GameEnvironment.ModsDir(S), out string problem);
        _merge.IsEnabled = !_busy && picked >= 2 && okName;
        _nameBox.IsEnabled = !_busy;
        if (_busy)
            return;   // the merge's own lines own the status while it runs
        SetHint(_mergeStatus, problem.Length > 0 ? problem
            : picked < 2 ? Localization.T("Tick at least two mods to merge.")
            : okName ? "" : Localization.T("Type a name for the new mod."));
    }

    async Task MergeNow()
    {
        if (_nameBox is null || _mergeStatus is null)
            return;
        string name = _nameBox.Text.Trim();
        List<string> pick = Picked();
        // Checked again here because the button state can lag behind the ticks and the name.
        if (_busy || pick.Count < 2 || !Merger.ValidName(name, GameEnvironment.ModsDir(S), out _))
            return;
        _busy = true;
        SyncMerge();
        SetHint(_mergeStatus, Localization.T("Merging…"));
        _lines.Inlines.Clear();
        _shown = 0;
        string? failed;
        try
        {
            failed = await Merger.Merge(S, name, pick, AddLine);
        }
        catch (Exception e) { failed = e.Message; }
        // _busy is cleared before the final SyncMerge, so the controls come back enabled.
        _busy = false;
        var where = Localization.F($"Merged into {name}. It is in the Mods folder: turn it on in the Mods tab.");
        if (failed is null)
        {
            AddLine("");
            AddLine(where);
            _nameBox.Text = "";
        }
        else
            AddLine(failed.StartsWith("ERROR", StringComparison.Ordinal) ? failed : "ERROR " + failed);
        SyncMerge();
        SetHint(_mergeStatus, failed is null ? where : Localization.T("The merge failed."));
        RefreshMods();
    }

    /// <summary>Printing stops after <see cref="ShownLines"/> lines, so a long
    /// merge does not freeze the page.</summary>
    void AddLine(string text)
    {
        // At exactly ShownLines the ellipsis is added once. _shown keeps counting, so later lines
        // are dropped without adding it again.
        if (_shown == ShownLines)
            _lines.Inlines.Add(new Run("\n…") { FontStyle = FontStyles.Italic });
        if (_shown++ >= ShownLines)
            return;
        // Lines are joined with a newline at the front of each run except the first.
        var run = new Run((_lines.Inlines.Count > 0 ? "\n" : "") + text);
        if (text.StartsWith("CONFLICT ", StringComparison.Ordinal))
            run.SetResourceReference(TextElement.ForegroundProperty, "WarningTextBrush");
        else if (text.StartsWith("NOT MERGED ", StringComparison.Ordinal))
        {
            run.SetResourceReference(TextElement.ForegroundProperty, "WarningTextBrush");
            run.FontStyle = FontStyles.Italic;
        }
        else if (text.StartsWith("ERROR", StringComparison.Ordinal))
            run.SetResourceReference(TextElement.ForegroundProperty, "DangerTextBrush");
        _lines.Inlines.Add(run);
        _log?.ScrollToEnd();
    }

    /// <summary>Shows the last merge's log from disk.</summary>
    void ShowPrevious()
    {
        try
        {
            if (!File.Exists(Merger.LogFile))
                return;
            // Reading one line past the limit is what triggers the ellipsis when the log is
            // longer.
            foreach (string line in File.ReadLines(Merger.LogFile).Take(ShownLines + 1))
                AddLine(line.TrimEnd('\r'));
            _log?.ScrollToHome();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    void OpenLog()
    {
        try
        {
            if (!File.Exists(Merger.LogFile))
                return;
            Process.Start(new ProcessStartInfo(Merger.LogFile) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            Ws.Log(Localization.T("Could not open the merge log: ") + e.Message, LogLevel.Warn);
        }
    }

    /// <summary>Loading order on disk is the list reversed: the first line wins.</summary>
    void SaveMods()
    {
        // Saves the list reversed back into disk order. See the reverse where the folder is read.
        try { Mods.Save(_mods.AsEnumerable().Reverse()); }
        catch (Exception e) { Ws.Log(Localization.T("Could not save mods.json: ") + e.Message, LogLevel.Bad); }
    }

    async void RefreshPatches()
    {
        int read = ++_patchReads;
        string dir = GameEnvironment.PatchesDir(S);
        List<(Patches.Patch patch, bool on)> patches;
        try
        {
            patches = await Task.Run(() =>
            {
                var profile = Patches.LoadProfile();
                return Patches.Discover(dir).Select(p => (p, Patches.IsOn(p, profile))).ToList();
            });
        }
        catch (Exception e)
        {
            Ws.Log(Localization.T("Could not read the patches folder: ") + e.Message, LogLevel.Warn);
            return;
        }
        if (read != _patchReads) return;
        _patches = patches;
        SetHint(_patchesHint, _patches.Count > 0 ? dir : Localization.F($"{dir} — no patches"));
        // Every shown field is in the key, so only a change to one of them rebuilds the cards.
        string key = string.Join("\u0001", _patches.Select(p => $"{p.patch.Key}|{p.patch.Name}|{p.patch.File}|{p.patch.Author}|{p.patch.Note}={p.on}"));
        if (key == _patchesShown)
            return;
        _patchesShown = key;
        _patchList.Children.Clear();
        for (int i = 0; i < _patches.Count; i++)
        {
            int index = i;
            (Patches.Patch patch, bool on) = _patches[i];

            // A patch is only put on and taken off, never reordered.
            var toggle = new Wpf.Ui.Controls.ToggleSwitch
            {
                IsChecked = on, VerticalAlignment = VerticalAlignment.Center,
            };
            toggle.Click += (_, _) =>
            {
                // The whole list is saved on each toggle.
                _patches[index] = (patch, toggle.IsChecked == true);
                try { Patches.Save(_patches); }
                catch (Exception e) { Ws.Log(Localization.T("Could not save patches.json: ") + e.Message, LogLevel.Bad); }
            };

            // The file and its author go under the note.
            string about = patch.File + (patch.Author.Length > 0 ? Localization.F($" · by {patch.Author}") : "");
            string detail = patch.Note.Length > 0 ? patch.Note + "\n\n" + about : about;
            var card = Card(SymbolRegular.ArrowAutofitWidth20, patch.Name, detail,
                toggle, out _);
            // Indented under the patches header.
            card.Margin = new(24, 0, 0, 4);
            if (patch.Note.Length > 0)
                card.ToolTip = patch.Note;
            _patchList.Children.Add(card);
        }
    }

    void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        ModePicked();
    }

    void PickModsFolder(object sender, RoutedEventArgs e)
    {
        string? picked = PickFolder(Localization.T("Mods folder"), GameEnvironment.ModsDir(S));
        if (picked is not null)
        {
            S.Set("mods_dir", picked);
            Ws.SaveSoon();
            RefreshMods();
        }
    }

    void RefreshModsClicked(object sender, RoutedEventArgs e)
    {
        RefreshMods();
    }

    static void OpenModsFolder(object sender, RoutedEventArgs e)
    {
        Paths.OpenFolder(GameEnvironment.ModsDir(S));
    }

    void DragScrollTick(object? sender, EventArgs e)
    {
        DragScroll();
    }

    void NameChanged(object sender, TextChangedEventArgs e)
    {
        SyncMerge();
    }

    async void MergeClicked(object sender, RoutedEventArgs e)
    {
        await MergeNow();
    }

    void OpenLogClicked(object sender, RoutedEventArgs e)
    {
        OpenLog();
    }

    void PickPatchesFolder(object sender, RoutedEventArgs e)
    {
        string? picked = PickFolder(Localization.T("Patches folder"), GameEnvironment.PatchesDir(S));
        if (picked is not null)
        {
            S.Set("patches_dir", picked);
            Ws.SaveSoon();
            RefreshPatches();
        }
    }

    void RefreshPatchesClicked(object sender, RoutedEventArgs e)
    {
        RefreshPatches();
    }

    static void OpenPatchesFolder(object sender, RoutedEventArgs e)
    {
        Paths.OpenFolder(GameEnvironment.PatchesDir(S));
    }

    /// <summary>The news about Nocturne waits until the page has settled.</summary>
    void PageLoaded(object sender, RoutedEventArgs e)
    {
        // This runs once the dispatcher is idle, after the page has drawn.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(NocturneNewsAsync));
    }

    /// <summary>A row being dragged by its grip: where it started, the rows'
    /// slots once it moves, and where it would land.</summary>
    sealed class RowDrag
    {
        public RowDrag(FrameworkElement grip, int from, double startY)
        {
            Grip = grip;
            From = from;
            StartY = startY;
            Slots = [];
            // Final starts at From, so ending without movement moves nothing.
            Final = from;
            Shift = [];
        }

        public FrameworkElement Grip { get; }
        public int From { get; }
        public double StartY { get; }
        public bool Live { get; set; }
        public Rect[] Slots { get; set; }
        public int Final { get; set; }
        public double[] Shift { get; set; }
    }
}
