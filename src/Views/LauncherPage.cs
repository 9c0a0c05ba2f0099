using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>Base page with labeled rows + pickers.</summary>
public abstract class LauncherPage : System.Windows.Controls.Page
{
    /// <summary>
    /// These read Workspace.Current on each access, so every call uses whichever workspace is
    /// current at that moment.
    /// </summary>
    protected static Workspace Ws => Workspace.Current;
    protected static LauncherSettings S => Ws.Settings;
    protected static IniFile Ini => Ws.Ini;

    /// <summary>The panel that rows are added to.</summary>
    protected StackPanel Body { get; }
    /// <summary>Where new rows go. Defaults to <see cref="Body"/>; pointed at a panel to group them.</summary>
    protected Panel Target { get; set; }
    /// <summary>The page's own scroll viewer — rows reveal themselves inside it.</summary>
    protected ScrollViewer Scroller { get; }

    private readonly List<SettingRow> _searchRows = new();

    protected LauncherPage(string title, string subtitle)
    {
        // Crisp text is part of how the app has to feel; all of it set *here* so there's one
        // place to get it right instead of on every window.
        Background = Brushes.Transparent;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);
        RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
        // The page asserts the font and the shared text colour itself.
        SetResourceReference(FontFamilyProperty, "UiFont");
        SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");

