namespace BloodborneLauncher.Core;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Settings held as one JSON object in memory. Every default key is always present after Load, and
/// saved keys unknown to this build are kept and written back.
/// </summary>
public sealed class LauncherSettings
{
    public const string Discord = "https://invite.example/community";
    public const string ShadnetServer = "srv.shadps4.net:31313";
    private readonly string? _file;
    /// <summary>
    /// Set when the settings file exists but could not be read. While it is set, Save writes
    /// nothing, so a skeleton of defaults never replaces the user's file.
    /// </summary>
    private bool _unreadable;
    /// <summary>
    /// Each marker is written on every Load. A saved file that lacks one was last written before
    /// that marker existed, so the matching upgrade runs exactly once.
    /// </summary>
    private const string PerfDefaultsMarker = "perf_defaults_b4";
    private const string UpdateCheckMarker = "update_check_026";
    private const string MapOnMarker = "map_on_024";
    private const string EldritchMarker = "theme_eldritch_025";

    /// <summary>
    /// A null file means the default config file.
    /// </summary>
    public LauncherSettings(string? file = null) => _file = file;

    /// <summary>The settings file this instance reads and writes: the default config file, or an
    /// explicit path when one was given.</summary>
    private string SettingsPath => _file ?? Paths.ConfigFile;

    /// <summary>
    /// Replaced as a whole by Load; the typed accessors read and write it.
    /// </summary>
    private JsonObject _data = new();

    /// <summary>Default value for every key, in the order the file is written.</summary>
    private static Dictionary<string, JsonNode?> Defaults() => new()
    {
        ["ui_language"] = "en", ["game_dir"] = "", ["user_dir"] = "", ["dlc_dir"] = "", ["player_profile"] = "",
        ["player_profiles"] = "",
        ["mods_dir"] = "", ["mods_enabled"] = true, ["mod_profile"] =
        "my", ["my_mods_saved"] = "",
        ["patches_dir"] = "", ["language"] = "1", ["fullscreen"] = false, ["display_device"] = "",
        ["present_mode"] = "Mailbox",
        ["fps_mode"] = "60", ["draw_pipe"] = "", ["readbacks"] = "", ["legacy_cpu"] = "",
        // Beta only ('Display fps' on the Recommended tab). The beta is built for testing, so a fresh beta install
        // starts with the fps display on to confirm a fix landed; stable stays off.
        ["frame_stats"] = Updater.CurrentBeta > 0,
        ["gpu_profile"] = false, ["vk_validation"] = false,
        ["extra_env"] = "", ["dlc_enabled"] = true, ["online_password"] = "", ["port_dir"] = "",
        ["launch_method"] = "windows", ["custom_command"] = "",
        ["custom_args"] = "", ["switch_to_output"] = true,
        ["check_updates"] = true,
        ["vpn_idle_disconnect"] = true, ["vpn_idle_minutes"] = "10",
        ["lobby_hide_full"] = true, ["lobby_hide_wrong_build"] = true, ["lobby_no_password"] = false, ["save_backups"] = true, ["discord_status"] = "off", ["discord_timer"] = true, ["discord_game_place"] =
        true,
        ["discord_game_stats"] = true, ["safe_mode_next"] = false, ["memory_check_off"] = false, ["discord_hidden"] =
        false, ["hardware_offered"] = false,
        ["setup_shown"] = false,
        ["cheat_vials_amount"] = 20, ["cheat_bullets_amount"] = 20,
        ["update_channel"] = "",
        ["ui_scale"] = "auto",
        ["ui_theme"] = "eldritch", ["ui_theme_colour"] = "#C41E3A", ["ui_background"] = "game",
        ["ui_background_image"] = "",
        ["ui_background_blur"] = "strong",
        ["app_icon"] = "auto", ["fsr4_balanced"] = false, ["exp_vram_cleanup"] = true, ["exp_vram_over_budget"] = true,
        ["exp_keep_gpu_textures"] = true, ["exp_frame_pacing"] = true, ["exp_thread_priority"] = true,
        ["exp_sleep_spin"] = true,
        ["exp_async_pipelines"] = true, ["exp_fast_loading"] = true, ["exp_hot_pages"] = true,
        ["exp_guest_in_place"] = true,
        ["exp_native_calls"] = true, ["exp_sfx_workaround"] = false, ["exp_camera_easing"] = false,
        ["borderless_fullscreen"] = false, ["exp_occlusion"] = false,
        ["exp_fast_draws"] = true, ["exp_compile_skip"] = true, ["exp_vram_budget"] = true,
        // Sharper PS4 screens: beta only.
        ["exp_sharp_ui"] = Updater.CurrentBeta > 0, ["audio_priority"] = false,
        ["sound_output"] = "", ["mute_unfocused"] = false, ["load_profile"] = false, ["zstd_files"] = false,
        ["occlusion_default_on"] = true, ["vram_budget_default_on"] = true, ["section_stats"] = false,
        ["shader_capture"] = false, ["heap_watch_log"] = false, ["net_rxgap_log"] = false, ["boss_log"] = false, ["party_perf"] = false,
        ["overlay_keys"] = "both", ["dlss_preset"] = "k", ["legacy_shaders"] = false,
        ["trophy_notifications"] = true, ["map_enabled"] = true, ["trophy_sound"] = true, ["trophy_volume"] = 35,
        ["trophy_position"] = "top-right"
    };

