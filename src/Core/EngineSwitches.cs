/*
 * Holds the engine switches and the rules for storing their values in LauncherSettings and turning
 * them into environment variables for a launch. Private factory helpers build each EngineSwitch
 * with its kind, default text and allowed values, and All lists them. Get, Set and Changed share
 * one rule: a stored value counts only when it is non-empty and passes Valid. A value equal to the
 * default is never kept, because Set removes the key instead. Changed yields the pairs for a
 * launch, while Describe, NumberOf and Format serve the display.
 */
using System.Globalization;
using System.Linq;

namespace BloodborneLauncher.Core;

/// <summary>
/// Engine feature switches shown on a game's Engine tab. The engine reads each one
/// from the environment at start. The launcher adds a switch to the launch when it
/// is turned away from its shown default, and always when the switch asks to be passed.
/// </summary>
public static class EngineSwitches
{
    /// <summary>
    /// Group titles a switch can carry. Every switch in All uses one of the five names listed in
    /// Groups.
    /// </summary>
    public const string Graphics = "Graphics";
    public const string Performance = "Performance";
    public const string Memory = "Memory and VRAM";
    public const string Upscalers = "Upscalers";
    public const string Online = "Online";
    public const string Input = "Input";
    public const string Sound = "Sound";
    public const string Fixes = "Game fixes";
    public const string Diagnostics = "Diagnostics and logs";
    public const string DirectVulkan = "Direct rendering";

    /// <summary>
    /// Five of the group names, in this order. They are exactly the groups the switches in All use.
    /// </summary>
    public static readonly string[] Groups =
        { Graphics, Performance, Input, Sound, Fixes };

    /// <summary>
    /// The default is the on or off text, picked by 'on'. On and Off are kept so Valid accepts only
    /// these two texts and Describe can tell whether the default is on. Example: on true with the
    /// default texts gives Default "1", On "1" and Off "0".
    /// </summary>
    private static EngineSwitch Toggle(string env, string group, string title, string hint,
        bool on, string onValue = "1", string offValue = "0") =>
        new(env, group, title, hint, SwitchKind.Toggle, on ? onValue : offValue)
        { On = onValue, Off = offValue };

    /// <summary>
    /// Off unless set: the off text is empty and Valid rejects empty text, so only the on text is
    /// ever stored. BB_AUDIO with onValue "none" stores "none" when turned on. When turned off its
    /// key is removed, so nothing reaches the environment.
    /// </summary>
    private static EngineSwitch Flag(string env, string group, string title, string hint,
        string onValue = "1") =>
        Toggle(env, group, title, hint, false, onValue, "");

    /// <summary>
    /// Default on with "1", so the only value that gets stored and passed is "0". For
    /// BB_RESPAWN_DELAY_FIX turned off, Changed yields ("BB_RESPAWN_DELAY_FIX", "0").
    /// </summary>
    private static EngineSwitch OnUnless0(string env, string group, string title, string hint) =>
        Toggle(env, group, title, hint, true);

    /// <summary>
    /// The default is written with no decimals when the step is 1 or more, and with up to three
    /// decimals otherwise. It uses the invariant culture, so the decimal mark is a point. Format
    /// follows the same rule.
    /// </summary>
    private static EngineSwitch Number(string env, string group, string title, string hint,
        double value, double min, double max, double step, string unit = "") =>
        new(env, group, title, hint, SwitchKind.Number,
            value.ToString(step >= 1 ? "0" : "0.###", CultureInfo.InvariantCulture))
        { Min = min, Max = max, Step = step, Unit = unit };

    /// <summary>
    /// 'value' is the default. Valid accepts a stored text only when it equals one option's Value.
    /// </summary>
    private static EngineSwitch Pick(string env, string group, string title, string hint,
        string value, params Choice[] options) =>
        new(env, group, title, hint, SwitchKind.Choice, value) { Options = options };

    /// <summary>
    /// The default is empty, so an unset text switch passes nothing. The placeholder is kept on the
    /// switch and is not a value.
    /// </summary>
    private static EngineSwitch Text(string env, string group, string title, string hint,
        string placeholder) =>
        new(env, group, title, hint, SwitchKind.Text, "") { Placeholder = placeholder };

    /// <summary>
    /// Puts an Automatic choice first, with empty value and the given note, then adds one choice
    /// per value whose label and value are the same text. For BB_PIPELINE_THREADS that gives
    /// Automatic, then "1", "2", "3", "4", "6" and "8". Empty text is never stored, so picking
    /// Automatic removes the key and nothing is passed.
    /// </summary>
    private static Choice[] Auto(string note, params string[] values) =>
        new Choice[] { new(Localization.T("Automatic"), "", note) }
            .Concat(values.Select(v => new Choice(v, v))).ToArray();

