using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>
/// Finds setting rows across pages and ranks them.
///
/// Results are rows, not headings: each hit carries a score, so a match in the title outranks
/// a match found only in the row's other text.
///
/// Rows are found through the window's logical tree.
/// </summary>
public static class SettingSearch
{
    public const int MaxHits = 8;

    public sealed record Place(string Name, LauncherPage Page, Action Show);

    /// <summary>Every element under root in the logical tree, without looking inside
    /// setting rows or frames.</summary>
    public static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // OfType drops logical children that are plain content, such as strings.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            // A row is its own searchable thing, and an embedded page is another tree.
            if (child is not SettingRow and not Frame)
                foreach (var deeper in Descendants(child)) yield return deeper;
        }
    }

    /// <summary>One hit as a row: the setting, where it is -- page and tab -- dimmed, and under it
    /// the text that matched.</summary>
    public static Border View(Hit hit)
    {
        TextBlock Tinted(TextBlock block, string brush)
        {
            block.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return block;
        }

        var title = Tinted(new TextBlock
        {
            Text = hit.Row.Title, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }, "TextFillColorPrimaryBrush");
        var path = Tinted(new TextBlock
        {
            Text = hit.Row.Section is { Length: > 0 } tab && !hit.Place.Name.EndsWith(tab, StringComparison.Ordinal)
                ? hit.Place.Name + " › " + tab : hit.Place.Name,
            FontSize = 11, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        }, "TextFillColorTertiaryBrush");

        // A two-column grid: the setting, then where it is.
        var grid = new Grid();
        // The title takes the remaining width and trims; the place column is only as wide as its
        // text.
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(title);
        Grid.SetColumn(path, 1);
        grid.Children.Add(path);
        var stack = new StackPanel { Children = { grid } };
        if (hit.Snippet is { Length: > 0 } where)
            stack.Children.Add(Tinted(new TextBlock
            {
                Text = where.ReplaceLineEndings(" "), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new(0, 2, 0, 0),
            }, "TextFillColorTertiaryBrush"));
        // A transparent background, unlike none, makes the whole padded area take mouse input. Tag
        // carries the hit for whoever handles the row.
        return new Border
        {
            Child = stack, Tag = hit, Padding = new(10, 6, 10, 6), CornerRadius = new(6),
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
        };
    }

    /// <summary>Shown when no row matches, set in like a result row.</summary>
    public static TextBlock Nothing(string query)
    {
        var text = LauncherPage.Text(Localization.F($"No setting matches \"{query.Trim()}\"."), "Faint");
        text.Margin = new(10, 7, 10, 7);
        return text;
    }

    /// <summary>
    /// Rows where every word of the query is found somewhere, best first: the whole query in the
    /// title ranks highest, then every word in the title, then words found elsewhere on the row.
    /// </summary>
    public static List<Hit> Find(IEnumerable<Place> places, string query)
    {
        // Trimmed before the whole-query test, so spaces at either end cannot stop a title match.
        // Words split on spaces only.
        query = query.Trim();
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<Hit>();
        // A blank query finds nothing rather than every row.
        if (words.Length == 0) return hits;

        foreach (var place in places)
            foreach (var row in place.Page.SearchRows())
                if (Match(row, place, query, words) is { } hit) hits.Add(hit);

        // The sort is stable, so equal scores keep page and row order before the first eight are
        // taken.
        return [.. hits.OrderByDescending(h => h.Score).Take(MaxHits)];
    }

    private static Hit? Match(SettingRow row, Place place, string query, string[] words)
    {
        var title = row.Title;
        // The whole query in the title: best at the start, then at the start of a word.
        if (title.IndexOf(query, StringComparison.OrdinalIgnoreCase) is var at and >= 0)
            return new(row, place, null, at == 0 ? 100 : char.IsLetterOrDigit(title[at - 1]) ? 60 : 80);

        var info = row.Info ?? "";
        // Hint text counts only while it is visible.
        var hint = row.Hint.Visibility == Visibility.Visible ? row.Hint.Text : "";
        // Each word may match a different field; a word found only in the section or place name
        // still counts.
        if (!words.All(w => Has(title, w) || Has(info, w) || Has(hint, w)
                         || Has(row.Choices, w) || Has(row.Section ?? "", w) || Has(place.Name, w)))
            return null;

        // Every word in the title.
        var titled = words.Count(w => Has(title, w));
        // For example "rate frame": both words are in the title but not as one phrase.
        if (titled == words.Length) return new(row, place, null, 50);

        // Where the words outside the title were found, so the caption shows what matched.
        var matched = words.Any(w => !Has(title, w) && Has(info, w)) ? info
            : words.Any(w => !Has(title, w) && Has(hint, w)) ? hint
            : words.Any(w => !Has(title, w) && Has(row.Choices, w)) ? Localization.T("Options: ") + row.Choices
            : null;
        // Three words with two in the title score 30.
        return new(row, place, matched, 10 + 10 * titled);
    }

    // Ordinal and case-insensitive.
    private static bool Has(string text, string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);

    public sealed record Hit(SettingRow Row, Place Place, string? Snippet, int Score);
}
