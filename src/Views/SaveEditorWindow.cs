/*
 * Builds a WPF save editor window entirely in code. A left column picks the save type (single
 * player, party or randomized world) and a character slot, and a right column shows four tab
 * pages: character fields, the inventory list, progress flags with the moon phase, and backups.
 * Every read or write goes through an ISaveEditorSource as a named command with the save kind,
 * slot, edit object and backup name, and the reply is parsed with Core.SaveEditor.Parse. Refresh
 * lists slots and backups and then calls OpenSlot, which loads one snapshot into the editors. Each
 * edit calls UpdateState, which rebuilds the change list, dirty flag and button states, and Apply
 * sends all edits as one object tagged with the snapshot revision. Async handlers run through
 * Guard, which allows one action at a time, and the _loading flag mutes handlers while the code
 * changes selections itself.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

using Core = BloodborneLauncher.Core;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

public sealed class SaveEditorWindow : Window
{
    /// <summary>
    /// Every save read and write goes through this source. The settings constructor supplies a
    /// LocalSource, and it is disposed when the window closes if it is IDisposable.
    /// </summary>
    readonly ISaveEditorSource _source;
    readonly Grid _body = new() { Margin = new Thickness(24) };
    readonly ListBox _slots = new();
    /// <summary>
    /// Shown in the same grid cell as the slot list, and made visible by Refresh when no slots come
    /// back.
    /// </summary>
    readonly TextBlock _slotEmpty = LauncherPage.Text(Core.Localization.T("No save found yet"), "Muted");
    readonly TextBlock _name = LauncherPage.Text("", "PageTitle");
    readonly TextBlock _level = LauncherPage.Text("", "Muted");
    /// <summary>
    /// UpdateState writes the same level text here and into _level, so the stats card and the
    /// header always agree.
    /// </summary>
    readonly TextBlock _resultLevel = LauncherPage.Text("", "PageTitle");
    readonly TextBlock _status = LauncherPage.Text("", "Muted");
    readonly ProgressRing _loadRing = new()
    {
        IsIndeterminate = true, Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Built in the constructor and shown only while UpdateRunning finds the game running; _timer
    /// polls that every two seconds.
    /// </summary>
    readonly Border _warning;
    readonly Wpf.Ui.Controls.Button _apply;
    readonly Wpf.Ui.Controls.Button _revert;
    readonly ContentControl _page = new();
    /// <summary>
    /// Indexed by the CharacterTab to BackupsTab constants, so the order here must match _tabLabels
    /// and the tab segments.
    /// </summary>
    readonly UIElement[] _pages;
    /// <summary>
    /// UpdateState appends a dot to a label when the counts array from Changes has a non-zero entry
    /// at the same index, so these four labels must line up with the tab constants.
    /// </summary>
    readonly string[] _tabLabels = [Core.Localization.T("Character"), Core.Localization.T("Inventory"),
        Core.Localization.T("Progress"), Core.Localization.T("Backups")];
    /// <summary>
    /// Keyed by "name", the six Stats keys, "echoes", "insight" and "ng_cycle". OpenSlot,
    /// UpdateState and Apply all look fields up by these exact keys.
    /// </summary>
    readonly Dictionary<string, EditorField> _fields = [];
    readonly StackPanel _backupRows = new();
    readonly Wpf.Ui.Controls.TextBox _search = new();
    /// <summary>
    /// Debounces the search box: every keystroke stops and restarts it, so the list is filtered
    /// only after typing has paused for 180 ms.
    /// </summary>
    readonly DispatcherTimer _searchPause = new() { Interval = TimeSpan.FromMilliseconds(180) };
    readonly CheckBox _changedOnly = new();
    readonly ListBox _itemList = new();
    readonly ListBox _flagList = new();
    readonly TextBlock _itemEmpty = LauncherPage.Text(Core.Localization.T("No items found"), "Muted");
    readonly TextBlock _itemCount = LauncherPage.Text("", "StatLabel");
    readonly TextBlock _flagEmpty = LauncherPage.Text(Core.Localization.T("Nothing to show here"), "Muted");
    readonly TextBlock _flagNote = LauncherPage.Text("", "Muted");
    readonly ComboBox _moon = new() { MinWidth = 160 };
    /// <summary>
    /// A phase's index here is the value stored in the snapshot's Moon and the index of the combo
    /// box, so the four entries must stay in this order.
    /// </summary>
    readonly string[] MoonPhases = [Core.Localization.T("Day"), Core.Localization.T("Evening"),
        Core.Localization.T("Night"), Core.Localization.T("Blood Moon")];
    readonly List<Wpf.Ui.Controls.Button> _restoreButtons = [];
    /// <summary>
    /// Polls GameRunning so the warning banner appears or hides while the window stays open; it is
    /// started after the first load and stopped on Closed.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    ToggleSwitch _nocturne;
    Segments _kind;
    Segments _tabs;
    Segments _itemKinds;
    Segments _flagKinds;
    Segments _worldKind;
    readonly ComboBox _worldBox = new() { Margin = new Thickness(0, 6, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly StackPanel _worldPick = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _worldNote = LauncherPage.Text("", "Muted");
    /// <summary>
    /// Worlds from the last SelectKind into randomized-world mode; the combo box items carry the
    /// same entries as their Tag.
    /// </summary>
    IReadOnlyList<Core.WorldSaves.Entry> _worldList = [];
    Core.WorldSaves.Entry _world;
    /// <summary>
    /// Solo or party choice inside randomized-world mode. It is kept apart from _kindIndex so that
    /// switching worlds keeps it.
    /// </summary>
    int _worldKindIndex = PartyKind;
    /// <summary>
    /// Null while no slot is loaded. Changes then returns nothing, and Apply and AddItems return at
    /// once.
    /// </summary>
    Core.SaveEditor.Snapshot _snapshot;
    Core.SaveEditor.Slot _selected;
    List<ItemRow> _items = [];
    List<FlagRow> _flags = [];
    /// <summary>
    /// Items chosen in the add dialog but not yet applied. Each one also has a pending ItemRow in
    /// _items so it shows in the list.
    /// </summary>
    readonly List<SaveEditorAddDialog.Pick> _added = [];
    /// <summary>
    /// Holds the rows of the gems queued for copying, not the pending copies; BuildPendingPayload
    /// reads each source gem's handle from them.
    /// </summary>
    readonly List<ItemRow> _gemCopies = [];
    Wpf.Ui.Controls.Button _addItem;
    /// <summary>
    /// Gem effect list fetched once by GemEffects and reused for every later dialog.
    /// </summary>
    Core.SaveEditor.GemEffect[] _effectChoices;
    /// <summary>
    /// Set by Guard while an action runs; further Guard calls are dropped rather than queued.
    /// </summary>
    bool _busy;
    /// <summary>
    /// True while the code itself changes selections or field text, so the SelectionChanged and
    /// TextChanged handlers ignore those changes.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Set by UpdateState whenever Changes lists at least one line, and read by CanDiscard before
    /// anything replaces the loaded slot.
    /// </summary>
    bool _dirty;
    int _kindIndex = PartyKind;

    public const int CharacterTab = 0;
    public const int InventoryTab = 1;
    public const int ProgressTab = 2;
    public const int BackupsTab = 3;
    public const int SoloKind = 0;
    public const int PartyKind = 1;
    public const int WorldsKind = 2;
    const double ScrollGutter = 22;
    /// <summary>
    /// One filter per inventory segment, in the same order as the labels built in InventoryPage;
    /// null shows every row.
    /// </summary>
    static readonly string[] ItemFilters = [null, "goods", "right", "left", "armor", "accessory", "gem", "rune", "key"];
    /// <summary>
    /// Matched against Flag.Kind for the Bosses, Lamps and Endings segments, by index.
    /// </summary>
    static readonly string[] FlagKinds = ["boss", "lamp", "ending"];
    /// <summary>
    /// Used as the _fields keys, as the keys of the snapshot's Stats dictionary and as the keys of
    /// the stats dictionary sent on Apply.
    /// </summary>
    static readonly string[] Stats = ["vigor", "endurance", "strength", "skill", "bloodtinge", "arcane"];
    /// <summary>
    /// A property, so the localized labels are built fresh on each read; they line up with Stats by
    /// index.
    /// </summary>
    static string[] StatLabels => [Core.Localization.T("Vigor"), Core.Localization.T("Endurance"),
        Core.Localization.T("Strength"), Core.Localization.T("Skill"), Core.Localization.T("Bloodtinge"),
        Core.Localization.T("Arcane")];

    /// <summary>
    /// In randomized-world mode the inner solo/party choice decides. For example, _kindIndex 2 with
    /// _worldKindIndex 0 gives "solo", and _kindIndex 1 gives "party" whatever the inner choice is.
    /// </summary>
    string Kind => (_kindIndex == WorldsKind ? _worldKindIndex : _kindIndex) == PartyKind ? "party" : "solo";

    /// <summary>
    /// Convenience constructor that edits the local saves for the given settings.
    /// </summary>
    public SaveEditorWindow(Core.LauncherSettings settings) : this(new LocalSource(settings)) { }

    /// <summary>
    /// Builds the whole layout, wires every handler and defers the first load to the Loaded event.
    /// </summary>
    public SaveEditorWindow(ISaveEditorSource source)
    {
        _source = source;
        // The owner is set only when a main window exists and is not this window, so CenterOwner
        // has something to center on.
        if (Application.Current.MainWindow is { } owner && owner != this) Owner = owner;
        Title = Core.Localization.T("Save editor");
        Width = 1060; Height = 780; MinWidth = 700; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "UiFont");
        UseLayoutRounding = true;
        Content = _body;
        // The theme is applied in SourceInitialized because that is the first point where the
        // window has a native handle.
        SourceInitialized += (_, _) => WindowTheme.Apply(this, "DialogBackgroundBrush", "TextFillColorPrimaryBrush", "CardStrokeColorDefaultBrush");

        // The four rows hold the header, the running-game warning, the editor columns and the
        // action bar.
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            _body.RowDefinitions.Add(new RowDefinition { Height = height });
        StackPanel header = new() { Margin = new Thickness(0, 0, 0, 18) };
        header.Children.Add(LauncherPage.Text(Core.Localization.T("Save editor"), "PageTitle"));
        header.Children.Add(LauncherPage.Text(Core.Localization.T("Saves are backed up before every change."), "Muted"));
        _body.Children.Add(header);

        _warning = Surface(LauncherPage.Text(Core.Localization.T(
            "The game is running. It keeps the loaded character in memory and saves over edits to it: quit to the title screen before Apply, then load the character again."), "Muted"), 12);
        _warning.SetResourceReference(Border.BorderBrushProperty, "WarningTextBrush");
        _warning.Margin = new Thickness(0, 0, 0, 14); _warning.Visibility = Visibility.Collapsed;
        _name.FontSize = 26; _name.TextTrimming = TextTrimming.CharacterEllipsis;
        _status.VerticalAlignment = VerticalAlignment.Center; _status.Margin = new Thickness(0, 0, 14, 0);
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        _apply = new Wpf.Ui.Controls.Button { Content = Core.Localization.T("Apply"), Appearance = Wpf.Ui.Controls.ControlAppearance.Primary, MinWidth = 110, IsEnabled = false };
        // Apply runs inside Guard, so validation errors it throws as InvalidOperationException
        // reach the user as messages.
        _apply.Click += async (_, _) => await Guard(Apply);
        _revert = new Wpf.Ui.Controls.Button { Content = Core.Localization.T("Revert"), Margin = new Thickness(0, 0, 8, 0), MinWidth = 80, IsEnabled = false };
        // Revert reloads the selected slot from the source through OpenSlot, which drops every
        // pending edit without asking.
        _revert.Click += async (_, _) => await Guard(OpenSlot);
        Place(_body, _warning, 1);

        // Columns for the slot list, a fixed gap and the editor.
        Grid columns = new();
        foreach (GridLength width in new[] { new GridLength(210), new GridLength(20), new GridLength(1, GridUnitType.Star) })
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        Place(_body, columns, 2);
        // Below 802 pixels of body width the slot column narrows from 210 to 184.
        _body.SizeChanged += (_, _) => columns.ColumnDefinitions[0].Width = new GridLength(_body.ActualWidth < 802 ? 184 : 210);

        DockPanel left = new();
        StackPanel pickCharacterKind = new() { Margin = new Thickness(0, 0, 0, 14) };
        pickCharacterKind.Children.Add(LauncherPage.Text(Core.Localization.T("Save type"), "StatLabel"));
        // Segments moves its highlight before calling back. The handler therefore re-selects the
        // old index whenever it refuses: while loading or busy, on the same index, or when the
        // user keeps unsaved edits.
        _kind = new Segments([Core.Localization.T("Single player"), Core.Localization.T("Party"),
            Core.Localization.T("Randomized worlds")], async index =>
        {
            if (_loading || _busy || index == _kindIndex) { _kind.Select(_kindIndex); return; }
            if (!CanDiscard()) { _kind.Select(_kindIndex); return; }
            await Guard(() => SelectKind(index));
        }, gap: 0, wrap: false);
        // With wrap off, Segments builds a Grid with one column per button. The loop below
        // restacks the buttons vertically, with one row each, and rounds only the top of the first
        // button and the bottom of the last.
        Grid kindColumns = (Grid)_kind.Panel;
        kindColumns.ColumnDefinitions.Clear();
        for (int i = 0; i < _kind.Buttons.Count; i++)
        {
            kindColumns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Wpf.Ui.Controls.Button button = _kind.Buttons[i];
            Grid.SetColumn(button, 0);
            Grid.SetRow(button, i);
            button.CornerRadius = i == 0 ? new(6, 6, 0, 0)
                : i == _kind.Buttons.Count - 1 ? new(0, 0, 6, 6) : new(0);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.FontSize = 12.5;
        }
        _kind.Select(_kindIndex);
        _kind.Panel.Margin = new(0, 6, 0, 14);
        pickCharacterKind.Children.Add(_kind.Panel);
        _worldPick.Children.Add(LauncherPage.Text(Core.Localization.T("World"), "StatLabel"));
        _worldPick.Children.Add(_worldBox);
        // Solo or party choice that applies only inside randomized-world mode.
        _worldKind = new Segments([Core.Localization.T("Single player"), Core.Localization.T("Party")], async index =>
        {
            if (_loading || _busy || index == _worldKindIndex) { _worldKind.Select(_worldKindIndex); return; }
            if (!CanDiscard()) { _worldKind.Select(_worldKindIndex); return; }
            // The new index is stored before Refresh because Refresh reads Kind, which depends on
            // it.
            _worldKindIndex = index;
            await Guard(() => Refresh());
        }, gap: 4, padding: 6);
        _worldKind.Select(_worldKindIndex);
        _worldKind.Panel.Margin = new(0, 0, 0, 12);
        _worldPick.Children.Add(_worldKind.Panel);
        _worldNote.TextWrapping = TextWrapping.Wrap;
        _worldNote.Margin = new(0, 0, 0, 14);
        _worldPick.Children.Add(_worldNote);
        // Changes made by SelectKind or SelectWorldItem run under _loading and are ignored here.
        // If the user keeps unsaved edits, the previous world is selected again.
        _worldBox.SelectionChanged += async (_, _) =>
        {
            if (_loading || _busy) return;
            if (_worldBox.SelectedItem is ComboBoxItem { Tag: Core.WorldSaves.Entry chosen }
                && chosen != _world)
            {
                if (!CanDiscard()) { SelectWorldItem(_world); return; }
                await Guard(() => OpenWorld(chosen));
            }
        };
        pickCharacterKind.Children.Add(_worldPick);
        // A null NocturneOn means the source offers no toggle, and LocalSource returns null when
        // the curated mod mode is already Nocturne, so the switch is not built.
        if (source.NocturneOn is bool nocturne)
        {
            _nocturne = new ToggleSwitch
            {
                IsChecked = nocturne,
                Content = Core.Localization.T("Enable Nocturne"),
                Margin = new(0, 0, 0, 12),
                ToolTip = Core.Localization.T("Use the newest Nocturne in the editor: its items and its Scorched Beast boss. Your mod settings stay as they are."),
            };
            // By the time Click fires, IsChecked already shows the new state, so every refusal
            // path flips it back.
            _nocturne.Click += async (_, _) =>
            {
                bool want = _nocturne.IsChecked == true;
                if (_loading || _busy || !CanDiscard()) { _nocturne.IsChecked = !want; return; }
                bool ok = false;
                // ok is set right after SetNocturne succeeds. If SetNocturne throws, Guard reports
                // it and the switch reverts; if only the Refresh fails, the setting has been saved
                // and the switch stays.
                await Guard(async () => { await _source.SetNocturne(want); ok = true; await Refresh(_selected?.SlotNumber); });
                if (!ok) _nocturne.IsChecked = !want;
            };
            pickCharacterKind.Children.Add(_nocturne);
        }
        pickCharacterKind.Children.Add(LauncherPage.Text(Core.Localization.T("Character slots"), "GroupHeader"));
        DockPanel.SetDock(pickCharacterKind, Dock.Top);
        left.Children.Add(pickCharacterKind);
        // Refresh keeps the current slot selected when it still exists after reloading.
        Wpf.Ui.Controls.Button refresh = LauncherPage.SmallButton(Core.Localization.T("Refresh"),
            Wpf.Ui.Controls.SymbolRegular.ArrowClockwise24, async (_, _) =>
            { if (CanDiscard()) await Guard(() => Refresh(_selected?.SlotNumber)); },
            Wpf.Ui.Controls.ControlAppearance.Secondary);
        refresh.Margin = new Thickness(0, 12, 0, 0);
        DockPanel.SetDock(refresh, Dock.Bottom);
        left.Children.Add(refresh);
        // The list and its empty-state text share one grid cell; Refresh shows the text only when
        // no slots are returned.
        Grid slotsHolder = new();
        StyleList(_slots);
        slotsHolder.Children.Add(_slots); _slotEmpty.Margin = new(8, 14, 8, 0);
        slotsHolder.Children.Add(_slotEmpty);
        left.Children.Add(slotsHolder);
        columns.Children.Add(left);

        Grid right = new();
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            right.RowDefinitions.Add(new RowDefinition { Height = height });
        Place(columns, right, 0, column: 2);
        StackPanel title = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 0, 16) };
        title.Children.Add(_name); title.Children.Add(_level);
        Place(right, title, 0);
        _tabs = new Segments(_tabLabels, SelectTab, wrap: false);
        _tabs.Panel.Margin = new(0, 0, 0, 14);
        Place(right, _tabs.Panel, 1);
        Place(right, _page, 2);
        // The pages are built after _tabs exists because SelectTab updates both.
        _pages = [CharacterPage(), InventoryPage(), ProgressPage(), BackupsPage()];
        SelectTab(CharacterTab);

        Grid actions = new() { Margin = new(0, 18, 0, 0) };
        foreach (GridLength width in new[] { new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        actions.Children.Add(new DockPanel { Children = { _loadRing, _status } });
        Place(actions, _apply, 0, column: 3);
        Wpf.Ui.Controls.Button close = new() { Content = Core.Localization.T("Close"),
            Margin = new(0, 0, 8, 0), MinWidth = 80 };
        close.Click += (_, _) => Close(); Place(actions, close, 0, column: 2);
        Place(actions, _revert, 0, column: 1);
        Place(_body, actions, 3);

        // When the user keeps unsaved edits, the previous slot is selected again by matching Tag.
        // This runs under _loading so it does not re-enter this handler.
        _slots.SelectionChanged += async (_, _) =>
        {
            if (_loading || _busy) return;
            if (!CanDiscard())
            {
                _loading = true;
                _slots.SelectedItem = _slots.Items.Cast<ListBoxItem>().FirstOrDefault(i => Equals(i.Tag, _selected));
                _loading = false;
                return;
            }
            await Guard(OpenSlot);
        };
        // Escape goes through Close, so the Closing check below still applies.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
        // Closing is cancelled while an action runs or when the user keeps unsaved edits.
        Closing += (_, e) => { if (_busy || !CanDiscard()) e.Cancel = true; };
        _timer.Tick += (_, _) => UpdateRunning();
        // Polling starts only after the first load, so UpdateRunning never runs before the source
        // has been queried.
        Loaded += async (_, _) => { await LoadAsync(); _timer.Start(); };
        // Stops polling and disposes the source, which for LocalSource shuts down its worker.
        Closed += (_, _) => { _timer.Stop(); (_source as IDisposable)?.Dispose(); };
        UiScale.Attach(this, true);
    }

    /// <summary>
    /// Sets the grid row and column and adds the element in one call; the column defaults to 0.
    /// </summary>
    static void Place(Grid grid, UIElement element, int row, int column = 0)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Card-style border whose colours follow theme resources, so it restyles when the theme
    /// changes.
    /// </summary>
    static Border Surface(UIElement child, double padding = 16)
    {
        Border border = new()
        {
            Child = child,
            Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        border.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return border;
    }

    /// <summary>
    /// The right padding equals ScrollGutter, the same right margin given to list rows, so content
    /// clears the scroll bar on every page.
    /// </summary>
    static ScrollViewer Scroll(UIElement child) => new()
    {
        Content = child,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(0, 0, ScrollGutter, 0),
    };

    static TextBlock Wrapped(string text, string style, double bottom = 0)
    {
        TextBlock block = LauncherPage.Text(text, style);
        block.TextWrapping = TextWrapping.Wrap;
        block.Margin = new Thickness(0, 0, 0, bottom);
        return block;
    }

    /// <summary>
    /// Builds the Character tab and registers every field in _fields. Each field calls UpdateState
    /// when its text changes.
    /// </summary>
    UIElement CharacterPage()
    {
        StackPanel page = new();
        // A null minimum makes a text field limited to 16 characters; the stat fields below accept
        // whole numbers from 1 to 99.
        EditorField name = new(Core.Localization.T("Name"), null, null, UpdateState);
        _fields["name"] = name;
        page.Children.Add(Surface(name));
        page.Children.Add(LauncherPage.Text(Core.Localization.T("Stats"), "GroupHeader"));
        Grid stats = new();
        for (int i = 0; i < Stats.Length; i++)
        {
            EditorField field = new(StatLabels[i], 1, 99, UpdateState);
            _fields[Stats[i]] = field;
            stats.Children.Add(field);
        }
        void LayoutStats()
        {
            // Three fields per row at 520 pixels and wider, otherwise two, giving 2 or 3 rows for
            // the six stats.
            int perRow = stats.ActualWidth >= 520 ? 3 : 2;
            int rows = 6 / perRow;
            // Returns early when the grid already has this shape, so layout is rebuilt only when
            // the column count actually flips.
            if (stats.ColumnDefinitions.Count == perRow && stats.RowDefinitions.Count == rows) return;
            stats.ColumnDefinitions.Clear();
            stats.RowDefinitions.Clear();
            for (int c = 0; c < perRow; c++)
                stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int r = 0; r < rows; r++)
                stats.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int s = 0; s < Stats.Length; s++)
            {
                EditorField field = _fields[Stats[s]];
                // For example, with three per row, stat index 4 (bloodtinge) lands in row 1,
                // column 1.
                Grid.SetRow(field, s / perRow);
                Grid.SetColumn(field, s % perRow);
                // Every field except the first in a row gets a 12-pixel left gap, and every row
                // except the last gets a 10-pixel bottom gap.
                field.Margin = new Thickness(s % perRow == 0 ? 0 : 12, 0, 0, s / perRow == rows - 1 ? 0 : 10);
            }
        }
        LayoutStats();
        stats.SizeChanged += (_, _) => LayoutStats();
        StackPanel statsCard = new();
        statsCard.Children.Add(stats);
        DockPanel levelRow = new() { Margin = new Thickness(0, 14, 0, 0) };
        _resultLevel.TextTrimming = TextTrimming.CharacterEllipsis;
        levelRow.Children.Add(_resultLevel);
        statsCard.Children.Add(levelRow);
        statsCard.Children.Add(Wrapped(Core.Localization.T("Your level will go up and down depending on your stat allocation - just like in-game."), "StatLabel"));
        page.Children.Add(Surface(statsCard));
        page.Children.Add(LauncherPage.Text(Core.Localization.T("Resources"), "GroupHeader"));
        Grid resources = new();
        for (int i = 0; i < 2; i++)
        {
            resources.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            resources.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        // Places one numeric resource field with a lower bound of 0; the margins follow the same
        // gap rules as the stats grid.
        void Resource(string key, string label, int max, int row, int column, int span = 1)
        {
            EditorField field = new(label, 0, max, UpdateState)
            {
                Margin = new Thickness(column == 0 ? 0 : 12, 0, 0, row == 0 ? 10 : 0),
            };
            _fields[key] = field;
            Grid.SetColumnSpan(field, span);
            Place(resources, field, row, column);
        }
        // Echoes spans both columns of the first row, and its cap is int.MaxValue, the largest
        // value a field's Number can parse.
        Resource("echoes", Core.Localization.T("Echoes"), int.MaxValue, 0, 0, 2);
        Resource("insight", Core.Localization.T("Insight"), 9999, 1, 0);
        Resource("ng_cycle", Core.Localization.T("NG cycle"), 99, 1, 1);
        page.Children.Add(Surface(resources));
        return Scroll(page);
    }

    /// <summary>
    /// Builds the Inventory tab: search and Changed-only filter on top, kind segments, the grouped
    /// item list, then the count and Add item button at the bottom.
    /// </summary>
    UIElement InventoryPage()
    {
        DockPanel page = new();
        Grid searchRow = new() { Margin = new Thickness(0, 0, 0, 10) };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _search.PlaceholderText = Core.Localization.T("Search items");
        AutomationProperties.SetName(_search, Core.Localization.T("Search items"));
        _search.Margin = new Thickness(0, 0, 12, 0);
        searchRow.Children.Add(_search);
        _changedOnly.Content = Core.Localization.T("Changed only");
        _changedOnly.VerticalAlignment = VerticalAlignment.Center;
        Place(searchRow, _changedOnly, 0, 1);
        // The timer stops itself before filtering, so one pause triggers exactly one refresh.
        _searchPause.Tick += (_, _) => { _searchPause.Stop(); RefreshItems(); };
        _search.TextChanged += (_, _) => { _searchPause.Stop(); _searchPause.Start(); };
        _changedOnly.Click += (_, _) => RefreshItems();
        DockPanel.SetDock(searchRow, Dock.Top);
        page.Children.Add(searchRow);
        // Nine labels in the same order as ItemFilters; selecting one only re-filters the existing
        // view.
        _itemKinds = new Segments([Core.Localization.T("All items"), Core.Localization.T("Goods"),
            Core.Localization.T("Right hand"), Core.Localization.T("Left hand"), Core.Localization.T("Armor"),
            Core.Localization.T("Accessories"), Core.Localization.T("Gems"), Core.Localization.T("Runes"),
            Core.Localization.T("Key items")], _ => RefreshItems(), 4, 5, true);
        _itemKinds.Select(0);
        _itemKinds.Panel.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(_itemKinds.Panel, Dock.Top);
        page.Children.Add(_itemKinds.Panel);
        // Stays disabled until UpdateState sees a loaded snapshot and no running action.
        _addItem = new Wpf.Ui.Controls.Button
        {
            Content = Core.Localization.T("Add item"),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = false,
        };
        _addItem.Click += (_, _) => AddItems();
        DockPanel.SetDock(_addItem, Dock.Bottom);
        page.Children.Add(_addItem);
        _itemCount.Margin = new Thickness(2, 8, 0, 0);
        DockPanel.SetDock(_itemCount, Dock.Bottom);
        page.Children.Add(_itemCount);
        Grid listHolder = new();
        ConfigureList(_itemList, SaveEditorXaml.ItemTemplate());
        listHolder.Children.Add(_itemList);
        _itemEmpty.Margin = new Thickness(12, 24, 12, 0);
        _itemEmpty.VerticalAlignment = VerticalAlignment.Top;
        listHolder.Children.Add(_itemEmpty);
        page.Children.Add(listHolder);
        return page;
    }

    /// <summary>
    /// Shared setup for the item and flag lists: transparent, no horizontal scrolling, pixel
    /// scrolling, and virtualization kept on even while grouping.
    /// </summary>
    static void ConfigureList(ListBox list, DataTemplate template)
    {
        list.BorderThickness = new Thickness(0);
        list.Background = Brushes.Transparent;
        list.ItemTemplate = template;
        list.ItemContainerStyle = SaveEditorXaml.RowStyle(ScrollGutter, false);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(list, true);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
        list.GroupStyle.Add(new GroupStyle { HeaderTemplate = SaveEditorXaml.GroupHeaderTemplate() });
    }

    /// <summary>
    /// Rebuilds the grouped, sorted view over the current _items list. OpenSlot, AddItems and the
    /// pending-row callbacks call it after replacing or changing that list.
    /// </summary>
    void BindItems()
    {
        // Detaches the old view first so the list does not refresh against it while its settings
        // change.
        _itemList.ItemsSource = null;
        var view = (ListCollectionView)CollectionViewSource.GetDefaultView(_items);
        // DeferRefresh applies the grouping, sorting and filter changes in a single refresh when
        // the block ends.
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Clear();
            view.SortDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            view.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
            view.Filter = o => o is ItemRow row && ItemVisible(row);
            _itemList.ItemsSource = view;
        }
    }

    bool ItemVisible(ItemRow row)
    {
        // Math.Max guards against Selected being -1 before any segment has been picked.
        string filter = ItemFilters[Math.Max(0, _itemKinds.Selected)];
        // Key items match only the Key items filter. Weapons split by hand, where anything not
        // marked "left" counts as right hand. Gems split by Gem.Type: type 2 is shown under Runes,
        // and every other type, or a missing gem, under Gems.
        bool match = filter switch
        {
            null => true,
            "key" => row.IsKey,
            "right" => !row.IsKey && row.Kind == "weapon" && row.Item.Hand != "left",
            "left" => !row.IsKey && row.Kind == "weapon" && row.Item.Hand == "left",
            "gem" => !row.IsKey && row.Kind == "gem" && row.Item.Gem?.Type != 2,
            "rune" => !row.IsKey && row.Kind == "gem" && row.Item.Gem?.Type == 2,
            _ => !row.IsKey && row.Kind == filter,
        };
        if (!match) return false;
        if (_changedOnly.IsChecked == true && !row.Changed) return false;
        // The trimmed text matches the title or details ignoring case, or any substring of the
        // item number, so typing 12 also finds item 3120.
        string text = _search.Text.Trim();
        return text.Length == 0
            || row.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.Details.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.Item.Number.ToString(CultureInfo.InvariantCulture).Contains(text);
    }

    /// <summary>
    /// No-op until a view is bound; otherwise re-runs the filter and updates the count.
    /// </summary>
    void RefreshItems()
    {
        if (_itemList.ItemsSource is not ListCollectionView view) return;
        view.Refresh();
        ShowItemCount();
    }

    void ShowItemCount()
    {
        if (_itemList.ItemsSource is not ListCollectionView view) return;
        _itemEmpty.Visibility = view.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        // The total counts every row in _items, pending additions and copies included. For
        // example, 40 rows with 5 passing the filter shows "Showing 5 of 40".
        _itemCount.Text = _items.Count == 0 ? ""
            : string.Format(Core.Localization.T("Showing {0} of {1}"), view.Count, _items.Count);
    }

    /// <summary>
    /// Builds the Progress tab: the moon phase picker, flag kind segments, Set all and Clear all,
    /// and the grouped flag list.
    /// </summary>
    UIElement ProgressPage()
    {
        DockPanel page = new();
        foreach (string phase in MoonPhases) _moon.Items.Add(phase);
        // A moon change only updates state; MoonChanged compares the combo box index against the
        // snapshot.
        _moon.SelectionChanged += (_, _) => UpdateState();
        TextBlock moonLabel = LauncherPage.Text(Core.Localization.T("Moon phase"), "RowTitle");
        moonLabel.VerticalAlignment = VerticalAlignment.Center;
        moonLabel.Margin = new Thickness(0, 0, 12, 0);
        TextBlock moonNote = LauncherPage.Text(Core.Localization.T("Takes effect on the next load. Only the time of day changes: bosses, NPCs and story progress stay as they are."), "Muted");
        moonNote.TextWrapping = TextWrapping.Wrap;
        moonNote.VerticalAlignment = VerticalAlignment.Center;
        moonNote.Margin = new Thickness(12, 0, 0, 0);
        DockPanel moonRow = new() { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(moonLabel, Dock.Left);
        DockPanel.SetDock(_moon, Dock.Left);
        moonRow.Children.Add(moonLabel);
        moonRow.Children.Add(_moon);
        moonRow.Children.Add(moonNote);
        DockPanel.SetDock(moonRow, Dock.Top);
        page.Children.Add(moonRow);
        _flagKinds = new Segments([Core.Localization.T("Bosses"), Core.Localization.T("Lamps"),
            Core.Localization.T("Endings")], _ => RefreshFlags(), 6, 8, false);
        _flagKinds.Select(0);
        _flagKinds.Panel.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(_flagKinds.Panel, Dock.Top);
        page.Children.Add(_flagKinds.Panel);
        DockPanel flagActions = new() { Margin = new Thickness(0, 0, 0, 8) };
        Wpf.Ui.Controls.Button setAll = LauncherPage.SmallButton(Core.Localization.T("Set all"),
            Wpf.Ui.Controls.SymbolRegular.Checkmark24, (_, _) => SetFlags(true),
            Wpf.Ui.Controls.ControlAppearance.Secondary);
        Wpf.Ui.Controls.Button clearAll = LauncherPage.SmallButton(Core.Localization.T("Clear all"),
            Wpf.Ui.Controls.SymbolRegular.Dismiss24, (_, _) => SetFlags(false),
            Wpf.Ui.Controls.ControlAppearance.Secondary);
        // Both buttons dock right in the order they are added, so Clear all sits at the far right
        // with Set all to its left, and the note fills the rest of the row.
        DockPanel.SetDock(clearAll, Dock.Right);
        DockPanel.SetDock(setAll, Dock.Right);
        flagActions.Children.Add(clearAll);
        flagActions.Children.Add(setAll);
        _flagNote.TextWrapping = TextWrapping.Wrap;
        flagActions.Children.Add(_flagNote);
        DockPanel.SetDock(flagActions, Dock.Top);
        page.Children.Add(flagActions);
        Grid listHolder = new();
        ConfigureList(_flagList, SaveEditorXaml.FlagTemplate());
        listHolder.Children.Add(_flagList);
        _flagEmpty.Margin = new Thickness(12, 24, 12, 0);
        _flagEmpty.VerticalAlignment = VerticalAlignment.Top;
        listHolder.Children.Add(_flagEmpty);
        page.Children.Add(listHolder);
        return page;
    }

    /// <summary>
    /// Same binding as BindItems, but with grouping only and a filter on the selected flag kind.
    /// </summary>
    void BindFlags()
    {
        _flagList.ItemsSource = null;
        var view = (ListCollectionView)CollectionViewSource.GetDefaultView(_flags);
        view.GroupDescriptions.Clear();
        view.SortDescriptions.Clear();
        view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        // The selected segment index picks the kind from FlagKinds, and -1 falls back to bosses.
        view.Filter = o => o is FlagRow row && row.Flag.Kind == FlagKinds[Math.Max(0, _flagKinds.Selected)];
        _flagList.ItemsSource = view;
        RefreshFlags();
    }

    void RefreshFlags()
    {
        if (_flagList.ItemsSource is not ListCollectionView view) return;
        view.Refresh();
        _flagEmpty.Visibility = view.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        // The note follows the selected segment: 0 bosses, 1 lamps, anything else endings.
        _flagNote.Text = _flagKinds.Selected switch
        {
            0 => Core.Localization.T("This only changes the boss' defeated status in the game. The boss might not fully reset when using this menu."),
            1 => Core.Localization.T("A lit lamp can be used for warping straight away."),
            _ => Core.Localization.T("Endings you have checked off as \"seen\" will unlock the associated shop and messenger items if they exist. The options below will never trigger the game credits or take away your key items."),
        };
    }

    /// <summary>
    /// Only rows that pass the current kind filter are changed, so Set all on Lamps leaves bosses
    /// and endings as they were. The rows are copied to an array before being changed.
    /// </summary>
    void SetFlags(bool on)
    {
        if (_flagList.ItemsSource is not ListCollectionView view) return;
        foreach (FlagRow row in view.Cast<FlagRow>().ToArray()) row.On = on;
    }

    UIElement BackupsPage()
    {
        DockPanel page = new();
        TextBlock note = LauncherPage.Text(Core.Localization.T("You can restore any saves prior to editing them here. Restoring replaces all save slots for the selected character."), "Muted");
        note.Margin = new Thickness(0, 0, 0, 16);
        DockPanel.SetDock(note, Dock.Top);
        page.Children.Add(note);
        page.Children.Add(Scroll(_backupRows));
        return page;
    }

    /// <summary>
    /// Rebuilds the backup cards from scratch and records their Restore buttons so UpdateState can
    /// disable them while an action runs.
    /// </summary>
    void BuildBackups(Core.SaveEditor.Backup[] backups)
    {
        _backupRows.Children.Clear();
        _restoreButtons.Clear();
        foreach (var backup in backups)
        {
            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel text = new() { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            // A name whose first 15 characters parse as yyyyMMdd-HHmmss is shown as a short local
            // date and time; any other name is shown as it is.
            string when = backup.Name.Length >= 15 && DateTime.TryParseExact(backup.Name[..15], "yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime stamp)
                ? stamp.ToString("g", CultureInfo.CurrentCulture) : backup.Name;
            text.Children.Add(LauncherPage.Text(when, "RowTitle"));
            // Only the reason "before-restore" gets its own label; every other reason reads as
            // "Before edit".
            text.Children.Add(LauncherPage.Text(backup.Reason == "before-restore"
                ? Core.Localization.T("Before restore") : Core.Localization.T("Before edit"), "StatLabel"));
            row.Children.Add(text);
            Wpf.Ui.Controls.Button restore = new() { Content = Core.Localization.T("Restore"), VerticalAlignment = VerticalAlignment.Center };
            // Each restore runs through Guard, and the full backup name is kept as the tooltip.
            restore.Click += async (_, _) => await Guard(() => Restore(backup));
            _restoreButtons.Add(restore);
            Place(row, restore, 0, 1);
            Border card = Surface(row);
            card.Margin = new Thickness(0, 0, 0, 8);
            card.ToolTip = backup.Name;
            _backupRows.Children.Add(card);
        }
        if (backups.Length == 0)
        {
            StackPanel empty = new() { Margin = new Thickness(8, 24, 8, 24) };
            empty.Children.Add(LauncherPage.Text(Core.Localization.T("No backups yet"), "PageTitle"));
            empty.Children.Add(LauncherPage.Text(Core.Localization.T("A backup will appear here after your first change."), "Muted"));
            _backupRows.Children.Add(Surface(empty));
        }
    }

    /// <summary>
    /// Card template for the slot list: rounded border, accent border and fill when selected.
    /// </summary>
    static void StyleList(ListBox list)
    {
        list.BorderThickness = new Thickness(0);
        list.SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        Style style = new(typeof(ListBoxItem));
        style.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(10)));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, ScrollGutter, 8)));
        style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("CardBackgroundFillColorDefaultBrush")));
        style.Setters.Add(new Setter(BorderBrushProperty, new DynamicResourceExtension("CardStrokeColorDefaultBrush")));
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(MarginProperty, new Thickness(10));
        border.AppendChild(content);
        style.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border }));
        Trigger selected = new() { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(BorderBrushProperty, new DynamicResourceExtension("AccentTextFillColorPrimaryBrush")));
        selected.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("SidebarItemSelectedBrush")));
        style.Triggers.Add(selected);
        // The hover trigger is added after the selected trigger, so a hovered selected card shows
        // the hover background.
        Trigger hover = new() { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("SidebarItemHoverBrush")));
        style.Triggers.Add(hover);
        list.ItemContainerStyle = style;
    }

    /// <summary>
    /// The slot is stored in Tag, which the selection handler and OpenSlot read back. The
    /// automation name joins the name, level and echoes for screen readers.
    /// </summary>
    static ListBoxItem SlotCard(Core.SaveEditor.Slot slot)
    {
        Grid card = new();
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        StackPanel text = new();
        text.Children.Add(LauncherPage.Text(slot.Name, "RowTitle"));
        text.Children.Add(LauncherPage.Text(Core.Localization.T("Level") + " " + slot.Level, "StatLabel"));
        text.Children.Add(LauncherPage.Text(slot.Echoes.ToString("N0") + " " + Core.Localization.T("Echoes"), "StatLabel"));
        Place(card, text, 0);
        ListBoxItem item = new() { Content = card, Tag = slot, ToolTip = slot.Name };
        AutomationProperties.SetName(item, slot.Name + ", " + Core.Localization.T("Level") + " " + slot.Level
            + ", " + slot.Echoes + " " + Core.Localization.T("Echoes"));
        return item;
    }

    /// <summary>
    /// When a randomized world is currently being played and its folder is found, the editor opens
    /// straight into that world; otherwise it loads the current save type.
    /// </summary>
    public Task LoadAsync() => Guard(async () =>
    {
        string playing = _source.PlayingWorld;
        if (playing != null) await SelectKind(WorldsKind, playing);
        else await Refresh();
    });

    /// <summary>
    /// Switches save type. Leaving world mode points the source back at the profile folder;
    /// entering it lists the worlds, fills the picker and opens one.
    /// </summary>
    public async Task SelectKind(int index, string world = null)
    {
        _kindIndex = index;
        _kind.Select(index);
        _worldPick.Visibility = index == WorldsKind ? Visibility.Visible : Visibility.Collapsed;
        if (index != WorldsKind)
        {
            _world = null;
            await _source.UseWorld(null);
            await Refresh();
            return;
        }
        _worldList = await _source.Worlds();
        // The combo box is filled under _loading so SelectionChanged ignores the items being
        // added.
        _loading = true;
        try
        {
            _worldBox.Items.Clear();
            foreach (var entry in _worldList)
            {
                ComboBoxItem item = new()
                {
                    Content = WorldLabel(entry), Tag = entry,
                    ToolTip = WorldLabel(entry),
                };
                // Joined worlds are drawn in the tertiary text colour so they stand apart from the
                // player's own worlds.
                item.SetResourceReference(ForegroundProperty,
                    entry.Joined ? "TextFillColorTertiaryBrush" : "TextFillColorPrimaryBrush");
                _worldBox.Items.Add(item);
            }
        }
        finally { _loading = false; }
        // Chooses the requested folder, else the current world, else the first world, comparing
        // folders without regard to case. With no worlds, the pick is null and OpenWorld shows
        // empty lists.
        string pickFolder = world ?? _world?.Folder;
        var pick = _worldList.FirstOrDefault(e => string.Equals(e.Folder, pickFolder, StringComparison.OrdinalIgnoreCase))
            ?? _worldList.FirstOrDefault();
        _worldNote.Text = _worldList.Count == 0 ? Core.Localization.T("No randomized worlds yet. Play one to make its saves.") : "";
        _worldNote.Visibility = _worldNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _worldBox.IsEnabled = _worldList.Count > 0;
        await OpenWorld(pick);
    }

    /// <summary>
    /// Joined worlds get a "(joined)" suffix through the localization formatter.
    /// </summary>
    public static string WorldLabel(Core.WorldSaves.Entry entry) =>
        entry.Joined ? Core.Localization.F($"{entry.Name} (joined)") : entry.Name;

    /// <summary>
    /// Selects the matching item under _loading so the SelectionChanged handler does not reopen the
    /// world.
    /// </summary>
    void SelectWorldItem(Core.WorldSaves.Entry entry)
    {
        _loading = true;
        try { _worldBox.SelectedItem = _worldBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, entry)); }
        finally { _loading = false; }
    }

    /// <summary>
    /// A null entry skips UseWorld, and Refresh then sees no world and loads no slots or backups.
    /// </summary>
    async Task OpenWorld(Core.WorldSaves.Entry entry)
    {
        _world = entry; SelectWorldItem(entry);
        if (entry != null) await _source.UseWorld(entry.Folder);
        await Refresh();
    }

    /// <summary>
    /// Out-of-range indexes are ignored; this also serves as the tab segments' callback.
    /// </summary>
    public void SelectTab(int index)
    {
        if (index < 0 || index >= _pages.Length) return;
        _page.Content = _pages[index];
        _tabs.Select(index);
    }

    /// <summary>
    /// Every command is sent with the current Kind, so solo or party follows the selected save type
    /// or world kind.
    /// </summary>
    async Task<T> Run<T>(string command, int? slot = null, object edit = null, string backup = null) =>
        Core.SaveEditor.Parse<T>(await _source.Run(command, Kind, slot, edit, backup));

    /// <summary>
    /// Runs one async action at a time: a call made while busy returns at once. It blocks input to
    /// the window and shows the spinner during the action.
    /// </summary>
    async Task Guard(Func<Task> action)
    {
        if (_busy) return;
        _busy = true; _body.IsHitTestVisible = false; _loadRing.Visibility = Visibility.Visible;
        try { await action(); }
        catch (Exception ex)
        {
            // InvalidOperationException messages are written for the user and shown as they are;
            // any other failure gets a generic message.
            Prompt.Tell(Core.Localization.T("Save editor"),
                ex is InvalidOperationException ? ex.Message : Core.Localization.T("Could not open the save editor data."));
        }
        finally { _busy = false; _body.IsHitTestVisible = true; _loadRing.Visibility = Visibility.Collapsed; UpdateState(); }
    }

    /// <summary>
    /// Asks only when there are unsaved edits; with no edits it returns true without a prompt.
    /// </summary>
    bool CanDiscard() => !_dirty || Prompt.Confirm(Core.Localization.T("Save editor"), Core.Localization.T("Discard unsaved changes?"),
        Core.Localization.T("Discard"));

    /// <summary>
    /// Reloads the slot list and backups for the current kind, reselects keepSlot when it is still
    /// present, and opens that slot.
    /// </summary>
    async Task Refresh(int? keepSlot = null)
    {
        _loading = true;
        try
        {
            _snapshot = null; _selected = null; _dirty = false;
            // World mode with no world selected loads nothing and sends no command to the source.
            bool none = _kindIndex == WorldsKind && _world == null;
            Core.SaveEditor.Slot[] rows = none ? [] : await Run<Core.SaveEditor.Slot[]>("slots");
            _slots.Items.Clear();
            foreach (var row in rows)
            {
                _slots.Items.Add(SlotCard(row));
            }
            _slotEmpty.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Core.SaveEditor.Backup[] backups = none ? [] : await Run<Core.SaveEditor.Backup[]>("backups");
            BuildBackups(backups);
            // A slot number that is not found, or a null keepSlot, gives -1, and Math.Max then
            // picks the first slot. For example, keepSlot 3 at position 2 selects index 2.
            int index = Array.FindIndex(rows, r => r.SlotNumber == keepSlot);
            // The index is set under _loading so the selection handler does not open the slot;
            // OpenSlot is called explicitly below.
            _slots.SelectedIndex = rows.Length == 0 ? -1 : Math.Max(index, 0);
        }
        finally
        {
            _loading = false;
        }
        await OpenSlot();
        UpdateRunning();
    }

    /// <summary>
    /// Loads the selected slot's snapshot into every editor and resets pending additions, copies
    /// and filters.
    /// </summary>
    async Task OpenSlot()
    {
        _snapshot = null; _dirty = false; _added.Clear(); _gemCopies.Clear();
        _selected = ((_slots.SelectedItem as ListBoxItem)?.Tag as Core.SaveEditor.Slot);
        // With no slot selected, the editors are emptied and ShowHunter switches to the Backups
        // tab.
        if (_selected == null) { ClearEditors(); ShowHunter(); UpdateState(); return; }
        _loading = true;
        try
        {
            var snapshot = await Run<Core.SaveEditor.Snapshot>("show", _selected.SlotNumber);
            _snapshot = snapshot;
            var hunter = snapshot.Character;
            // Field loads run under _loading, so each TextChanged call into UpdateState returns
            // early until loading ends.
            _fields["name"].Load(hunter.Name);
            foreach (string stat in Stats) _fields[stat].Load(hunter.Stats[stat].ToString(CultureInfo.InvariantCulture));
            _fields["echoes"].Load(hunter.Echoes.ToString(CultureInfo.InvariantCulture));
            _fields["insight"].Load(hunter.Insight.ToString(CultureInfo.InvariantCulture));
            _fields["ng_cycle"].Load(hunter.NgCycle.ToString(CultureInfo.InvariantCulture));
            // Each row gets callbacks for editing its gem inside Guard and for queuing a gem copy;
            // the edit is started without awaiting it.
            _items = [.. snapshot.Items.Select(i => new ItemRow(i, UpdateState,
                row => _ = Guard(() => EditGem(row)), QueueGemCopy))];
            _flags = [.. (snapshot.Flags ?? []).Select(f => new FlagRow(f, UpdateState))];
            // A snapshot without a moon value leaves the picker empty and disabled.
            _moon.SelectedIndex = snapshot.Moon ?? -1; _moon.IsEnabled = snapshot.Moon != null;
            _itemList.ItemsSource = null; _search.Text = ""; _changedOnly.IsChecked = false;
            _itemKinds.Select(0); _flagKinds.Select(0);
            BindItems(); ShowItemCount(); BindFlags();
        }
        finally { _loading = false; }
        // UpdateState runs after _loading is cleared, so the freshly loaded state counts as clean.
        ShowHunter(); UpdateState();
    }

    /// <summary>
    /// Empties the item and flag lists but keeps them bound, so the empty-state texts and the count
    /// update.
    /// </summary>
    void ClearEditors()
    {
        _items = []; _flags = [];
        BindItems(); BindFlags(); RefreshItems();
        _moon.SelectedIndex = -1; _moon.IsEnabled = false;
    }

    /// <summary>
    /// Without a snapshot the three editing tabs are disabled, leaving Backups as the only usable
    /// tab.
    /// </summary>
    void ShowHunter()
    {
        bool has = _snapshot != null;
        _name.Text = has ? _snapshot.Character.Name : Core.Localization.T("No save found yet");
        _level.Text = has ? Core.Localization.T("Level") + " " + _snapshot.Character.Level : Core.Localization.T("Choose a save type to find your characters.");
        for (int tab = CharacterTab; tab <= ProgressTab; tab++) _tabs.Buttons[tab].IsEnabled = has;
        if (!has) SelectTab(BackupsTab);
    }

    void UpdateRunning() => _warning.Visibility = _source.GameRunning ? Visibility.Visible : Visibility.Collapsed;

    (List<string> Lines, int[] Counts) Changes()
    {
        List<string> lines = [];
        int[] counts = new int[4];
        if (_snapshot == null) return (lines, counts);
        foreach (var field in _fields.Values.Where(f => f.Changed))
        {
            lines.Add(field.Label + ": " + field.Original + " → " + field.Value);
            counts[CharacterTab]++;
        }
        foreach (var row in _items.Where(r => !r.IsPending && r.Changed))
        {
            int before = lines.Count;
            lines.AddRange(row.Describe());
            // A changed row counts at least once even if Describe returns no lines; a row
            // described in two lines counts two.
            counts[InventoryTab] += Math.Max(1, lines.Count - before);
        }
        foreach (var added in _added)
        {
            // Category 2 gems add their shape and effect names, falling back to effect ids, and
            // goods (category 4) show "× n" only when more than one is added.
            string detail = added.Category != 2 ? ""
                : " · " + ItemRow.ShapeName(added.Shape) + ": "
                + string.Join(", ", (added.Effects ?? []).Select(e => e.Text ?? e.Id.ToString(CultureInfo.InvariantCulture)));
            lines.Add(Core.Localization.T("Add item") + ": " + added.Name + (added.Category == 4 && added.Count > 1 ? " × " + added.Count : "") + detail);
            counts[InventoryTab] += 1;
        }
        foreach (var copy in _gemCopies)
        {
            lines.Add(Core.Localization.T("Copy") + ": " + copy.Title);
            counts[InventoryTab] += 1;
        }
        foreach (var flag in _flags.Where(f => f.Changed))
        {
            lines.Add(flag.Label + ": " + (flag.On ? Core.Localization.T("set") : Core.Localization.T("cleared")));
            counts[ProgressTab] += 1;
        }
        if (MoonChanged)
        {
            // MoonChanged guarantees that both the stored moon value and the selected index are
            // valid indexes here.
            lines.Add(Core.Localization.T("Moon phase") + ": " + MoonPhases[_snapshot.Moon.Value] + " → " + MoonPhases[_moon.SelectedIndex]);
            counts[ProgressTab] += 1;
        }
        return (lines, counts);
    }

    bool MoonChanged => _snapshot?.Moon != null && _moon.SelectedIndex >= 0 && _moon.SelectedIndex != _snapshot.Moon.Value;

    /// <summary>
    /// Recomputes dirty state, validity, button enablement, status text, tab dots and the level
    /// preview after every edit.
    /// </summary>
    void UpdateState()
    {
        // Returns while loading and before the Apply button exists.
        if (_loading || _apply == null) return;
        var changes = Changes();
        var lines = changes.Lines;
        int[] counts = changes.Counts;
        _dirty = lines.Count > 0;
        bool valid = _fields.Values.All(f => f.Valid) && _items.All(r => r.CountValid);
        if (_addItem != null) _addItem.IsEnabled = !_busy && _snapshot != null;
        _apply.IsEnabled = !_busy && _dirty && valid;
        // Revert is also enabled when nothing changed but some input is invalid, so the user can
        // get back to the saved values.
        _revert.IsEnabled = !_busy && (_dirty || !valid);
        // The status shows the first problem found: an invalid name, then any other invalid
        // number, then the count of unsaved edits.
        _status.Text = _snapshot != null && !_fields["name"].Valid
            ? Core.Localization.T("Use a name of 1 to 16 characters.")
            : !valid && _snapshot != null ? Core.Localization.T("Enter whole numbers within the allowed range.")
            : _dirty ? Core.Localization.T("Unsaved changes") + ": " + lines.Count : "";
        _status.SetResourceReference(TextBlock.ForegroundProperty, _dirty ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
        for (int i = 0; i < _tabLabels.Length; i++)
            _tabs.Buttons[i].Content = _tabLabels[i] + (counts[i] > 0 ? "  ●" : "");
        foreach (var restore in _restoreButtons) restore.IsEnabled = !_busy;
        if (_snapshot != null && Stats.All(s => _fields[s].Valid))
        {
            // The level preview is the sum of the six stats minus 50. For example, six stats of 10
            // give 60 − 50 = level 10. It only runs when every stat parses, because Number throws
            // otherwise.
            int level = Stats.Sum(s => _fields[s].Number) - 50;
            string text = Core.Localization.T("Level") + " " + _snapshot.Character.Level
                + (level == _snapshot.Character.Level ? "" : " → " + level);
            _resultLevel.Text = _level.Text = text;
        }
    }

    /// <summary>
    /// Validates, builds the edit object, asks for confirmation, sends a single "apply" command and
    /// reloads.
    /// </summary>
    async Task Apply()
    {
        if (_snapshot == null || _selected == null || !_dirty) return;
        // Rechecked here and thrown as InvalidOperationException, so Guard shows the message
        // instead of a generic error.
        if (_fields.Values.Any(f => !f.Valid) || _items.Any(r => !r.CountValid))
            throw new InvalidOperationException(Core.Localization.T("Enter whole numbers within the allowed range."));
        var lines = Changes().Lines;
        // The confirmation lists at most 14 edits; for example, 20 edits show 14 lines and "…and 6
        // more".
        string lineText = string.Join("\n", lines.Take(14).Select(l => "• " + l));
        if (lines.Count > 14) lineText += "\n" + string.Format(Core.Localization.T("…and {0} more"), lines.Count - 14);
        if (_items.Any(r => r.Removed && r.IsKey)) lineText += "\n\n" + Core.Localization.T("Removing a key item can block story progress.");
        // Existing rows are identified by section and slot. A removal sends only "remove";
        // otherwise only the count and level that changed are sent.
        var changedItems = _items.Where(r => !r.IsPending && r.Changed && (r.Removed || r.CountChanged || r.LevelChanged))
            .Select(r => {
                Dictionary<string, object> entry = new() { ["section"] = r.Item.Section, ["slot"] = r.Item.Slot };
                if (r.Removed) entry["remove"] = true; else
                {
                    if (r.CountChanged) entry["count"] = r.CountNumber;
                    if (r.LevelChanged) entry["level"] = r.Level;
                }
                return entry;
            }).ToArray();
        var changedGems = _items.Where(r => r.GemChanged)
            .Select(r => new { gen = r.Item.Gem.Handle, effects = r.Effects.Select(e => e.Id).ToArray() }).ToArray();
        var pendingPayload = BuildPendingPayload(_added, _gemCopies);
        // The snapshot revision travels with the edit. The name, all stats and the resources are
        // always sent, whether or not they changed.
        string snapshot = _snapshot.Revision, name = _fields["name"].Value;
        var stats = Stats.ToDictionary(s => s, s => _fields[s].Number);
        int echoes = _fields["echoes"].Number, insight = _fields["insight"].Number, cycle = _fields["ng_cycle"].Number;
        var add = pendingPayload.Add;
        var copyGems = pendingPayload.CopyGems;
        var addGems = pendingPayload.AddGems;
        var flags = _flags.Where(f => f.Changed).Select(f => new { id = f.Flag.Id, set = f.On }).ToArray();
        int? moon = MoonChanged ? _moon.SelectedIndex : null;
        var edit = new
        {
            snapshot, name, stats, echoes, insight, ng_cycle = cycle,
            items = changedItems, gems = changedGems, add, copy_gems = copyGems, add_gems = addGems,
            flags, moon, exclude = Array.Empty<string>(),
        };
        if (!Prompt.Confirm(Core.Localization.T("Apply these edits?"), lineText + "\n\n"
            + Core.Localization.F($"All saves related to {_snapshot.Character.Name} will be backed up first."),
            Core.Localization.T("Apply"))) return;
        // The result names the backup folder, which is shown before the slot is reloaded from
        // disk.
        var result = await Run<Core.SaveEditor.WriteResult>("apply", _selected.SlotNumber, edit);
        Prompt.Tell(Core.Localization.T("Backup folder"), result.Backup ?? "");
        await Refresh(_selected.SlotNumber);
    }

    /// <summary>
    /// Carries pending additions split into plain items, gem copies by handle, and new gems or
    /// runes.
    /// </summary>
    internal sealed record PendingPayload(object[] Add, long[] CopyGems, Dictionary<string, object>[] AddGems);

    /// <summary>
    /// Turns pending picks and copy requests into the three payload arrays Apply sends.
    /// </summary>
    internal static PendingPayload BuildPendingPayload(
        IEnumerable<SaveEditorAddDialog.Pick> adds,
        IEnumerable<ItemRow> copies)
    {
        var picks = adds.ToArray();
        return new(
            picks.Where(a => a.Category is 0 or 1 or 4)
                .Select(a => new { kind = a.Category, number = a.Number, count = a.Category == 4 ? a.Count : (int?)null })
                .ToArray(),
            copies.Select(c => c.Item.Gem.Handle).ToArray(),
            picks.Where(a => a.Category is 2 or 8)
                .Select(a => a.Category == 8 ? (Dictionary<string, object>)
                    new() { ["type"] = 2, ["effect"] = a.Number }
                    : new() { ["type"] = 1, ["shape"] = a.Shape, ["effects"] = (a.Effects ?? []).Select(e => e.Id).ToArray() })
                .ToArray());
    }

    /// <summary>
    /// Opens the add dialog and turns each pick into a pending row that can be removed before
    /// Apply.
    /// </summary>
    void AddItems()
    {
        if (_snapshot == null) return;
        // Goods already held in section 0 and goods already pending are passed to the dialog as
        // (4, number) pairs.
        var existing = _items.Where(r => r.Item.Section == 0 && r.Item.Kind == "goods").Select(r => (4, r.Item.Number))
            .Concat(_added.Where(a => a.Category == 4).Select(a => (4, a.Number)));
        // The dialog searches the catalog through the source with the current kind and loads gem
        // effects on demand.
        SaveEditorAddDialog dialog = new(
            async (category, text) => await _source.Run("catalog", Kind,
                edit: new { category, text }),
            existing, GemEffects) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        foreach (var pick in dialog.Result)
        {
            // A goods pick already pending is skipped; other categories can be added more than
            // once.
            if (_added.Any(a => a.Category == pick.Category && a.Number == pick.Number && a.Category == 4)) continue;
            _added.Add(pick);
            ItemRow pending = null;
            // pending is declared first so the remove callback can capture the row it belongs to.
            pending = new ItemRow(new()
            {
                Kind = pick.Category == 0 ? "weapon" : pick.Category == 1 ? "armor" : pick.Category == 4 ? "goods" : "gem",
                Number = pick.Number, Name = pick.Name, Count = pick.Count, Icon = pick.Icon,
                Gem = pick.Category == 8
                    ? new(0, 2, pick.Shape, pick.Shape == 2 ? 2 : 1, false, [new(pick.Number, pick.Name)], null, 0)
                    : pick.Category == 2
                    ? new(0, 1, pick.Shape, 0, false, pick.Effects ?? [], null, 0) : null
            }, UpdateState, null, null, () =>
            {
                // The remove callback finds the pick by reference, so two identical picks stay
                // separate.
                _added.RemoveAt(_added.FindIndex(a => ReferenceEquals(a, pick)));
                _items.Remove(pending); BindItems(); RefreshItems(); UpdateState();
            });
            _items.Add(pending);
            // New category 2 gems fetch a preview without awaiting it.
            if (pick.Category == 2) ShowGemPreview(pending);
        }
        BindItems(); RefreshItems(); UpdateState();
    }

    /// <summary>
    /// Queues a copy of an existing gem. The pending row shows the copy, while _gemCopies keeps the
    /// source row whose handle is sent.
    /// </summary>
    void QueueGemCopy(ItemRow source)
    {
        var item = source.Item;
        var gem = item.Gem;
        Core.SaveEditor.Item copy = new()
        {
            Kind = "gem", Name = item.Name, Count = 1, Icon = item.Icon,
            Gem = gem with { SocketedIn = null }
        };
        ItemRow pending = null;
        pending = new ItemRow(copy, UpdateState, null, null, () =>
        {
            _gemCopies.Remove(source);
            _items.Remove(pending);
            BindItems(); RefreshItems(); UpdateState();
        });
        _gemCopies.Add(source);
        _items.Add(pending);
        BindItems(); RefreshItems(); UpdateState();
    }

    /// <summary>
    /// Fetches the effect list on the first call and starts the icon preload without awaiting it.
    /// An empty list throws on every call, so the dialog cannot open without effects.
    /// </summary>
    async Task<Core.SaveEditor.GemEffect[]> GemEffects()
    {
        bool first = _effectChoices == null;
        _effectChoices ??= await Run<Core.SaveEditor.GemEffect[]>("effects");
        if (first) _ = PreloadGemIcons();
        if (_effectChoices.Length == 0) throw new InvalidOperationException(Core.Localization.T("The game's gem list could not be read. Check the game folder in Settings."));
        return _effectChoices;
    }

    /// <summary>
    /// Replaces the row's effects with the dialog's choice, then refreshes the row's preview; the
    /// dialog also previews each choice through GemPreview.
    /// </summary>
    async Task EditGem(ItemRow row)
    {
        var effects = await GemEffects();
        var gem = row.Item.Gem;
        SaveEditorGemDialog dialog = new(row.Title, row.Effects, effects, i => GemPreview(gem, i)) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result == null) return;
        row.Effects = dialog.Result;
        var preview = await GemPreview(gem, dialog.Result.Select(e => e.Id).ToArray());
        if (preview != null) row.ShowPreview(preview);
    }

    /// <summary>
    /// Preview failures of these three kinds return null, and callers then keep the row as it is.
    /// </summary>
    async Task<Core.SaveEditor.GemPreview> GemPreview(Core.SaveEditor.Gem gem, int[] effects)
    {
        try { return await Run<Core.SaveEditor.GemPreview>("gem_preview", edit: new { gen = gem.Gen, shape = gem.Shape, effects }); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException) { return null; }
    }

    async Task ShowGemPreview(ItemRow row)
    {
        var preview = await GemPreview(row.Item.Gem, row.Item.Gem.Effects.Select(e => e.Id).ToArray());
        if (preview != null) row.ShowPreview(preview);
    }

    /// <summary>
    /// Asks the source to prepare gem icons; failures of the listed kinds are ignored.
    /// </summary>
    async Task PreloadGemIcons()
    {
        try { await _source.Run("gem_icons", Kind); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException) { }
    }

    /// <summary>
    /// Restores a backup by name; restore sends no slot, and the source backs up the current saves
    /// first.
    /// </summary>
    async Task Restore(Core.SaveEditor.Backup backup)
    {
        if (!CanDiscard()) return;
        if (!Prompt.Confirm(Core.Localization.T("Restore backup"),
            Core.Localization.T("Restore this backup? All current saves of this type will be backed up first."),
            Core.Localization.T("Restore"))) return;
        var result = await Run<Core.SaveEditor.WriteResult>("restore", backup: backup.Name);
        Prompt.Tell(Core.Localization.T("Backup folder"), result.Backup ?? "");
        // Reloads afterwards, keeping the selected slot when it still exists.
        await Refresh(_selected?.SlotNumber);
    }

    /// <summary>
    /// Row of toggle-style buttons that tracks one selected index and calls back with the clicked
    /// index.
    /// </summary>
    sealed class Segments
    {
        public readonly Panel Panel;
        readonly Action<int> _chosen;
        public readonly List<Wpf.Ui.Controls.Button> Buttons = [];
        /// <summary>
        /// Stays -1 until Select is first called.
        /// </summary>
        public int Selected { get; private set; } = -1;

        public Segments(string[] labels, Action<int> chosen, double gap = 6, double padding = 8, bool wrap = false)
        {
            _chosen = chosen;
            // A Grid gives equal-width star columns; a WrapPanel lets the buttons flow onto more
            // lines.
            Panel = wrap ? new WrapPanel() : new Grid();
            for (int i = 0; i < labels.Length; i++)
            {
                int index = i;
                // Wrapped buttons get 6 extra pixels of side padding.
                double side = wrap ? padding + 6 : padding;
                Wpf.Ui.Controls.Button button = new()
                {
                    Content = labels[i],
                    Padding = new Thickness(side, padding, side, padding),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = wrap ? new Thickness(0, 0, gap, gap) : new Thickness(0, 0, i == labels.Length - 1 ? 0 : gap, 0),
                };
                button.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
                button.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Color.FromArgb(42, 255, 255, 255));
                button.Resources["ButtonForegroundPressed"] = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255));
                // The highlight moves before the callback runs, so callers that refuse a change
                // must call Select with the old index.
                button.Click += (_, _) => { Select(index); _chosen?.Invoke(index); };
                Buttons.Add(button);
                if (Panel is Grid grid)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    Place(grid, button, 0, i);
                }
                else Panel.Children.Add(button);
            }
        }

        /// <summary>
        /// Marks the selected button with the accent border brush; an out-of-range index leaves
        /// every button unmarked.
        /// </summary>
        public void Select(int index)
        {
            Selected = index;
            for (int i = 0; i < Buttons.Count; i++)
                Buttons[i].SetResourceReference(Control.BorderBrushProperty,
                    i == index ? "AccentTextFillColorPrimaryBrush" : "ControlStrokeColorDefaultBrush");
        }
    }

    /// <summary>
    /// Labelled input box for either text or whole numbers, with a dot and border colour that show
    /// changed and invalid values.
    /// </summary>
    sealed class EditorField : StackPanel
    {
        static readonly SolidColorBrush ChangedBrush = Frozen(Color.FromRgb(255, 140, 26));
        readonly int? _min;
        readonly int? _max;
        readonly Wpf.Ui.Controls.TextBox _box = new();
        /// <summary>
        /// Hidden rather than collapsed when unchanged, so the header keeps its height.
        /// </summary>
        readonly TextBlock _dot = LauncherPage.Text("●", "StatLabel");
        string _original = "";

        static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new(color);
            brush.Freeze();
            return brush;
        }

        public string Value => _box.Text;
        /// <summary>
        /// Throws on text that is not a number, so callers check Valid first.
        /// </summary>
        public int Number => int.Parse(Value, CultureInfo.InvariantCulture);
        public string Label { get; }
        public string Original => _original;

        /// <summary>
        /// Text mode needs 1 to 16 characters, no control characters and no trailing high
        /// surrogate. Number mode needs an invariant-culture integer within the bounds.
        /// </summary>
        public bool Valid => _min == null
            ? Value.Length is > 0 and <= 16 && !Value.Any(char.IsControl) && !char.IsHighSurrogate(Value[^1])
            : int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                && number >= _min && number <= _max;

        /// <summary>
        /// Numbers are compared by value, so "07" against "7" is not a change; text is compared
        /// exactly.
        /// </summary>
        public bool Changed => _min != null && int.TryParse(Value, out int now) && int.TryParse(_original, out int before)
            ? now != before
            : Value != _original;

        /// <summary>
        /// Sets both the original and the current text, so a freshly loaded field reads as
        /// unchanged.
        /// </summary>
        public void Load(string value)
        {
            _original = value;
            _box.Text = value;
            Paint();
        }

        public EditorField(string label, int? min, int? max, Action changed)
        {
            _min = min;
            _max = max;
            Label = label;
            DockPanel header = new() { Margin = new Thickness(0, 0, 0, 5) };
            _dot.Foreground = ChangedBrush;
            _dot.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(_dot, Dock.Right);
            header.Children.Add(_dot);
            header.Children.Add(LauncherPage.Text(label, "StatLabel"));
            Children.Add(header);
            AutomationProperties.SetName(_box, label);
            Grid input = new();
            input.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _box.MinWidth = 36;
            _box.Padding = new Thickness(8, 6, 8, 6);
            input.Children.Add(_box);
            // Only numeric fields get the − and + buttons and the range tooltip; text fields are
            // capped at 16 characters instead.
            if (min != null)
            {
                for (int i = 0; i < 2; i++)
                {
                    int delta = i == 0 ? -1 : 1;
                    input.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                    Wpf.Ui.Controls.Button step = new()
                    {
                        Content = i == 0 ? "−" : "+",
                        Padding = new Thickness(0),
                        Margin = new Thickness(3, 0, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        MinHeight = 32,
                    };
                    AutomationProperties.SetName(step, (i == 0 ? Core.Localization.T("Decrease") : Core.Localization.T("Increase")) + " " + label);
                    step.Click += (_, _) => Step(delta);
                    Place(input, step, 0, i + 1);
                }
                _box.ToolTip = min + "–" + max;
            }
            else _box.MaxLength = 16;
            Children.Add(input);
            // Every text change repaints the field and notifies the window.
            _box.TextChanged += (_, _) => { Paint(); changed(); };
            _box.PreviewKeyDown += (_, e) =>
            {
                // Enter repaints, notifies the window and moves focus to the next control.
                if (e.Key == Key.Enter)
                {
                    Paint();
                    changed();
                    _box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                    return;
                }
                if (min != null && e.Key is Key.Up or Key.Down)
                {
                    Step(e.Key == Key.Up ? 1 : -1);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Steps by one within the bounds, and does nothing when the text is not a number. The math
        /// is done in long, so echoes at int.MaxValue plus one clamps to the maximum instead of
        /// overflowing.
        /// </summary>
        void Step(int delta)
        {
            if (int.TryParse(Value, out int number))
                _box.Text = Math.Clamp((long)number + delta, (long)_min.Value, (long)_max.Value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invalid input takes the danger border ahead of the changed-value accent.
        /// </summary>
        void Paint()
        {
            _dot.Visibility = Changed ? Visibility.Visible : Visibility.Hidden;
            _box.SetResourceReference(Control.BorderBrushProperty,
                !Valid ? "DangerTextBrush" : Changed ? "AccentTextFillColorPrimaryBrush" : "ControlStrokeColorDefaultBrush");
        }
    }

    /// <summary>
    /// Source that runs commands on a local Core.SaveEditor.Worker against the current player
    /// profile folder, or a randomized world's folder.
    /// </summary>
    sealed class LocalSource : ISaveEditorSource, IDisposable
    {
        readonly Core.LauncherSettings _settings;
        readonly Core.SaveEditor.Worker _worker;
        readonly string _profile;
        private const string NocturneKey = "save_editor_nocturne";

        public LocalSource(Core.LauncherSettings settings)
        {
            _settings = settings;
            _worker = new Core.SaveEditor.Worker(settings);
            _profile = Core.PlayerProfiles.Folder(settings, Core.PlayerProfiles.Current(settings));
            _worker.UseUserDir(_profile);
            // When the Nocturne setting is on, the worker starts with the Nocturne-only mods
            // config written to the data folder.
            if (NocturneOn == true)
                _worker.UseModsConfig(Core.SaveEditor.WriteNocturneOnlyConfig(
                    Core.GameEnvironment.ModsDir(settings), NocturneConfig));
        }

        public Task<string> Run(string command, string kind, int? slot = null, object edit = null, string backup = null) =>
            _worker.Run(command, kind, slot, edit, backup);

        public void Dispose() => _worker.Dispose();

        /// <summary>
        /// Runs on a worker thread. Worlds are migrated only while the game is not running, and
        /// joined worlds are included in the list.
        /// </summary>
        public async Task<IReadOnlyList<Core.WorldSaves.Entry>> Worlds()
        {
            bool running = GameRunning;
            string profile = _profile;
            return await Task.Run<IReadOnlyList<Core.WorldSaves.Entry>>(() =>
            {
                if (!running) Core.WorldSaves.MigrateAll([profile]);
                return Core.WorldSaves.List(profile, withJoined: true);
            });
        }

        /// <summary>
        /// Folder of the world the active randomizer is playing, found by code and hash or in its
        /// legacy folder if that exists; null when none.
        /// </summary>
        public string PlayingWorld
        {
            get
            {
                Core.Randomizer.World world = Core.Randomizer.Active(_settings);
                if (world == null) return null;
                string folder = Core.WorldSaves.Find(_profile, world.Code, world.Hash)?.Folder;
                if (folder == null
                    && Directory.Exists(Core.WorldSaves.LegacyFolder(_profile, world)))
                    folder = Core.WorldSaves.LegacyFolder(_profile, world);
                return folder;
            }
        }

        /// <summary>
        /// A null folder points the worker back at the profile folder.
        /// </summary>
        public Task UseWorld(string folder)
        {
            return _worker.UseUserDir(folder ?? _profile);
        }

        static string NocturneConfig =>
            Path.Combine(Core.Paths.DataDir, "save-editor-mods.json");

        /// <summary>
        /// Null when the curated mod mode is already Nocturne, which hides the toggle; otherwise
        /// the stored setting.
        /// </summary>
        public bool? NocturneOn => Core.CuratedMods.Mode(_settings) == "nocturne"
            ? null : _settings.Bool(NocturneKey);

        /// <summary>
        /// Turning on makes sure Nocturne is installed, installs or updates it after asking, and
        /// points the worker at a Nocturne-only config. Turning off clears the config. The setting
        /// is saved only if no step threw.
        /// </summary>
        public async Task SetNocturne(bool on)
        {
            string modsDir = Core.GameEnvironment.ModsDir(_settings);
            if (on)
            {
                Core.ModManifest manifest = null;
                string unreachable = null;
                // A manifest fetch failure is kept as a message instead of thrown, so an installed
                // copy can still be used offline.
                try { manifest = await Core.CuratedMods.FetchManifestAsync(); }
                catch (Exception ex) { unreachable = ex.Message; }
                var installed = await Task.Run(() => Core.CuratedMods.Installed(modsDir, manifest));
                var newest = manifest?.Newest;
                // A download is offered when nothing is installed, or when a known install's
                // version differs from the newest.
                var download = newest != null && (installed.Kind == Core.InstalledKind.None
                    || installed.Kind == Core.InstalledKind.Known && installed.Version != newest.Version)
                    ? newest : null;
                if (download == null && installed.Kind == Core.InstalledKind.None)
                    throw new InvalidOperationException(unreachable != null
                        ? Core.Localization.F($"Nocturne is not installed and its download could not be reached: {unreachable}")
                        : Core.Localization.T("Nocturne is not installed and no download is set up."));
                if (download != null)
                {
                    // Size is rounded up to whole megabytes; for example, 12,300,000 bytes shows
                    // as 13 MB.
                    int megabytes = (int)Math.Ceiling(download.Size / 1_000_000.0);
                    bool accepted = Prompt.Confirm(Core.Localization.T("Nocturne"), installed.Kind == Core.InstalledKind.None
                        ? Core.Localization.F($"Nocturne {download.Version} is downloaded once ({megabytes} MB) and kept in your mods folder. Continue?")
                        : Core.Localization.F($"Nocturne {download.Version} is available ({megabytes} MB). It replaces your installed version. Continue?"),
                        Core.Localization.T("Download"));
                    // Declining with nothing installed cancels; declining an update keeps the
                    // installed version and continues.
                    if (!accepted && installed.Kind == Core.InstalledKind.None)
                        throw new InvalidOperationException(Core.Localization.T("Nocturne was not downloaded."));
                    // Install failures are rethrown as InvalidOperationException so Guard shows
                    // the reason.
                    if (accepted) try
                    { await Core.CuratedMods.InstallAsync(download, modsDir, null, CancellationToken.None); }
                    catch (Exception ex)
                    { throw new InvalidOperationException(Core.Localization.F($"Nocturne could not be set up: {ex.Message}")); }
                }
                string config = await Task.Run(() =>
                    Core.SaveEditor.WriteNocturneOnlyConfig(modsDir, NocturneConfig));
                await _worker.UseModsConfig(config);
            }
            else await _worker.UseModsConfig(null);
            _settings.Set(NocturneKey, on);
            _settings.Save();
        }

        /// <summary>
        /// Counts the game as running when a game process is found under the engine folder or the
        /// workspace reports it running. The process handles are disposed right after counting.
        /// </summary>
        public bool GameRunning
        {
            get
            {
                var roots = Core.ProcessTree.GamesIn(Core.Paths.EngineDir);
                bool running = roots.Length > 0;
                foreach (var root in roots) root.Dispose();
                return Core.Workspace.Current.Game.Running | running;
            }
        }
    }
}
