// Stand-in for the WPF-UI package (not served here): the accent colour, turned into the accent
// brushes of the theme dictionary that Themes/Dark.xaml holds.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

public static class ApplicationAccentColorManager
{
    /// <summary>Writes the accent and the brushes made from it into the theme dictionary (the merged
    /// one that holds SystemAccentColor), so dictionaries merged after it still win.</summary>
    public static void Apply(Color systemAccent, ApplicationTheme theme = ApplicationTheme.Dark,
        bool systemGlassColor = false, bool updateVisibleWindows = true)
    {
        var resources = Application.Current.Resources;
        var into = resources.MergedDictionaries.FirstOrDefault(d => d.Contains("SystemAccentColor")) ?? resources;
        Color light = Mix(systemAccent, Colors.White, theme == ApplicationTheme.Dark ? 0.3 : 0);
        into["SystemAccentColor"] = systemAccent;
        into["AccentFillColorDefaultBrush"] = Frozen(systemAccent);
        into["AccentTextFillColorPrimaryBrush"] = Frozen(light);
        into["AccentButtonBackground"] = Frozen(systemAccent);
        into["AccentButtonBackgroundPointerOver"] = Frozen(Mix(systemAccent, Colors.White, 0.1));
        into["AccentButtonBackgroundPressed"] = Frozen(Mix(systemAccent, Colors.Black, 0.2));
    }

    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t), (byte)Math.Round(a.G + (b.G - a.G) * t), (byte)Math.Round(a.B + (b.B - a.B) * t));

    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }
}
