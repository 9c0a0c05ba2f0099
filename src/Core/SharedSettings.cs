using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Deals with the <i>values</i> of the settings - more precisely, with the part a person chose,
/// and refuses to touch the rest.
/// </summary>
public static class SharedSettings
{
    public const string CodePrefix = "BBPC1:";

    /// <summary>
    /// Largest accepted <i>uncompressed</i> size, so an oversized code cannot make the inflater
    /// exhaust memory.
    /// </summary>
    private const int MaxChars = 65536;

    /// <summary>The three pieces a person shares independently.</summary>
    public enum Part { Settings, Controls, Cheats }

    /// <summary>The shareable settings, engine and launcher alike, and where they came from.</summary>
    public sealed record Snapshot(SortedDictionary<string, string> Ini, SortedDictionary<string, JsonNode?> Launcher, string From);

    /// <summary>Which part a setting belongs to.</summary>
    public static Part PartOf(string key) => key switch
    {
        // The same organisation the Settings screen itself uses: controls are everything about
        // input, cheats the cheats, and everything else is "settings".
        _ when key.StartsWith("cheat_", StringComparison.Ordinal) => Part.Cheats,
        _ when key.StartsWith("bind.", StringComparison.Ordinal)
               || key.StartsWith("mouse_", StringComparison.Ordinal)
               || key.StartsWith("pad_", StringComparison.Ordinal) || key.StartsWith("pad.", StringComparison.Ordinal)
               || key == "pc_controls" => Part.Controls,
        _ => Part.Settings,
    };

    // The engine settings someone might pass on.
    private static readonly string[] IniKeys = [
        "upscaler", "preset", "sharpen", "sharpness",
        "show_fps", "show_fps_rate", "show_fps_frame_time", "show_fps_upscaler",
        "live_resolution", "model_lod", "object_motion", "frame_gen", "frame_gen_cap", "jitter", "reactive", "widescreen",
        // The control and camera profiles, and the master switches of the graphics /
        // appearance sub-options.
        "pc_controls", "camera_controls", "graphics_controls", "change_appearance",
        // The launcher actions that are real patches rather than settings (rebirth toggle and
        // intro skip): without them an import would leave the action unchanged.
        "rebirth", "skip_intro",
    ];
    // Whole families of settings, including the upscaler's own and the input bindings.
    private static readonly string[] IniPrefixes = [
        "graphics_", "camera_", "effect_", "reactive_", "fsr4_",
        "cheat_", "bind.", "mouse_", "pad_", "pad.",
    ];

    // The launcher settings that decide how a frame is presented travel too, because that is
    // exactly what a friend wants to match.
    private static readonly string[] LauncherKeys = ["present_mode", "fps_mode", "draw_pipe", "readbacks", "fsr4_balanced"];
    // The experimental and cheat launcher settings travel together: a code is a way to try
    // something a friend suggested, and those settings are the whole of what it tries.
    private static readonly string[] LauncherPrefixes = ["exp_", "cheat_"];