        Body = new StackPanel { Margin = new Thickness(20, 6, 20, 24), MaxWidth = 880 };
        Target = Body;
        Scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Body,
        };
        Content = Scroller;
        PageScroll.Attach(Scroller);
        Loaded += (_, _) =>
        {
            // Loaded fires again each time the page is shown after being unloaded. Without this
            // flag, the panes built on the first pass would be wrapped a second time.
            if (_sectioned) return;
            _sectioned = true;
            Sectionize();
        };
    }

    /// <summary>Called by the shell each time this page is switched to — re-read anything the
    /// page derives from the (possibly just-changed) settings or the detected install.</summary>
    public virtual void OnShown()
    {
    }

    private string _group;
    private bool _sectioned;

    // Rows go into panes once the page is built: a group header (text with Tag "group") opens
    // a pane that takes the controls after it until the next header or tab.
    private void Sectionize() => Sectionize(Body);

    /// <summary>
    /// Children are copied to a list and the panel cleared before rebuilding, because an element
    /// can have only one parent and the collection cannot change while it is enumerated. The
    /// rebuild keeps the original order and only wraps runs of rows in panes.
    /// </summary>
    private static void Sectionize(Panel panel)
    {
        var kids = panel.Children.Cast<UIElement>().ToList();
        panel.Children.Clear();
        StackPanel pane = null;
        foreach (var kid in kids)
        {
            // Tabs keep their own panes: restructure what's inside, pass the tab through.
            if (kid is PageTab tab)
            {
                Sectionize(tab);
                // A tab ends the open pane, so rows after a tab never join a pane that started
                // before it.
                pane = null;
                panel.Children.Add(tab);
                continue;
            }
            if (kid is TextBlock { Tag: "group" })
            {
                panel.Children.Add(kid);
                pane = new StackPanel { Margin = new Thickness(0, -1, 0, 0) };
                // A pane is hidden exactly when its group label is.
                var card = Pane(pane);
                card.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = kid });
                panel.Children.Add(card);
                continue;
            }
            // Rows belong in the pane, and so do the notes and toggles that follow them.
            bool row = kid is SettingRow or StackPanel or WrapPanel ||
                       (kid is TextBlock && pane != null);
            if (pane != null && row)
            {
                // Notes and toggles sit under a row: give them the pane's inner margins.
                var lines = kid is StackPanel col ? col.Children.OfType<TextBlock>() : new[] { kid }.OfType<TextBlock>();
                foreach (var txt in lines) txt.Margin = new Thickness(14, 8, 14, 4);
                if (kid is WrapPanel chips) chips.Margin = new Thickness(10, 4, 10, 10);
                pane.Children.Add(kid);
            }
            else
            {
                pane = null;
                panel.Children.Add(kid);
            }
        }
    }

    /// <summary>A rounded pane around <paramref name="child"/>, clipped to its corners.</summary>
    protected static Border Pane(UIElement child)
    {
        var frame = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Child = child,
        };
        // The clip follows every resize so content cannot paint past the rounded corners. Its 16
        // radius must match CornerRadius.
        frame.SizeChanged += (_, e) => frame.Clip = new RectangleGeometry(
            new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 16, 16);
        frame.SetResourceReference(Border.BackgroundProperty, "GlassPaneBrush");
        frame.SetResourceReference(Border.BorderBrushProperty, "GlassPaneStrokeBrush");
        return frame;
    }

    /// <summary>A text block with the given style resource.</summary>
    public static TextBlock Text(string text, string style)
    {
        var block = new TextBlock { Text = text };
        block.SetResourceReference(FrameworkElement.StyleProperty, style);
        return block;
    }

    protected TextBlock Group(string text, Panel into = null)
    {
        var label = Text(text, "GroupHeader");
        label.Tag = "group"; // Sectionize: labels the pane that follows it
        (into ?? Target).Children.Add(label);
        _group = text; // rows added next carry this heading for search
        return label;
    }

    /// <summary>One progressive-disclosure section (expander, collapsed by default).
    /// The returned panel holds its rows.</summary>
    protected Panel Advanced(string title = "Advanced", Panel into = null)
    {
        // Only the default title is localized. A custom title is shown as passed.
        var section = new AdvancedSection(title == "Advanced" ? Localization.T("Advanced") : title, null);
        (into ?? Target).Children.Add(section);
        return section.Rows;
    }

    /// <summary>Keeps a subtitle a subtitle: cut at the first sentence/clause boundary before
    /// <paramref name="max"/>, else at the last word that fits.</summary>
    public static string Brief(string text, int max = 90)
    {
        // Text at or under max comes back unchanged. Null text throws.
        if (text.Length <= max) return text;
        foreach (var stop in new[] { ". ", "; ", ": " })
        {
            var i = text.IndexOf(stop, StringComparison.Ordinal);
            // Boundaries are tried by kind, not by position, so a ". " at 50 wins over a "; " at
            // 30. Only the first occurrence of each is checked. Index 20 is the minimum so a stub
            // like "Note. " is never all that remains. A cut at ". " keeps the full stop; the
            // others end in an ellipsis.
            if (i >= 20 && i < max) return text[..i] + (stop == ". " ? "." : "…");
        }
        // With no usable boundary, the text cuts at the last space at or before max, or hard at
        // max if that space is at index 20 or earlier. The ellipsis makes the result up to max + 1
        // characters long.
        var space = text.LastIndexOf(' ', max);
        return (space > 20 ? text[..space] : text[..max]).TrimEnd(',', ';', ':', ' ') + "…";
    }

    public static SymbolIcon Icon(SymbolRegular symbol) => new() { Symbol = symbol };

    /// <summary>A row: glyph + title + grey info line, control at the right. Hand it to
    /// Add() to place it on the page.</summary>
    public static SettingRow Card(SymbolRegular icon, string title, string info,
        object control, out TextBlock hintBlock, bool wide = false)
    {
        var row = new SettingRow(icon, title, info, control, wide);
        hintBlock = row.Hint;
        return row;
    }

    /// <summary>Small accent badge ("MAIN" / "LIVE").</summary>
    public static Border Badge(string text, bool warning = false)
    {
        var tb = new TextBlock { Text = text, FontSize = 11 };
        tb.SetResourceReference(TextBlock.ForegroundProperty,
            warning ? "WarningTextBrush" : "AccentTextFillColorPrimaryBrush");
        var block = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1),
            Margin = new Thickness(8, 0, 0, 0), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center, Child = tb,
        };
        block.SetResourceReference(Border.BorderBrushProperty,
            warning ? "WarningTextBrush" : "AccentTextFillColorPrimaryBrush");
        return block;
    }

    /// <summary>Sets a row's note text, collapsing it when empty.</summary>
    public static void SetHint(TextBlock hint, string text)
    {
        hint.Text = text ?? "";
        hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Places a row on the page and registers it for search under the current group.</summary>
    protected SettingRow Add(SettingRow row, Panel into = null)
    {
        (into ?? Target).Children.Add(row);
        row.Searchable = true;
        // The section is the group current at Add time, so Group must be called before the rows it
        // heads.
        row.Section = _group;
        _searchRows.Add(row);
        return row;
    }

    /// <summary>The searchable rows that are currently shown on this page.</summary>
    public IEnumerable<SettingRow> SearchRows() => _searchRows.Where(row => row.Searchable && Shown(row));

    /// <summary>
    /// Walks logical parents up to this page. A collapsed AdvancedRows or PageTab still counts as
    /// shown, because Reveal can open them. Any other non-visible ancestor hides the row. A row
    /// that is not under this page reaches null and reads as hidden.
    /// </summary>
    private bool Shown(DependencyObject at)
    {
        for (; at != null && at != this; at = LogicalTreeHelper.GetParent(at))
        {
            if (at is UIElement element && element.Visibility != Visibility.Visible &&
                at is not AdvancedRows && at is not PageTab)
                return false;
        }
        return at != null;
    }

    /// <summary>Opens the sections and tabs around a row, scrolls it into view, focuses its
    /// first control and flashes it. Returns whether a control took focus.</summary>
    public bool Reveal(SettingRow row)
    {
        // Opens every enclosing section and hidden tab on the way up, not just the nearest one, so
        // a row nested in a section inside a tab is reachable.
        for (DependencyObject at = row; at != null; at = LogicalTreeHelper.GetParent(at))
        {
            if (at is AdvancedSection section)
                section.IsOpen = true;
            else if (at is PageTab tab && tab.Visibility != Visibility.Visible)
                tab.Open?.Invoke();
        }
        // Forces layout now so IsVisible and the transform below reflect the sections and tabs
        // that were just opened.
        UpdateLayout();
        // A row can still be hidden here, for example under a collapsed group header. In that case
        // nothing is focused, scrolled or flashed.
        if (!row.IsVisible) return false;
        var focused = SettingSearch.Descendants(row).OfType<Control>()
            .FirstOrDefault(c => c != null && c.Focusable && c.IsTabStop && c.IsEnabled && c.IsVisible)
            ?.Focus() ?? false;
        try
        {
            // The row's position in the viewport plus the current offset gives its position in the
            // scrolled content. TransformToAncestor throws if the scroller is not a visual
            // ancestor of the row, and the catch falls back to BringIntoView.
            var top = row.TransformToAncestor(Scroller).Transform(new Point(0, 0)).Y + Scroller.VerticalOffset;
            // Centres the row vertically. For example, top 1000, viewport 600 and row 80 give an
            // offset of 1000 − 260 = 740. A row taller than the viewport aligns to its top
            // instead.
            Scroller.ScrollToVerticalOffset(Math.Max(0, top - Math.Max(0, Scroller.ViewportHeight - row.ActualHeight) / 2));
        }
        catch (InvalidOperationException)
        {
            row.BringIntoView();
        }
        row.Flash();
        return focused;
    }

    // Stage action colours — fixed colours rather than theme tokens, so they stay predictable.
    private static readonly SolidColorBrush[] GoBrushes = { Fixed(46, 125, 50), Fixed(56, 142, 60), Fixed(27, 94, 32) };
    private static readonly SolidColorBrush[] StopBrushes = { Fixed(179, 38, 30), Fixed(198, 40, 40), Fixed(142, 27, 21) };
    private static SolidColorBrush Fixed(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // These brushes are static and shared by every tinted button. Freezing makes them
        // immutable, so they cannot be changed through any one button.
        brush.Freeze();
        return brush;
    }

    /// <summary>Colour a button as the stage action (green start / red stop) or back to the
    /// app's standard action style (the ActionButton* resources).</summary>
    public static void Tint(Button button, bool? stop)
    {
        if (stop is { } tint)
        {
            var brushes = tint ? StopBrushes : GoBrushes;
            // Index 0 is the resting colour, 1 is hover, 2 is pressed.
            button.Background = brushes[0];
            button.MouseOverBackground = brushes[1];
            button.PressedBackground = brushes[2];
            button.Foreground = Brushes.White;
        }
        else
        {
            button.SetResourceReference(Control.BackgroundProperty, "ActionButtonBrush");
            button.SetResourceReference(Button.MouseOverBackgroundProperty, "ActionButtonHoverBrush");
            button.SetResourceReference(Button.PressedBackgroundProperty, "ActionButtonPressedBrush");
            // Clearing the white foreground lets the style or theme supply the text colour again.
            button.ClearValue(Control.ForegroundProperty);
        }
    }

    /// <summary>Tooltip helper for inline buttons.</summary>
    public static Button Tip(Button button, string tooltip)
    {
        button.ToolTip = tooltip;
        return button;
    }

    public static Button IconButton(SymbolRegular icon, string tooltip, RoutedEventHandler click)
    {
        var b = new Button { Icon = Icon(icon), ToolTip = tooltip, Appearance = ControlAppearance.Transparent };
        b.Padding = new Thickness(6);
        b.Margin = new Thickness(2, 0, 0, 0);
        b.VerticalAlignment = VerticalAlignment.Center;
        b.Click += click;
        return b;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>Small action button (ActionButtonBrush fill for the secondary look).</summary>
    public static Button SmallButton(string text, SymbolRegular icon, RoutedEventHandler click,
        ControlAppearance look = ControlAppearance.Secondary)
    {
        var button = new Button
        {
            Content = text, Icon = Icon(icon), Appearance = look,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(10, 5, 10, 5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (look == ControlAppearance.Secondary)
        {
            button.SetResourceReference(Control.BackgroundProperty, "ActionButtonBrush");
            button.SetResourceReference(Button.MouseOverBackgroundProperty, "ActionButtonHoverBrush");
            button.SetResourceReference(Button.PressedBackgroundProperty, "ActionButtonPressedBrush");
        }
        button.Click += click;
        return button;
    }

    /// <summary>A combo row; returns the ComboBox.</summary>
    protected FrameworkElement ComboRow(SymbolRegular icon, string title, string hint,
        IReadOnlyList<Choice> choices, Func<string> get, Action<string> set,
        Panel into = null, double width = 280, Action changed = null,
        // Decides which choices can be picked.
        Func<Choice, bool> enabled = null,
        // Two to six short choices become a segmented control.
        bool buttons = false)
    {
        // The row's note describes the selected choice.
        TextBlock note = null;
        // `note` is assigned by Card's out parameter before any sync call. An index of −1 clears
        // the note.
        void sync(int index)
        {
            var chosen = index >= 0 ? choices[index].Note : null;
            var shown = chosen == null ? null : Brief(chosen, 110);
            SetHint(note, shown);
            // A cut note keeps its full text in the tooltip.
            note.ToolTip = shown == chosen ? null : chosen;
        }
        // Writes the value before the note, the save and the caller's changed callback, so that
        // callback sees the new setting.
        void commit(int index)
        {
            set(choices[index].Value);
            sync(index);
            Ws.SaveSoon();
            changed?.Invoke();
        }
        // Every choice is listed on the row, for search.
        var options = string.Join(" · ", choices.Select(c => c.Label));
        // The segmented control needs 2–6 choices whose shortened labels total at most 72
        // characters. When buttons is requested but this fails, ChoiceSwitch is skipped and a
        // ComboBox is used.
        var shortChoices = choices.Sum(c => Segmented.Short(c.Label).Length) <= 72;
        if (buttons && choices.Count is >= 2 and <= 6 && shortChoices)
        {
            var seg = new Segmented(choices, enabled);
            var card = Add(Card(icon, title, hint, seg, out note, wide: true), into);
            card.Choices = options;
            // Changed is subscribed after the initial Select, so the stored value is not written
            // back through commit when the row is built. The same order holds for the switch and
            // combo below.
            seg.Select(Choices.IndexOf(choices, get()), notify: true);
            sync(seg.SelectedIndex);
            seg.Changed += commit;
            card.Tag = note;
            return seg;
        }

        var switches = !buttons && enabled == null ? ChoiceSwitch.For(choices) : null;
        if (switches != null)
        {
            var card = Add(Card(icon, title, hint, switches, out note, wide: false), into);
            card.Choices = options;
            switches.Select(Choices.IndexOf(choices, get()), notify: true);
            sync(switches.SelectedIndex);
            switches.Changed += commit;
            card.Tag = note;
            return switches;
        }

        var box = new ComboBox { Width = width, VerticalAlignment = VerticalAlignment.Center };
        foreach (var choice in choices) box.Items.Add(new ComboBoxItem { Content = choice.Label, Tag = choice.Value, IsEnabled = enabled?.Invoke(choice) ?? true });
        ComboSearch.Attach(box);
        var row = Add(Card(icon, title, hint, box, out note, wide: false), into);
        row.Choices = options;
        // SelectionChanged is subscribed afterwards for the same reason. An index of −1 (nothing
        // selected) clears the note and is never committed.
        box.SelectedIndex = Choices.IndexOf(choices, get());
        sync(box.SelectedIndex);
        box.SelectionChanged += (_, _) =>
            { if (box.SelectedIndex >= 0) commit(box.SelectedIndex); };
        row.Tag = note;
        return box;
    }

    protected FrameworkElement SettingCombo(SymbolRegular icon, string title, string hint,
        IReadOnlyList<Choice> choices, string key, Panel into = null, Action changed = null,
        bool buttons = false) =>
        ComboRow(icon, title, hint, choices, () => S.Str(key), v => S.Set(key, v),
            into, changed: changed, buttons: buttons);

    /// <summary>An INI-backed combo (BorderlessMode / MouseInputHook).</summary>
    protected FrameworkElement IniCombo(SymbolRegular icon, string title, string hint,
        IReadOnlyList<Choice> choices, string key, Panel into = null, Action changed = null,
        Func<Choice, bool> enabled = null) =>
        ComboRow(icon, title, hint, choices, () => Ini.Get(key, ""), v => Ini.Set(key, v),
            into, changed: changed, enabled: enabled);

    /// <summary>A row with an on/off switch; returns the ToggleSwitch.</summary>
    protected ToggleSwitch ToggleRow(SymbolRegular icon, string title, string hint,
        Func<bool> get, Action<bool> set, Panel into = null, Action changed = null)
    {
        var toggle = new ToggleSwitch { IsChecked = get(), VerticalAlignment = VerticalAlignment.Center };
        // Click, not Checked/Unchecked, so only user toggles write and save. Setting IsChecked
        // from code does neither.
        toggle.Click += (_, _) => { set(toggle.IsChecked == true); Ws.SaveSoon(); changed?.Invoke(); };
        Add(Card(icon, title, hint, toggle, out _), into);
        return toggle;
    }

    protected ToggleSwitch SettingToggle(SymbolRegular icon, string title, string hint,
        string key, Panel into = null, Action changed = null) =>
        ToggleRow(icon, title, hint, () => S.Bool(key), v => S.Set(key, v), into, changed);

    protected ToggleSwitch IniToggle(SymbolRegular icon, string title, string hint,
        string key, Panel into = null, Action changed = null, bool on = false) =>
        ToggleRow(icon, title, hint, () => Ini.Get(key, on ? "1" : "0") == "1",
            v => Ini.Set(key, v ? "1" : "0"), into, changed);

    /// <summary>
    /// A row that edits a number directly or with its slider; returns the Slider. Either control edits
    /// the same value.
    /// </summary>
    protected Slider SliderRow(SymbolRegular icon, string title, string hint, double min, double max,
        double step, Func<double> get, Action<double> set, string format = "0.00",
        Panel into = null, double valueWidth = 44)
    {
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            SmallChange = step,
            LargeChange = step * 4,
            TickFrequency = step,
            IsSnapToTickEnabled = true,
            Width = 240,
            VerticalAlignment = VerticalAlignment.Center,
            Value = Math.Clamp(get(), min, max),
        };
        var culture = CultureInfo.InvariantCulture;
        var value = new Wpf.Ui.Controls.TextBox
        {
            Width = Math.Max(valueWidth + 24, 66), MinHeight = 0, Padding = new Thickness(6, 3, 6, 3),
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            ClearButtonEnabled = false,
            Margin = new Thickness(10, 0, 0, 0),
        };

        // The range is shown as the box's tooltip, and pops up briefly when an out-of-range
        // value is entered.
        var rangeTip = new ToolTip
        {
            Content = Localization.F($"Type a value from {min.ToString(format, culture)} to {max.ToString(format, culture)} and press Enter"),
            PlacementTarget = value,
            Placement = PlacementMode.Bottom,
        };
        value.ToolTip = rangeTip;

        var tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        tipTimer.Tick += (_, _) =>
        {
            tipTimer.Stop();
            rangeTip.IsOpen = false;
        };
        value.SetResourceReference(Control.FontFamilyProperty, "MonoFont");

        void showValue() => value.Text = slider.Value.ToString(format, culture);

        void commitText()
        {
            // Accept either decimal separator; text without a number restores the current value.
            var match = Regex.Match(value.Text, @"-?(\d+([.,]\d*)?|[.,]\d+)");
            if (!match.Success || !double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, culture, out var requested))
            {
                showValue();
                return;
            }

            if (requested < min || requested > max)
            {
                rangeTip.IsOpen = true;
                // Stopping before starting restarts the three seconds, so repeated bad entries
                // keep the tip open.
                tipTimer.Stop();
                tipTimer.Start();
            }

            requested = Math.Clamp(requested, min, max);
            // Snaps to the step grid measured from min. For example, min 0.5, step 0.25 and typed
            // 1.3 give 0.8 / 0.25 = 3.2, which rounds to 3, giving 1.25. Math.Round uses banker's
            // rounding, so an exact half-step goes to the even multiple.
            if (step > 0) requested = Math.Clamp(min + Math.Round((requested - min) / step) * step, min, max);
            // Drops float drift such as 0.30000000000000004 left by the step arithmetic.
            requested = Math.Round(requested, 6);

            // The tolerance keeps an equal value from writing and saving again. showValue still
            // reformats the box, so "1,5" is redisplayed as "1.50".
            if (Math.Abs(slider.Value - requested) > 1e-9) slider.Value = requested;
            showValue();
        }

        showValue();
        value.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                commitText();
                value.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                showValue();
                value.SelectAll();
                e.Handled = true;
            }
        };
        // Leaving the box commits as Enter does. After Escape, the restored text commits to the
        // same value.
        value.LostKeyboardFocus += (_, _) => commitText();
        value.GotKeyboardFocus += (_, _) =>
        {
            // Focusing the box selects its value so typing replaces it.
            value.SelectAll();
        };
        // Both slider moves and typed commits reach the setting only through here. It is
        // subscribed after the initial Value is set, so building the row never saves.
        slider.ValueChanged += (_, _) =>
        {
            showValue();
            set(slider.Value);
            Ws.SaveSoon();
        };

        Add(Card(icon, title, hint, Row(slider, value), out _, wide: false), into);
        return slider;
    }

    /// <summary>A row with a text box (paths, IPs, exe names); returns the box.</summary>
    protected Wpf.Ui.Controls.TextBox TextRow(SymbolRegular icon, string title, string hint, string placeholder,
        Func<string> get, Action<string> set, Panel into = null, double width = 300)
    {
        var box = new Wpf.Ui.Controls.TextBox
        {
            Text = get(),
            PlaceholderText = placeholder,
            PlaceholderEnabled = true,
            Width = width,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Every keystroke writes and schedules a save. The initial Text is set before subscribing,
        // so loading does not save.
        box.TextChanged += (_, _) => { set(box.Text); Ws.SaveSoon(); };
        Add(Card(icon, title, hint, box, out _, wide: false), into);
        return box;
    }

    protected static string Fmt(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture only, so "1,5" fails and yields the fallback.
    /// </summary>
    protected static double ParseDouble(string text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>Folder picker, defaulting to the current path.</summary>
    protected static string PickFolder(string title, string current)
    {
        var dialog = new OpenFolderDialog { Title = title };
        try
        {
            // Directory.Exists is false for null, empty or missing paths, so the dialog then opens
            // without an initial folder. The method returns null when the dialog is cancelled.
            if (Directory.Exists(current)) dialog.InitialDirectory = Path.GetFullPath(current);
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }
        catch (ArgumentException)
        {
            // A stale saved path must not break Browse…: retry without an initial directory.
            dialog = new OpenFolderDialog { Title = title };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }
    }
}
