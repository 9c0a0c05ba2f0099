using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>
/// A page of tabs. Each tab is its own page, shown by a Frame under the navigation bar.
/// One page per tab, built the first time its tab is opened.
///
/// The Frame keeps no history: after every navigation its back entries are removed,
/// since the tabs in the bar are the navigation.
///
/// Sections with Type == null are special punch-through sections. They don't get a Frame.
///
/// Overriders should also override Activate() to handle special sections.
/// </summary>
public abstract class SectionPage : LauncherPage
{
    private readonly Segmented _tabs;
    /// <summary>
    /// Keyed by type, so sections that share a type share one page, built once.
    /// </summary>
    private readonly Dictionary<Type, LauncherPage> _pages = [];
    private readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden, Focusable = false };
    private readonly (string Key, string Header, Type? Type)[] Sections;
    /// <summary>
    /// -1 until a typed tab has been opened; a typeless first section leaves it there.
    /// </summary>
    private int _current = -1;

    protected SectionPage(string title, (string Key, string Header, Type? Type)[] sections) : base(title, "")
    {
        Sections = sections;

        _tabs = new Segmented(Sections.Select(s => new Choice(s.Header, s.Key, null)).ToArray(), null)
        {
            // Each tab gets at least 104 units: four sections give a bar at least 416 wide.
            HorizontalAlignment = HorizontalAlignment.Center, MinWidth = Sections.Length * 104,
            Margin = new Thickness(0, 6, 0, 2),
        };
        _tabs.Changed += Open;

        // Every removal can expose an older entry, so this loops until the journal is empty.
        _frame.Navigated += (_, _) => { while (_frame.CanGoBack) _frame.RemoveBackEntry(); };

        var stack = new Grid();
        stack.RowDefinitions.Add(new() { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new());
        stack.Children.Add(_tabs);
        Grid.SetRow(_frame, 1);
        stack.Children.Add(_frame);
        Content = stack;

        // The first section is opened at once, so sections must not be empty.
        Open(0);
    }

    public void ShowSection(string key)
    {
        var index = Array.FindIndex(Sections, s => s.Key == key);
        // An unknown key is ignored.
        if (index >= 0) Open(index);
    }

    public IEnumerable<string> SectionKeys => Sections.Select(s => s.Key);

    /// <summary>Build the page behind a tab if it hasn't been built yet, without showing it.</summary>
    public void MakeSection(string key)
    {
        var index = Array.FindIndex(Sections, s => s.Key == key);
        if (index >= 0 && Sections[index].Type is { } type)
            PageOf(type);
    }

    /// <summary>
    /// Only pages already built, in section order; sections sharing a type each list the same page.
    /// </summary>
    public IEnumerable<(string Key, string Header, LauncherPage Page)> MadeSectionPages() =>
        Sections
            .Where(s => s.Type != null && _pages.ContainsKey(s.Type))
            .Select(s => (s.Key, s.Header, _pages[s.Type!]));

    /// <summary>Handle a section with no type.</summary>
    protected virtual void Activate(string key) { }

    private LauncherPage PageOf(Type type)
    {
        if (!_pages.TryGetValue(type, out var page))
            _pages[type] = page = (LauncherPage)Activator.CreateInstance(type)!;
        return page;
    }

    private void Open(int index)
    {
        var type = Sections[index].Type;
        if (type is null)
        {
            // Not a real tab -- select whatever was showing again.
            if (_current >= 0) _tabs.Select(_current, false);
            Activate(Sections[index].Key);
            return;
        }
        // Keeps the bar in step when the tab was opened through ShowSection rather than a click.
        _tabs.Select(index, false);
        var page = PageOf(type);
        // Only navigate when the tab actually changes.
        if (_current != index) _frame.Navigate(page);
        // OnShown runs even when the tab was already showing, so opening it again still notifies
        // the page.
        _current = index; page.OnShown();
    }

    public override void OnShown()
    {
        // Pass it on to the page of the tab that is showing.
        if (_current >= 0 && Sections[_current].Type is { } type && _pages.TryGetValue(type, out var page))
            page.OnShown();
    }
}
