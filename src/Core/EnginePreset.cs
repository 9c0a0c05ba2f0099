using System.Linq;

namespace BloodborneLauncher.Core;

/// <summary>
/// The engine preset the three "better compatibility" switches make together: all at
/// their new-engine setting is New, all the other way is Legacy, anything mixed is Custom.
/// </summary>
public static class EnginePreset
{
    public const string New = "new";
    public const string Legacy = "legacy";
    public const string Custom = "custom";

    /// <summary>
    /// OnForNew is the value a switch holds under New, and Legacy holds the opposite. All three are
    /// true, so New means all on and Legacy all off.
    /// </summary>
    private static readonly (string Key, bool OnForNew)[] Features =
    {
        ("exp_fast_draws", true), ("exp_compile_skip", true), ("exp_vram_budget", true),
    };

    /// <summary>
    /// Localization.T runs once per label, when the class is first used.
    /// </summary>
    public static readonly Choice[] Choices =
    {
        new(Localization.T("New (recommended)"), New,
            Localization.T("The current engine: faster draw thread, quicker shader compiling, more VRAM for textures")),
        new(Localization.T("Legacy (0.9.33)"), Legacy,
            Localization.T("The engine as 0.9.33 ran it, with those features off. Try it if the new engine crashes or draws something wrong")),
        new(Localization.T("Custom"), Custom, Localization.T("Features below changed one by one")),
    };

    /// <summary>The preset that reads off the settings, or Custom when they're mixed.</summary>
    public static string Current(LauncherSettings s) =>
        Features.All(f => s.Bool(f.Key) == f.OnForNew) ? New
        : Features.All(f => s.Bool(f.Key) != f.OnForNew) ? Legacy
        : Custom;

    /// <summary>
    /// Settle all three switches onto this preset. Custom, and anything else that isn't a
    /// preset, changes nothing.
    /// </summary>
    public static void Apply(LauncherSettings s, string preset)
    {
        // Custom and unknown names return here with nothing written, so Current still reports
        // whatever the switches already were.
        if (preset != New && preset != Legacy)
        {
            return;
        }

        foreach (var (key, onForNew) in Features)
        {
            s.Set(key, preset == New ? onForNew : !onForNew);
        }
    }
}
