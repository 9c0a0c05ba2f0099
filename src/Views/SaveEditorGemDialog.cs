/*
 * A modal dialog that works on a private copy of a gem's effects and rebuilds the upper list from
 * that copy after every edit, while the lower list shows a searchable view of the catalogue. Every
 * selection change and every Show call runs UpdateButtons, which enables the Replace, Add, Remove,
 * Move up and OK buttons from the two selections and the effect count. When a preview callback is
 * supplied, each rebuild sends the current effect ids to it and applies the returned name and
 * icon, ignoring answers that a newer request has overtaken. OK stores a snapshot in Result and
 * sets DialogResult, while Cancel and Escape close without setting Result.
 */
using BloodborneLauncher.Core;
using static BloodborneLauncher.Core.SaveEditor;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Wpf.Ui.Controls;
using Brushes = System.Windows.Media.Brushes;

namespace BloodborneLauncher.Views;

// Modal for editing a blood gem's effect entries: reorder, replace or remove
// the effect slots, and add new ones from the complete catalogue.
internal sealed class SaveEditorGemDialog : Window
{
    /// <summary>
    /// The working list that every button edits in place; the caller's list is never touched, and
    /// only OK copies this list out.
    /// </summary>
    private readonly List<GemEffect> _effects;
    private readonly ListBox _current = new();
    private readonly ListBox _choices = new();
    private readonly Wpf.Ui.Controls.TextBox _search = new();
    private readonly Wpf.Ui.Controls.Button _replace, _add, _remove, _up, _ok;
    private readonly Func<int[], Task<GemPreview>>? _preview;
    private readonly System.Windows.Controls.Image _icon = new() { Width = 44, Height = 44, Margin = new Thickness(0, 0, 12, 0), Visibility = Visibility.Collapsed };
    private readonly System.Windows.Controls.TextBlock _name;
    /// <summary>
    /// Counts preview requests so that only the newest request's answer is applied.
    /// </summary>
    private int _previewRun;
    public GemEffect[]? Result { get; private set; }

