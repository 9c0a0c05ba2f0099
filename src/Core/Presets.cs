using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Core;

/// <summary>
/// A named recipe over the picture page's underlying ini keys.
///
/// Only the picture page's own keys are ever written, everything the preset
/// leaves out is put back to its default, so a preset is also how the picture
/// page gets reset.
/// </summary>
public static class Presets
{
    /// <summary>One knob of the picture page, and what the game means by it being at its default.</summary>
    public sealed record Knob(string Key, string Default, bool Number);

    /// <summary>Every key a preset sets or puts back to its default.</summary>
    public static readonly Knob[] Knobs = BuildKnobs();
    private static readonly Dictionary<string, Knob> ByKey = Knobs.ToDictionary(k => k.Key, StringComparer.Ordinal);

    /// <summary>
    /// The picture knobs at their defaults, then one toggle per effect, defaulted
    /// as the effect list has it.
    /// </summary>
    private static Knob[] BuildKnobs()
    {
        var knobs = new List<Knob>
        {
            Toggle("graphics_controls", on: false),
            Toggle("graphics_vignette", on: true),
            Amount("graphics_ao_strength", 1),
            Amount("graphics_shadow_scale", 1),
            Amount("graphics_bloom", 1),
            Amount("graphics_saturation", 1),
            Amount("graphics_brightness", 1),
            Amount("graphics_contrast", 1),
            Amount("graphics_hue", 0),
            Amount("graphics_fog", 1),
            Amount("graphics_gi_strength", 6),
            Amount("graphics_ssr_intensity", 1),
            Amount("graphics_volumetric_intensity", 0.2),
            Amount("graphics_point_fog_intensity", 0.2),
        };

        foreach (var effect in Choices.Effects)
        {
            // Only entries whose key starts with "effect_" become toggles. Anything else in the
            // effect list is never written or reset by a preset.
            if (effect.Key.StartsWith("effect_", StringComparison.Ordinal))
            {
                knobs.Add(Toggle(effect.Key, effect.Default));
            }
        }

        return knobs.ToArray();
    }

    private static Knob Toggle(string key, bool on) => new(key, on ? "1" : "0", Number: false);

    /// <summary>
    /// Defaults go through Fmt so they match what Normal produces. For example, 0.2 is stored as
    /// "0.20" and compares equal to a file value of "0.2".
    /// </summary>
    private static Knob Amount(string key, double value) => new(key, Fmt(value), Number: true);

    /// <summary>The built-in sets.</summary>
    public static IReadOnlyList<Preset> All { get; } =
    [
        new(
            T("Original"),
            T("The game as it shipped: picture tuning and optional lighting off"),
            V()),

        new(
            T("Crisp"),
            T("Less haze and no lens effects, a little more contrast. Light on the GPU"),
            V(("graphics_controls", "1"),
              ("graphics_vignette", "0"),
              ("graphics_fog", "0.6"),
              ("graphics_contrast", "1.04"),
              ("graphics_saturation", "1.05"),
              ("effect_chromatic_aberration", "0"),
              ("effect_dof", "0"),
              ("effect_motion_blur", "0"))),

        new(
            T("Atmospheric"),
            T("Thicker fog, glow around lamps and beams of sunlight. Needs an upscaler on"),
            V(("graphics_controls", "1"),
              ("graphics_fog", "1.2"),
              ("graphics_bloom", "1.2"),
              ("graphics_saturation", "0.9"),
              ("graphics_contrast", "1.03"),
              ("effect_gtao", "1"),
              ("effect_contact_shadows", "1"),
              ("effect_volumetric_light", "1"),
              ("graphics_volumetric_intensity", "0.35"),
              ("effect_point_fog", "1"),
              ("graphics_point_fog_intensity", "0.35"))),

        new(
            T("Full lighting"),
            T("Every optional lighting pass but the experimental ones. Needs an upscaler on and a strong GPU"),
            V(("effect_ssr", "1"),
              ("effect_modern_ssr", "1"),
              ("effect_gtao", "1"),
              ("effect_pom_cavity", "1"),
              ("effect_contact_shadows", "1"),
              ("effect_pcss", "1"),
              ("effect_gi", "1"),
              ("effect_volumetric_light", "1"),
              ("effect_point_fog", "1"))),
    ];

    /// <summary>A named set of knob values; a knob it leaves out goes back to its default.</summary>
    public sealed record Preset(string Name, string Description, IReadOnlyDictionary<string, string> Values);