    /// <summary>
    /// A three-way choice whose empty Automatic value is never stored, so only an explicit "1" or
    /// "0" reaches the environment. BB_FILE_PREFETCH uses it with default "".
    /// </summary>
    private static readonly Choice[] AutoOnOff = {
        new(Localization.T("Automatic"), ""),
        new(Localization.T("On"), "1"),
        new(Localization.T("Off"), "0"),
    };

    /// <summary>
    /// Every switch the launcher knows.
    /// </summary>
    public static readonly IReadOnlyList<EngineSwitch> All = new[]
    {
        Pick("BB_GPU_ID", Graphics, Localization.T("Graphics card"),
            Localization.T("For laptops and PCs with two graphics cards where the game picks the wrong one. Auto takes the faster one"),
            "", new Choice(Localization.T("Automatic"), ""), new Choice(Localization.T("First"), "0"),
            new Choice(Localization.T("Second"), "1")),

        Pick("BB_ANISO", Graphics, Localization.T("Texture filtering"),
            Localization.T("Anisotropic filtering forced on the game's textures: ground and walls seen at an angle stay sharp. Lower ") +
                Localization.T("values cost a little less GPU time; Game's own leaves the game's filtering as it is"), "16",
            new Choice("16x", "16"), new Choice("8x", "8"), new Choice("4x", "4"),
            new Choice("2x", "2"), new Choice(Localization.T("Game's own"), "0")),

        OnUnless0("BB_VOLUMETRIC_STEADY", Graphics, Localization.T("Steady sunlight color"),
            Localization.T("Keeps the sunlight fog's color steady: it ignores the game's default white light and fades to new colors, " +
                "so it does not flicker as the camera moves. Off: the original color, which can flip to white and back. Needs Volumetric sunlight on")),
        Flag("BB_UPSCALER_NO_BLUR", Graphics, Localization.T("No motion blur smear with upscalers"),
            Localization.T("With an upscaler at an output other than 1920x1080 the game's motion blur is left out: the upscaler would ") +
                Localization.T("smear it over the whole picture. Off (default): the blur stays. The Motion blur setting is not changed")),

        OnUnless0("BB_POINT_FOG_STEADY", Graphics, Localization.T("Steady lamp fog"),
            Localization.T("Keeps each lamp's fog on after the game stops listing the lamp, with slow fades, so it does not flicker as the " +
                "camera moves. Can leave fog showing through a wall. Off: the original fog, from the first 64 lights the game lists. Needs Fog around lamps on")),

        Pick("BB_PIPELINE_THREADS", Performance, Localization.T("Shader compile threads"),
            Localization.T("How many threads compile new shaders in the background. More finish a new area's shaders sooner but take CPU ") +
                Localization.T("time from the game while they work"), "",
            Auto(Localization.T("A third of the CPU threads, at most 4"), "1", "2", "3", "4", "6", "8")),

        Pick("BB_FILE_PREFETCH", Performance, Localization.T("Area prefetch (hard disks)"),
            Localization.T("When the game starts loading a map area, a background thread reads that area's model files into the Windows file ") +
                Localization.T("cache in big sequential reads, so models and textures stop appearing late in front of you. Auto: on when the game ") +
                Localization.T("is installed on a hard disk (an SSD does not need it)"), "", AutoOnOff),

        Pick("BB_BACKGROUND_FPS", Performance, Localization.T("Frame rate in the background"),
            Localization.T("The frame-rate limit while the game window is in the background or minimized, to save power and heat. Online ") +
                Localization.T("play is never limited, so co-op and invasions keep their pace"), "30",
            new Choice("10 FPS", "10"), new Choice("15 FPS", "15"), new Choice("30 FPS", "30"),
            new Choice("60 FPS", "60"), new Choice(Localization.T("No limit"), "0")),

        OnUnless0("LANTERN_FRAMERATE", Performance, Localization.T("Native frame rate"),
            Localization.T("Nightwatch Co-op sets the game's frame rate itself: every per-frame step follows the time a frame really takes, ") +
                Localization.T("so physics, stamina and animations keep their real speed when a scene runs slower. Off: the older frame-rate ") +
                Localization.T("patches with fixed steps")),
        OnUnless0("LANTERN_FRAMERATE_FOLLOW", Performance, Localization.T("Steps follow the frame rate"),
            Localization.T("With the native frame rate: the game's steps take the frame rate it actually holds. Off: they stay at the ") +
                Localization.T("chosen frame rate, and the game slows down when it runs below it")),
        OnUnless0("LANTERN_MEMORY_RETRY_LIMIT", Performance, Localization.T("Memory retry limit"),
            Localization.T("With the PC memory model: game data the processor keeps rewriting stays in system memory after three tries ") +
                Localization.T("instead of moving back and forth for ever, which slowed the game down the longer you played. Off: no limit")),

        Text("BB_GAMEPAD", Input, Localization.T("Preferred gamepad"),
            Localization.T("Part of a controller's name (DualSense, Xbox, 8BitDo...) or its SDL GUID: that one is used when several are ") +
                Localization.T("connected. Empty: the pad you use takes over"), Localization.T("DualSense")),

        Flag("BB_AUDIO", Sound, Localization.T("Run without sound"),
            Localization.T("Starts without any sound device (silent). Only for finding out whether a sound driver is what keeps the game ") +
                Localization.T("from starting or hangs it"), "none"),

        OnUnless0("BB_RESPAWN_DELAY_FIX", Fixes, Localization.T("No minimum loading time after death"),
            Localization.T("Skips the game's 12-second minimum loading screen after dying. Off: the original delay")),
        OnUnless0("LANTERN_JOB_SLOTS", Fixes, Localization.T("Cutscene freeze fix"),
            Localization.T("A physics job that boss cutscenes start (Rom, Ludwig, the Queen) gives its memory slot back when it has to try again, ") +
                Localization.T("so the game no longer waits for ever on a black screen. Off: the game's own behaviour")),
        OnUnless0("LANTERN_GAME_STATUS", Fixes, Localization.T("Live Discord status"),
            Localization.T("The game tells the launcher the area, the boss, your level, Blood Echoes and Insight, so the Discord status can show them. ") +
                Localization.T("Off: the status shows only its own lines")),
        OnUnless0("BB_SOUND_HACK", Fixes, Localization.T("Weapon sound save fix"),
            Localization.T("Sets the flag in the game's save that some weapon and player sounds need (without it they never play), before ") +
                Localization.T("the game reads the save. Off leaves saves untouched")),
        OnUnless0("BB_OPTISCALER_COMPAT", Fixes, Localization.T("OptiScaler compatibility"),
            Localization.T("Only when OptiScaler is installed: DLSS calls wait for the GPU queue, and one thread sends the GPU work while its frame generation is on, ") +
                Localization.T("so OptiScaler's hooks don't crash. Costs a little FPS with its frame generation. Off: the engine runs as without OptiScaler")),
        OnUnless0("BB_EFFECT_FIXES", Fixes, Localization.T("Ebrietas effect fix"),
            Localization.T("Replaces Ebrietas' trail effect with the one Nexus mod 41 uses, made from your own game files: her rock attacks no longer pile up thousands of rocks ") +
                Localization.T("(FPS falling from 90 to 40, crashes before beta 8). Off: the game's own effect. A mod that changes these effect files wins")),
        Flag("BB_RED_ZONE_FUNCTIONS", Fixes, Localization.T("Intel effect crash fix (test)"),
            Localization.T("For crashes in effects on Intel 12th-14th gen CPUs (Ebrietas, Witch of Hemwick, One Reborn, the Cainhurst cutscene): the two effect ribbon writers keep their data where Windows can't overwrite it. Every effect stays drawn. Turn off the Effect trail crash fix with it, and post your log either way")),
        Flag("BB_INTEL_TONEMAP_FIX", Fixes, Localization.T("Intel black tonemap fix"),
            Localization.T("Adds the Intel Black Tonemap Fix patch: for Intel CPUs where the picture turns black or far too dark ") +
                Localization.T("(the DLC areas most)")),
        Flag("BB_SKIP_GAME_CHECK", Fixes, Localization.T("Skip the game files check"),
            Localization.T("Starts with game files that are not the supported version (base game plus the 1.09 update). Other editions ") +
                Localization.T("may crash, and the engine's patches and PC menus may not apply")),
    };

