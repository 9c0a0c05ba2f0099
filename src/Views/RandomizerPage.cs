/*
 * Two tabs share one Options value held in _o: Play world lists the built worlds on disk, and
 * Create world edits _o through rows that Pick, Bool and EnemyList register in _rows. Sync replays
 * every row's refresh action with _syncing set, so that control updates made by Sync itself
 * neither overwrite _o through Set nor start another Sync through Changed or CodeTyped. Sync then
 * re-encodes _o into _code and the code box. Pasting a code decodes it into _pasted and replaces
 * _o, and OnShown draws a new seed unless the current code still equals the pasted one. Build runs
 * the generator with a cancellation source and a progress bar, and holds _busy so that Sync and
 * Refresh disable the rows and world buttons. It then puts the world in use through ChangeMode,
 * names it, and flashes its card on the Play tab.
 */
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using static BloodborneLauncher.Core.Randomizer;
using TextBlock = System.Windows.Controls.TextBlock;
using WpfButton = Wpf.Ui.Controls.Button;
using WpfTextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

/// <summary>The randomizer: a world, the mods it is built on, and its settings.</summary>
public sealed class RandomizerPage : LauncherPage
{
    /// <summary>
    /// Every off/on row maps false to the tag "same" and true to "swap". Bool reads and writes
    /// exactly these two tags, so they must stay in step with that method.
    /// </summary>
    private static readonly Choice[] OffOrOn = [new(Localization.T("Off"), "same"), new(Localization.T("On"), "swap")];

    private readonly StackPanel _modChoices;
    private readonly StackPanel _worlds;
    /// <summary>
    /// Tick state by mod name. Only the Checked and Unchecked handlers in Refresh write to it, and
    /// it is read back through Randomizer.Picked together with the installed list.
    /// </summary>
    private readonly Dictionary<string, bool> _ticks;
    private readonly Segmented _tabs;
    private readonly PageTab _play;
    private readonly PageTab _create;
    private readonly SettingRow _generateRow;
    private readonly TextBlock _status;
    private readonly TextBlock _playStatus;
    private readonly TextBlock _codeNote;
    /// <summary>
    /// Number of world cards drawn by the last Refresh; OnShown opens the Play tab only when this
    /// is above zero.
    /// </summary>
    private int _worldCount;
    /// <summary>
    /// Folder of the world Build has just made. Refresh clears it once it has scrolled that world's
    /// card into view and flashed it.
    /// </summary>
    private string? _made;
    private readonly WpfTextBox _codeBox;
    private readonly WpfTextBox _nameBox;
    private readonly WpfButton _generate;
    private readonly WpfButton _cancel;
    private readonly WpfButton _backToPasted;
    private readonly System.Windows.Controls.ProgressBar _bar;
    /// <summary>
    /// One entry per bound control: the control, an action that re-reads it from _o and redraws it,
    /// and an optional test of whether it may be edited. Sync walks these entries in the order they
    /// were added.
    /// </summary>
    private readonly List<(System.Windows.FrameworkElement Control, Action Set, Func<bool>? Editable)> _rows;
    /// <summary>
    /// The options being edited. Every change builds a new value with `with` and assigns it here,
    /// either directly or through Set.
    /// </summary>
    private Options _o;
    /// <summary>
    /// The last text that decoded as a valid code. Its options go to ToCode, and its Canonical text
    /// is what ShowCodeNote and OnShown compare _code against.
    /// </summary>
    private WorldCodeResult? _pasted;
    /// <summary>
    /// Code for _o as last built by Sync. It is null after unreadable text is typed into the box,
    /// and GenerateNow refuses to build while it is null.
    /// </summary>
    private string? _code;
    /// <summary>
    /// _syncing is true only inside Sync and makes Set, Changed and CodeTyped ignore what Sync
    /// itself causes. _busy is true only while Build runs.
    /// </summary>
    private bool _syncing, _busy;
    /// <summary>
    /// Results of the last CheckNocturne run, one per optional boss. ShowCodeNote adds a "skipped"
    /// sentence for each chosen boss whose flag is false.
    /// </summary>
    private bool _beast, _king, _moonTwo, _nocturne;
    /// <summary>
    /// Exists only while Build runs. The Stop button cancels it, and Build disposes and clears it
    /// in its finally block.
    /// </summary>
    private CancellationTokenSource? _stop;

