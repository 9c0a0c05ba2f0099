using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using BloodborneLauncher.Core;
using Wpf.Ui.Appearance;

namespace BloodborneLauncher.Views;

/// <summary>
/// The launcher's looks. Each look picks an accent colour, or the user's own one, that Wpf.Ui turns
/// into its palette. A dictionary of tinted brushes goes on top of that, in one form for the solid
/// backdrop and in another for the glass one. The Halloween look (Eldritch) brings a resource
/// dictionary of its own instead.</summary>
public static class LauncherTheme
{
    /// <summary>
    /// The second values are what ui_theme holds. They must match the Accents keys and the strings
    /// tested in Accent and Eldritch.
    /// </summary>
    public static readonly Choice[] Themes =
    {
        new(Localization.T("Classic"), "default", Localization.T("The plain look, no art")),
        new(Localization.T("Crimson"), "crimson", Localization.T("The blood moon: deep red")),
        new(Localization.T("Moonlight"), "moon", Localization.T("Pale blue, like the Moonlight Greatsword")),
        new(Localization.T("Amber"), "amber", Localization.T("Lamplight gold")),
        new(Localization.T("Nightmare"), "nightmare", Localization.T("Arcane violet")),
        new(Localization.T("Verdant"), "verdant", Localization.T("Forbidden Woods green")),
        new(Localization.T("Eldritch"), "eldritch", Localization.T("Gothic, with a blood moon and things watching (Halloween)")),
        new(Localization.T("Custom"), "custom", Localization.T("Your own colour, below")),
    };

    /// <summary>The look's accent colour, the one Wpf.Ui turns into the whole palette. Classic has
    /// none. "custom" takes its colour from the <c>ui_theme_colour</c> setting.</summary>
    public static Color? Accent(LauncherSettings s)
    {
        string theme = s.Str("ui_theme");
        if (theme == "custom")
            return ParseColour(s.Str("ui_theme_colour"));
        // "default" and unknown ids have no entry, so they yield null.
        return Accents.TryGetValue(theme, out var c) ? c : null;
    }

