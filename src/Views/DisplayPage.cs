using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

public sealed class DisplayPage : LauncherPage
{
    public override void OnShown()
    {
        RefreshMonitors();
        RefreshNativePlusRows();
    }

    // The psychov30 value is shown as nativeplus.
    private string HdrMode()
    {
        var mode = Ini.Get("hdr_mode", "native");
        // Only the displayed value is mapped; the stored hdr_mode stays psychov30, so anything
        // comparing the raw INI value must check both names.
        return mode == "psychov30" ? "nativeplus" : mode;
    }

    private void RefreshNativePlusRows()
    {
        var hdr = HdrMode() == "nativeplus";
        // The two rows are never visible together: boost shows outside nativeplus and the tone
        // mapper only in it. Either row may still be null, and is then skipped.
        if (_hdrBoostRow is not null) _hdrBoostRow.Visibility = hdr ? Visibility.Collapsed : Visibility.Visible;
        if (_hdrToneMapperRow is not null) _hdrToneMapperRow.Visibility = hdr ? Visibility.Visible : Visibility.Collapsed;
    }

    private readonly ComboBox _monitor;
    private bool _refreshingMonitors;

    private FrameworkElement? _hdrBoostRow;
    private FrameworkElement? _hdrToneMapperRow;

    private void RefreshMonitors()
    {
        // Clearing and refilling the list raises SelectionChanged, and the flag stops that from
        // overwriting the saved device. The finally block clears the flag even if enumeration
        // throws.
        _refreshingMonitors = true;
        try
        {
            var saved = S.Str("display_device");
            _monitor.Items.Clear();
            // An empty Tag stands for the Windows primary, so an empty saved value matches this
            // entry.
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
            // Device names are matched ignoring case.
            var found = _monitor.Items.Cast<ComboBoxItem>().FirstOrDefault(i =>
                string.Equals(i.Tag as string, saved, StringComparison.OrdinalIgnoreCase));
            // A saved device that is not connected now gets its own entry. The choice is kept
            // instead of silently dropping back to the default.
            if (found is null && saved.Length > 0)
            {
                found = new ComboBoxItem
                {
                    Content = Localization.F($"Disconnected monitor ({saved})"),
                    Tag = saved,
                };
                _monitor.Items.Add(found);
            }
            // Items[0] is always the default entry added above.
            _monitor.SelectedItem = found ?? _monitor.Items[0];
        }
        finally
        {
            _refreshingMonitors = false;
        }
    }

    private void MonitorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by RefreshMonitors itself.
        if (_refreshingMonitors || _monitor.SelectedItem is not ComboBoxItem item) return;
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
            if (!int.TryParse(widthBox.Text.Trim(), out var typedWidth) || !int.TryParse(heightBox.Text.Trim(), out var typedHeight) ||
                !Choices.ValidCustomSize(typedWidth, typedHeight))
            {
                SetHint(customNote!, Localization.T("Width 640 to 16384, height 360 to 8640"));
                return;
            }
            // Clearing the low bit rounds down to even, so 1367x769 becomes 1366x768. Validation
            // has already ensured both values are positive.
            typedWidth &= ~1;
            typedHeight &= ~1;
            // The boxes are rewritten so they show the rounded size that gets stored.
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
                // Any stored size that is not a preset shows as Custom in the dropdown.
                return IsOutputPreset(value) ? value : "custom";
            },
            v =>
            {
                // customRow and customNote are assigned further down. The ! here and in commit
                // assume neither runs before that assignment.
                customRow!.Visibility = v == "custom" ? Visibility.Visible : Visibility.Collapsed;
                // Choosing Custom stores the boxes' current size, not the word custom. If the
                // boxes are invalid, output_res keeps its previous value.
                if (v == "custom") commit();
                else Ini.Set("output_res", v);
            },
            width: 280);

        foreach (var box in new[] { widthBox, heightBox })
        {
            box.LostFocus += (_, _) => commit();
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) commit(); };
        }
        customRow = Add(Card(SymbolRegular.ResizeLarge24, Localization.T("Custom resolution"),
            Localization.T("Your own output size, any shape (5:4, 16:10, 32:9...): the camera and UI follow it with Widescreen on"),
            Row(widthBox, new TextBlock { Text = "×", Margin = new(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center }, heightBox),
            out customNote));
        // Applies the same visibility rule as the dropdown setter, for the stored value.
        customRow.Visibility = IsOutputPreset(Ini.Get("output_res", "1920x1080")) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Whether the given Output resolution value is one of the preset entries rather than a typed custom size (which
    /// makes the width/height boxes show). "auto" counts as a preset.
    /// </summary>
    internal static bool IsOutputPreset(string v) => v == "auto" || BloodborneLauncher.Core.Choices.OutputResolutions.Any(c => c.Value == v && c.Value != "custom");

    /// <summary>
    /// A missing key reads as Fmt(fallback).
    /// </summary>
    private void IniSlider(SymbolRegular icon, string title, double min, double max, string key,
        Panel? into = null, double step = 0.05, double fallback = 1.0) =>
        SliderRow(icon, title, null, min, max, step,
            () => ParseDouble(Ini.Get(key, Fmt(fallback)), fallback),
            v => Ini.Set(key, Fmt(v)),
            "0.00", into, 44);
}