    public static string Get(LauncherSettings s, EngineSwitch item)
    {
        // The raw text may be missing, empty or outside the switch's allowed values.
        var raw = s.Str(item.Key);
        // Anything not valid falls back to the default. For example, a stored "5" for BB_ANISO,
        // which has no such option, reads as "16".
        return raw is { Length: > 0 } && Valid(item, raw) ? raw : item.Default;
    }

    /// <summary>Stores 'value' unless it is the default, which it drops instead.</summary>
    public static void Set(LauncherSettings s, EngineSwitch item, string value)
    {
        // Trimming comes first, so "  Xbox " is checked and stored as "Xbox", and text made only
        // of spaces counts as empty.
        if (item.Kind == SwitchKind.Text) value = value.Trim();
        // Empty, default and invalid values all clear the key, so settings only ever hold real
        // changes. For a Choice with an Automatic default, choosing Automatic is a removal.
        if (value.Length == 0 || IsDefault(item, value) || !Valid(item, value))
        {
            s.Remove(item.Key);
            return;
        }
        s.Set(item.Key, value);
    }

    public static void ResetAll(LauncherSettings s)
    {
        // Removes only the keys of switches in All and leaves all other settings as they are.
        foreach (var item in All) s.Remove(item.Key);
    }

    /// <summary>
    /// Environment to apply on a launch: every switch the user changed from its default,
    /// and every switch that is always passed, with its current value.
    /// </summary>
    public static IEnumerable<(string Env, string Value)> Changed(LauncherSettings s)
    {
        foreach (var item in All)
        {
            // A switch marked AlwaysPass is sent even when unset, with Get's value, which is then
            // its default.
            if (item.AlwaysPass)
            {
                yield return (item.Env, Get(s, item));
                continue;
            }
            // Reads the raw text rather than calling Get, so an unset or invalid value yields
            // nothing instead of the default. IsDefault also drops a stored value that equals the
            // default, such as "16" for BB_ANISO.
            var raw = s.Str(item.Key);
            if (raw is { Length: > 0 } && Valid(item, raw) && !IsDefault(item, raw))
                yield return (item.Env, raw);
        }
    }