    /// <summary>#RRGGBB or #AARRGGBB, or any other form <see cref="ColorConverter"/> takes. A 6- or
    /// 8-digit one without the '#' gets it added. The alpha comes off before the colour is used.</summary>
    public static Color? ParseColour(string text)
    {
        text = text.Trim();
        // Only 6- and 8-character input gains a '#'. A bare 3-digit form is not prefixed.
        if (text.Length is 6 or 8 && !text.StartsWith('#'))
            text = "#" + text;
        try
        {
            // A malformed string throws FormatException, giving null. The look is then treated as
            // having no accent.
            var c = ColorConverter.ConvertFromString(text);
            return c is Color color ? Color.FromRgb(color.R, color.G, color.B) : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>Applied at startup and as settings move. The overlay put in last time is taken off
    /// first. With a look that has no accent, the accent the application started with is put back.
    /// The Eldritch look merges its own dictionary; every other accented look gets a dictionary of
    /// tinted brushes, in the glass or the solid form.</summary>
    public static void Apply(LauncherSettings s, bool glass)
    {
        var resources = Application.Current.Resources;
        // The overlay is removed even when the new look has no accent, so switching to Classic or
        // to a bad custom colour drops every tint.
        if (_overlay is not null)
        {
            resources.MergedDictionaries.Remove(_overlay);
            _overlay = null;
        }
        // This must run before the first ApplicationAccentColorManager.Apply, which rewrites this
        // key. A missing key leaves it null, and nothing is restored later.
        if (_originalAccent is null)
            _originalAccent = resources["SystemAccentColor"] as Color?;
        if (Accent(s) is not { } accent)
        {
            if (_originalAccent is { } original)
                ApplicationAccentColorManager.Apply(original, ApplicationTheme.Dark, false, false);
            return;
        }
        ApplicationAccentColorManager.Apply(accent, ApplicationTheme.Dark, false, false);
        // Eldritch still takes its table accent for Wpf.Ui's palette before its own dictionary
        // goes in.
        if (Eldritch(s))
        {
            _overlay = new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Nightwatch Co-op;component/Themes/Eldritch.xaml", UriKind.Absolute)
            };
            // The overlay is kept in _overlay so the next Apply can remove it like the tint
            // dictionary.
            resources.MergedDictionaries.Add(_overlay);
            return;
        }
        var onto = new ResourceDictionary();
        // Frozen brushes cannot change later and may be shared across the whole tree.
        void Solid(string key, Color colour) => onto[key] = Freeze(new SolidColorBrush(colour));
        Solid("AccentTextFillColorPrimaryBrush", Mix(accent, Colors.White, 0.25));
        // The selected segment's fill differs between glass and solid, so its text is chosen
        // against the fill of that form.
        Solid("SegmentSelectedTextBrush", SegmentText(SegmentFill(accent, glass)));
        // This matches SegmentFill's solid form, so buttons and solid segments share a fill.
        var fill = Mix(accent, Colors.Black, 0.1);
        var text = SegmentText(fill);
        Solid("AccentButtonBackground", fill);
        Solid("AccentButtonBackgroundPointerOver", Mix(accent, Colors.White, 0.1));
        Solid("AccentButtonBackgroundPressed", Mix(accent, Colors.Black, 0.25));
        Solid("AccentButtonForeground", text);
        Solid("AccentButtonForegroundPointerOver", SegmentText(Mix(accent, Colors.White, 0.1)));
        Solid("AccentButtonForegroundPressed", SegmentText(Mix(accent, Colors.Black, 0.25)));
        if (glass)
        {
            // The glass board: translucent fills so the frosted pane shows through.
            onto["SegmentSelectedBrush"] =
                Freeze(new LinearGradientBrush(WithAlpha(Mix(accent, Colors.White, 0.2), 192),
                    WithAlpha(accent, 128), 90)); // Vertical.
            Solid("WindowBaseBrush", Mix(Color.FromRgb(12, 13, 16), accent, 0.1));
            Solid("PillTrackBrush", WithAlpha(Mix(Colors.Black, accent, 0.15), 64));
        }
        else
        {
            // The solid board: the dark neutrals, each nudged toward the accent.
            Solid("SegmentSelectedBrush", Mix(accent, Colors.Black, 0.1));
            Solid("WindowBaseBrush", Mix(Color.FromRgb(36, 36, 38), accent, 0.06));
            Solid("ContentAreaBrush", Mix(Color.FromRgb(41, 41, 43), accent, 0.06));
            Solid("CardBackgroundFillColorDefaultBrush", Mix(Color.FromRgb(46, 46, 49), accent, 0.07));
            Solid("CardStrokeColorDefaultBrush", Mix(Color.FromRgb(58, 58, 62), accent, 0.12));
            Solid("SidebarItemSelectedBrush", Mix(Color.FromRgb(55, 55, 59), accent, 0.2));
            Solid("SidebarItemHoverBrush", Mix(Color.FromRgb(46, 46, 49), accent, 0.08));
            Solid("PillTrackBrush", Mix(Color.FromRgb(30, 30, 33), accent, 0.05));
            Solid("DialogBackgroundBrush", Mix(Color.FromRgb(44, 44, 47), accent, 0.06));
            Solid("PanelDeepBrush", Mix(Color.FromRgb(30, 30, 32), accent, 0.04));
        }
        // Merged dictionaries are searched last-added first, so these keys win over earlier ones.
        resources.MergedDictionaries.Add(onto);
        _overlay = onto;
    }

    public static bool Eldritch(LauncherSettings s) => s.Str("ui_theme") == "eldritch";

    /// <summary>The master ground of the shell: a near-black tinted with the accent where the look has
    /// one, the plain near-black otherwise, and a dark red-black for the Eldritch look.</summary>
    public static Color ShadeColour(LauncherSettings s)
    {
        if (!Eldritch(s))
        {
            if (Accent(s) is not { } accent)
                return Color.FromRgb(10, 11, 14);
            // For example, crimson (196, 30, 58) gives (32, 13, 19).
            return Mix(Color.FromRgb(10, 11, 14), accent, 0.12);
        }
        // Eldritch ignores its accent here and always uses this fixed red-black.
        return Color.FromRgb(14, 8, 7);
    }

    /// <summary>The fill the selected segment and its text sit on. Solid: the accent ten percent toward
    /// black. Glass: the accent-tinted master ground blended with a lightened accent.</summary>
    public static Color SegmentFill(Color accent, bool glass) => glass
        ? Mix(Mix(Color.FromRgb(10, 11, 14), accent, 0.12),
            Mix(Mix(accent, Colors.White, 0.2), accent, 0.5), 160 / 255.0)
        : Mix(accent, Colors.Black, 0.1);

    /// <summary>White when its contrast against the fill, 1.05 / (luminance + 0.05), reaches 3.5;
    /// a near-black otherwise.</summary>
    public static Color SegmentText(Color fill) =>
        1.05 / (RelativeLuminance(fill) + 0.05) >= 3.5
            ? Colors.White
            : Color.FromRgb(16, 16, 18);

    /// <summary>The relative luminance of a colour, by the sRGB formula.</summary>
    public static double RelativeLuminance(Color c)
    {
        static double Part(byte v)
        {
            double x = v / 255.0;
            // This is the sRGB linearisation. Channels at or below 0.03928 (about 10 of 255) are
            // on the linear segment.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        // White has luminance 1, so SegmentText's 1.05 / (L + 0.05) is white's contrast against
        // the fill. That reaches 3.5 only while L is at most 0.25.
        return 0.2126 * Part(c.R) + 0.7152 * Part(c.G) + 0.0722 * Part(c.B);
    }

    public static Color Mix(Color from, Color to, double amount)
    {
        // Every call passes an amount from 0 to 1, so each channel stays between the two inputs
        // and fits a byte. For example, crimson's red 196 mixed 0.25 toward white gives 196 + 59 ×
        // 0.25 = 210.75, which rounds to 211.
        static byte L(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);
        return Color.FromRgb(L(from.R, to.R, amount), L(from.G, to.G, amount), L(from.B, to.B, amount));
    }

    public static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

    private static T Freeze<T>(T brush) where T : Freezable
    {
        brush.Freeze();
        return brush;
    }

    private static readonly Dictionary<string, Color> Accents = new()
    {
        ["crimson"] = Color.FromRgb(0xC4, 0x1E, 0x3A),
        ["moon"] = Color.FromRgb(0x8F, 0xB8, 0xE8),
        ["amber"] = Color.FromRgb(0xD9, 0x9A, 0x2B),
        ["nightmare"] = Color.FromRgb(0x8E, 0x63, 0xD6),
        ["verdant"] = Color.FromRgb(0x3F, 0xA8, 0x6B),
        ["eldritch"] = Color.FromRgb(0x8E, 0x2A, 0x22),
    };

    /// <summary>The colour suggested for a custom look: the crimson accent.</summary>
    public const string DefaultCustomColour = "#C41E3A";

    /// <summary>The overlay <see cref="Apply"/> last put in: taken off again before the next one goes
    /// in, so switching themes does not pile dictionaries up.</summary>
    private static ResourceDictionary? _overlay;

    /// <summary>The accent the application started with, put back by a look with none. Read from the
    /// resources the first time it is still unknown.</summary>
    private static Color? _originalAccent;
}