    public SaveEditorGemDialog(string gem, IReadOnlyList<GemEffect> current, IReadOnlyList<GemEffect> choices,
        Func<int[], Task<GemPreview>>? preview = null)
    {
        // The spread builds a new list, so cancelling leaves the caller's effects as they were.
        _effects = [.. current];
        _preview = preview;
        Title = Localization.T("Edit effects");
        Width = 620; Height = 640; MinWidth = 480; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "DialogBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(FontFamilyProperty, "UiFont");
        UseLayoutRounding = true;
        SourceInitialized += (_, _) => WindowTheme.Apply(this, "DialogBackgroundBrush", "TextFillColorPrimaryBrush", "CardStrokeColorDefaultBrush");

        var body = new Grid { Margin = new Thickness(22) };
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            body.RowDefinitions.Add(new RowDefinition { Height = height });

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        _name = LauncherPage.Text(gem, "PageTitle");
        _name.TextTrimming = TextTrimming.CharacterEllipsis;
        _name.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(_icon, Dock.Left);
        header.Children.Add(new DockPanel { Children = { _icon, _name } });
        var hint = LauncherPage.Text(Localization.T("Up to 3 effects. The first one decides the gem's name and icon; a cursed effect makes it a cursed gem."), "Muted");
        hint.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(hint);
        Place(header, 0);

        _current.DisplayMemberPath = "Text";
        _current.MinHeight = 96;
        AutomationProperties.SetName(_current, Localization.T("Effects"));
        _current.SelectionChanged += (_, _) => UpdateButtons();
        Place(_current, 1);

        var moves = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 8, 0, 14) };
        _up = Small(Localization.T("Move up"), Move);
        // Removes the selected slot and selects the slot above it, or the first slot when the
        // removed slot was first. For example, removing index 0 of two effects selects the new
        // index 0. The button is enabled only when a slot is selected and more than one effect
        // remains, so this button cannot empty the list.
        _remove = Small(Localization.T("Remove effect"), () => { _effects.RemoveAt(_current.SelectedIndex); Show(Math.Max(0, _current.SelectedIndex - 1)); });
        moves.Children.Add(_up);
        moves.Children.Add(_remove);
        Place(moves, 2);

        Place(LauncherPage.Text(Localization.T("All blood gem effects"), "GroupHeader"), 3);
        _search.PlaceholderText = Localization.T("Search effects");
        AutomationProperties.SetName(_search, Localization.T("Search effects"));
        _search.Margin = new Thickness(0, 0, 0, 8);
        Place(_search, 4);
        // A copy of the catalogue is wrapped in a view so that searching filters what is shown
        // without changing choices. Whitespace-only text trims to an empty string, which every
        // effect contains, so all effects stay visible. Null effect text is matched as empty.
        var view = (ListCollectionView)CollectionViewSource.GetDefaultView(choices.ToList());
        view.Filter = o => o is GemEffect effect && (_search.Text.Length == 0 || (effect.Text ?? "").Contains(_search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
        _search.TextChanged += (_, _) => view.Refresh();
        _choices.ItemsSource = view;
        _choices.DisplayMemberPath = "Text";
        AutomationProperties.SetName(_choices, Localization.T("All blood gem effects"));
        VirtualizingPanel.SetIsVirtualizing(_choices, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(_choices, ScrollBarVisibility.Disabled);
        _choices.SelectionChanged += (_, _) => UpdateButtons();
        Place(_choices, 5);

        var footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var width in new GridLength[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        _replace = Small(Localization.T("Replace selected"), Replace);
        Column(_replace, 0);
        _add = Small(Localization.T("Add effect"), Append);
        Column(_add, 1);
        // A double-click prefers replacing the selected slot and only appends when no slot is
        // selected and there is room.
        _choices.MouseDoubleClick += (_, _) => { if (_replace.IsEnabled) Replace(); else if (_add.IsEnabled) Append(); };
        var cancel = new Wpf.Ui.Controls.Button { Content = Localization.T("Cancel"), MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => Close();
        Column(cancel, 3);
        _ok = new Wpf.Ui.Controls.Button { Content = Localization.T("OK"), Appearance = Wpf.Ui.Controls.ControlAppearance.Primary, MinWidth = 90 };
        _ok.Click += (_, _) => { Result = _effects.ToArray(); DialogResult = true; };
        Column(_ok, 4);
        Place(footer, 6);

        Content = body;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
        // Selects the first effect, sets the initial button states and starts the first preview.
        Show(0);
        UiScale.Attach(this, true);

        void Place(System.Windows.UIElement element, int row)
        {
            Grid.SetRow(element, row);
            body.Children.Add(element);
        }

        void Column(System.Windows.UIElement element, int column)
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

    /// <summary>
    /// Clearing ItemsSource before assigning a fresh array makes the list show in-place swaps and
    /// replacements. The requested index is clamped to the last item, or set to -1 when the list is
    /// empty. For example, Show(5) with two effects selects index 1.
    /// </summary>
    private void Show(int select)
    {
        _current.ItemsSource = null;
        _current.ItemsSource = _effects.ToArray();
        _current.SelectedIndex = _effects.Count == 0 ? -1 : Math.Min(select, _effects.Count - 1);
        UpdateButtons();
        RefreshPreview();
    }

    // The first effect decides what the result is called and what it looks
    // like, so the name line and the icon follow the first slot as it changes.
    private async void RefreshPreview()
    {
        if (_preview == null || _effects.Count == 0)
            return;
        // Tags this request before awaiting so that a later edit can make its answer stale.
        var run = ++_previewRun;
        var picture = await _preview([.. _effects.Select(e => e.Id)]);
        // If the preview for run 3 completes after run 4 has started, run 3's result is dropped so
        // that an older name or icon cannot overwrite a newer one.
        if (run != _previewRun || picture == null)
            return;
        // A null name keeps the current title, which starts as the gem name passed in.
        if (picture.Name != null)
            _name.Text = picture.Name;
        _icon.Source = ItemRow.LoadIcon(picture.Icon);
        _icon.Visibility = _icon.Source == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateButtons()
    {
        // The selection handlers are wired before the buttons are created, so any call made while
        // the window is still being built returns here instead of touching null buttons.
        if (_ok == null)
            return;
        var have = _choices.SelectedItem != null;
        var selected = _current.SelectedIndex >= 0;
        _replace.IsEnabled = have && selected;
        // Adding stops at ItemRow.MaxGemEffects, and OK requires between one effect and that
        // limit.
        _add.IsEnabled = have && _effects.Count < ItemRow.MaxGemEffects;
        _remove.IsEnabled = selected && _effects.Count > 1;
        _up.IsEnabled = _current.SelectedIndex > 0;
        _ok.IsEnabled = _effects.Count is > 0 and <= ItemRow.MaxGemEffects;
    }

    private void Replace()
    {
        // Both a catalogue pick and a selected slot are required, which mirrors the enabling rule
        // for double-click and the button.
        if (_choices.SelectedItem is not GemEffect effect || _current.SelectedIndex < 0)
            return;
        var at = _current.SelectedIndex;
        // The new effect takes the old one's position, so the slot order, including which effect
        // comes first, is preserved.
        _effects[at] = effect;
        Show(at);
    }

    private void Append()
    {
        if (_choices.SelectedItem is not GemEffect effect || _effects.Count >= ItemRow.MaxGemEffects)
            return;
        _effects.Add(effect);
        Show(_effects.Count - 1);
    }

    private void Move()
    {
        // Swaps the selected effect with the one above it and keeps it selected at its new index.
        // For example, with the selection at index 2, indexes 1 and 2 swap and index 1 becomes
        // selected. Index 0 or no selection does nothing.
        var at = _current.SelectedIndex;
        if (at <= 0)
            return;
        (_effects[at - 1], _effects[at]) = (_effects[at], _effects[at - 1]);
        Show(at - 1);
    }
}
