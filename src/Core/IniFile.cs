/*
 * Keeps settings as a key-to-value map, filled first from built-in defaults and effect flags and
 * then overlaid with the key=value lines of the settings file. It also keeps the raw lines, so a
 * write can keep comments, order and unrelated text. Set records only keys whose value really
 * changes. Save reloads the file, replays those edits on top, rewrites matching lines in place and
 * appends keys the file lacks. MigrateRev reads settings_rev and applies each pending upgrade step
 * before saving. A new instance holds an empty map until Load runs.
 */
using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// The port's settings file: keys parsed, edited, and written back. Values live in a
/// dictionary exactly as stored ("1"/"0" flags, float strings); Load seeds them from Defaults.
/// </summary>
public sealed class IniFile
{
    /// <summary>
    /// Target of MigrateRev: a stored settings_rev below this runs the upgrade steps, while an
    /// equal or higher value skips them.
    /// </summary>
    public const int SettingsRev = 6;

    // Key → value exactly as it is stored: "1"/"0" flags, float strings.
    private readonly System.Collections.Generic.Dictionary<string, string> _values = new(StringComparer.Ordinal);
    /// <summary>
    /// Raw file lines from the last Load or successful Save; Save walks them to keep comments,
    /// blank lines and key order.
    /// </summary>
    private System.Collections.Generic.List<string> _lines = new();
    /// <summary>
    /// Keys whose value Set actually changed since the last Load or successful Save; only these
    /// override what Save re-reads from disk.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _changed = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by the read in Load; while true, Save warns and returns before writing, so an unreadable
    /// file is not replaced by one built from defaults.
    /// </summary>
    private bool _readFailed;

    /// <summary>
    /// Seeded into the map before the file is read, so a key the file lacks still has a value and
    /// Save appends it; the upscaler default depends on the OS the launcher runs on.
    /// </summary>
    public static readonly (string Key, string Value)[] Defaults =
    [
        ("upscaler", OperatingSystem.IsWindows() ? "fsr" : "fsr4"),
        ("preset", "4"),
        ("sharpen", "1"),
        ("sharpness", "0.50"),
        ("object_motion", "1"),
        ("show_fps", "1"),        // the in-game frame readout
        ("compile_note", "1"),
        ("output_res", "1920x1080"),
        ("model_lod", "0"),                   // 0 = game default
        ("graphics_shadow_resolution", "0"),
        ("graphics_local_shadow_resolution", "0"),
        ("graphics_motion_blur_quality", "0"),
        ("camera_tuning", "original"),
        ("live_resolution", "0"),
        ("frame_gen", "off"),
        ("frame_gen_cap", "1"),
        ("live_fps", "1"),
        ("dlss_preset", "k"),
        ("fps_position", "0"),
        ("fps_scale", "1.00"),   // text size multiplier
        ("fps_text_color", "#FFFFFF"),  // RGB text color
        ("fps_bg_color", "#0F0F0F"),   // RGB background color
        ("fps_bg_opacity", "0.50"),    // background opacity: 0.0 transparent … 1.0 solid
        ("fps_text_opacity", "1.00"),  // text opacity (alpha)
        ("fps_border", "1"),           // draw a border around the background chip
    ];

    public void Load()
    {
        // Clearing _changed here discards any Set calls not yet saved.
        _changed.Clear();
        _values.Clear();
        foreach (var (key, value) in Defaults)
            _values[key] = value;
        // Effect toggles get their defaults as the same "1"/"0" strings Flag reads.
        foreach (var e in Choices.Effects)
            _values[e.Key] = e.Default ? "1" : "0";
        _lines = [];
        var text = SettingsFile.ReadText(Paths.IniPath, out _readFailed);
        // A null text leaves _lines empty, so only the defaults remain.
        if (text is not null)
            using (var reader = new StringReader(text))
                for (string? line; (line = reader.ReadLine()) is not null;)
                    _lines.Add(line);
        foreach (var line in _lines)
        {
            // Lines without '=' or starting with '#' after leading spaces stay only in _lines; a
            // later duplicate key overrides an earlier one, and file values override defaults.
            if (!line.Contains('=') || line.TrimStart().StartsWith('#')) continue;
            var cut = line.IndexOf('=');
            // Splits at the first '=', so a value may itself contain '='; e.g. "  sharpness = 0.75
            // " stores sharpness → "0.75".
            _values[line[..cut].Trim()] = line[(cut + 1)..].Trim();
        }
    }

