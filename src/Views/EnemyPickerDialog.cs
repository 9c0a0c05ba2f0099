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
    private readonly List<Entry> _entries;
    private readonly Wpf.Ui.Controls.TextBox _search;
    private readonly ComboBox _kind, _area;
    private readonly TextBlock _count, _empty;
    private readonly int[] _outside;
    private readonly string[] _areas;
    private readonly bool _only;

    public List<int> Result { get; private set; } = new();

    private sealed record Entry(EnemyCatalog.Enemy Enemy, CheckBox Box);

    /// <summary>
    /// Shows only the boxes that match every search term, the chosen area
    /// and the chosen kind.
    /// </summary>
    private void Filter()
    {
        // An empty search gives no terms, and All over no terms is true, so every box passes this
        // test.
        var terms = (_search.Text ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

        // Index 0 of the area list means any area, so later entries map to _areas shifted by one.
        string area = _area.SelectedIndex > 0 ? _areas[_area.SelectedIndex - 1] : null;

        int shown = 0;
        foreach (var (e, box) in _entries)
        {
            // Terms may hit the name, the code or any area, and each term must hit somewhere.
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

        _empty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateCount()
    {
        // Models in _outside have no checkbox but still count as picked, so the total can be
        // nonzero with every box unticked.
        int picked = _entries.Count(e => e.Box.IsChecked == true) + _outside.Length;
        _count.Text = picked == 0
            ? T.T("Every enemy can appear.")
            : _only ? T.F($"Only {picked}") : T.F($"{picked} left out");
    }

    private void Window_SourceInitialized(object sender, System.EventArgs e) =>
        WindowTheme.Apply(this, "DialogBackgroundBrush", "TextFillColorPrimaryBrush", "CardStrokeColorDefaultBrush");

    // ── handlers ──────────────────────────────────────────────────────
    private void AllBoxes_Click(object sender, RoutedEventArgs e)
    {
        UpdateCount();
    }

    private void OnlyOnes_Click(object sender, RoutedEventArgs e)
    {
        UpdateCount();

        // Kind index 3 shows only ticked boxes, so a tick change must refilter or an unticked box
        // would stay shown.
        if (_kind.SelectedIndex == 3)
            Filter();
    }

    private void ClearBoxes_Click(object sender, RoutedEventArgs e)
    {
        foreach (var (_, box) in _entries)
            box.IsChecked = false;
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
        // Setting DialogResult closes a modal dialog, so Result must be filled first.
        DialogResult = true;
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Filter();
    private void Kind_Changed(object sender, SelectionChangedEventArgs e) => Filter();
    private void Area_Changed(object sender, SelectionChangedEventArgs e) => Filter();

    private void Window_Loaded(object sender, RoutedEventArgs e) => _search.Focus();
}
