/*
 * Builds the Display settings page as a column of rows grouped under Screen, HDR and Over the
 * game, each row reading its starting value and handing changes back through Ini, S or the row
 * helpers of LauncherPage. The monitor list is rebuilt whenever the page is shown, with a flag
 * that stops the rebuild from writing the selection back. The HDR mode decides which of two HDR
 * rows is visible, and that visibility is set again after construction and on every showing. The
 * Output resolution dropdown works with a hidden width and height card that appears only for a
 * custom size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

/// <summary>
/// Display page of the launcher, adding its rows to Body in the order they are declared here.
/// </summary>
public sealed class DisplayPage : LauncherPage
{
    public DisplayPage() : base(Localization.T("Display"),
        Localization.T("The monitor, resolution and HDR output, and what shows over the game."))
    {
        Group(Localization.T("Screen"));
        _monitor = new ComboBox { Width = 280, VerticalAlignment = VerticalAlignment.Center };
        ComboSearch.Attach(_monitor);
        _monitor.SelectionChanged += MonitorSelectionChanged;
        Add(Card(SymbolRegular.Desktop24, Localization.T("Monitor"), Localization.T("Where the game opens"), _monitor, out _));
        SettingToggle(SymbolRegular.ResizeLarge24, Localization.T("Fullscreen"), null, "fullscreen");
        SettingToggle(SymbolRegular.WindowMultiple16, Localization.T("Borderless fullscreen"),
            Localization.T("A window the size of the screen: other windows and notifications can show over the game"),
            "borderless_fullscreen");
        OutputResolutionRows();
        IniToggle(SymbolRegular.ResizeLarge24, Localization.T("Widescreen"),
            Localization.T("The camera and UI follow outputs wider or narrower than 16:9"), "widescreen");
        SettingCombo(SymbolRegular.Flash24, Localization.T("Presentation"), Localization.T("How finished frames reach the screen"),
            Choices.PresentModes, "present_mode");
        IniCombo(SymbolRegular.Gauge24, Localization.T("Live resolution"), null, Choices.LiveResolution, "live_resolution");

        Group("HDR");
        // Native+ takes the tone mapper; the other modes take the boost.
        ComboRow(SymbolRegular.BrightnessHigh24, Localization.T("HDR mode"), null, Choices.HdrMode,
            HdrMode, v => Ini.Set("hdr_mode", v), changed: RefreshNativePlusRows);
        ComboRow(SymbolRegular.Color24, Localization.T("Tone mapper"), null, Choices.HdrToneMapper,
            () => Choices.HdrToneMapperValue(Ini.Get("hdr_tone_mapper", "5")), v => Ini.Set("hdr_tone_mapper", v));
        // The hard cast throws if the last child of Body is not a SettingRow; the reference is
        // kept so RefreshNativePlusRows can hide or show it.
        _hdrToneMapperRow = (SettingRow)Body.Children[^1];
        IniCombo(SymbolRegular.Sparkle24, Localization.T("Highlight boost"), null, Choices.HdrBoost, "hdr_boost");
        _hdrBoostRow = (SettingRow)Body.Children[^1];
        IniCombo(SymbolRegular.Sun24, Localization.T("Paper white"), Localization.T("How bright the game's plain white is"),
            Choices.HdrPaperWhite, "hdr_paper_white");
        IniCombo(SymbolRegular.WeatherSunny24, Localization.T("Peak brightness"), Localization.T("Your display's brightest highlight"),
            Choices.HdrPeak, "hdr_peak");
        IniCombo(SymbolRegular.BrightnessHigh24, Localization.T("Menu brightness"), null, Choices.HdrUiBrightness, "hdr_ui_brightness");
        IniCombo(SymbolRegular.Color24, Localization.T("Menu colours"), null, Choices.HdrUiColor, "hdr_ui_color");
        // Run once both row references exist, so the first visibility matches the stored mode
        // before any change event fires.
        RefreshNativePlusRows();

        Group(Localization.T("Over the game"));
        SettingCombo(SymbolRegular.Keyboard16, Localization.T("Open the in-game menu with"), null, Choices.OverlayKeys, "overlay_keys");
        SettingCombo(SymbolRegular.Translate24, Localization.T("Game language"), null, Choices.GameLanguages, "language");
        IniToggle(SymbolRegular.Gauge24, Localization.T("Frame rate readout"), null, "show_fps", on: true);
        IniSlider(SymbolRegular.SlideText24, Localization.T("Readout size"), 0.5, 3, "fps_scale");
        IniSlider(SymbolRegular.SlideText24, Localization.T("Readout text opacity"), 0, 1, "fps_text_opacity");
        IniSlider(SymbolRegular.SlideText24, Localization.T("Readout background opacity"), 0, 1, "fps_bg_opacity", fallback: 0.5);
    }

    /// <summary>
    /// Each showing rebuilds the monitor list and reapplies HDR row visibility from the stored
    /// hdr_mode.
    /// </summary>
    public override void OnShown()
    {
        RefreshMonitors();
        RefreshNativePlusRows();
    }

    // The psychov30 value is shown as nativeplus.
    private string HdrMode()
    {
        var mode = Ini.Get("hdr_mode", "native");
        // For example "psychov30" comes back as "nativeplus", while "native" or any other value
        // passes through unchanged.
        return mode == "psychov30" ? "nativeplus" : mode;
    }

    private void RefreshNativePlusRows()
    {
        // Exactly one of the two rows is visible: nativeplus shows the tone mapper and hides the
        // boost, any other mode does the reverse.
        var hdr = HdrMode() == "nativeplus";
        if (_hdrBoostRow is not null) _hdrBoostRow.Visibility = hdr ? Visibility.Collapsed : Visibility.Visible;
        if (_hdrToneMapperRow is not null) _hdrToneMapperRow.Visibility = hdr ? Visibility.Visible : Visibility.Collapsed;
    }

    private readonly ComboBox _monitor;
    /// <summary>
    /// True only while RefreshMonitors is refilling the list, so MonitorSelectionChanged ignores
    /// the events that Clear and the SelectedItem assignment raise.
    /// </summary>
    private bool _refreshingMonitors;

    private FrameworkElement? _hdrBoostRow;
    private FrameworkElement? _hdrToneMapperRow;

    private void RefreshMonitors()
    {
        // The finally block clears the flag even if listing monitors throws, so later user picks
        // are still saved.
        _refreshingMonitors = true;
        try
        {
            var saved = S.Str("display_device");
            _monitor.Items.Clear();
            // The default entry has an empty Tag, which is what MonitorSelectionChanged stores
            // when it is picked.
            _monitor.Items.Add(new ComboBoxItem
            {
                Content = Localization.T("Default (Windows primary monitor)"),
                Tag = "",
            });
            foreach (var monitor in WindowsMonitors.All())
            {
                _monitor.Items.Add(new ComboBoxItem
                {
                    Content = monitor.Label,
                    Tag = monitor.Device,
                    ToolTip = $"{monitor.Width} × {monitor.Height}; {monitor.Device}",
                });
            }
            // The match ignores case, so a saved device name differing only in case still selects
            // the listed monitor.
            var found = _monitor.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
                string.Equals(i.Tag as string, saved, StringComparison.OrdinalIgnoreCase));
            // A saved device that is no longer listed gets its own entry, so the stored choice
            // stays selected and is not replaced by the default.
            if (found is null && saved.Length > 0)
            {
                found = new ComboBoxItem
                {
                    Content = Localization.F($"Disconnected monitor ({saved})"),
                    Tag = saved,
                };
                _monitor.Items.Add(found);
            }
            // With no match, the first item, the default entry, is selected.
            _monitor.SelectedItem = found ?? _monitor.Items[0];
        }
        finally
        {
            _refreshingMonitors = false;
        }
    }

    private void MonitorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingMonitors || _monitor.SelectedItem is not ComboBoxItem item) return;
        // A null Tag is stored as an empty string, the same value as the default entry.
        S.Set("display_device", item.Tag as string ?? "");
        Ws.SaveSoon();
    }

    // The width/height boxes sit below the Output resolution dropdown, shown only while it's Custom.
    private void OutputResolutionRows()
    {
        TextBox widthBox = new() { Width = 90, PlaceholderText = Localization.T("Width"), PlaceholderEnabled = true };
        TextBox heightBox = new() { Width = 90, PlaceholderText = Localization.T("Height"), PlaceholderEnabled = true };
        var (width, height) = Choices.OutputSize(Ini.Get("output_res", "1920x1080"));
        widthBox.Text = width.ToString();
        heightBox.Text = height.ToString();
        TextBlock? customNote = null;
        SettingRow? customRow = null;

        // Sets output_res only if both boxes hold a valid size, rounded down to even numbers; otherwise shows a hint
        // and leaves the typed text as it is.
        void commit()
        {
            // Both boxes must parse as integers and pass ValidCustomSize before anything is
            // stored; the check runs on the numbers as typed, before rounding.
            if (!int.TryParse(widthBox.Text.Trim(), out var typedWidth) || !int.TryParse(heightBox.Text.Trim(), out var typedHeight) ||
                !Choices.ValidCustomSize(typedWidth, typedHeight))
            {
                SetHint(customNote!, Localization.T("Width 640 to 16384, height 360 to 8640"));
                return;
            }
            // Clearing the low bit rounds down to an even number, for example 1365 × 769 becomes
            // 1364 × 768, and the boxes are rewritten to show it.
            typedWidth &= ~1;
            typedHeight &= ~1;
            widthBox.Text = typedWidth.ToString();
            heightBox.Text = typedHeight.ToString();
            Ini.Set("output_res", $"{typedWidth}x{typedHeight}");
            SetHint(customNote!, null);
            Ws.SaveSoon();
        }

        ComboRow(SymbolRegular.Desktop24, Localization.T("Output resolution"),
            Localization.T("The upscaler renders below this and fills it in"), Choices.OutputResolutions,
            () =>
            {
                var value = Ini.Get("output_res", "1920x1080");
                // Any stored value outside the presets, such as a typed 2560x1080 not in the list,
                // is shown as the custom entry.
                return IsOutputPreset(value) ? value : "custom";
            },
            v =>
            {
                // Picking custom shows the card and commits whatever the boxes hold, so a valid
                // typed size is stored at once; picking a preset stores it directly.
                customRow!.Visibility = v == "custom" ? Visibility.Visible : Visibility.Collapsed;
                if (v == "custom") commit();
                else Ini.Set("output_res", v);
            },
            width: 280);

        foreach (var box in new[] { widthBox, heightBox })
        {
            // Leaving a box or pressing Enter commits, and an invalid size only shows the hint
            // while the typed text is kept.
            box.LostFocus += (_, _) => commit();
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) commit(); };
        }
        customRow = Add(Card(SymbolRegular.ResizeLarge24, Localization.T("Custom resolution"),
            Localization.T("Your own output size, any shape (5:4, 16:10, 32:9...): the camera and UI follow it with Widescreen on"),
            Row(widthBox, new TextBlock { Text = "×", Margin = new(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center }, heightBox),
            out customNote));
        // The card starts visible only when the stored output_res is not a preset, matching the
        // dropdown's custom entry.
        customRow.Visibility = IsOutputPreset(Ini.Get("output_res", "1920x1080")) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Whether the given Output resolution value is one of the preset entries rather than a typed custom size (which
    /// makes the width/height boxes show). "auto" counts as a preset.
    /// </summary>
    internal static bool IsOutputPreset(string v) => v == "auto" || BloodborneLauncher.Core.Choices.OutputResolutions.Any(c => c.Value == v && c.Value != "custom");

    /// <summary>
    /// Values are read with the fallback formatted by Fmt as the default and parsed back with the
    /// same fallback, so a missing or unparsable entry shows the fallback, 1.0 unless given, and
    /// steps default to 0.05.
    /// </summary>
    private void IniSlider(SymbolRegular icon, string title, double min, double max, string key,
        Panel? into = null, double step = 0.05, double fallback = 1.0) =>
        SliderRow(icon, title, null, min, max, step,
            () => ParseDouble(Ini.Get(key, Fmt(fallback)), fallback),
            v => Ini.Set(key, Fmt(v)),
            "0.00", into, 44);
}