    public void Save()
    {
        // Snapshots the pending edits before Load clears them; a key absent from the map would map
        // to null.
        var pending = _changed.ToDictionary(k => k, k => _values.TryGetValue(k, out var v) ? v : null, StringComparer.Ordinal);
        // Re-reads the file so values changed on disk since the last Load survive, with only this
        // instance's edits laid on top.
        Load();
        foreach (var (key, value) in pending)
        {
            _values[key] = value;
            _changed.Add(key);
        }
        // The edits were re-added to _changed above, so they survive this early return and a later
        // Save retries them.
        if (_readFailed)
        {
            SettingsFile.Warn(Paths.IniPath, "could not be read");
            return;
        }
        var written = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var output = new System.Collections.Generic.List<string>();
        foreach (var line in _lines)
        {
            // A key line is rewritten in place with the current value on its first occurrence;
            // later lines for the same key are dropped, and a null value drops the line.
            if (line.Contains('=') && !line.TrimStart().StartsWith('#'))
            {
                var key = line[..line.IndexOf('=')].Trim();
                if (_values.TryGetValue(key, out var value))
                {
                    if (value is not null && written.Add(key)) output.Add($"{key}={value}");
                    written.Add(key);
                    continue;
                }
            }
            // Comments, blank lines and other text pass through unchanged.
            output.Add(line);
        }
        // A missing or empty file gets a header line first.
        if (_lines.Count == 0)
            output.Add("# bbport settings (in-game menu: Insert / L3+R3)");
        // Keys not yet in the file, such as defaults and new settings, are appended in the map's
        // enumeration order.
        foreach (var (key, value) in _values)
            if (!written.Contains(key) && value is not null)
                output.Add($"{key}={value}");
        // On a failed write the old lines and pending edits are kept, so the next Save tries
        // again.
        if (!SettingsFile.Write(Paths.IniPath, string.Join("\n", output) + "\n", json: false))
            return;
        _lines = output;
        _changed.Clear();
    }

    public string? Raw(string key) => _values.TryGetValue(key, out var v) ? v : null;
    public string Get(string key, string fallback = "") => Raw(key) ?? fallback;
    /// <summary>
    /// True only for exactly "1"; other spellings such as "true" read as off.
    /// </summary>
    public bool Flag(string key) => Get(key) == "1";
    public void Set(string key, string value)
    {
        // Writing the current value is a no-op, so _changed lists only real edits and Save does
        // not override disk values for keys left alone.
        if (_values.TryGetValue(key, out var current) && current == value) return;
        _values[key] = value;
        _changed.Add(key);
    }

    /// <summary>Party keys the rev-4 migration turns on.</summary>
    public static readonly string[] Rev4PartyOn =
        ["party_guest_gather", "party_layer_travel", "party_chat", "party_give_items",
         "party_give_gear", "party_look_sync", "party_map_marks", "party_glyph_list", "party_guest_altar"];

    /// <summary>
    /// Steps are cumulative: a file at rev 3 gets the rev-4, rev-5 and rev-6 steps in that order,
    /// and a non-numeric settings_rev counts as 0. An existing file is saved right away; without
    /// one only settings_rev is set, to be written by the next Save.
    /// </summary>
    public void MigrateRev()
    {
        if (!int.TryParse(Get("settings_rev", "0"), out var rev)) rev = 0;
        if (rev >= SettingsRev) return;
        if (File.Exists(Paths.IniPath))
        {
            if (rev < 1) Set("party_rot", "0");
            // Only a model_lod of exactly "-2" is reset; any other value is kept.
            if (rev < 2 && Get("model_lod") == "-2") Set("model_lod", "0");
            if (rev < 3) { Set("change_appearance", "1"); Set("rebirth", "1"); }
            if (rev < 4)
            {
                foreach (var key in Rev4PartyOn) Set(key, "1");
                Set("party_phantom_hp", "0");
            }
            if (rev < 5) Set("ll_pacing", "0");
            if (rev < 6) Set("party_settled_drop", "1");
            Set("settings_rev", SettingsRev.ToString());
            Save();
        }
        else
            Set("settings_rev", SettingsRev.ToString());   // a fresh install starts current — nothing to migrate
    }
    /// <summary>Everything set, keys in insertion order.</summary>
    public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> Values =>
        _values.Where(kv => kv.Value is not null).Select(kv => new System.Collections.Generic.KeyValuePair<string, string>(kv.Key, kv.Value!));
}
