using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using static BloodborneLauncher.Core.SaveEditor;

namespace BloodborneLauncher.Views;

// Modal for adding items to a save: search the worker's catalogue by category
// (weapons, armor, goods with a count, runes), or build a new blood gem from a
// shape and up to three effects. Picks gather in a list and come back together.
internal sealed class SaveEditorAddDialog : Window
{
    /// <summary>One thing to add. Category is the worker's: 0 weapon, 1 armor, 2 new blood gem
    /// (Shape, Effects), 4 goods (Count), 8 rune (Number is its effect, Shape its kind).</summary>
    internal sealed record Pick(int Category, int Number, string Name, int Count, string? Icon, int Shape = 0, GemEffect[]? Effects = null);

    // One line of the worker's "catalog" reply.
    private sealed record Entry(int Number, string Name, string? Icon, int Shape = 0);

    private const int Gem = 2, Goods = 4;
    private static readonly int[] Categories = [0, 1, Goods, Gem, 8];
    private static readonly int[] Shapes = [1, 2, 4, 8, 63];

    private readonly Func<int, string, Task<string>> _catalog;
    private readonly Func<Task<GemEffect[]>> _effects;
    private readonly HashSet<(int, int)> _held;
    private readonly List<Pick> _picks = [];
    private readonly Wpf.Ui.Controls.TextBox _search = new() { PlaceholderEnabled = true, Margin = new Thickness(0, 10, 0, 8) };
    private readonly ListBox _list = new() { SelectionMode = SelectionMode.Extended };
    private readonly ListBox _basket = new() { MinHeight = 70, MaxHeight = 150 };
    private readonly Wpf.Ui.Controls.TextBox _count = new() { Text = "1", Width = 80, Margin = new Thickness(0, 0, 8, 0) };
    private readonly ComboBox _shape = new() { Width = 140, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = LauncherPage.Text("", "Muted");
    private readonly Wpf.Ui.Controls.Button _add, _remove, _ok;
    private readonly DispatcherTimer _pause = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private int _category;
    private int _run;

    public IEnumerable<Pick> Result => _picks;

    public SaveEditorAddDialog(Func<int, string, Task<string>> catalog, IEnumerable<(int, int)> existing, Func<Task<GemEffect[]>> effects)
    {
        _catalog = catalog;
        _effects = effects;
        _held = [.. existing];
        Title = Localization.T("Add items");
        Width = 620; Height = 680; MinWidth = 480; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "UiFont");
        UseLayoutRounding = true;
        SourceInitialized += (_, _) => WindowTheme.Apply(this, "DialogBackgroundBrush", "TextFillColorPrimaryBrush", "CardStrokeColorDefaultBrush");

        var body = new Grid { Margin = new Thickness(22) };
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            body.RowDefinitions.Add(new RowDefinition { Height = height });

        Place(LauncherPage.Text(Localization.T("Add items"), "PageTitle"), 0);
        var tabs = new Segmented([new(Localization.T("Weapons"), "0"), new(Localization.T("Armor"), "1"), new(Localization.T("Goods"), "4"),
            new(Localization.T("Blood gem"), "2"), new(Localization.T("Runes"), "8")]) { Margin = new Thickness(0, 12, 0, 0) };
        tabs.Select(0, false);
        tabs.Changed += index => { _category = Categories[index]; Load(); };
        Place(tabs, 1);
        AutomationProperties.SetName(_search, Localization.T("Search"));
        Place(_search, 2);

        AutomationProperties.SetName(_list, Localization.T("Catalogue"));
        VirtualizingPanel.SetIsVirtualizing(_list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.SelectionChanged += (_, _) => UpdateButtons();
        _list.MouseDoubleClick += (_, _) => { if (_add.IsEnabled) AddSelected(); };
        var listHolder = new Grid();
        listHolder.Children.Add(_list);
        _status.Margin = new Thickness(12, 24, 12, 0);
        _status.TextWrapping = TextWrapping.Wrap;
        _status.VerticalAlignment = VerticalAlignment.Top;
        listHolder.Children.Add(_status);
        Place(listHolder, 3);

        foreach (var shape in Shapes) _shape.Items.Add(ItemRow.ShapeName(shape));
        _shape.SelectedIndex = 0;
        AutomationProperties.SetName(_shape, Localization.T("Shape"));
        AutomationProperties.SetName(_count, Localization.T("Count"));
        _count.TextChanged += (_, _) => UpdateButtons();
        _add = Small(Localization.T("Add to the list"), AddSelected);
        Place(new WrapPanel { Margin = new Thickness(0, 10, 0, 14), Children = { _count, _shape, _add } }, 4);

        Place(LauncherPage.Text(Localization.T("To add"), "GroupHeader"), 5);
        _basket.SelectionChanged += (_, _) => UpdateButtons();
        Place(_basket, 6);

        var footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var width in new GridLength[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        _remove = Small(Localization.T("Remove"), () => { _picks.RemoveAt(_basket.SelectedIndex); ShowBasket(); Load(); });
        Column(_remove, 0);
        var cancel = new Wpf.Ui.Controls.Button { Content = Localization.T("Cancel"), MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => Close();
        Column(cancel, 2);
        _ok = new Wpf.Ui.Controls.Button { Content = Localization.T("Add"), Appearance = Wpf.Ui.Controls.ControlAppearance.Primary, MinWidth = 90 };
        // Cancel and Escape leave DialogResult unset, which the caller reads as nothing added.
        _ok.Click += (_, _) => DialogResult = true;
        Column(_ok, 3);
        Place(footer, 7);

        Content = body;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
        // The search waits for a pause in typing: each letter would otherwise ask the worker.
        _search.TextChanged += (_, _) => { _pause.Stop(); _pause.Start(); };
        _pause.Tick += (_, _) => { _pause.Stop(); Load(); };
        Loaded += (_, _) => { _search.Focus(); Load(); };
        UiScale.Attach(this, true);

        void Place(UIElement element, int row)
        {
            Grid.SetRow(element, row);
            body.Children.Add(element);
        }

        void Column(UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            footer.Children.Add(element);
        }
    }

    private static Wpf.Ui.Controls.Button Small(string text, Action click)
    {
        var button = new Wpf.Ui.Controls.Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 6, 12, 6) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Fills the list for the current category and search: the worker's catalogue, or
    /// for a new gem the effects to give it.</summary>
    private async void Load()
    {
        bool gem = _category == Gem;
        _search.PlaceholderText = gem ? Localization.T("Search effects") : Localization.T("Search by name");
        _count.Visibility = _category == Goods ? Visibility.Visible : Visibility.Collapsed;
        _shape.Visibility = gem ? Visibility.Visible : Visibility.Collapsed;
        // As in the gem dialog: a reply for an older category or search is dropped when it comes
        // in after a newer one.
        int run = ++_run, category = _category;
        string text = _search.Text.Trim();
        List<ListBoxItem> items;
        try
        {
            if (gem)
                items = (await _effects())
                    .Where(e => (e.Text ?? "").Contains(text, StringComparison.CurrentCultureIgnoreCase))
                    .Select(e => new ListBoxItem { Content = e.Text ?? e.Id.ToString(), Tag = e }).ToList();
            else
                items = Parse<Entry[]>(await _catalog(category, text)).Select(e =>
                {
                    // Goods already in the save or on the list are changed through their count
                    // instead, so they can't be picked twice.
                    bool held = category == Goods && (_held.Contains((Goods, e.Number)) || _picks.Any(p => p.Category == Goods && p.Number == e.Number));
                    return new ListBoxItem { Content = held ? e.Name + " · " + Localization.T("already held") : e.Name, Tag = e, IsEnabled = !held };
                }).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or JsonException)
        {
            if (run != _run) return;
            _list.ItemsSource = null;
            _status.Text = ex is InvalidOperationException ? ex.Message : Localization.T("The catalogue could not be read.");
            _status.Visibility = Visibility.Visible;
            return;
        }
        if (run != _run) return;
        _list.ItemsSource = items;
        _status.Text = Localization.T("Nothing matches the search.");
        _status.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateButtons();
    }

    /// <summary>Adds the selected entries, one pick each; for a gem, one gem holding the selected
    /// effects in the order they were picked.</summary>
    private void AddSelected()
    {
        var tags = _list.SelectedItems.Cast<ListBoxItem>().Select(i => i.Tag).ToList();
        if (_category == Gem)
            _picks.Add(new(Gem, 0, Localization.T("New blood gem"), 1, null, Shapes[_shape.SelectedIndex], [.. tags.Cast<GemEffect>()]));
        else
        {
            int count = _category == Goods ? int.Parse(_count.Text.Trim()) : 1;
            foreach (Entry e in tags)
                _picks.Add(new(_category, e.Number, e.Name, count, e.Icon, e.Shape));
        }
        _list.UnselectAll();
        ShowBasket();
        // Reloaded so goods just added show as held.
        if (_category == Goods) Load();
    }

    private void ShowBasket()
    {
        _basket.ItemsSource = _picks.Select(p => p.Category == Gem
            ? p.Name + " · " + ItemRow.ShapeName(p.Shape) + ": " + string.Join(", ", (p.Effects ?? []).Select(e => e.Text))
            : p.Name + (p.Count > 1 ? " × " + p.Count : "")).ToList();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Selection events can fire while the constructor is still building; _ok comes last.
        if (_ok == null) return;
        int selected = _list.SelectedItems.Count;
        _add.IsEnabled = _category == Gem
            ? selected is > 0 and <= ItemRow.MaxGemEffects
            : selected > 0 && (_category != Goods || int.TryParse(_count.Text.Trim(), out var n) && n > 0);
        _remove.IsEnabled = _basket.SelectedIndex >= 0;
        _ok.IsEnabled = _picks.Count > 0;
    }
}