    /// <summary>The switch's number value; its default when the stored value is not a number.</summary>
    public static double NumberOf(LauncherSettings s, EngineSwitch item) =>
        Parse(Get(s, item)) ?? DefaultNumber(item);

    /// <summary>
    /// Falls back to Min when even the default text is not a number, as with an empty default.
    /// </summary>
    public static double DefaultNumber(EngineSwitch item) => Parse(item.Default) ?? item.Min;

    /// <summary>
    /// Example: step 0.1 with value 0.25 gives "0.25", and step 1 with value 3 gives "3".
    /// </summary>
    public static string Format(EngineSwitch item, double value) =>
        value.ToString(item.Step >= 1 ? "0" : "0.###", CultureInfo.InvariantCulture);

    /// <summary>The hover text: what the switch does, its environment name, and its default.</summary>
    public static string Describe(EngineSwitch item)
    {
        // Builds the default text shown on hover. A Toggle shows "on" or "off", so a Flag shows
        // "off" and an OnUnless0 switch shows "on". A Choice shows the label of the option whose
        // Value matches the default: BB_BACKGROUND_FPS shows "30 FPS", and BB_PIPELINE_THREADS
        // shows the Automatic label for its "" default. The raw default is shown when no option
        // matches.
        var shown = item.Kind switch
        {
            SwitchKind.Toggle => item.Default == item.On ? "on" : "off",
            SwitchKind.Number => item.Default + (item.Unit.Length > 0 ? " " + item.Unit : ""),
            SwitchKind.Text => Localization.T("not set"),
            _ => item.Options.FirstOrDefault(o => o.Value == item.Default)?.Label ?? item.Default,
        };
        return Localization.F($"{item.Hint}\n{item.Env}, default: {shown}. Applied when the game starts");
    }

    /// <summary>
    /// Uses the Float style with the invariant culture, so "0.5" parses the same under any user
    /// locale. Returns null for anything that is not a number, including empty text.
    /// </summary>
    private static double? Parse(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static bool IsDefault(EngineSwitch item, string value)
    {
        // Number switches compare by value within 1e-9, so "16", "16.0" and "1.6e1" all match a
        // default of "16". When either side does not parse, plain text equality decides.
        if (item.Kind == SwitchKind.Number && Parse(value) is double v && Parse(item.Default) is double d)
            return Math.Abs(v - d) < 1e-9;
        return value == item.Default;
    }

    /// <summary>
    /// A Toggle takes only its On or Off text, never empty. A Number must parse and lie within Min
    /// to Max, with 1e-9 leeway at both ends. A Text takes 1 to 260 characters with no control
    /// characters. A Choice must equal one option's Value and is never empty.
    /// </summary>
    private static bool Valid(EngineSwitch item, string value) => item.Kind switch
    {
        SwitchKind.Toggle => value.Length > 0 && (value == item.On || value == item.Off),
        SwitchKind.Number => Parse(value) is double v && v >= item.Min - 1e-9 && v <= item.Max + 1e-9,
        SwitchKind.Text => value.Length is > 0 and <= 260 && !value.Any(char.IsControl),
        _ => value.Length > 0 && item.Options.Any(o => o.Value == value),
    };
}
