/*
 * A modal WPF dialog lets the user tick enemy models from EnemyCatalog.All and hands back the
 * chosen model numbers in Result. The constructor builds the whole layout in code: a header with
 * search box, kind and area combo boxes, a wrap panel with one checkbox per catalog enemy, and a
 * footer with a count and buttons. Search, kind and area changes all run Filter, which only
 * toggles Visibility. Box clicks and Untick all run UpdateCount. Use_Click merges the ticked
 * models with the unknown ones into a sorted, duplicate-free list and closes the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BloodborneLauncher.Core;
using Brushes = System.Windows.Media.Brushes;
using T = BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Views;

/// <summary>
/// Picker for the distinct-enemy pool: a chip list of checkboxes with search,
/// a kind filter and an area filter on top. The filters only hide boxes: a
/// checkbox that is filtered away still holds its state.
/// </summary>
internal sealed class EnemyPickerDialog : Window
{
    /// <summary>
    /// Pairs each catalog enemy with its checkbox in catalog order; the wrap panel is filled in the
    /// same order.
    /// </summary>
    private readonly List<Entry> _entries;
    private readonly Wpf.Ui.Controls.TextBox _search;
    private readonly ComboBox _kind, _area;
    private readonly TextBlock _count, _empty;
    /// <summary>
    /// These models count toward the total and go into Result, but they have no box, so Untick all
    /// leaves them picked and the count can stay above zero.
    /// </summary>
    private readonly int[] _outside;
    /// <summary>
    /// Sorted by current culture. Index 0 of _area is Every area, so combo index i maps to _areas[i
    /// - 1].
    /// </summary>
    private readonly string[] _areas;
    /// <summary>
    /// Changes only the title, description and count wording; Result is built the same way either
    /// way.
    /// </summary>
    private readonly bool _only;

    /// <summary>
    /// Stays an empty list when the dialog is cancelled, since only Use_Click assigns it.
    /// </summary>
    public List<int> Result { get; private set; } = new();

    private sealed record Entry(EnemyCatalog.Enemy Enemy, CheckBox Box);

    /// <summary>
    /// <paramref name="only"/> makes it the picker of the only enemies allowed; otherwise it picks
    /// the ones left out.
    /// </summary>
    public EnemyPickerDialog(IReadOnlyList<int> picked, bool only = false)
    {
        _only = only;
        Title = only ? T.T("Only these enemies") : T.T("Enemies left out");
        Width = 760; Height = 640; MinWidth = 520; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "UiFont");
        UseLayoutRounding = true;
        SourceInitialized += Window_SourceInitialized;
        Loaded += Window_Loaded;

        // Models the catalog does not know get no box; Use_Click keeps them picked.
        _outside = picked.Where(m => EnemyCatalog.All.All(e => e.Model != m)).Distinct().ToArray();
        _areas = EnemyCatalog.All.SelectMany(e => e.Areas).Distinct().OrderBy(a => a, System.StringComparer.CurrentCulture).ToArray();

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(LauncherPage.Text(Title, "PageTitle"));
        var about = LauncherPage.Text(only
            ? T.T("Only the ticked enemies can turn up in the world. With none ticked, every enemy can.")
            : T.T("The ticked enemies never turn up in the world."), "Muted");
        about.TextWrapping = TextWrapping.Wrap;
        head.Children.Add(about);
        _search = new Wpf.Ui.Controls.TextBox
        {
            PlaceholderText = T.T("Search names, codes and areas"), PlaceholderEnabled = true,
            Width = 260, Margin = new Thickness(0, 12, 8, 0),
        };
        // Index 3 shows only the ticked boxes, as Filter reads it.
        _kind = new ComboBox
        {
            Width = 150, Margin = new Thickness(0, 12, 8, 0),
            Items = { T.T("Every kind"), T.T("Regular"), T.T("Difficult"), T.T("Ticked") }, SelectedIndex = 0,
        };
        _area = new ComboBox { Width = 220, Margin = new Thickness(0, 12, 0, 0) };
        _area.Items.Add(T.T("Every area"));
        foreach (var area in _areas)
            _area.Items.Add(area);
        _area.SelectedIndex = 0;
        head.Children.Add(LauncherPage.Row(_search, _kind, _area));

        var chips = new WrapPanel();
        // A model listed twice in picked still ticks its single box once.
        _entries = EnemyCatalog.All.Select(e => new Entry(e, new CheckBox
        {
            Content = e.Name, IsChecked = picked.Contains(e.Model),
            ToolTip = e.Code + " · " + string.Join(", ", e.Areas), Margin = new Thickness(0, 2, 14, 2),
        })).ToList();
        foreach (var (_, box) in _entries)
        {
            box.Click += Box_Click;
            chips.Children.Add(box);
        }
        _empty = LauncherPage.Text(T.T("No enemy matches."), "Muted");
        _empty.Visibility = Visibility.Collapsed;

        var foot = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        DockPanel.SetDock(foot, Dock.Bottom);
        _count = LauncherPage.Text("", "Muted");
        _count.VerticalAlignment = VerticalAlignment.Center;
        foot.Children.Add(_count);
        var use = new Wpf.Ui.Controls.Button
        {
            Content = T.T("Use"), Appearance = Wpf.Ui.Controls.ControlAppearance.Primary, MinWidth = 90, IsDefault = true,
        };
        use.Click += Use_Click;
        var cancel = new Wpf.Ui.Controls.Button { Content = T.T("Cancel"), MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var clear = new Wpf.Ui.Controls.Button { Content = T.T("Untick all"), Margin = new Thickness(0, 0, 8, 0) };
        // The count is taken again once the boxes are cleared.
        clear.Click += ClearBoxes_Click;
        clear.Click += Recount_Click;
        // Each button docks right in turn, so Use ends up rightmost, then Cancel, then Untick all.
        // The count, added first with the default left dock, stays on the left.
        foreach (var button in new[] { use, cancel, clear })
        {
            DockPanel.SetDock(button, Dock.Right);
            foot.Children.Add(button);
        }

        var root = new DockPanel { Margin = new Thickness(22) };
        root.Children.Add(head);
        root.Children.Add(foot);
        // Added last, the scroll viewer fills the space left between header and footer, because
        // the root panel keeps LastChildFill on.
        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { chips, _empty } },
        });
        Content = root;

        // Wired only after the combo boxes got SelectedIndex 0, so construction never runs Filter
        // and every box starts visible.
        _search.TextChanged += Search_Changed;
        _kind.SelectionChanged += Kind_Changed;
        _area.SelectionChanged += Area_Changed;
        UpdateCount();
    }

    /// <summary>
    /// Shows only the boxes that match every search term, the chosen area
    /// and the chosen kind.
    /// </summary>
    private void Filter()
    {
        // Example: "blood bea" gives two terms, and each must appear case-insensitively somewhere
        // in the name, code or areas. Empty text gives no terms, and All over none is true.
        var terms = (_search.Text ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

        // Null means no area restriction.
        string area = _area.SelectedIndex > 0 ? _areas[_area.SelectedIndex - 1] : null;

        int shown = 0;
        foreach (var (e, box) in _entries)
        {
            var haystack = $"{e.Name} {e.Code} {string.Join(" ", e.Areas)}";
            bool match = terms.All(t => haystack.Contains(t, System.StringComparison.CurrentCultureIgnoreCase))
                && (area is null || e.Areas.Contains(area))
                && _kind.SelectedIndex switch
                {
                    1 => !e.Difficult,
                    2 => e.Difficult,
                    3 => box.IsChecked == true,
                    _ => true,
                };
            box.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            if (match)
                shown++;
        }

        // The "No enemy matches." line replaces the empty chip list when nothing passes.
        _empty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateCount()
    {
        // Example: three ticked boxes plus two unknown models gives 5.
        int picked = _entries.Count(e => e.Box.IsChecked == true) + _outside.Length;
        _count.Text = picked == 0
            ? T.T("Every enemy can appear.")
            : _only ? T.F($"Only {picked}") : T.F($"{picked} left out");
    }

    /// <summary>
    /// Runs once the window handle exists, before first display.
    /// </summary>
    private void Window_SourceInitialized(object sender, System.EventArgs e) =>
        WindowTheme.Apply(this, "DialogBackgroundBrush", "TextFillColorPrimaryBrush", "CardStrokeColorDefaultBrush");

    // ── handlers ──────────────────────────────────────────────────────
    private void Recount_Click(object sender, RoutedEventArgs e)
    {
        UpdateCount();
    }

    private void Box_Click(object sender, RoutedEventArgs e)
    {
        UpdateCount();

        // Only the Ticked view depends on tick state, so only it refilters, which makes an
        // unticked box vanish at once.
        if (_kind.SelectedIndex == 3)
            Filter();
    }

    private void ClearBoxes_Click(object sender, RoutedEventArgs e)
    {
        foreach (var (_, box) in _entries)
            box.IsChecked = false;
        // Refiltering empties the Ticked view right away. Recount_Click is subscribed after this
        // handler, so it sees the cleared boxes.
        Filter();
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        // Models the saved selection held that the catalog does not know
        // stay picked, or OK would quietly drop them.
        Result = _entries.Where(e => e.Box.IsChecked == true)
            .Select(e => e.Enemy.Model)
            .Concat(_outside)
            .Distinct().OrderBy(m => m).ToList();
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Filter();
    private void Kind_Changed(object sender, SelectionChangedEventArgs e) => Filter();
    private void Area_Changed(object sender, SelectionChangedEventArgs e) => Filter();

    /// <summary>
    /// Focuses the search box so typing filters at once.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e) => _search.Focus();
}