    /// <summary>
    /// Keys are compared ordinally, so case must match the ini keys exactly. A key repeated within
    /// one preset makes ToDictionary throw while the type is being initialised.
    /// </summary>
    private static IReadOnlyDictionary<string, string> V(params (string Key, string Value)[] values) =>
        values.ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);

    // --- the previous set, kept so picking another one is not a one way door ---

    private static string PreviousFile => Path.Combine(Path.GetDirectoryName(Paths.IniPath)!, "presets-previous.json");

    /// <summary>True when a set is remembered to go back to.</summary>
    public static bool HasPrevious => File.Exists(PreviousFile);

    // ---- comparing -------------------------------------------------------

    /// <summary>A number written to two places, the way the file holds it.</summary>
    private static string Fmt(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// One knob's value in a single form: a toggle as 1 or 0, a number to two
    /// places, and text that is no number at the knob's default.
    /// </summary>
    private static string Normal(Knob knob, string text)
    {
        if (!knob.Number)
        {
            // Anything other than "1" after trimming counts as off, so "true" or "2" reads as "0".
            return text.Trim() == "1" ? "1" : "0";
        }

        // Numbers are compared after rounding to two places, so "1", "1.0" and "1.00" all read as
        // "1.00". Text that does not parse as a number counts as the default.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? Fmt(n)
            : knob.Default;
    }

    /// <summary>What a preset holds for a knob, a knob it leaves to the game being at its default.</summary>
    private static string ValueIn(Preset preset, Knob knob) =>
        Normal(knob, preset.Values.TryGetValue(knob.Key, out var text) ? text : knob.Default);

    /// <summary>What a knob is now worth in the file, in the same form as a preset's value.</summary>
    private static string Current(Knob knob, IniFile ini) => Normal(knob, ini.Get(knob.Key, knob.Default));

    /// <summary>Whether the file now holds every value of the set.</summary>
    public static bool IsCurrent(Preset preset, IniFile ini)
    {
        // This checks every knob, including those the preset leaves out. "Original" is current
        // only when every knob is at its default.
        return Knobs.All(k => ValueIn(preset, k) == Current(k, ini));
    }

    /// <summary>
    /// Applies a set, remembering what it replaced so it can be given back.
    ///
    /// Remembered once and not overwritten: picking a second set later still
    /// gives the original back, which is what someone exploring the presets is
    /// after. The snapshot is the raw file values rather than the resolved ones,
    /// so a knob goes back to exactly what it was, stray text included.
    /// </summary>
    public static void Apply(Preset preset, IniFile ini)
    {
        if (!HasPrevious)
        {
            var before = new JsonObject();
            foreach (var knob in Knobs)
            {
                before[knob.Key] = ini.Raw(knob.Key);
            }

            // The snapshot is written to a side file and then moved into place. HasPrevious never
            // sees a half-written file, which GoBack would reject as damaged.
            var tmp = PreviousFile + ".saving";
            File.WriteAllText(tmp, new JsonObject { ["values"] = before }.ToJsonString());
            File.Move(tmp, PreviousFile, overwrite: true);
        }

        // The snapshot is saved before anything is set. If saving it throws, the settings stay
        // untouched.
        foreach (var knob in Knobs)
        {
            ini.Set(knob.Key, ValueIn(preset, knob));
        }
    }

    /// <summary>
    /// Gives the settings back to what they were before the first set. A damaged
    /// file throws so the caller reports it instead of writing defaults.
    /// </summary>
    public static void GoBack(IniFile ini)
    {
        if (!HasPrevious)
        {
            return;
        }

        JsonObject? saved;
        try
        {
            // A file that parses but has no "values" object is treated the same as unparseable
            // text.
            saved = JsonNode.Parse(File.ReadAllText(PreviousFile))?["values"] as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            saved = null;
        }

        if (saved is null)
        {
            throw new InvalidDataException(T("The saved settings are damaged."));
        }

        // A value not saved as text goes back to unset.
        foreach (var knob in Knobs)
        {
            string? text = saved[knob.Key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
            // Restored text goes through Normal, so a number comes back in two-place form and
            // non-numeric text comes back as the knob's default.
            ini.Set(knob.Key, text is null ? null : Normal(knob, text));
        }

        // The snapshot is deleted only after every knob has been set. If a Set throws, the
        // snapshot stays and GoBack can be run again. Once it is deleted, the next Apply takes a
        // fresh snapshot.
        File.Delete(PreviousFile);
    }
}
