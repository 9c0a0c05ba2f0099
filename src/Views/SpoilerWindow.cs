/*
 * Shows the spoiler's changes as tabs of "where / was / now" rows, with a search box that filters
 * the selected tab. The constructor turns each category into Line records through Add, which drops
 * empty categories. It then builds the heading, a tab strip (only when there are two or more
 * tabs), the search box, the row count and a scrolling list. Fill rebuilds the list from _tab and
 * the search text. It runs once at startup, on every tab change, and 180 ms after typing stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfTextBox = Wpf.Ui.Controls.TextBox;
using BloodborneLauncher.Core;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Views;

/// <summary>
/// The spoiler readout: <see cref="WorldSpoiler"/>'s findings as a filterable
/// table. Built in code, like QuestionWindow.
///
/// Tabs use the same <see cref="Segmented"/> control as the pages.
/// </summary>
public sealed class SpoilerWindow : Window
{
    /// <summary>
    /// Index into _tabs; it matches the Segmented index because the tab choices are built from
    /// _tabs in the same order.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Holds only non-empty categories, in the order they were added.
    /// </summary>
    private readonly List<(string Title, List<Line> Lines)> _tabs = [];
    private readonly StackPanel _list = new();
    private readonly TextBlock _count = LauncherPage.Text("", "Muted");
    private readonly WpfTextBox _search = new() { PlaceholderText = T("Search areas, enemies and items"), PlaceholderEnabled = true };
    /// <summary>
    /// Debounce timer for the search box.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pause = new()
    { Interval = TimeSpan.FromMilliseconds(180) };

    private sealed record Line(string Where, string Was, string Now);

    public SpoilerWindow(string code, WorldSpoiler spoiler)
    {
        // show over the main window
        if (Application.Current.MainWindow is { } main && !ReferenceEquals(main, this))
            Owner = main;

        Title = T("Spoiler") + " " + code;
        Width = 900; Height = 700; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "UiFont");
        UseLayoutRounding = true;

        // theme the title bar once the window handle exists
        SourceInitialized += (_, _) => WindowTheme.Apply(this,
            "DialogBackgroundBrush", "TextFillColorPrimaryBrush", "CardStrokeColorDefaultBrush");

        string Model(string m) => WorldSpoiler.ModelText(spoiler.Models, m);

        Add(T("Enemies"), spoiler.Enemies.Select(e => new Line(
            e.Map, Model(e.From), Model(e.To) + (e.Count > 1 ? $" ×{e.Count}" : ""))));
        Add(T("Bosses"), spoiler.Bosses.Select(b => new Line(b.Map, Model(b.From), Model(b.To))));
        Add(T("Treasure"), spoiler.Treasure.Select(Of));
        Add(T("Shops"), spoiler.Shops.Select(Of));
        Add(T("Drops"), spoiler.Drops.Select(Of));
        Add(T("Starting weapons"), spoiler.Starters.Select(Of));

        var root = new DockPanel { Margin = new Thickness(24) };

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(LauncherPage.Text(T("Spoiler"), "PageTitle"));
        head.Children.Add(LauncherPage.Text(
            code + " · " + T("Names come from your game's English text. Enemies the game gives no name keep their model number."),
            "Muted"));
        if (spoiler.Error != null)
            head.Children.Add(LauncherPage.Text(T("Some names could not be read: ") + spoiler.Error, "Muted"));
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // filter panel
        var bar = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // With a single tab, no strip is shown; that tab is the only content.
        if (_tabs.Count > 1)
        {
            var tabs = new Segmented(_tabs.Select(t =>
                new Choice($"{t.Title} · {t.Lines.Count}", t.Title)).ToList());
            // The first tab is selected without raising Changed; the Fill at the end of the
            // constructor draws it.
            tabs.Select(0, notify: false);
            tabs.Changed += index => { _tab = index; Fill(); };
            tabs.Margin = new Thickness(0, 0, 0, 10);
            bar.Children.Add(tabs);
        }
        bar.Children.Add(_search);
        _count.Margin = new Thickness(2, 8, 0, 0);
        bar.Children.Add(_count);
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        // With no tabs, the search bar still shows, Fill returns early, and the count stays blank.
        if (_tabs.Count == 0)
            root.Children.Add(LauncherPage.Text(T("Nothing changed in this world."), "Muted"));
        else
            root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Each keystroke restarts the timer, so Fill runs once typing has paused for 180 ms.
        _search.TextChanged += (_, _) => { _pause.Stop(); _pause.Start(); };
        // The timer stops itself, so it fires only once per pause.
        _pause.Tick += (_, _) => { _pause.Stop(); Fill(); };
        Fill();
        UiScale.Attach(this, clampHeight: true);
    }

    private static Line Of(WorldSpoiler.Trade t) => new(t.Where, t.Was, t.Now);

    private void Add(string title, IEnumerable<Line> lines)
    {
        var list = lines.ToList();
        // Empty categories never become tabs, so no tab label shows a count of 0.
        if (list.Count > 0) _tabs.Add((title, list));
    }

    private void Fill()
    {
        _list.Children.Clear();
        if (_tabs.Count == 0) return;

        // every search word must appear somewhere in the row
        var words = _search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rows = _tabs[_tab].Lines
            .Where(l => words.All(w => (l.Where + " " + l.Was + " " + l.Now).Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // The header is always added, even when no rows match.
        _list.Children.Add(Row(T("Where"), T("Was"), T("Now"), header: true));
        foreach (var line in rows)
            _list.Children.Add(Row(line.Where, line.Was, line.Now, header: false));

        // Example: 12 matches out of 40 reads "12 of 40 changes"; when all 40 match it reads "40
        // changes".
        _count.Text = rows.Count == _tabs[_tab].Lines.Count
            ? F($"{rows.Count} changes")
            : F($"{rows.Count} of {_tabs[_tab].Lines.Count} changes");
    }

    private static Grid Row(string where, string was, string now, bool header)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, header ? 6 : 2) };
        // Star widths split the row 0.9 : 1.2 : 1.2, so the Where column is the narrowest.
        foreach (var w in new[] { 0.9, 1.2, 1.2 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        // Only data rows get the arrow before the new value.
        string[] cells = [where, was, (header ? "" : "→ ") + now];
        for (int i = 0; i < cells.Length; i++)
        {
            var t = LauncherPage.Text(cells[i], header ? "StatLabel" : "Muted");
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = new Thickness(0, 0, 12, 0);
            // On data rows, the new value uses the primary text colour; the other cells stay
            // muted.
            if (!header && i == 2) t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            Grid.SetColumn(t, i);
            grid.Children.Add(t);
        }
        return grid;
    }
}