    /// <summary>
    /// Order matters: built-in defaults, then the seed file (first run only), then a broken file
    /// set aside, then saved values, then one-time upgrades, and finally the markers. Any exception
    /// ends the read quietly with whatever was applied so far.
    /// </summary>
    public void Load()
    {
        _data = new JsonObject();
        foreach (var (key, value) in Defaults())
        {
            _data[key] = value;
        }

        try
        {
            // A build that ships seamless-defaults.json next to the launcher seeds a first run (no settings.json
            // yet) from it.
            string seed = Path.Combine(AppContext.BaseDirectory, "seamless-defaults.json");
            // ReadText tells a missing file from one that exists but could not be read: a locked
            // file returns null with _unreadable set, so neither a save nor a "first setup"
            // checkpoint may run below.
            string? text = SettingsFile.ReadText(SettingsPath, out _unreadable);
            // The seed applies only when no settings file exists. An existing empty file is not
            // seeded and simply keeps the defaults.
            if (text == null && !_unreadable && File.Exists(seed))
            {
                if (JsonNode.Parse(File.ReadAllText(seed)) is JsonObject defaults)
                {
                    foreach (var (key, value) in defaults)
                    {
                        // Each seeded value replaces the built-in default above.
                        _data[key] = value?.DeepClone();
                    }
                }
            }

            // A file that is empty or whitespace is treated as empty, not as broken.
            if (text != null && text.Trim().Length > 0 && !SettingsFile.IsJsonObject(text))
            {
                // Rename it first, so the launcher never rewrites this file over what the user may
                // still be able to recover (like a read-only file, which cannot be renamed either).
                try
                {
                    // An earlier .broken file is replaced.
                    File.Move(SettingsPath, SettingsPath + ".broken", overwrite: true);
                    // A settings.json.bak that parses as an object is the last settings the launcher
                    // wrote intact.
                    string? bakText = SettingsFile.ReadText(SettingsPath + ".bak", out bool bakUnreadable);
                    // From here, text is either the backup's contents or null. Null leaves the
                    // defaults in place.
                    text = !bakUnreadable && bakText != null && SettingsFile.IsJsonObject(bakText) ? bakText : null;
                    SettingsFile.Warn(SettingsPath,
                        text != null
                            ? "was not valid: it was kept as settings.json.broken and the last good copy is used"
                            : "was not valid: it was kept as settings.json.broken and the defaults are used");
                }
                catch (Exception setAside) when (setAside is IOException or UnauthorizedAccessException)
                {
                    _unreadable = true;  // READ-ONLY FOR THIS SESSION: a save now could not be made over the bad file
                }
            }

            // The user's own saved settings override the defaults above; keys the user has never set keep
            // the default. A file that could not be read is not applied.
            if (text != null && !_unreadable && text.Trim().Length > 0
                && JsonNode.Parse(text) is JsonObject saved)
            {
                // Saved values win over both the defaults and the seed.
                foreach (var (key, value) in saved)
                {
                    _data[key] = value?.DeepClone();
                }
                // A new beta build starts with the VRAM budget governor ON, whatever the user's old toggle held. The user
                // can still switch it off and keep it off, because this overrides only a value saved before the
                // vram_budget_beta_on key was written.
                if (Updater.CurrentBeta > 0 && !saved.ContainsKey("vram_budget_beta_on"))
                {
                    _data["exp_vram_budget"] = true;
                }

                // Same for the beta's 'Display fps' row: starts on so the first beta run confirms the fix.
                if (Updater.CurrentBeta > 0 && !saved.ContainsKey("frame_stats_beta_on"))
                {
                    _data["frame_stats"] = true;
                }

                // Auto-check for launcher updates returns to ON, whatever a value written between these builds held.
                if (!saved.ContainsKey(UpdateCheckMarker))
                {
                    _data["check_updates"] = true;
                }
                // The map returns to ON too.
                if (!saved.ContainsKey(MapOnMarker))
                {
                    _data["map_enabled"] = true;
                }

                // A saved "default" theme moves to the eldritch theme once.
                if (!saved.ContainsKey(EldritchMarker) && Str("ui_theme") == "default")
                {
                    _data["ui_theme"] = "eldritch";
                }

                // Occlusion still on in a user's saved settings is forced off once.
                if (!saved.ContainsKey("occlusion_off_99"))
                {
                    _data["exp_occlusion"] = false;
                }

                // Saves from before the legacy-shaders marker get legacy shaders switched on once.
                if (!saved.ContainsKey("legacy_shaders_default_98"))
                {
                    _data["legacy_shaders"] = true;
                }

                // The core performance defaults are forced on ONCE for saves that predate them; the user's
                // choice sticks from then on.
                if (!saved.ContainsKey(PerfDefaultsMarker))
                {
                    // This runs after the legacy-shaders upgrade above. A save that lacks both
                    // markers therefore ends with legacy_shaders false, not true.
                    foreach (var (key, value) in PerfDefaults)
                    {
                        _data[key] = value;
                    }
                }

                // An old settings.json that still holds the online password as plain text is
                // encrypted where it is read.
                string stored = Str("online_password");
                // A plain-text password is protected and written back at once. If Protect gives
                // nothing back, the value stays plain and is tried again on the next Load.
                if (stored.Length > 0 && !Secret.IsProtected(stored))
                {
                    OnlinePassword = stored;
                    Save();
                }
            }

        }
        catch
        {
        }

        // New betas: both default ON - the beta is what gets tested.
        if (Updater.CurrentBeta > 0)
        {
            // Written only by beta builds. A stable build still carries them over from a saved
            // file, because the saved keys stay in the data.
            _data["vram_budget_beta_on"] = true;
            _data["frame_stats_beta_on"] = true;
        }

        // One marker per release whose defaults must reach a player's saved settings, so a player picks up that
        // release's defaults once without losing any choice made afterwards.
        _data["legacy_shaders_default_98"] = true;
        // These are set even when reading failed, so they always reach the next successful Save.
        _data["occlusion_off_99"] = true;
        _data[UpdateCheckMarker] = true;
        _data[MapOnMarker] = true;
        _data[EldritchMarker] = true;
        _data[PerfDefaultsMarker] = true;
    }