    public RandomizerPage() : base(Localization.T("Randomizer"),
        Localization.T("A world of its own: enemies, bosses and items shuffled from a code that friends can make too."))
    {
        // A fresh seed on the standard options. The code box stays empty until Sync runs on
        // Loaded.
        _o = Standard(NewSeed());
        // _rows must exist before any Pick, Bool or EnemyList call below adds to it.
        _rows = [];
        _ticks = [];

        _tabs = new Segmented([new(Localization.T("Play world"), "play"), new(Localization.T("Create world"), "create")])
        {
            HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 260, Margin = new Thickness(0, 6, 0, 2),
        };
        // Index 0 is Play world. ShowTab re-selects the segment with notify false, so that call
        // does not raise this handler again.
        _tabs.Changed += index => ShowTab(index == 0);
        Body.Children.Add(_tabs);
        _play = new PageTab { Open = () => ShowTab(true) };
        // Create world starts collapsed; OnShown later picks the tab depending on whether any
        // world exists.
        _create = new PageTab { Open = () => ShowTab(false), Visibility = Visibility.Collapsed };
        Body.Children.Add(_play);
        Body.Children.Add(_create);

        Group(Localization.T("Worlds"), _play);
        _worlds = new StackPanel();
        _play.Children.Add(_worlds);
        _playStatus = Text("", "Muted");
        _play.Children.Add(_playStatus);

        Group(Localization.T("Mods to build on"), _create);
        _modChoices = new StackPanel { Margin = new Thickness(14, 8, 14, 8) };
        _create.Children.Add(_modChoices);

        Group(Localization.T("World"), _create);
        // CodeTyped sees every text change, including the ones Sync writes, and it returns early
        // for those because _syncing is still set.
        _codeBox = Box(Localization.T("Paste a world code"), 300, CodeTyped);
        // Puts every option back the way the pasted code had it.
        _backToPasted = SmallButton(Localization.T("Back to the pasted code"), SymbolRegular.ArrowUndo24, (_, _) =>
        {
            // The button shows only when the options have moved away from a pasted code (see
            // ShowCodeNote), so this guard covers a click made before anything was pasted.
            if (_pasted is null) return;
            // The boolean that FromCode also returns is dropped here. Sync then re-selects every
            // row and rebuilds the code from the restored options.
            _o = FromCode(_pasted).options;
            Sync();
        });
        Add(Card(SymbolRegular.GlobeDesk24, Localization.T("World code"),
            Localization.T("Friends who make the same code on the same mods get the same world"),
            Row(_codeBox, _backToPasted), out _codeNote), _create);
        // Refresh puts the default name in as the placeholder.
        _nameBox = Box("", 300, _ => { });
        Add(Card(SymbolRegular.Edit24, Localization.T("World name"), Localization.T("Only on this PC; empty gives the next free name"),
            _nameBox, out _), _create);

        // Whole-number options, offered as lists: a value a pasted code holds is always one of them.
        static Choice[] Numbers(IEnumerable<int> values, Func<int, string> label) =>
            [.. values.Select(n => new Choice(label(n), n.ToString(System.Globalization.CultureInfo.InvariantCulture)))];
        // Binds a drop-down row. Reads and writes both go through _o, a write passes through Set
        // so it is dropped while Sync runs, and Changed re-syncs the page afterwards. The same
        // getter goes to Bind so that Sync can re-select the row later.
        void Pick(Panel into, SymbolRegular icon, string title, string? hint, IReadOnlyList<Choice> choices,
            Func<Options, string> get, Func<Options, string, Options> set, Func<bool>? editable = null) =>
            Bind(ComboRow(icon, title, hint, choices, () => get(_o), v => Set(set(_o, v)), into, 280, Changed),
                () => get(_o), editable);
        // Tags are invariant-culture digits, so they parse back the same whatever the UI culture
        // is. A tag that is not a whole number makes int.Parse throw.
        static int Int(string v) => int.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
        static string Str(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Builds 21 choices from 0 % to 100 % in steps of 5; for example i = 20 gives 100. This
        // list is reused by the boss-enemy chance row further down.
        Choice[] percent = Numbers(Enumerable.Range(0, 21).Select(i => i * 5), n => Localization.F($"{n} %"));

        Panel enemies = Section(Localization.T("Enemies"), open: true);
        Pick(enemies, SymbolRegular.Person24, Localization.T("Enemies shuffled"), null, percent,
            o => Str(o.Chance), (o, v) => o with { Chance = Int(v) });
        Pick(enemies, SymbolRegular.Gauge24, Localization.T("Enemy strength"), null,
            [new(Localization.T("Scaled to where they stand"), "slot"), new(Localization.T("Their own"), "off")],
            o => o.Scaling, (o, v) => o with { Scaling = v });
        Pick(enemies, SymbolRegular.Trophy24, Localization.T("Echoes and drops"), null,
            [new(Localization.T("Of the enemy that stood there"), "slot"), new(Localization.T("Of the enemy that stands there now"), "replacement")],
            o => o.Rewards, (o, v) => o with { Rewards = v });
        // Builds 41 choices from 100 % to 300 % in steps of 5, where i = 40 gives 300. Only 100
        // gets the worded label instead of a percentage.
        Pick(enemies, SymbolRegular.ImageStack20, Localization.T("Enemy kinds per area"), null,
            Numbers(Enumerable.Range(0, 41).Select(i => 100 + i * 5), n => n == 100 ? Localization.T("As many as the game has") : Localization.F($"{n} %")),
            o => Str(o.Headroom), (o, v) => o with { Headroom = Int(v) });
        Bool(enemies, SymbolRegular.Flash24, Localization.T("Difficult enemies"), null, o => o.DifficultEnemies, (o, v) => o with { DifficultEnemies = v });
        Bool(enemies, SymbolRegular.LocationArrows24, Localization.T("Enemies away from home"), null, o => o.AwayFromHome, (o, v) => o with { AwayFromHome = v });
        Bool(enemies, SymbolRegular.ArrowMove24, Localization.T("More randomness"), null, o => o.FreePoses, (o, v) => o with { FreePoses = v });
        Bool(enemies, SymbolRegular.Cube24, Localization.T("Chalice dungeon enemies"), null, o => o.ChaliceEnemies, (o, v) => o with { ChaliceEnemies = v });
        Bool(enemies, SymbolRegular.Lightbulb24, Localization.T("No Winter Lanterns"), null, o => o.NoWinterLanterns, (o, v) => o with { NoWinterLanterns = v });
        // The three tags come from BellMaidenChoices by index 0, 1 and 2, and each label here is
        // paired with its tag by that same position.
        Pick(enemies, SymbolRegular.MusicNote24, Localization.T("Bell maidens"), null,
            [new(Localization.T("Off"), BellMaidenChoices[0]), new(Localization.T("Enemies"), BellMaidenChoices[1]),
                new(Localization.T("Difficult enemies"), BellMaidenChoices[2])],
            o => o.BellMaidens, (o, v) => o with { BellMaidens = v });
        // The two enemy lists are picked in a dialog; their buttons follow the options like the rows.
        void EnemyList(SymbolRegular icon, string title, string hint, Func<IReadOnlyList<int>> list, Action pick)
        {
            // The label is computed once here. The action registered two lines down recomputes it
            // on every Sync, so the button follows whatever list the dialog returns.
            WpfButton button = SmallButton(ExcludeSummary(list()), SymbolRegular.Edit24, (_, _) => pick());
            Add(Card(icon, title, hint, button, out _), enemies);
            // Registered with no editability test, so Sync disables this button only while a build
            // runs.
            _rows.Add((button, () => button.Content = ExcludeSummary(list()), null));
        }
        EnemyList(SymbolRegular.DismissBadge24, Localization.T("Enemies left out"), Localization.T("They never appear in this world"),
            () => _o.Exclude, PickExcluded);
        EnemyList(SymbolRegular.CheckmarkCircle24, Localization.T("Only these enemies"), Localization.T("None chosen: every enemy can appear"),
            () => _o.IncludeOnly ?? [], PickOnly);

        Panel bosses = Section(Localization.T("Bosses"), open: false);
        // Shared by the rows that only matter when bosses change places. Sync disables those rows
        // and Bind's action dims them while Bosses is off.
        Func<bool> swapped = () => _o.Bosses;
        Bool(bosses, SymbolRegular.Trophy24, Localization.T("Boss arenas"), Localization.T("Bosses change places"), o => o.Bosses, (o, v) => o with { Bosses = v });
        Subheading(bosses, Localization.T("Mixed fights"));
        Bool(bosses, SymbolRegular.Person24, Localization.T("Witch of Hemwick"), null, o => o.WitchMix, (o, v) => o with { WitchMix = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Person24, Localization.T("Shadows of Yharnam"), null, o => o.ShadowsMix, (o, v) => o with { ShadowsMix = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Person24, Localization.T("Celestial Emissary"), null, o => o.EmissaryMix, (o, v) => o with { EmissaryMix = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Person24, Localization.T("Living Failures"), null, o => o.FailuresMix, (o, v) => o with { FailuresMix = v }, editable: swapped);
        Subheading(bosses, Localization.T("In the boss swaps"));
        Bool(bosses, SymbolRegular.ArrowRepeatAll24, Localization.T("Second stage"), Localization.T("Gascoigne, Ludwig and the Orphan turn into another boss"),
            o => o.SecondStage, (o, v) => o with { SecondStage = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Trophy24, Localization.T("Coiled Host"), Localization.T("Needs Nocturne v2.0.0 or later among the ticked mods"),
            o => o.CoiledHost, (o, v) => o with { CoiledHost = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Trophy24, Localization.T("Scorched Beast"), Localization.T("Needs Nocturne v5.0.0 or later among the ticked mods"),
            o => o.ScorchedBeast, (o, v) => o with { ScorchedBeast = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Trophy24, Localization.T("Moon Presence phase two"), Localization.T("Needs Nocturne v6.1.0 or later among the ticked mods"),
            o => o.MoonPresenceTwo, (o, v) => o with { MoonPresenceTwo = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Trophy24, Localization.T("Cainhurst King"), Localization.T("Needs Nocturne v7.0.0 or later among the ticked mods"),
            o => o.CainhurstKing, (o, v) => o with { CainhurstKing = v }, editable: swapped);
        Bool(bosses, SymbolRegular.Cube24, Localization.T("Chalice bosses in the pool"), null, o => o.ChaliceBosses, (o, v) => o with { ChaliceBosses = v },
            editable: () => _o.Bosses || _o.BossesAsEnemies);
        Subheading(bosses, Localization.T("Chalice-strength"));
        Bool(bosses, SymbolRegular.Flash24, Localization.T("Rom"), null, o => o.HardRom, (o, v) => o with { HardRom = v });
        Bool(bosses, SymbolRegular.Flash24, Localization.T("Amygdala"), null, o => o.HardAmygdala, (o, v) => o with { HardAmygdala = v });
        Bool(bosses, SymbolRegular.Flash24, Localization.T("Ebrietas"), null, o => o.HardEbrietas, (o, v) => o with { HardEbrietas = v });
        Subheading(bosses, Localization.T("Bosses as enemies"));
        // Used by the four rows below, which are disabled and dimmed while BossesAsEnemies is off.
        Func<bool> asEnemies = () => _o.BossesAsEnemies;
        Bool(bosses, SymbolRegular.Person24, Localization.T("Bosses as enemies"), null, o => o.BossesAsEnemies, (o, v) => o with { BossesAsEnemies = v });
        Pick(bosses, SymbolRegular.Gauge24, Localization.T("Areas with one"), null, percent,
            o => Str(o.BossEnemyChance), (o, v) => o with { BossEnemyChance = Int(v) }, asEnemies);
        // At most 1 to 5 bosses per area.
        Pick(bosses, SymbolRegular.PinMultiple24, Localization.T("At most per area"), null, Numbers(Enumerable.Range(1, 5), Str),
            o => Str(o.BossEnemyMax), (o, v) => o with { BossEnemyMax = Int(v) }, asEnemies);
        Bool(bosses, SymbolRegular.ResizeLarge24, Localization.T("Huge bosses as enemies"), null, o => o.HugeBossesAsEnemies,
            (o, v) => o with { HugeBossesAsEnemies = v }, editable: asEnemies);
        // Only five multipliers are offered: 8, 10, 12, 14 and 16.
        Pick(bosses, SymbolRegular.Flash24, Localization.T("Boss HP as an enemy"), null, Numbers([8, 10, 12, 14, 16], n => Localization.F($"{n}x")),
            o => Str(o.BossEnemyHp), (o, v) => o with { BossEnemyHp = Int(v) }, asEnemies);

        Panel items = Section(Localization.T("Items"), open: false);
        Bool(items, SymbolRegular.Archive24, Localization.T("Treasure"), null, o => o.Treasure, (o, v) => o with { Treasure = v });
        // Treasure by type can be edited only while Treasure is on; its stored value is kept
        // either way.
        Bool(items, SymbolRegular.Archive24, Localization.T("Treasure by type"), null, o => o.TreasureByType, (o, v) => o with { TreasureByType = v },
            editable: () => _o.Treasure);
        Bool(items, SymbolRegular.Library24, Localization.T("Shops"), null, o => o.Shops, (o, v) => o with { Shops = v });
        Bool(items, SymbolRegular.Sparkle24, Localization.T("Drops"), null, o => o.Drops, (o, v) => o with { Drops = v });
        Bool(items, SymbolRegular.Cube24, Localization.T("Chalice materials"), null, o => o.ChaliceMaterials, (o, v) => o with { ChaliceMaterials = v });
        Bool(items, SymbolRegular.Sparkle24, Localization.T("Blood gems"), null, o => o.GemRoulette, (o, v) => o with { GemRoulette = v });
        Bool(items, SymbolRegular.WarningBadge20, Localization.T("Cursed blood gems too"), null, o => o.CursedGems, (o, v) => o with { CursedGems = v },
            editable: () => _o.GemRoulette);
        Bool(items, SymbolRegular.PersonAccounts24, Localization.T("Random summons"), null, o => o.ShadowsSummons, (o, v) => o with { ShadowsSummons = v });
        Bool(items, SymbolRegular.Person24, Localization.T("Starting armor"), null, o => o.StarterArmor, (o, v) => o with { StarterArmor = v });
        Bool(items, SymbolRegular.Wrench16, Localization.T("Starting weapons"), null, o => o.Starters, (o, v) => o with { Starters = v });
        // Offers 1 to 5 melee weapons and, on the next row, 1 to 3 firearms. Both rows can be
        // edited only while Starters is on.
        Pick(items, SymbolRegular.Wrench16, Localization.T("Melee weapons offered"), null, Numbers(Enumerable.Range(1, 5), Str),
            o => Str(o.StarterMelee), (o, v) => o with { StarterMelee = Int(v) }, () => _o.Starters);
        Pick(items, SymbolRegular.Wrench16, Localization.T("Firearms offered"), null, Numbers(Enumerable.Range(1, 3), Str),
            o => Str(o.StarterGuns), (o, v) => o with { StarterGuns = Int(v) }, () => _o.Starters);

        // GenerateNow reaches Build, which returns at once if a build is already running, so a
        // second click during a build does nothing.
        _generate = SmallButton(Localization.T("Make world"), SymbolRegular.Play24, async (_, _) => await GenerateNow(), ControlAppearance.Primary);
        // Cancelling only signals the token passed to Randomizer.Generate. Build catches
        // OperationCanceledException and shows the stopped message.
        _cancel = SmallButton(Localization.T("Stop"), SymbolRegular.Stop24, (_, _) => _stop?.Cancel());
        _cancel.Visibility = Visibility.Collapsed;
        // The generator reports its share done from 0 to 1.
        _bar = new System.Windows.Controls.ProgressBar
        {
            Maximum = 1, Height = 4, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        // out _status is the card's hint line, where Build writes its progress, the stopped
        // message and any error.
        _generateRow = Card(SymbolRegular.Play24, Localization.T("Make this world"),
            Localization.T("On the ticked mods; it goes into use at once, with saves of its own"),
            new StackPanel { Children = { Row(_cancel, _generate), _bar } }, out _status);
        // This must be added to the Create tab before Build can scroll it into view.
        Add(_generateRow, _create);

        // The code box first shows a code once the page is up; OnShown may have drawn a new seed by then.
        Loaded += (_, _) => Sync();
    }

    /// <summary>
    /// Calls base.OnShown first, then settles the seed, the lists and the tab before the page is
    /// seen.
    /// </summary>
    public override void OnShown()
    {
        base.OnShown();
        // Draws a new seed unless a build is running or the current code is still the pasted one.
        // For example, pasting a code and coming back without changes keeps its seed, while
        // changing one option and coming back replaces the seed.
        if (!_busy && (_pasted is null || _code != _pasted.Canonical))
        {
            _o = _o with { Seed = NewSeed() };
            // Before the page has loaded, the Loaded handler runs Sync instead.
            if (IsLoaded) Sync();
        }

        // Refresh runs even during a build so the world list stays current. The return that
        // follows leaves a running build on the Create tab.
        Refresh();
        if (_busy) return;
        SetHint(_playStatus, null);
        // Lands on Play world when at least one world card was drawn, otherwise on Create world.
        ShowTab(_worldCount > 0);
    }

    /// <summary>True for the Play world tab, false for Create world.</summary>
    private void ShowTab(bool play)
    {
        // notify false keeps _tabs.Changed from calling back into this method.
        _tabs.Select(play ? 0 : 1, notify: false);
        _play.Visibility = play ? Visibility.Visible : Visibility.Collapsed;
        _create.Visibility = play ? Visibility.Collapsed : Visibility.Visible;
        // Each tab switch starts at the top of the page.
        Scroller.ScrollToTop();
    }

    /// <summary>A collapsible group on the Create world tab, open or closed to begin with.</summary>
    private Panel Section(string title, bool open)
    {
        // Advanced returns the inner panel, and the open state lives on its parent. If that parent
        // is not an AdvancedSection, the request to open is dropped.
        Panel panel = Advanced(title, _create);
        if (open && panel.Parent is AdvancedSection section) section.IsOpen = true;
        return panel;
    }

    /// <summary>A small header above one area of the world's settings.</summary>
    private static void Subheading(Panel into, string title)
    {
        TextBlock text = Text(title, "CaptionTextBlockStyle");
        text.Margin = new Thickness(14, 16, 14, 6);
        // A resource reference rather than a fixed brush, so the colour follows theme changes.
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
        into.Children.Add(text);
    }

    /// <summary>A titled off/on row bound to one option.</summary>
    private void Bool(Panel into, SymbolRegular icon, string title, string hint,
        Func<Options, bool> get, Func<Options, bool, Options> set, IReadOnlyList<Choice>? choices = null, Func<bool>? editable = null)
    {
        // Both read paths turn the bool into "same" or "swap". A custom choices list must
        // therefore use those tags, because any other tag a row writes is stored as false.
        Bind(ComboRow(icon, title, hint, choices ?? OffOrOn, () => get(_o) ? "swap" : "same",
            v => Set(set(_o, v == "swap")), into, 280, Changed), () => get(_o) ? "swap" : "same", editable);
    }

    /// <summary>A box that shows a placeholder until you type, and reports every change.</summary>
    private static WpfTextBox Box(string placeholder, double width, Action<string> changed)
    {
        WpfTextBox box = new()
        {
            PlaceholderText = placeholder,
            PlaceholderEnabled = true,
            Width = width,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Passes the whole text on every change, whether the user typed it or code set it.
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// <summary>Keeps a row in step with the options outside this page: see <see cref="Sync"/>.</summary>
    private void Bind(System.Windows.FrameworkElement control, Func<string> get, Func<bool>? editable = null)
    {
        // Only these two control kinds can be re-selected by the action registered below. Anything
        // else throws as soon as the row is bound.
        if (control is not (ComboBox or ChoiceSwitch)) throw new ArgumentException("a drop-down or switch row", nameof(control));

        // Walks up the parent chain to the enclosing SettingRow, so every bound control must sit
        // somewhere inside one.
        System.Windows.FrameworkElement? up = control.Parent as System.Windows.FrameworkElement;
        while (up is not null and not SettingRow) up = up.Parent as System.Windows.FrameworkElement;
        SettingRow row = (SettingRow)up!;

        // A row right under a hint loses its own border line.
        if (row.Parent is Panel panel)
        {
            // The border is dropped only when the row directly follows a TextBlock in the same
            // panel, such as one added by Subheading.
            int at = panel.Children.IndexOf(row);
            if (at > 0 && panel.Children[at - 1] is TextBlock) row.BorderThickness = new Thickness(0);
        }

        // The action re-selects the control from the current getter value, so every Sync redraws
        // the row from _o instead of from the control's own state.
        _rows.Add((control, () =>
        {
            if (control is ChoiceSwitch switcher)
                switcher.Select(Choices.IndexOf(switcher.Choices, get()), false);
            else if (control is ComboBox box)
                box.SelectedIndex = box.Items.Cast<ComboBoxItem>().ToList().FindIndex(item => item.Tag as string == get());
            // Dims the row to 0.8 while a build runs or while its editability test returns false.
            // A row with no test is dimmed only during a build.
            row.Opacity = _busy || editable?.Invoke() == false ? 0.8 : 1;
        }, editable));
    }

    /// <summary>Takes new options from anywhere but the page itself being typed into (see <see cref="Sync"/>).</summary>
    private void Set(Options options)
    {
        // While Sync re-selects rows, a write coming back through a row callback is dropped, so _o
        // is never replaced by a value read from a half-updated control.
        if (!_syncing) _o = options;
    }

    private void Changed()
    {
        // A change raised while Sync is running must not start a nested Sync.
        if (_syncing) return;
        Sync();
    }

    /// <summary>Chooses which enemies are barred from the world, by tapping their faces.</summary>
    private void PickExcluded()
    {
        // The dialog opens on the current list and is owned by this page's window. Anything but a
        // true result leaves _o as it was.
        EnemyPickerDialog dialog = new(_o.Exclude) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        _o = _o with { Exclude = dialog.Result };
        Sync();
    }

    /// <summary>Chooses which enemies may turn up at all, by tapping their faces; none chosen leaves them all allowed.</summary>
    private void PickOnly()
    {
        // Opens on an empty list when IncludeOnly is null, and passes the only flag for this
        // second list.
        EnemyPickerDialog dialog = new(_o.IncludeOnly ?? [], only: true) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // The dialog's result replaces the whole list. An empty result is labelled "None" again on
        // the next Sync.
        _o = _o with { IncludeOnly = dialog.Result };
        Sync();
    }

    /// <summary>What a button that has just opened the picker should say.</summary>
    private static string ExcludeSummary(IReadOnlyList<int> models) => models.Count switch
    {
        0 => Localization.T("None"),
        1 => EnemyCatalog.All.FirstOrDefault(e => e.Model == models[0])?.Name ?? "c" + models[0].ToString("0000"),
        _ => Localization.F($"{models.Count} enemies")
    };

    /// <summary>
    /// Reads every row back from the options and fills in the code, so a world pasted whole and
    /// a world picked on these switches end at the same place.
    /// </summary>
    private void Sync()
    {
        // Set for the whole pass so that the control changes below do not feed back into Set,
        // Changed or CodeTyped. The finally block clears it even if a row action throws.
        _syncing = true;
        try
        {
            foreach ((System.Windows.FrameworkElement Control, Action Set, Func<bool>? Editable) row in _rows)
            {
                // Each row re-reads _o, in the order in which the rows were bound in the
                // constructor.
                row.Set();
                // Disabled during a build or when the row's test says no. A row without a test
                // stays enabled otherwise.
                row.Control.IsEnabled = !_busy && (row.Editable?.Invoke() ?? true);
            }

            // Rebuilds _code from _o, passing the pasted options when a code has been pasted. A
            // null result empties the box on the next line.
            _code = Randomizer.ToCode(_o, _pasted?.Options);
            // Setting Text raises TextChanged, which reaches CodeTyped and is ignored there
            // because _syncing is still true.
            _codeBox.Text = _code ?? "";
            // The code box and the revert button are locked while a build runs.
            _codeBox.IsEnabled = _backToPasted.IsEnabled = !_busy;
        }
        finally { _syncing = false; }
        // Runs after _syncing is cleared, so the note always describes the code just written.
        ShowCodeNote();
    }

    /// <summary>
    /// A world code box of its own: an empty box sits well, pasting one loads its settings out
    /// of it, and anything else (a keyboard slip) says so instead of reverting under the cursor.
    /// </summary>
    private void CodeTyped(string text)
    {
        // Ignores the text that Sync writes into the box.
        if (_syncing) return;
        WorldCodeResult result = WorldCode.Decode(text);
        // Text that does not decode leaves both _o and the box untouched, so a half-typed code
        // stays as it was typed.
        if (result.Kind != WorldCodeKind.Ok)
        {
            // With no code, GenerateNow refuses to build until a valid code is pasted or an option
            // changes, because Sync then rebuilds the code.
            _code = null;
            ShowCodeNote(string.IsNullOrWhiteSpace(text) ? Localization.T("Paste a code, or change any option to get one.")
                : result.Kind == WorldCodeKind.Newer ? Randomizer.ExitText(3) : Localization.T("Not a world code yet. Codes look like R2-0W000-44JM2-00MP5."));
            return;
        }

        // A valid code becomes the reference point for Back to the pasted code and replaces every
        // option. Sync then writes the code rebuilt from those options back into the box.
        _pasted = result;
        _o = Randomizer.FromCode(result).options;
        Sync();
    }

    /// <summary>
    /// What to say under the code box: a problem if there is one, otherwise what the code
    /// changes, which boss options the ticked mods cannot carry, and whether it has moved away
    /// from the code that was pasted.
    /// </summary>
    private void ShowCodeNote(string? problem = null)
    {
        // Counts as changed only with no problem, a current code, a pasted code, and the two
        // differing as strings. Any problem message hides the revert button.
        bool changed = problem is null && _code is not null && _pasted?.Canonical is { } paste && _code != paste;
        _backToPasted.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        // With no problem but no code either, the note falls back to the paste prompt.
        if (problem is not null || _code is null)
        {
            SetHint(_codeNote, problem ?? Localization.T("Paste a code, or change any option to get one."));
            return;
        }

        (Options options, bool pastedWorld) = Randomizer.FromCode(WorldCode.Decode(_code));
        // The summary comes from _code decoded again, so it describes what the code itself
        // carries.
        string text = Randomizer.Summary(options, pastedWorld);
        // Each optional boss line is added only when boss swaps are on, the option is chosen, and
        // the last CheckNocturne run found no support among the ticked mods. The option itself
        // stays in the code.
        if (options.Bosses && options.CoiledHost && !_nocturne)
            text += " " + Localization.T("The Coiled Host option is skipped: no Nocturne v2.0.0 or later among the ticked mods.");
        if (options.Bosses && options.ScorchedBeast && !_beast)
            text += " " + Localization.T("The Scorched Beast option is skipped: no Nocturne v5.0.0 or later among the ticked mods.");
        if (options.Bosses && options.MoonPresenceTwo && !_moonTwo)
            text += " " + Localization.T("The Moon Presence phase two option is skipped: no Nocturne v6.1.0 or later among the ticked mods.");
        if (options.Bosses && options.CainhurstKing && !_king)
            text += " " + Localization.T("The Cainhurst King option is skipped: no Nocturne v7.0.0 or later among the ticked mods.");
        // The moved-away warning goes in front of the summary and quotes the pasted code's
        // canonical text.
        if (changed)
            text = Localization.F($"Changed from the code you pasted ({_pasted!.Canonical}): this is not that world any more.") + " " + text;
        SetHint(_codeNote, text);
    }

    /// <summary>A different world every launch, until the player says which one: four bytes off a crypto RNG.</summary>
    private static ulong NewSeed() => BitConverter.ToUInt64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)) & 0xFFFFFFFF;

    /// <summary>The mods built for the game, as the mod manager sees them.</summary>
    private List<Mods.Entry> Installed() => Mods.Load(GameEnvironment.ModsDir(S));

    /// <summary>The mods ticked under Create world, in the order the manager works.</summary>
    private List<string> PickedMods() => Randomizer.Picked(Installed(), _ticks);

    /// <summary>
    /// Worked out again on every use from the current profile, so a profile switch is seen by the
    /// next call.
    /// </summary>
    private string ProfileFolder => PlayerProfiles.Folder(S, PlayerProfiles.Current(S));

    /// <summary>
    /// Rebuilds both tabs from disk: the mod check boxes, the optional boss checks, and one card
    /// per world folder. It runs after every change to the mods folder or to the world in use.
    /// </summary>
    private void Refresh()
    {
        // The default name is used as the placeholder, so an empty box shows the name a new world
        // would get.
        _nameBox.PlaceholderText = WorldSaves.DefaultName(ProfileFolder);

        // A world's own folder is not a mod the player ticks.
        List<Mods.Entry> installed = Installed();
        // The boxes are rebuilt from scratch, but _ticks outlives the rebuild, so earlier ticks
        // carry over.
        _modChoices.Children.Clear();
        // Each box starts ticked when Picked includes it. Picked is asked once here with the same
        // installed list the loop uses.
        List<string> picked = Randomizer.Picked(installed, _ticks);
        // World folders are left out here and listed on the Play tab below instead.
        foreach (Mods.Entry entry in installed.Where(m => !Randomizer.IsWorld(m.Name)))
        {
            CheckBox check = new()
            {
                Content = entry.Name,
                IsChecked = picked.Contains(entry.Name),
                Margin = new Thickness(0, 2, 0, 2)
            };
            string name = entry.Name;
            // The handlers are attached after the initializer has set IsChecked, so building a box
            // does not fire them. Each real tick records the choice and reruns CheckNocturne.
            check.Checked += (_, _) => { _ticks[name] = true; CheckNocturne(); };
            check.Unchecked += (_, _) => { _ticks[name] = false; CheckNocturne(); };
            _modChoices.Children.Add(check);
        }

        // Empty when nothing but world folders, or nothing at all, is installed.
        if (_modChoices.Children.Count == 0)
            _modChoices.Children.Add(Empty(Localization.T("No other mods installed: the world is built on the game alone.")));
        // Runs on every Refresh, but it only re-syncs when its results differ from the stored
        // ones.
        CheckNocturne();

        _worlds.Children.Clear();
        _worldCount = 0;
        // Compared with == against each loaded world to mark the one in use.
        Randomizer.World? inUse = Randomizer.Active(S);
        foreach (Mods.Entry entry in installed)
        {
            // Every installed entry is tried as a world, and a null result means it is not one.
            Randomizer.World? world = Randomizer.Load(GameEnvironment.ModsDir(S), entry.Name);
            if (world is null) continue;

            SettingRow card = WorldCard(world, world == inUse, picked);
            _worlds.Children.Add(card);
            _worldCount++;
            // Only the world just built, and only while Play is showing, gets scrolled to and
            // flashed. Clearing _made stops later refreshes from doing it again.
            if (world.Folder == _made && _play.Visibility == Visibility.Visible)
            {
                _made = null;
                // Deferred to Loaded priority so that the new card is laid out before it is
                // brought into view.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    card.BringIntoView();
                    card.Flash();
                });
            }
        }

        // Shown when no installed entry loaded as a world.
        if (_worldCount == 0)
            _worlds.Children.Add(Empty(Localization.T("No worlds yet. Make one under Create world.")));
    }

    /// <summary>
    /// Checks, off the UI thread, which of the optional bosses the mods ticked under Create world
    /// can carry, and refreshes the rows when that has changed and the ticks have not moved on.
    /// </summary>
    private async void CheckNocturne()
    {
        // The mods folder and the ticks are read on the UI thread before the work moves off it.
        string dir = GameEnvironment.ModsDir(S);
        List<string> picked = PickedMods();
        bool beast, king, moonTwo, nocturne;
        try
        {
            (nocturne, beast, moonTwo, king) = await System.Threading.Tasks.Task.Run(() =>
                (Randomizer.HasCoiledHost(dir, picked), Randomizer.HasScorchedBeast(dir, picked), Randomizer.HasMoonPresenceTwo(dir, picked), Randomizer.HasCainhurstKing(dir, picked)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure counts as no support for all four bosses.
            nocturne = beast = moonTwo = king = false;
        }
        // `&&` binds tighter than `||`, so this returns when all four results match the stored
        // ones, or when the ticks changed while the checks ran. In that second case, the later run
        // started by the tick change decides.
        if (nocturne == _nocturne && beast == _beast && moonTwo == _moonTwo && king == _king || !picked.SequenceEqual(PickedMods())) return;
        _nocturne = nocturne;
        _beast = beast;
        _moonTwo = moonTwo;
        _king = king;
        // Sync redraws the rows and the code note with the new flags.
        Sync();
    }

    private static TextBlock Empty(string text)
    {
        TextBlock t = Text(text, "Muted");
        // Inset to match the rows' own margins.
        t.Margin = new Thickness(14, 12, 14, 12);
        return t;
    }

    /// <summary>
    /// Builds one Play-tab card for a world. It sets the title, settings and base-mod details,
    /// warnings and badges, and buttons to use, copy, spoil, remake, rename and delete it.
    /// </summary>
    private SettingRow WorldCard(Randomizer.World world, bool inUse, List<string> picked)
    {
        // The folder name is what Load and Delete act on.
        string name = world.Folder;
        string dir = Path.Combine(GameEnvironment.ModsDir(S), name);

        // What it was built on, read off its files. Null means it predates the record.
        List<string>? builtOn = Randomizer.BuiltOn(dir);

        // It is stale when the ticked mods are not the ones it was made on.
        bool stale = builtOn is not null && !builtOn.SequenceEqual(picked);
        (bool stamped, string? label) = builtOn is null ? (false, null) : Randomizer.BaseLabel(GameEnvironment.ModsDir(S), builtOn);

        // Mods whose key in the label starts with "m:" are named with that key, so friends
        // know which files they need.
        string[] keys = (label ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries);
        // Keys pair with builtOn by position, so names are listed only when the label holds
        // exactly one key per mod. For example, builtOn [A, B] with the label "x+m:y" lists "B
        // (m:y)".
        List<string> lacking = builtOn is not null && keys.Length == builtOn.Count
            ? builtOn.Select((n, i) => (Name: n, Key: keys[i])).Where(x => x.Key.StartsWith("m:", StringComparison.Ordinal)).Select(x => x.Name + " (" + x.Key + ")").ToList()
            : [];

        // A code that reads says what its options change; an unreadable one is left out.
        WorldCodeResult decoded = WorldCode.Decode(world.Code);
        string settings = "";
        // An unreadable code leaves settings empty and the details start at the base-mod text.
        if (decoded.Kind == WorldCodeKind.Ok)
        {
            (Options options, bool pastedWorld) = Randomizer.FromCode(decoded);
            settings = Randomizer.Summary(options, pastedWorld) + " ";
        }
        string details = settings + Randomizer.BuiltOnText(builtOn)
            + (lacking.Count > 0 ? " " + Localization.F($"Friends who join it from the Join list need the same files of: {string.Join(", ", lacking)} (any folder name).") : "");
        string warning = (builtOn is not null && !stamped ? Localization.T("Friends can't join it from the Join list: one of the mods it is built on is missing, can't be read or has the same files as another.") + " " : "")
            + (stale ? Localization.T("The mods ticked under Create world are not the ones this world was made on: make it again on them, with a new character.") : "");
        // Trim removes the trailing space when only the first warning applies, and leaves an empty
        // string when neither applies.
        warning = warning.Trim();

        // The world in use gets Stop using in place of Load.
        Panel buttons = Row(inUse
            ? SmallButton(Localization.T("Stop using"), SymbolRegular.Stop24, (_, _) => StopUsing(), ControlAppearance.Secondary)
            : SmallButton(Localization.T("Load"), SymbolRegular.Play24, (_, _) => Load(name), ControlAppearance.Secondary), CopyButton(world.Code), SpoilerButton(world, dir));
        // Make again appears only on a stale world.
        if (stale) buttons.Children.Add(SmallButton(Localization.T("Make again"), SymbolRegular.ArrowRepeatAll24, async (_, _) => await Regenerate(world)));
        buttons.Children.Add(SmallButton(Localization.T("Rename"), SymbolRegular.Edit24, (_, _) => Rename(world)));
        WpfButton delete = SmallButton(Localization.T("Delete"), SymbolRegular.Delete24, (_, _) => Delete(world));
        // A wider left margin sets Delete apart from the other buttons.
        delete.Margin = new Thickness(16, delete.Margin.Top, delete.Margin.Right, delete.Margin.Bottom);
        buttons.Children.Add(delete);
        // During a build every button is disabled. Build's finally block calls Refresh, which
        // draws the cards again with the buttons enabled.
        foreach (UIElement button in buttons.Children.OfType<UIElement>()) button.IsEnabled = !_busy;

        WorldSaves.Entry? named = WorldSaves.Find(ProfileFolder, world.Code, world.Hash);
        // A world with a local name shows that name as its title, so the code moves into the
        // details.
        if (named is not null) details = Localization.F($"Code {world.Code}.") + " " + details;

        SettingRow card = Card(SymbolRegular.GlobeDesk24, named?.Name ?? world.Code, null, buttons, out TextBlock info);
        SetHint(info, details.Trim());
        SetHint(card.Warning, warning);
        // The badges sit on the title line in this order: in use, other mods now, friends can't
        // join.
        if (inUse) card.TitleLine.Children.Add(Badge(Localization.T("In use"), warning: false));
        if (stale) card.TitleLine.Children.Add(Badge(Localization.T("Other mods now"), warning: true));
        if (builtOn is not null && !stamped) card.TitleLine.Children.Add(Badge(Localization.T("Friends can't join"), warning: true));
        return card;
    }

    /// <summary>
    /// Button that copies the code and shows "Code copied" for two seconds afterwards.
    /// </summary>
    private WpfButton CopyButton(string code)
    {
        // Declared first so the timer handler and the click handler can capture it. Both run only
        // after it has been assigned.
        WpfButton? button = null;
        System.Windows.Threading.DispatcherTimer reset = new() { Interval = TimeSpan.FromSeconds(2) };
        reset.Tick += (_, _) =>
        {
            reset.Stop();
            button!.Content = Localization.T("Copy code");
        };
        button = SmallButton(Localization.T("Copy code"), SymbolRegular.Copy24, (_, _) =>
        {
            // A failed clipboard write leaves the label unchanged and reports on the Play tab.
            if (!ClipboardText.Set(code)) { SetHint(_playStatus, Localization.T("Could not copy: another program is using the clipboard. Try again.")); return; }
            button.Content = Localization.T("Code copied");
            // Restarting the timer means a second copy within two seconds extends the message
            // instead of being cut short by the first tick.
            reset.Stop();
            reset.Start();
        });
        return button;
    }

    /// <summary>
    /// Opens a world's spoiler sheet as a window of its own. The first press only arms the
    /// button for a few seconds, so a stray click spoils nothing.
    /// </summary>
    private WpfButton SpoilerButton(Randomizer.World world, string folder)
    {
        WpfButton? button = null;
        // armed and the timer belong to this one button and are captured by both of its handlers.
        bool armed = false;
        System.Windows.Threading.DispatcherTimer reset = new() { Interval = TimeSpan.FromSeconds(4) };
        reset.Tick += (_, _) =>
        {
            reset.Stop();
            armed = false;
            button!.Content = Localization.T("Spoiler");
        };
        button = SmallButton(Localization.T("Spoiler"), SymbolRegular.FoldersOpen24, (_, _) =>
        {
            // The first press only arms the button and starts a four-second timer, whose tick
            // disarms it again.
            if (!armed)
            {
                armed = true;
                button!.Content = Localization.T("Press again to show");
                reset.Start();
                return;
            }
            // A second press within those four seconds disarms at once and restores the label
            // before anything opens.
            reset.Stop();
            armed = false;
            button!.Content = Localization.T("Spoiler");

            // A null result means the folder has no readable spoiler data, so the fallback below
            // offers to open the folder.
            WorldSpoiler? spoiler = WorldSpoiler.Read(folder);
            if (spoiler is not null) { new SpoilerWindow(world.Code, spoiler).Show(); return; }

            // A world made before spoilers could be shown: offer to open its folder instead.
            if (Prompt.Confirm(Localization.T("Spoiler"),
                Localization.T("This world was made before the launcher could show spoilers. Open its folder to read randomizer_spoiler.json?"), Localization.T("Open folder")))
                Paths.OpenFolder(folder);
        });
        return button;
    }

    /// <summary>Puts the world in use and, if that worked, goes to the host page.</summary>
    private void Load(string name)
    {
        // ChangeMode returns false when it refused to act, and then the page stays where it is.
        // MainWindow.Instance may be null.
        if (!ChangeMode(() => Randomizer.Use(S, name))) return;
        MainWindow.Instance?.ShowHost();
    }

    private void StopUsing()
    {
        // The result is not needed here, because ChangeMode has already shown its message when it
        // refused.
        ChangeMode(() => Randomizer.StopUsing(S));
    }

    /// <summary>
    /// Takes the world in or out of use, not while the game is running, and applies the mods
    /// that go with it. Returns whether anything changed.
    /// </summary>
    private bool ChangeMode(System.Action change)
    {
        // While Ws.Game.Running is true, nothing is changed and the Play tab says why.
        if (Ws.Game.Running)
        {
            SetHint(_playStatus, Localization.T("Close the game to change the game mode."));
            return false;
        }

        // The order matters: change the world in use, apply the mods that go with it, call
        // Ws.SaveSoon, then Refresh so the In use badge moves.
        change();
        CuratedMods.Apply(S, GameEnvironment.ModsDir(S));
        Ws.SaveSoon();
        Refresh();
        return true;
    }

    private void Rename(Randomizer.World world)
    {
        // The current local name, or an empty string, is the starting text in the prompt, and the
        // next default name is offered alongside it.
        string old = WorldSaves.Find(ProfileFolder, world.Code, world.Hash)?.Name ?? "";
        string[]? answer = Prompt.Ask(Localization.T("Rename world"),
            Localization.T("Only on this PC: the name is never shared, and the world and its saves stay as they are."),
            new Prompt.Field(Localization.T("World name"), old, WorldSaves.DefaultName(ProfileFolder)));
        // A null answer means the prompt was cancelled.
        if (answer is null) return;

        // ValidName returns null together with a problem text for names it rejects.
        string? checkedName = WorldSaves.ValidName(answer[0], out string? problem);
        if (checkedName is null)
        {
            SetHint(_playStatus, problem);
            return;
        }

        // folderApplicable is false while the game runs. A write error is shown on the Play tab,
        // and Refresh runs either way.
        try { WorldSaves.SetName(ProfileFolder, world, checkedName, GameEnvironment.ModsDir(S), folderApplicable: !Ws.Game.Running); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetHint(_playStatus, Localization.F($"The name could not be saved: {ex.Message}"));
        }
        Refresh();
    }

    private void Delete(Randomizer.World world)
    {
        // Deleting is refused while Ws.Game.Running is true.
        if (Ws.Game.Running)
        {
            SetHint(_playStatus, Localization.T("Close the game to delete a world."));
            return;
        }

        // The prompt uses the world's local name, or its code when it has none.
        string named = WorldSaves.Find(ProfileFolder, world.Code, world.Hash)?.Name ?? world.Code;
        if (!Prompt.Confirm(Localization.T("Delete world"),
            Localization.F($"Delete {named} and its characters? The world and its saves in every profile on this PC are deleted for good. Making the same code again makes the world again, with no characters."), Localization.T("Delete"))) return;

        try
        {
            // The world folder is deleted first. If that throws, no profile's saves are deleted,
            // but the in-use check below still runs.
            Directory.Delete(Path.Combine(GameEnvironment.ModsDir(S), world.Folder), recursive: true);
            // Saves are deleted in every profile, not only the current one.
            foreach (string profile in PlayerProfiles.All(S)) WorldSaves.Delete(PlayerProfiles.Folder(S, profile), world);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetHint(_playStatus, Localization.F($"The world could not be deleted completely: {ex.Message}"));
        }

        // If the deleted world was the one in use, the world is taken out of use and the mods are
        // applied again. This happens even when the deletion stopped partway.
        if (CuratedMods.Mode(S) == "world" && S.Str("world_folder") == world.Folder)
        {
            Randomizer.StopUsing(S);
            CuratedMods.Apply(S, GameEnvironment.ModsDir(S));
            Ws.SaveSoon();
        }

        Refresh();
    }

    /// <summary>Makes the code as it stands, on the mods ticked under Create world.</summary>
    private async Task GenerateNow()
    {
        string? worldName = null;
        // A blank box passes no name, so NameBuilt falls back to a default after the build.
        if (_nameBox.Text.Trim().Length > 0)
        {
            // The name is checked before building, so a rejected name fails at once with its
            // problem shown on the Create tab.
            worldName = WorldSaves.ValidName(_nameBox.Text, out string? problem);
            if (worldName is null) { SetHint(_status, problem); return; }
        }

        // _code is null after unreadable text was typed, and nothing is built until the code is
        // whole again.
        if (_code is null) { SetHint(_status, Localization.T("There is no code to make: paste a whole code.")); return; }
        // The ticked mods are read now, before the build starts. The done message is shown only if
        // the world actually went into use.
        await Build(_code, PickedMods(), name => Localization.F($"Made {name}. It is on, and has its own saves."), worldName);
    }

    /// <summary>Makes a world's code again on the mods ticked now, as a new, separate world.</summary>
    private async Task Regenerate(Randomizer.World world)
    {
        // The old world is left in place; only a new one is made.
        if (!Prompt.Confirm(Localization.T("Make again"), Localization.F($"Make {world.Code} again on the mods ticked under Create world? It becomes a new world with its own characters; the old one stays until you delete it."), Localization.T("Make again")))
            return;

        // No name is passed, so NameBuilt gives a default name only when the world has no name or
        // saves of its own yet.
        await Build(world.Code, PickedMods(), name => Localization.F($"Made {name} on your current mods. It is on, and has its own saves."));
    }

    /// <summary>
    /// Gives a newly made world its name: the one typed in, or else a default one, unless it
    /// already has a name or saves of its own.
    /// </summary>
    private void NameBuilt(string folder, string? worldName)
    {
        // A folder that does not load as a world gets no name.
        Randomizer.World? built = Randomizer.Load(GameEnvironment.ModsDir(S), folder);
        if (built is null) return;
        try
        {
            // A typed name always applies. Otherwise a default is set only when the world has
            // neither a saved name nor a legacy save folder, so making an existing code again
            // keeps its old name and saves.
            if (worldName is not null) WorldSaves.SetName(ProfileFolder, built, worldName, GameEnvironment.ModsDir(S), folderApplicable: !Ws.Game.Running);
            else if (WorldSaves.Find(ProfileFolder, built.Code, built.Hash) is null && !Directory.Exists(WorldSaves.LegacyFolder(ProfileFolder, built)))
                WorldSaves.SetName(ProfileFolder, built, WorldSaves.DefaultName(ProfileFolder), GameEnvironment.ModsDir(S), folderApplicable: true);
            // The box is cleared only after the naming step succeeds. Errors are swallowed,
            // leaving the world without a new name and the text still in the box.
            _nameBox.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Builds a world off the UI thread, with its own Stop button while it runs.</summary>
    private async Task Build(string code, List<string> mods, Func<string, string> done, string? worldName = null)
    {
        // A call made during a build returns at once, so builds from this page never overlap.
        if (_busy) return;
        // _busy is set before Sync and Refresh below, so both lock the rows and the world buttons.
        _busy = true;
        _stop = new CancellationTokenSource();
        _generate.IsEnabled = false;
        _cancel.Visibility = Visibility.Visible;
        _bar.Value = 0;
        _bar.Visibility = Visibility.Visible;
        SetHint(_status, Localization.T("Starting the generator…"));
        SetHint(_playStatus, null);
        Sync();
        Refresh();
        // Switches to Create world and, after layout, scrolls the generate row into view so its
        // progress can be seen.
        ShowTab(false);
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => _generateRow.BringIntoView());
        try
        {
            // Generate gets the code, the mod list captured by the caller, a progress callback and
            // the token, and it returns the new world's folder.
            string made = await Randomizer.Generate(S, code, mods,
                (fraction, step) =>
                {
                    // The bar runs from 0 to 1. The percentage is truncated by the int cast, so a
                    // fraction of 0.4237 shows as "42 %" after the step text.
                    _bar.Value = fraction;
                    SetHint(_status, $"{step} {(int)(fraction * 100)} %");
                }, _stop.Token);

            // The new world goes into use straight away, with its mods applied, unless the game is running.
            bool used = ChangeMode(() => Randomizer.Use(S, made));

            // Naming runs whether or not the world went into use; ChangeMode refuses only when the
            // game is running.
            NameBuilt(made, worldName);
            SetHint(_status, null);
            if (used) SetHint(_playStatus, done(made));
            // Because the Play tab is shown next, the Refresh in the finally block finds this
            // folder and flashes its card.
            _made = made;
            ShowTab(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported on the Create tab, and the finally block still resets the
            // page.
            SetHint(_status, Localization.T("Stopped. No world was written."));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            // Only these exception kinds are shown as a message. Any other kind passes out of the
            // awaiting click handler.
            SetHint(_status, ex.Message);
        }
        finally
        {
            // _busy is cleared before Sync and Refresh so that they enable the rows and world
            // buttons again. _stop is nulled so that the Stop button's `?.Cancel()` does nothing
            // afterwards.
            _busy = false;
            _stop.Dispose();
            _stop = null;
            _generate.IsEnabled = true;
            _cancel.Visibility = Visibility.Collapsed;
            _bar.Visibility = Visibility.Collapsed;
            Sync();
            Refresh();
        }
    }
}
