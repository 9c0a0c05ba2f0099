/*
 * Holds the settings screen's fixed option lists as Choice and Effect records, each pairing a
 * label shown to the user with the value kept in settings, plus helpers that map stored values
 * back onto those lists. IndexOf finds the entry a stored value selects, first by exact text, then
 * by numeric closeness, else the first entry. OutputSize turns a resolution value into a pixel
 * size, asking Hardware.Detect for the display when the value is "auto". The static arrays are
 * built once, when the class is first used, so their Localization.T text is translated then, while
 * the hint properties translate again on every read.
 */
using System.Globalization;

namespace BloodborneLauncher.Core;

/// <summary>One settings dropdown entry. Note is the small help line under it.</summary>
public sealed record Choice(string Label, string Value, string? Note = null);

/// <summary>One on/off effect switch of the settings screen. Hint is the help line under it.</summary>
public sealed record Effect(string Key, string Title, bool Default, string? Hint = null);

/// <summary>The settings screen's option lists.</summary>
public static class Choices
{
    /// <summary>
    /// The same text also appears as a literal value in DiscordStatus and LaunchMethods, so
    /// matching a value against this constant does not by itself tell which list it came from.
    /// </summary>
    public const string Custom = "custom";

    /// <summary>Index in Effects of the first lighting effect: everything from here on is one.</summary>
    public const int FirstLightingEffect = 10;

    /// <summary>
    /// Both bounds are inclusive: 640×360 and 16384×8640 pass, while 639×360 and 640×8641 fail.
    /// Evenness is not required here, unlike the display size that OutputSize returns for "auto".
    /// </summary>
    public static bool ValidCustomSize(int w, int h) =>
        w >= 640 && h >= 360 && w <= 16384 && h <= 8640;