    private static bool Shared(string key, string[] keys, string[] prefixes)
        => keys.Contains(key) || prefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal));

    // --- reading -----------------------------------------------------------------------------

    /// <summary>The settings that may be shared, engine and launcher alike.</summary>
    public static Snapshot Take(IniFile ini, LauncherSettings s)
    {
        var iniOut = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in ini.Values)
        {
            if (Shared(key, IniKeys, IniPrefixes))
                iniOut[key] = value;
        }

        var launcherOut = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var (key, node) in s.All)
        {
            // Only scalar values travel. The clone keeps the snapshot detached from the live
            // settings, since a JsonNode can have only one parent.
            if (Shared(key, LauncherKeys, LauncherPrefixes) && node is JsonValue)
                launcherOut[key] = node.DeepClone();
        }

        return new Snapshot(iniOut, launcherOut, Updater.CurrentLabel);
    }

    public static string ToJson(Snapshot snapshot, bool indented = true)
    {
        var ini = new JsonObject();
        foreach (var (key, value) in snapshot.Ini)
            ini[key] = value;
        var launcher = new JsonObject();
        foreach (var (key, node) in snapshot.Launcher)
            launcher[key] = node?.DeepClone();

        var document = new JsonObject
        {
            ["bbpc_settings"] = 1,
            ["from"] = snapshot.From,
            ["ini"] = ini,
            ["launcher"] = launcher,
        };
        return document.ToJsonString(new JsonSerializerOptions { WriteIndented = indented });
    }

    /// <summary>
    /// The same document a person would otherwise save as JSON, made copyable. Deflate + base64url
    /// behind a fixed prefix, so the code fits in a chat message and cannot be mistaken for any
    /// other paste.
    /// </summary>
    public static string ToCode(Snapshot snapshot)
    {
        using var buffer = new MemoryStream();
        // The DeflateStream must be disposed before ToArray, because disposing writes the final
        // block; reading earlier gives a truncated code.
        using (var deflate = new DeflateStream(buffer, CompressionLevel.SmallestSize))
        {
            var json = ToJson(snapshot, indented: false);
            deflate.Write(Encoding.UTF8.GetBytes(json));
        }
        var encoded = Convert.ToBase64String(buffer.ToArray());
        // URL-safe alphabet, no padding: the code survives chat clients that linkify or trim
        // ordinary base64's '+', '/' and '='.
        return CodePrefix + encoded.TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // --- parsing -----------------------------------------------------------------------------

    /// <summary>Accepts a code (anywhere in the text) or a saved .json document.</summary>
    public static Snapshot Parse(string text)
    {
        // The raw paste is capped before any regex or inflate work is done on it.
        if (text.Length > 131072)
            throw new FormatException(Localization.T("That is far too long to be shared settings."));

        // The prefix is matched anywhere and in any case, and whitespace may sit between it and
        // the payload. The capture stops at the first character outside the base64url alphabet, so
        // chat text around the code is ignored.
        var match = Regex.Match(text, Regex.Escape(CodePrefix) + @"\s*([A-Za-z0-9_\-]+)",
                                RegexOptions.IgnoreCase);
        string json;
        if (match.Success)
        {
            json = Unpack(match.Groups[1].Value);
        }
        else
        {
            // Without a code, the whole text must itself be the saved JSON document.
            json = text.Trim();
        }
        if (!json.StartsWith('{'))
            throw new FormatException(Localization.F($"That is not a settings code. Codes start with {CodePrefix}"));

        JsonObject document;
        try
        {
            // A root that parses but is an array or scalar gets the same "damaged" message as
            // malformed JSON.
            document = JsonNode.Parse(json) as JsonObject ?? throw new FormatException();
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new FormatException(Localization.T("The settings are damaged (copy the whole code)."));
        }

        // Only an integer version of exactly 1 is accepted; a missing, string or other version is
        // refused.
        if (document["bbpc_settings"] is not JsonValue sv || !sv.TryGetValue<int>(out var version) || version != 1)
            throw new FormatException("These are not Nightwatch Co-op settings, or they come from a newer launcher.");

        var ini = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (document["ini"] is JsonObject iniObj)
        {
            // Keys are checked again against the shareable lists, so a crafted code cannot reach
            // any other setting. Values that are too long or contain control characters are
            // dropped silently rather than failing the whole code.
            foreach (var (key, node) in iniObj)
                if (ValidKey(key) && Shared(key, IniKeys, IniPrefixes)
                    && node is JsonValue v && v.TryGetValue<string>(out var value)
                    && value.Length <= 256 && !value.Any(char.IsControl))
                {
                    ini[key] = value.Trim();
                }
        }

        var launcher = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
        if (document["launcher"] is JsonObject launcherObj)
        {
            foreach (var (key, node) in launcherObj)
                // A launcher value is only ever a toggle or a preset; refuse anything else so a
                // crafted code cannot smuggle structure into settings.json.
                if (ValidKey(key) && Shared(key, LauncherKeys, LauncherPrefixes) && node is JsonValue jv)
                {
                    // Booleans and numbers pass as they are; any other scalar must be a short
                    // string without control characters, or that entry is skipped.
                    if (!jv.TryGetValue<bool>(out _) && !jv.TryGetValue<double>(out _))
                    {
                        if (!jv.TryGetValue<string>(out var s) || s.Length > 256 || s.Any(char.IsControl))
                            continue;
                    }
                    launcher[key] = jv.DeepClone();
                }
        }

        // Reaching this with nothing means every entry was filtered out, which is reported as
        // empty.
        if (ini.Count == 0 && launcher.Count == 0)
            throw new FormatException(Localization.T("These settings are empty."));

        var from = document["from"] is JsonValue fv && fv.TryGetValue<string>(out var label) && label.Length <= 40
            ? label
            : Localization.T("another launcher");
        return new Snapshot(ini, launcher, from);
    }

    private static bool ValidKey(string key)
    {
        // Keys are 1–64 characters of lowercase ASCII letters, digits, '_' and '.'.
        if (key.Length is 0 or > 64)
            return false;
        return key.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.');
    }

    private static string Unpack(string code)
    {
        byte[] deflated;
        try
        {
            var b64 = code.Replace('-', '+').Replace('_', '/');
            // Restores the trimmed padding: a length of 10 gets 2 '=' to reach 12, and a multiple
            // of 4 gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            deflated = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            throw new FormatException(Localization.T("The code is damaged (copy the whole code)."));
        }

        try
        {
            using var stream = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress);

            // One byte beyond the cap, so an oversized code can be recognized without
            // inflating the rest of it.
            var buffer = new byte[MaxChars + 1];
            var n = 0;
            while (n < buffer.Length)
            {
                // Read may return fewer bytes than asked, so the loop runs until the buffer is
                // full or the stream ends.
                var read = stream.Read(buffer, n, buffer.Length - n);
                if (read == 0)
                    break;
                n += read;
            }

            // The cap counts UTF-8 bytes. Filling the extra byte proves more data exists beyond
            // MaxChars.
            if (n > MaxChars)
                throw new FormatException(Localization.T("That code is far too large to be shared settings."));

            return Encoding.UTF8.GetString(buffer, 0, n);
        }
        catch (InvalidDataException)
        {
            throw new FormatException(Localization.T("The code is damaged (copy the whole code)."));
        }
    }

    // --- applying ----------------------------------------------------------------------------

    /// <summary>One to offer in the confirmation, so nothing changes behind the user's back.</summary>
    public sealed record Change(string Key, string? Old, string? New, Part Part, bool Launcher = false);

    /// <summary>
    /// <paramref name="ini"/> is the <b>destination</b>'s. A binding it has that the code leaves
    /// out is reset to default too when controls are asked for: applying a code means "be like
    /// this person", and keeping the leftovers is how two launchers drift apart again.
    /// </summary>
    public static List<Change> Changes(Snapshot shared, IniFile ini, LauncherSettings s, IReadOnlySet<Part> parts)
    {
        var list = new List<Change>();
        foreach (var (key, value) in shared.Ini)
        {
            if (!parts.Contains(PartOf(key)))
                continue;
            // Only real differences are listed, so unchanged keys are neither shown nor written.
            if (ini.Raw(key) != value)
                list.Add(new Change(key, ini.Raw(key), value, PartOf(key)));
        }

        if (parts.Contains(Part.Controls))
        {
            foreach (var (key, value) in ini.Values)
            {
                if (!key.StartsWith("bind.", StringComparison.Ordinal))
                    continue;
                // A local binding missing from the code is listed with New = null, meaning a reset
                // to default.
                if (shared.Ini.ContainsKey(key))
                    continue;
                list.Add(new Change(key, value, null, Part.Controls));
            }
        }

        var current = s.All.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var (key, value) in shared.Launcher)
        {
            if (!parts.Contains(PartOf(key)))
                continue;
            var have = current.GetValueOrDefault(key);
            // A key absent locally compares as null, so it is always listed unless the shared
            // value is null too.
            if (!JsonNode.DeepEquals(have, value))
                list.Add(new Change(key, Plain(have), Plain(value), PartOf(key), Launcher: true));
        }
        return list;
    }

    public static void Apply(Snapshot shared, IniFile ini, LauncherSettings s, IReadOnlySet<Part> parts)
    {
        // Apply writes exactly the list the confirmation showed, with the same part filter.
        foreach (var change in Changes(shared, ini, s, parts))
        {
            if (change.Launcher)
                s.SetNode(change.Key, shared.Launcher[change.Key]);
            else
                ini.Set(change.Key, change.New!);
        }
    }

    private static string? Plain(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

    /// <summary>
    /// A null side means the key is unset locally (Old) or reset (New), so both show as "default".
    /// </summary>
    public static string Describe(Change change)
        => $"{change.Key}: {change.Old ?? Localization.T("default")} → {change.New ?? Localization.T("default")}";
}
