using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Brushes = System.Windows.Media.Brushes;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// One row of the settings page: an icon, a title and an optional plain-language hint, with its
/// control laid on the right -- or, when the control reads better under the words, beneath them at
/// full width.
public sealed class SettingRow : Border
{
    public SymbolIcon Icon { get; }
    public TextBlock Hint { get; }
    public TextBlock Warning { get; }
    public StackPanel TitleLine { get; }
    public string Title { get; }
    public string Info { get; }
    public bool Searchable { get; set; }
    public string Section { get; set; }
    public bool ShowIcon { get => Icon.Visibility == Visibility.Visible; set => Icon.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    public string Choices { get; set; } = "";

    public SettingRow(SymbolRegular icon, string title, string info, object control, bool wide)
    {
        Title = title;
        Info = info;
        Padding = new Thickness(14, 7, 14, 7);
        MinHeight = 38;
        BorderThickness = new Thickness(0, 1, 0, 0);
        SetResourceReference(BorderBrushProperty, "GlassDividerBrush");
        PlainBackground();
        Icon = new SymbolIcon { Symbol = icon, FontSize = 18, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var label = new TextBlock { Text = title, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
        titleLine.Children.Add(label);
        if (!string.IsNullOrWhiteSpace(info))
        {
            var help = new SymbolIcon { Symbol = SymbolRegular.QuestionCircle24, FontSize = 12, Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = info, Cursor = Cursors.Help };
            help.SetResourceReference(Control.ForegroundProperty, "TextFillColorTertiaryBrush");
            ToolTipService.SetInitialShowDelay(help, 150);
            titleLine.Children.Add(help);
        }
        TitleLine = titleLine;
        Hint = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
        Hint.SetResourceReference(Control.ForegroundProperty, "TextFillColorTertiaryBrush");
        Warning = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
        Warning.SetResourceReference(Control.ForegroundProperty, "WarningTextBrush");
        var labels = new StackPanel();
        labels.Children.Add(Hint);
        labels.Children.Add(Warning);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(TitleLine);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // A control that is not a UIElement gets no cell; the hint and warning then sit under the
        // title.
        if (control is UIElement ui)
        {
            if (wide)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The control's own margin is replaced so it sits 8 px under the title.
                if (ui is FrameworkElement wfe) wfe.Margin = new Thickness(0, 8, 0, 0);
                Grid.SetRow(ui, 1);
                Grid.SetColumn(ui, 1);
                Grid.SetColumnSpan(ui, 2);
                grid.Children.Add(ui);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(labels, 2);
                Grid.SetColumn(labels, 1);
                Grid.SetColumnSpan(labels, 2);
                grid.Children.Add(labels);
            }
            else
            {
                text.Children.Add(labels);
                if (ui is FrameworkElement fe) fe.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(ui, 2);
                grid.Children.Add(ui);
            }
        }
        else text.Children.Add(labels);
        this.Child = grid;
    }

    /// Show the picture in <paramref name="file"/> as the row icon in place of its glyph; the
    /// glyph stays when the picture can't be loaded. <paramref name="grey"/> reduces it to its
    /// luminance.
    public void SetPicture(string? file, double size, bool grey)
    {
        if (Icon.Parent is not Grid host) return;
        // Decodes at twice the layout size, e.g. size 20 gives a 40-pixel-wide bitmap, so the
        // scaled-down picture keeps its detail.
        if (file != null && Picture(file, (int)(size * 2), grey) is { } source)
        {
            // With no column set, the image lands in column 0 of row 0, in the icon's place.
            var image = new System.Windows.Controls.Image
            {
                Source = source, Width = size, Height = size, Margin = Icon.Margin,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            host.Children.Add(image);
            // The glyph is hidden only once a picture has loaded. On failure it keeps whatever
            // visibility it had.
            Icon.Visibility = Visibility.Collapsed;
        }
    }

    /// A picture source decoded at `pixels` wide, optionally converted to greyscale; null when
    /// the file can't be loaded.
    public static System.Windows.Media.ImageSource? Picture(string file, int pixels, bool grey = false)
    {
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so load errors surface inside this try
            // and the file is not held afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Only the width is fixed; the height follows the picture's aspect ratio.
            image.DecodePixelWidth = pixels;
            // A path that does not form an absolute URI throws here and yields null.
            image.UriSource = new Uri(file);
            image.EndInit();
            image.Freeze();
            if (!grey) return image;
            var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                image, PixelFormats.Gray8, null, 0);
            conv.Freeze();
            return conv;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// ClearValue rather than a brush, so any styled or inherited background shows again.
    /// </summary>
    private void PlainBackground() => ClearValue(BackgroundProperty);

    /// Flash the row's background: jump it to an accent glow, then fade back to the plain
    /// background.
    public void Flash()
    {
        // Falls back to SteelBlue when the resource is missing or is not a solid brush.
        var accent = TryFindResource("AccentTextFillColorPrimaryBrush") is SolidColorBrush a ? a.Color : Colors.SteelBlue;
        // Alpha 85 of 255 gives the accent at about a third of its opacity.
        var glow = new SolidColorBrush(Color.FromArgb(85, accent.R, accent.G, accent.B));
        Background = glow;
        // The glow holds at full strength for 0.9 s and then fades over 1.2 s, about 2.1 s in all.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.2))
                       { BeginTime = TimeSpan.FromSeconds(0.9) };
        // Clears the background only while this glow is still the row's background, so a second
        // Flash or any later background assignment is not wiped when an earlier fade ends.
        fade.Completed += (_, _) => { if (Background == glow) PlainBackground(); };
        // Animates the brush's opacity, not the row's, so the title and control stay fully opaque
        // while the glow fades.
        glow.BeginAnimation(Brush.OpacityProperty, fade);
    }
}

/// A two-choice setting as an on/off switch -- the page's idiom for two states. `onIndex` names
/// which of the two choices reads as on, so the switch maps straight to a configuration index.
public sealed class ChoiceSwitch : ToggleSwitch
{
    public IReadOnlyList<Choice> Choices { get; }
    private readonly int _on;
    private ChoiceSwitch(IReadOnlyList<Choice> choices, int on)
    {
        Choices = choices; _on = on;
        // A derived class does not pick up the base class's implicit style, so the ToggleSwitch
        // style is referenced by its type key.
        SetResourceReference(StyleProperty, typeof(ToggleSwitch));
        VerticalAlignment = VerticalAlignment.Center;
        // Click is raised by user input, not by setting IsChecked, so Select alone decides whether
        // Changed fires.
        Click += (_, _) => Changed?.Invoke(SelectedIndex);
    }
    /// The switch, when `choices` are a two-choice On/Off pair; otherwise null.
    public static ChoiceSwitch? For(IReadOnlyList<Choice> choices)
    {
        if (choices.Count != 2) return null;
        var on = Localization.T("On");
        var off = Localization.T("Off");
        // Labels are matched against the current localization, and their order sets which index
        // reads as on.
        if (choices[0].Label == on && choices[1].Label == off) return new ChoiceSwitch(choices, 0);
        if (choices[0].Label == off && choices[1].Label == on) return new ChoiceSwitch(choices, 1);
        return null;
    }
    /// <summary>
    /// The unchecked state maps to the other index: with _on = 1, checked gives 1 and unchecked
    /// gives 0. A null IsChecked counts as unchecked.
    /// </summary>
    public int SelectedIndex => (IsChecked ?? false) ? _on : 1 - _on;
    public void Select(int index, bool notify)
    {
        IsChecked = index == _on;
        if (notify) Changed?.Invoke(SelectedIndex);
    }
    public event Action<int>? Changed;
}

/// Segmented control: one rounded button per choice, each its own hit target.
public sealed class Segmented : Border
{
    private readonly List<Border> _items = new();
    private readonly IReadOnlyList<Choice> _choices;
    /// <summary>
    /// -1 means nothing is highlighted until Select is first called.
    /// </summary>
    public int SelectedIndex { get; private set; } = -1;
    public event Action<int>? Changed;

    /// A button's text, trimmed of everything from the first parenthesis: "2K (2160p)" reads
    /// "2K"; the full label shows in the button's tooltip. The label itself when there is no
    /// short form.
    public static string Short(string label)
    {
        // Also matches the full-width parenthesis.
        int i = label.IndexOfAny(new[] { '(', '（' });
        // A parenthesis at the very start keeps the whole label, so the button text is never
        // empty: "(auto)" stays "(auto)".
        return i <= 0 ? label : label[..i].TrimEnd();
    }

    public Segmented(IReadOnlyList<Choice> choices, Func<Choice, bool>? enabled = null)
    {
        _choices = choices;
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(3);
        SetResourceReference(BackgroundProperty, "PillTrackBrush");

        var grid = new Grid();
        for (int i = 0; i < choices.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int index = i;
            var choice = choices[i];
            var text = new TextBlock { Text = Short(choice.Label), FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var item = new Border
            {
                CornerRadius = new CornerRadius(11), Padding = new Thickness(8, 5, 8, 5), Child = text,
                Cursor = Cursors.Hand, Background = Brushes.Transparent,
                ToolTip = choice.Label != Short(choice.Label) || choice.Note != null
                    ? string.Join("\n", new[] { choice.Label, choice.Note }.Where(t => t != null)) : null,
            };
            // A disabled choice is dimmed, and Select refuses it, so it can never become the
            // selection.
            if (!(item.IsEnabled = enabled?.Invoke(choice) ?? true)) text.Opacity = 0.35;
            item.MouseLeftButtonUp += (_, _) => Select(index, notify: true);
            // Hover paints only unselected items, so the selected brush is not overwritten;
            // leaving the item restores transparency likewise.
            item.MouseEnter += (_, _) => { if (index != SelectedIndex) item.SetResourceReference(BackgroundProperty, "SidebarItemHoverBrush"); };
            item.MouseLeave += (_, _) => { if (index != SelectedIndex) item.Background = Brushes.Transparent; };
            Grid.SetColumn(item, i);
            grid.Children.Add(item);
            _items.Add(item);
        }
        Child = grid;
    }

    /// Hide or show one segment: a hidden choice neither shows nor reserves room -- its column
    /// closes to no width and the remaining segments re-space.
    public void SetVisible(int index, bool visible)
    {
        // An index outside the choices throws.
        _items[index].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ((Grid)Child).ColumnDefinitions[index].Width = visible
            ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }

    public void Select(int index, bool notify)
    {
        // An out-of-range or disabled index is ignored: the selection is unchanged and no event
        // fires.
        if (index < 0 || index >= _items.Count || !_items[index].IsEnabled) return;
        SelectedIndex = index;
        for (int i = 0; i < _items.Count; i++)
        {
            // Relies on every item's child being the TextBlock set in the constructor.
            var text = (TextBlock)_items[i].Child;
            if (i == index)
            {
                _items[i].SetResourceReference(BackgroundProperty, "SegmentSelectedBrush");
                text.SetResourceReference(TextBlock.ForegroundProperty, "SegmentSelectedTextBrush");
                text.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                _items[i].Background = Brushes.Transparent;
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                text.FontWeight = FontWeights.Normal;
            }
        }
        // Fires even when the index was already selected.
        if (notify) Changed?.Invoke(index);
    }
}
/// Container for a section's rows; hidden until the section is opened.
public sealed class AdvancedRows : StackPanel { }

/// A sidebar tab; `Open` is the action that switches to its page.
public sealed class PageTab : StackPanel
{
    public Action Open { get; init; }
}

/// One disclosure under the main settings page ("Advanced", "Engine tweaks"): collapsed by
/// default, its rows revealed when the header is clicked.
public sealed class AdvancedSection : StackPanel
{
    /// <summary>
    /// Starts collapsed, so IsOpen is false and the right chevron matches.
    /// </summary>
    public AdvancedRows Rows { get; } = new() { Visibility = Visibility.Collapsed };
    private readonly SymbolIcon _chevron;
    private readonly System.Windows.Controls.TextBlock _label;
    private readonly string _title;

    /// A disclosure column whose title carries the count of its visible settings:
    /// "Joypad remaps (17)" holds seventeen rows. The chevron shows whether it is open.
    public AdvancedSection(string title, string tip = null)
    {
        _title = title;
        _chevron = new SymbolIcon { Symbol = SymbolRegular.ChevronRight12, FontSize = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _chevron.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
        _label = new System.Windows.Controls.TextBlock { Text = title, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        _label.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
        var header = new Border
        {
            Padding = new Thickness(14, 7, 14, 7), BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, Focusable = true,
            ToolTip = tip ?? Localization.T("Settings most players never need to change"),
            Child = LauncherPage.Row(_chevron, _label),
        };
        header.SetResourceReference(Border.BorderBrushProperty, "GlassDividerBrush");
        header.MouseLeftButtonUp += (_, _) => IsOpen = !IsOpen;
        // Handled stops the key from reaching parent elements after toggling.
        header.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { IsOpen = !IsOpen; e.Handled = true; } };
        header.MouseEnter += (_, _) => _label.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        header.MouseLeave += (_, _) => _label.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
        Children.Add(header);
        Children.Add(Rows);
        Loaded += (_, _) => ShowCount();
    }
    public bool IsOpen
    {
        get => Rows.Visibility == Visibility.Visible;
        set
        {
            Rows.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _chevron.Symbol = value ? SymbolRegular.ChevronDown12 : SymbolRegular.ChevronRight12;
            // The count refreshes only on load and on each toggle; rows hidden or shown at other
            // times keep the old count until then.
            ShowCount();
        }
    }

    /// Retitle the header with the rows currently visible, so the count follows the search
    /// and hidden rows rather than the total.
    private void ShowCount()
    {
        // Reads each row's own Visibility, which the collapsed container leaves untouched, so a
        // closed section still reports its count.
        int shown = Rows.Children.OfType<SettingRow>().Count(r => r.Visibility == Visibility.Visible);
        // With no visible rows the title shows bare, with no "(0)".
        _label.Text = shown > 0 ? $"{_title} ({shown})" : _title;
    }
}
