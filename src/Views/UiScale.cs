using System.Globalization;
using System.Windows;
using System.Windows.Media;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>
/// Sizes a window's content by the <c>ui_scale</c> setting: "auto" shrinks it on screens too
/// short for the launcher's layouts, a number (1.25 or 125) sets the factor. Remembered sizes are
/// kept in the settings per window type, in unscaled units, so they follow a later change of scale.
/// </summary>
public static class UiScale
{
    private const string SizesKey = "window_sizes";

    /// <summary>Call at the end of a window's constructor, once its content and size are set.</summary>
    public static void Attach(Window window, bool remember = false, bool clampHeight = false)
    {
        var settings = Workspace.Current.Settings;
        var screen = SystemParameters.WorkArea;
        string value = settings.Str("ui_scale");
        double scale = value == "auto" || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var set)
            // The layouts are drawn for about 1000 units of height: a 900p laptop gets 0.85,
            // a Steam Deck 0.8, and nothing goes below 0.75.
            ? Math.Clamp(screen.Height / 1000, 0.75, 1)
            : set > 4 ? set / 100 : set;
        if (window.Content is FrameworkElement content && scale != 1)
            content.LayoutTransform = new ScaleTransform(scale, scale);

        string type = window.GetType().Name;
        // A window sized to its content, or laid by hand over another window, keeps the size it
        // has; the others grow with the scale so their layout stays as drawn.
        if (window.SizeToContent == SizeToContent.Manual && window.WindowStartupLocation != WindowStartupLocation.Manual)
        {
            if (remember && settings.Map(SizesKey).TryGetValue(type, out var saved)
                && saved.Split('x') is [var w, var h]
                && double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
                && double.TryParse(h, NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
            {
                window.Width = Math.Max(width, window.MinWidth);
                window.Height = Math.Max(height, window.MinHeight);
            }
            window.Width *= scale;
            window.Height *= scale;
            window.MinWidth *= scale;
            window.MinHeight *= scale;
        }

        if (clampHeight)
        {
            window.MaxHeight = screen.Height;
            window.MinHeight = Math.Min(window.MinHeight, screen.Height);
            if (window.Height > screen.Height) window.Height = screen.Height;
        }

        if (remember)
            window.Closing += (_, _) =>
            {
                // A maximised or minimised window would store the screen's size or nothing useful.
                if (window.WindowState != WindowState.Normal) return;
                var sizes = settings.Map(SizesKey);
                sizes[type] = string.Create(CultureInfo.InvariantCulture, $"{window.ActualWidth / scale:0}x{window.ActualHeight / scale:0}");
                settings.SetMap(SizesKey, sizes);
                Workspace.Current.SaveSoon();
            };
    }
}