    /// <summary>
    /// Values other than "auto" are read as "WIDTHxHEIGHT", and every unreadable value gives
    /// 1920×1080. Parsed numbers are returned without the ValidCustomSize bounds, so "100x50" gives
    /// (100, 50). Passing Custom itself gives 1920×1080 because "custom" contains no 'x'.
    /// </summary>
    public static (int w, int h) OutputSize(string value)
    {
        // "auto" calls Hardware.Detect on every call, so the result follows the display present at
        // that moment.
        if (value == "auto")
        {
            var monitor = Hardware.Detect();
            // A display below the same 640×360 minimum that ValidCustomSize uses is replaced with
            // 1920×1080 rather than returned.
            if (monitor.ScreenWidth < 640 || monitor.ScreenHeight < 360)
                return (1920, 1080);
            // & ~1 clears the lowest bit, rounding an odd size down to even: 1366×767 becomes
            // 1366×766, and an even size stays as it is.
            return (monitor.ScreenWidth & ~1, monitor.ScreenHeight & ~1);
        }
        // The split is on a plain 'x', which matches the values ("2560x1440") but not the labels,
        // which use '×'. "2560x1440" yields two parts. A value with a third part or a non-number
        // falls through to 1920×1080.
        var parts = value.Split('x');
        return parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h)
            ? (w, h) : (1920, 1080);
    }

    /// <summary>
    /// These are properties, so each read calls Localization.T again. Effects reads them once while
    /// it is being built, and SmoothNormalsHint reads them on every access.
    /// </summary>
    static string NeedsUpscaler => Localization.T("Needs an upscaler on");
    static string NeedsAo => Localization.T("Needs Ambient occlusion on");
    static string NeedsSsr => Localization.T("Needs Screen-space reflections on");
    static string AfterRestart => Localization.T("Applies after a restart");
    static string AtOnce => Localization.T("Applies at once");
    static string HeavyNote => Localization.T("Heavy");

    /// <summary>Joins the parts of a hint into sentences.</summary>
    public static string Hint(params string[] parts) =>
        string.Join(". ", parts);

    /// <summary>
    /// Rebuilt on every read through Hint, which adds ". " only between parts. The result is three
    /// sentences, and the last one carries no closing period.
    /// </summary>
    public static string SmoothNormalsHint => Hint(
        Localization.T("Less crawling occlusion and blotchy bounced light on bumpy surfaces"),
        Localization.T("Used by Better ambient occlusion (GTAO) and Indirect lighting (GI)"),
        AfterRestart);

    /// <summary>What the model LOD dropdown shows for a stored value: a stored 2 shows as lower (1),
    /// any unknown value as the game's own (0).</summary>
    public static string ModelLodShown(string value) => value switch
    {
        "2" => "1",
        "-2" or "0" or "1" => value,
        _ => "0",
    };

    /// <summary>A stored tone mapper value the dropdown knows: 4 and 7 show as PsychoV (4), anything
    /// else as the default, Vanilla+ (5).</summary>
    public static string HdrToneMapperValue(string stored) =>
        stored is "4" or "7" ? "4" : "5";

    /// <summary>
    /// Returns a position in the list, never -1. A value that matches nothing, and any value when
    /// the list is empty, both give 0.
    /// </summary>
    public static int IndexOf(IReadOnlyList<Choice> choices, string value)
    {
        // The exact, ordinal pass runs first, so "0.5" in HdrBoost gives 2 straight away. The
        // numeric pass only matches within 1e-6: "1.0" in HdrBoost gives index 3. Entries whose
        // value does not parse, such as the "" of DrawPipe, are passed over there.
        for (var i = 0; i < choices.Count; i++)
            if (choices[i].Value == value) return i;

        // a numeric value stored with other decimals ("1.7" vs "1.7000000476837158")
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            for (var i = 0; i < choices.Count; i++)
                if (double.TryParse(choices[i].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var c)
                    && Math.Abs(c - number) < 1e-6)
                    return i;
        // Reached when neither pass matches: "0.3" in HdrBoost or "abc" in any list gives 0. The
        // first entry of each list therefore doubles as what an unknown stored value shows.
        return 0;
    }

    /// <summary>
    /// OperatingSystem.IsWindows is checked once, when the class initializes. The Windows list has
    /// five entries and uses "fsr". The other list has six and uses "fsr4" and "fsr3". A stored
    /// "fsr4" read on Windows finds no match, so IndexOf shows the first entry, "FSR".
    /// </summary>
    public static readonly Choice[] Upscalers =
        OperatingSystem.IsWindows() ? [
            new Choice("FSR", "fsr"),
            new Choice(Localization.T("FSR 4.1.1 (fsr4vk, experimental)"), "fsr411"),
            new Choice("DLSS (NVIDIA RTX)", "dlss"),
            new Choice(Localization.T("TAA (native anti-aliasing)"), "taa"),
            new Choice(Localization.T("Off"), "off"),
        ] : [
            new Choice("FSR 4", "fsr4"),
            new Choice("FSR 4.1.1", "fsr411"),
            new Choice("FSR 3", "fsr3"),
            new Choice("DLSS (NVIDIA RTX)", "dlss"),
            new Choice(Localization.T("TAA (native anti-aliasing)"), "taa"),
            new Choice(Localization.T("Off"), "off"),
        ];

    /// <summary>
    /// The requirements in these notes are only text: nothing in this list checks them against the
    /// chosen upscaler.
    /// </summary>
    public static readonly Choice[] FrameGeneration =
    [
        new Choice(Localization.T("Off"), "off"),
        new Choice("FSR 3.1 (2x)", "fsr3", Localization.T("Needs an upscaler. Not in menus, movies or with HDR output")),
        new Choice("DLSS (NVIDIA RTX 40/50)", "dlss", Localization.T("NVIDIA's frame generation with Reflex: 2x on RTX 40, up to 6x on RTX 50. Needs an upscaler and Hardware-accelerated GPU scheduling. Applied when the game starts")),
    ];

    /// <summary>The generated-frames dropdown for DLSS Frame Generation.</summary>
    public static readonly Choice[] FrameGenFrames =
    [
        new Choice("2x", "1", Localization.T("One generated frame per real one (RTX 40 and 50)")),
        new Choice("3x", "2", Localization.T("RTX 50 only")),
        new Choice("4x", "3", Localization.T("RTX 50 only")),
        new Choice("5x", "4", Localization.T("RTX 50 only")),
        new Choice("6x", "5", Localization.T("RTX 50 only")),
    ];

    /// <summary>NVIDIA Reflex low latency mode: on, on with Boost, or off.</summary>
    public static readonly Choice[] Reflex =
    [
        new Choice(Localization.T("On"), "on", Localization.T("Lower input lag. Always on while DLSS Frame Generation runs")),
        new Choice(Localization.T("On + Boost"), "boost", Localization.T("Also keeps the GPU clocks up: a little lower lag, more power")),
        new Choice(Localization.T("Off"), "off", Localization.T("Only while DLSS Frame Generation is off")),
    ];

    /// <summary>
    /// Each value is the entry's own position as text, so IndexOf("3") gives 3. "5" is the entry
    /// that takes its scale from a separate render-scale setting.
    /// </summary>
    public static readonly Choice[] Presets =
    [
        new Choice(Localization.T("Native AA (no upscaling; DLAA with DLSS)"), "0"),
        new Choice(Localization.T("Quality (x1.5)"), "1"),
        new Choice(Localization.T("Balanced (x1.7)"), "2"),
        new Choice(Localization.T("Performance (x2)"), "3"),
        new Choice(Localization.T("Ultra Performance (x3)"), "4"),
        new Choice(Localization.T("Custom (render scale below)"), "5"),
    ];

    /// <summary>The output resolution: a preset resolution, "custom" (width & height), or "auto" (the
    /// display's own resolution).</summary>
    public static readonly Choice[] OutputResolutions =
    [
        new Choice(Localization.T("1280 × 720 (Steam Deck)"), "1280x720"),
        new Choice("1600 × 900", "1600x900"),
        new Choice("1920 × 1080", "1920x1080"),
        new Choice("2560 × 1440", "2560x1440"),
        new Choice("3840 × 2160", "3840x2160"),
        new Choice("2560 × 1080 (21:9)", "2560x1080"),
        new Choice("3440 × 1440 (21:9)", "3440x1440"),
        new Choice("3840 × 1600 (24:10)", "3840x1600"),
        new Choice("5120 × 2160 (21:9)", "5120x2160"),
        new Choice("3840 × 1080 (32:9)", "3840x1080"),
        new Choice("5120 × 1440 (32:9)", "5120x1440"),
        new Choice("7680 × 2160 (32:9)", "7680x2160"),
        new Choice("1280 × 1024 (5:4)", "1280x1024"),
        new Choice("1680 × 1050 (16:10)", "1680x1050"),
        new Choice("1920 × 1200 (16:10)", "1920x1200"),
        new Choice("2560 × 1600 (16:10)", "2560x1600"),
        new Choice(Localization.T("Display (auto)"), "auto", Localization.T("Your display's own resolution, whatever its shape: the picture fills the screen")),
        new Choice(Localization.T("Custom"), Custom, Localization.T("Any width and height: set them below")),
    ];

    /// <summary>
    /// Key names the stored setting, and Default is its initial state; only the SSAO and
    /// dynamic-light shadow switches start on. Order matters beyond display, because
    /// FirstLightingEffect splits the array by index.
    /// </summary>
    public static readonly Effect[] Effects =
    [
        new("effect_chromatic_aberration", Localization.T("Chromatic aberration"), false),
        new("effect_dof", Localization.T("Depth of field"), false),
        new("effect_motion_blur", Localization.T("Motion blur"), false),
        new("effect_ssao", Localization.T("Ambient occlusion (SSAO)"), true),
        new("effect_game_aa", Localization.T("Game's own anti-aliasing"), false),
        new("effect_dynamic_shadows", Localization.T("Shadows from dynamic lights"), true),
        new("effect_ssr", Localization.T("Screen-space reflections"), false, Localization.T("Not in the original game")),
        new("skip_intro", Localization.T("Skip intro videos"), false),
        new("debug_camera", Localization.T("Free camera"), false,
            Localization.T("Toggle with Cross + L3 / Space + Z")),
        new("debug_menu", Localization.T("Debug menu"), false,
            Localization.T("Left touchpad / Tab. Needs the adhoc folder from Nexus mod #253 (adhoc/font) in the game's dvdroot_ps4 or as a mod; without it the patch is not applied")),
        new("effect_gtao", Localization.T("Better ambient occlusion (GTAO)") + Localization.T(" (experimental)"), false,
            Hint(Localization.T("Replaces the game's SSAO shader"), NeedsAo, AfterRestart)),
        new("effect_modern_ssr", Localization.T("Improved reflections"), false,
            Hint(Localization.T("Cleaner screen-space reflections"), NeedsSsr, NeedsUpscaler, AfterRestart)),
        new("effect_pom_cavity", Localization.T("Deeper parallax surfaces"), false,
            Hint(Localization.T("Parallax-mapped surfaces look deeper"), AfterRestart)),
        new("effect_contact_shadows", Localization.T("Contact shadows"), false,
            Hint(Localization.T("Small shadows where objects meet the ground"), NeedsUpscaler, AtOnce)),
        new("effect_pcss", Localization.T("Soft sun shadows (PCSS)"), false,
            Hint(Localization.T("Sun shadows soften with distance from what casts them"), NeedsUpscaler, AtOnce)),
        new("effect_gi", Localization.T("Indirect lighting (GI)"), false,
            Hint(Localization.T("Light bounces between surfaces"), HeavyNote, NeedsUpscaler, AtOnce)),
        new("effect_volumetric_light", Localization.T("Volumetric sunlight"), false,
            Hint(Localization.T("Beams of sunlight through the air"), HeavyNote, NeedsUpscaler, AtOnce)),
        new("effect_point_fog", Localization.T("Fog around lamps"), false,
            Hint(Localization.T("A glow of fog around lamps and fires"), HeavyNote, NeedsUpscaler, AtOnce)),
        new("effect_point_shadows", Localization.T("Point light shadows") + Localization.T(" (experimental)"), false,
            Hint(Localization.T("Shadows from point lights such as lamps"), HeavyNote, NeedsUpscaler, AtOnce)),
        new("effect_ray_tracing", Localization.T("Ray traced lighting") + Localization.T(" (experimental)"), false,
            Hint(Localization.T("Sun, lamps and bounced light"),
                Localization.T("Needs a GPU with ray tracing"), HeavyNote, NeedsUpscaler, AfterRestart)),
    ];

    /// <summary>
    /// Two values, "0" and "1", which are also the entries' positions.
    /// </summary>
    public static readonly Choice[] AoQualities =
    [
        new Choice(Localization.T("Regular GTAO"), "0"),
        new Choice(Localization.T("High (full-res bitmask GTAO, denoised, experimental)"), "1"),
    ];

    public static readonly Choice[] PointFogFalloff =
    [
        new Choice(Localization.T("Classic"), "0"),
        new Choice(Localization.T("Inverse-square"), "1"),
    ];

    /// <summary>
    /// A single entry, so IndexOf gives 0 for any stored value.
    /// </summary>
    public static readonly Choice[] CameraTuning =
    [
        new Choice(Localization.T("Original (the game's camera)"), "original", Localization.T("As the game has it, at any frame rate")),
    ];

    /// <summary>
    /// "0" sits at index 1 here, while IndexOf falls back to index 0, the "-2" entry. ModelLodShown
    /// therefore turns unknown values into "0" first, and a stored "2" into "1", before the lookup.
    /// </summary>
    public static readonly Choice[] ModelLod =
    [
        new Choice(Localization.T("Highest (-2, objects can pop in)"), "-2", Localization.T("Sharper models up close, but objects past about 10-15 m can pop in or vanish")),
        new Choice(Localization.T("As in the game"), "0"),
        new Choice(Localization.T("Lower (1)"), "1"),
    ];

    /// <summary>
    /// Values "0" to "2" equal the entries' positions; the same holds for LampShadows below.
    /// </summary>
    public static readonly Choice[] SunShadows =
    [
        new Choice(Localization.T("As in the game"), "0"),
        new Choice(Localization.T("High (4096)"), "1"),
        new Choice(Localization.T("Highest (8192)"), "2"),
    ];

    public static readonly Choice[] LampShadows =
    [
        new Choice(Localization.T("As in the game"), "0"),
        new Choice(Localization.T("High (x2)"), "1"),
        new Choice(Localization.T("Highest (x4)"), "2"),
    ];

    public static readonly Choice[] MotionBlurQuality =
    [
        new Choice(Localization.T("As in the game"), "0"),
        new Choice(Localization.T("High"), "1"),
    ];

    /// <summary>
    /// "uncap" is the only value that is not a number. "30" comes last, so an unknown value shows
    /// 60 FPS, and a stored "60.0" also reaches it through the numeric pass.
    /// </summary>
    public static readonly Choice[] FpsModes =
    [
        new Choice("60 FPS", "60"),
        new Choice("90 FPS", "90", Localization.T("Includes the sprint fix for high frame rates")),
        new Choice("120 FPS", "120", Localization.T("For 120 Hz screens")),
        new Choice("144 FPS", "144", Localization.T("For 144 Hz screens")),
        new Choice(Localization.T("Uncapped"), "uncap", Localization.T("No frame-rate limit: the game's timing follows its frame rate. It can freeze at the end of a boss intro (Vicar Amelia's)")),
        new Choice(Localization.T("30 FPS (as on PS4)"), "30"),
    ];

    /// <summary>
    /// Values are lower-case letters plus "auto" and "default". IndexOf compares them exactly, so
    /// "K" shows as the first entry, "auto".
    /// </summary>
    public static readonly Choice[] DlssModels =
    [
        new Choice(Localization.T("Automatic (per quality)"), "auto", Localization.T("NVIDIA's DLSS 4.5 pairing: K for DLAA, Quality and Balanced, M for Performance, L for Ultra Performance")),
        new Choice(Localization.T("Transformer (preset K)"), "k", Localization.T("The newer model: steadier thin and moving objects (a weapon on the back, railings)")),
        new Choice(Localization.T("Transformer 2 (preset M)"), "m", Localization.T("DLSS 4.5's model for Performance: sharper, a little heavier")),
        new Choice(Localization.T("Transformer 2 (preset L)"), "l", Localization.T("DLSS 4.5's model for Ultra Performance")),
        new Choice(Localization.T("Transformer (preset J)"), "j", Localization.T("Like K, slightly less ghosting and a little more flicker")),
        new Choice(Localization.T("The DLL's default"), "default", Localization.T("Whatever the included DLSS version picks for each quality mode")),
    ];

    // what opens the in-game settings menu while the game is running
    public static readonly Choice[] OverlayKeys =
    [
        new Choice(Localization.T("Insert or L3 + R3"), "both", Localization.T("The keyboard's Insert key, or both sticks pressed on a controller")),
        new Choice(Localization.T("Insert only"), "insert", Localization.T("Pressing both sticks in a fight no longer opens it")),
        new Choice(Localization.T("Off"), "off", Localization.T("The menu never opens; settings stay in the launcher and the game's PC menus")),
    ];

    /// <summary>
    /// Labels are each language's own name and skip Localization.T, so they read the same in any
    /// interface language. The first entry, which is also the fallback, is "zh_CN", not English.
    /// </summary>
    public static readonly Choice[] MenuLanguages =
    [
        new Choice("简体中文", "zh_CN"),
        new Choice("English", "en"),
        new Choice("Español", "es"),
        new Choice("Português (Brasil)", "pt_BR"),
        new Choice("Français", "fr"),
        new Choice("Deutsch", "de"),
        new Choice("Italiano", "it"),
        new Choice("Polski", "pl"),
        new Choice("Türkçe", "tr"),
        new Choice("Русский", "ru"),
    ];

    /// <summary>
    /// The values are names with capital letters, compared ordinally, so a stored "fifo" matches
    /// nothing and shows Mailbox.
    /// </summary>
    public static readonly Choice[] PresentModes =
    [
        new Choice(Localization.T("Mailbox"), "Mailbox", Localization.T("Low latency without tearing")),
        new Choice(Localization.T("FIFO (VSync)"), "Fifo", Localization.T("Classic vertical sync")),
        new Choice(Localization.T("FIFO Relaxed"), "FifoRelaxed", Localization.T("VSync that tears instead of stuttering when a frame is late")),
        new Choice(Localization.T("Immediate"), "Immediate", Localization.T("Lowest latency; may tear")),
    ];

    /// <summary>
    /// The empty value means automatic and sits first, so an empty stored value and an unknown one
    /// both show Automatic. The same holds for LegacyCpu below.
    /// </summary>
    public static readonly Choice[] DrawPipe =
    [
        new Choice(Localization.T("Automatic"), "", Localization.T("On with 8 or more CPU threads")),
        new Choice(Localization.T("On"), "1"),
        new Choice(Localization.T("Off"), "0", Localization.T("More stable, but slower")),
    ];

    public static readonly Choice[] LegacyCpu =
    [
        new Choice(Localization.T("Automatic"), "", Localization.T("On when this CPU needs it")),
        new Choice(Localization.T("On"), "1", Localization.T("Also on a newer CPU (for testing)")),
        new Choice(Localization.T("Off"), "0"),
    ];

    /// <summary>
    /// Values are numbers that do not follow list order: English ("1") comes first and is the
    /// fallback, while a stored "0" selects Japanese at index 2.
    /// </summary>
    public static readonly Choice[] GameLanguages =
    [
        new Choice("English", "1"),
        new Choice(Localization.T("Russian"), "8"),
        new Choice(Localization.T("Japanese"), "0"),
        new Choice(Localization.T("French"), "2"),
        new Choice(Localization.T("Spanish"), "3"),
        new Choice(Localization.T("German"), "4"),
        new Choice(Localization.T("Italian"), "5"),
        new Choice(Localization.T("Portuguese (Brazil)"), "17"),
    ];

    /// <summary>
    /// The entry labelled as the default is at index 2. An unknown stored value falls back to index
    /// 0, 100 nits.
    /// </summary>
    public static readonly Choice[] HdrPaperWhite =
    [
        new Choice(Localization.T("100 nits"), "100"),
        new Choice(Localization.T("150 nits"), "150"),
        new Choice(Localization.T("200 nits (default)"), "200"),
        new Choice(Localization.T("250 nits"), "250"),
        new Choice(Localization.T("300 nits"), "300"),
        new Choice(Localization.T("400 nits"), "400"),
    ];

    /// <summary>
    /// The entry labelled as the default is at index 3. An unknown stored value falls back to index
    /// 0, 400 nits.
    /// </summary>
    public static readonly Choice[] HdrPeak =
    [
        new Choice(Localization.T("400 nits"), "400"),
        new Choice(Localization.T("600 nits"), "600"),
        new Choice(Localization.T("800 nits"), "800"),
        new Choice(Localization.T("1000 nits (default)"), "1000"),
        new Choice(Localization.T("1500 nits"), "1500"),
        new Choice(Localization.T("2000 nits"), "2000"),
        new Choice(Localization.T("4000 nits"), "4000"),
    ];

    /// <summary>
    /// "auto" comes first, so it is also what an unknown stored value shows; PadIcons below is laid
    /// out the same way.
    /// </summary>
    public static readonly Choice[] ButtonPrompts =
    [
        new Choice(Localization.T("Automatic (default)"), "auto"),
        new Choice(Localization.T("Keyboard"), "keyboard"),
        new Choice(Localization.T("Controller"), "controller"),
    ];

    /// <summary>
    /// "custom" here is the same text as the Custom constant but written as a literal.
    /// </summary>
    public static readonly Choice[] DiscordStatus =
    [
        new Choice(Localization.T("Off"), "off"),
        new Choice(Localization.T("My own Discord app"), "custom"),
    ];

    public static readonly Choice[] PadIcons =
    [
        new Choice(Localization.T("Automatic (default)"), "auto"),
        new Choice("PlayStation", "playstation"),
        new Choice("Xbox", "xbox"),
    ];

    /// <summary>
    /// The third entry's label and note are not passed through Localization.T, so they stay in
    /// English in every interface language.
    /// </summary>
    public static readonly Choice[] HdrMode =
    [
        new Choice(Localization.T("Native (default)"), "native"),
        new Choice(Localization.T("Expanded"), "expand"),
        new Choice("Native+ (restart)", "nativeplus", "Native+ HDR by HdrDev (code.example/HdrDev/LanternEngine-NativePlusHDR). Tone mappers: Vanilla+ by ToneDev (from his RenoDX Bloodborne mod); PsychoV built on PsychoV-30 and the hue correction from RenoDX (© 2026 Jane Roe, MIT License, code.example/renodev/renodx)."),
    ];

    /// <summary>
    /// "5" comes before "4", and neither label is translated. HdrToneMapperValue turns "7" into "4"
    /// (index 1) and every other stored value into "5" (index 0) before the lookup.
    /// </summary>
    public static readonly Choice[] HdrToneMapper =
    [
        new Choice("Vanilla+ (by ToneDev, default)", "5"),
        new Choice("PsychoV (PsychoV-30, sliders in game)", "4"),
    ];

    /// <summary>
    /// Decimal values rely on IndexOf's numeric pass when stored with other digits: "0.50" gives
    /// Medium. The entry labelled as the default is at index 1, while the fallback is index 0, Off.
    /// </summary>
    public static readonly Choice[] HdrBoost =
    [
        new Choice(Localization.T("Off"), "0"),
        new Choice(Localization.T("Low (default)"), "0.25"),
        new Choice(Localization.T("Medium"), "0.5"),
        new Choice(Localization.T("High"), "1"),
    ];

    /// <summary>
    /// These values are multipliers written as decimals; "1.2500" still finds "Brighter" through
    /// the numeric pass.
    /// </summary>
    public static readonly Choice[] HdrUiBrightness =
    [
        new Choice(Localization.T("Dimmer"), "0.75"),
        new Choice(Localization.T("Paper white (default)"), "1"),
        new Choice(Localization.T("Brighter"), "1.25"),
        new Choice(Localization.T("Much brighter"), "1.5"),
    ];

    /// <summary>
    /// "0", "0.5" and "1" run from exact sRGB to vivid. An unknown value shows the first entry, not
    /// the one labelled as the default.
    /// </summary>
    public static readonly Choice[] HdrUiColor =
    [
        new Choice(Localization.T("Exact (sRGB)"), "0"),
        new Choice(Localization.T("In between"), "0.5"),
        new Choice(Localization.T("Vivid (default)"), "1"),
    ];

    /// <summary>
    /// Values are seconds, apart from "0", which selects the game's own timeout. The entry labelled
    /// as the default comes first.
    /// </summary>
    public static readonly Choice[] SignTimeout =
    [
        new Choice(Localization.T("30 seconds (default)"), "30"),
        new Choice(Localization.T("60 seconds"), "60"),
        new Choice(Localization.T("The game's own (180 seconds)"), "0"),
    ];

    /// <summary>
    /// "auto" comes first, so it is also what an unknown stored value shows.
    /// </summary>
    public static readonly Choice[] LiveResolution =
    [
        new Choice(Localization.T("Automatic (by GPU)"), "auto"),
        new Choice(Localization.T("Off (faster)"), "0"),
        new Choice(Localization.T("On"), "1"),
    ];

    /// <summary>
    /// The empty value is the entry noted as the default and comes first. "2" selects Precise and
    /// "0" turns readbacks off.
    /// </summary>
    public static readonly Choice[] Readbacks =
    [
        new Choice(Localization.T("Relaxed"), "", Localization.T("Default")),
        new Choice(Localization.T("Off"), "0"),
        new Choice(Localization.T("Precise"), "2"),
    ];

    /// <summary>
    /// The empty value selects WASAPI, the entry noted as the default, and it is also the fallback
    /// for unknown values.
    /// </summary>
    public static readonly Choice[] SoundOutput =
    [
        new Choice("WASAPI", "", Localization.T("Default")),
        new Choice("DirectSound", "directsound"),
        new Choice(Localization.T("DirectSound, larger buffer"), "directsound_large"),
    ];

    /// <summary>
    /// The first entry's value is "windows", and "custom" repeats the text of the Custom constant
    /// as a literal.
    /// </summary>
    public static readonly Choice[] LaunchMethods =
    [
        new Choice("Nightwatch Co-op", "windows", Localization.T("Prepares mods and patches, then starts the engine (out\\bb-probe.exe)")),
        new Choice(Localization.T("Custom command"), "custom", Localization.T("Runs a program of your choice with the settings as environment variables")),
    ];
}