    /// <summary>
    /// Writes every key, indented, in the data's insertion order, with the backup option on.
    /// </summary>
    public void Save()
    {
        if (_unreadable)
        {
            // Nothing was read at start-up, so assembling an answer here would overwrite
            // the user's settings with a skeleton (that is how a read-only file was wiped).
            // Re-read first: the file may have been released since; once readable again,
            // Load picks it up. Either way the change is not saved, and the user is told.
            SettingsFile.ReadText(SettingsPath, out bool stillUnreadable);
            // Reloading only when the file can now be read. A reload discards any in-memory change
            // made since start-up.
            if (!stillUnreadable)
            {
                Load();
            }

            // _unreadable is still true after the reload when Load hit the lock again, so the
            // plain message is shown.
            SettingsFile.Warn(SettingsPath, stillUnreadable || _unreadable
                ? "could not be read"
                : "could not be read at start-up: it was read again now, and the change just made was not saved");
            return;
        }

        SettingsFile.Write(SettingsPath,
            _data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), json: true);
    }

    // --- typed accessors -------------------------------------------------

    public string OnlinePassword
    {
        get => Secret.Unprotect(Str("online_password"));
        set
        {
            // Encrypted here rather than by every caller, so settings.json does not hold it as plain text.
            string? protectedText = Secret.Protect(value);
            // If Protect returns null or empty, the password is stored as given.
            Set("online_password", protectedText is { Length: > 0 } ? protectedText : value);
        }
    }

    /// <summary>The optional world password this player requires to host. Encrypted at rest, the
    /// same as the online password. Empty asks for nothing.</summary>
    public string PartyPassword
    {
        get => Secret.Unprotect(Str("party_password"));
        set
        {
            string stored;
            // An empty password is stored as an empty string, so reading it back needs no
            // decryption.
            if (value.Length != 0)
            {
                string? protectedText = Secret.Protect(value);
                stored = protectedText is { Length: > 0 } ? protectedText : value;
            }
            else
            {
                stored = "";
            }

            Set("party_password", stored);
        }
    }

    /// <summary>The password this player stored for joining that host (empty when none).
    /// Decrypted the same as the online password.</summary>
    public string JoinPassword(string host) =>
        Map("party_join_passwords").TryGetValue(host.Trim(), out string? stored) ? Secret.Unprotect(stored) : "";

    /// <summary>Stores or clears the password for a host. Encrypted at rest.</summary>
    public void SetJoinPassword(string host, string value)
    {
        // Hosts are trimmed, the same way JoinPassword looks them up. A blank host stores nothing.
        string key = host.Trim();
        if (key.Length == 0)
        {
            return;
        }

        // Map returns a copy, so changes only take effect through SetMap.
        Dictionary<string, string> map = Map("party_join_passwords");
        if (value.Length == 0)
        {
            map.Remove(key);
        }
        else
        {
            string? protectedText = Secret.Protect(value);
            map[key] = protectedText is { Length: > 0 } ? protectedText : value;
        }

        SetMap("party_join_passwords", map);
    }

    /// <summary>
    /// Non-string values come back as JSON text with quotes trimmed: true gives "true" and 20 gives
    /// "20". A missing key, null or an object gives "".
    /// </summary>
    public string Str(string key) =>
        (_data[key] as JsonValue) switch
        {
            { } v when v.TryGetValue<string>(out var s) => s,
            { } v => v.ToJsonString().Trim('"'),
            _ => ""
        };

    /// <summary>
    /// Numbers count as true when they are not zero. Only the strings "1", "true" and "True" count
    /// as true; "yes" or "TRUE" give false.
    /// </summary>
    public bool Bool(string key) =>
        (_data[key] as JsonValue) switch
        {
            { } v when v.TryGetValue<bool>(out var b) => b,
            { } v when v.TryGetValue<int>(out var i) => i != 0,
            { } v when v.TryGetValue<string>(out var s) => s is "1" or "true" or "True",
            _ => false
        };

    /// <summary>
    /// Fractions are cut toward zero, so 2.9 gives 2 and -2.9 gives -2. Missing keys, non-numeric
    /// strings and values outside int range give 0.
    /// </summary>
    public int Int(string key) =>
        (_data[key] as JsonValue) switch
        {
            { } v when v.TryGetValue<int>(out var i) => i,
            { } v when v.TryGetValue<double>(out var d) => (int)d,
            { } v when v.TryGetValue<string>(out var s) && int.TryParse(s, out var n) => n,
            _ => 0
        };

    /// <summary>
    /// A map of key to string stored as a JSON object - the per-host passwords. Values that are
    /// not strings are skipped.
    /// </summary>
    public Dictionary<string, string> Map(string key)
    {
        // Ordinal comparison makes host keys case-sensitive.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_data[key] as JsonObject is { } obj)
        {
            foreach (var (name, value) in obj)
            {
                if (value as JsonValue is { } v && v.TryGetValue<string>(out var s))
                {
                    map[name] = s;
                }
            }
        }

        return map;
    }

    /// <summary>Replaces a key's map wholesale, its entries in ordinal key order.</summary>
    public void SetMap(string key, IReadOnlyDictionary<string, string> map)
    {
        var obj = new JsonObject();
        // Sorting keeps the written file stable between saves.
        foreach (var (name, value) in map.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            obj[name] = value;
        }

        _data[key] = obj;
    }

    public void Set(string key, string value) => _data[key] = value;
    public void Remove(string key) => _data.Remove(key);

    /// <summary>
    /// Every setting as it is held in memory.
    /// </summary>
    public IEnumerable<KeyValuePair<string, JsonNode?>> All => _data;

    /// <summary>Stores a value of any shape this file holds - nested objects, not just strings.</summary>
    public void SetNode(string key, JsonNode value) => _data[key] = value.DeepClone();

    public void Set(string key, bool value) => _data[key] = value;
    public void Set(string key, int value) => _data[key] = value;
    // The core performance defaults forced once onto settings that predate them, then left to the player.
    private static readonly (string key, bool value)[] PerfDefaults =
{
    ("exp_frame_pacing", true), ("exp_thread_priority", true), ("exp_sleep_spin", true),
    ("exp_fast_loading", true), ("exp_hot_pages", true), ("exp_guest_in_place", true),
    ("exp_native_calls", true), ("legacy_shaders", false)
};
}
