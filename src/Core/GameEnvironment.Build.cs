namespace BloodborneLauncher.Core;

public static partial class GameEnvironment
{
    /// <summary>The diagnostics switches of the engine page, and the variable each one sets.</summary>
    private static readonly (string Key, string Env)[] Diagnostics =
    [
        ("frame_stats", "BB_FRAME_STATS"), ("fsr_profile", "BB_FSR4_PROFILE"), ("audio_stats", "BB_AUDIO_STATS"),
        ("heap_watch_log", "BB_HEAP_WATCH_LOG"), ("net_rxgap_log", "BB_NET_RXGAP_LOG"),
        ("load_profile", "BB_SAMPLE_THREADS"), ("section_stats", "BB_SECTIONS"), ("shader_capture", "BB_SHADER_CAPTURE"),
        ("boss_log", "BB_BOSS_LOG"), ("party_perf", "BB_PARTY_PERF"),
    ];

    /// <summary>
    /// The Display and Engine pages' settings, and the variable each one sets: on/off ones as "1"/"0",
    /// choices as they are stored.
    /// </summary>
    private static readonly (string Key, string Env, bool OnOff)[] PageSettings =
    [
        ("display_device", "BB_DISPLAY_DEVICE", false), ("fullscreen", "BB_FULLSCREEN", true),
        ("borderless_fullscreen", "BB_BORDERLESS_FULLSCREEN", true), ("present_mode", "BB_PRESENT_MODE", false),
        ("overlay_keys", "BB_OVERLAY_KEYS", false), ("language", "BB_LANGUAGE", false),
        ("legacy_shaders", "BB_LEGACY_SHADERS", true), ("fsr4_balanced", "BB_FSR4_BALANCED", true),
        ("draw_pipe", "BB_DRAW_PIPE", false), ("readbacks", "BB_READBACKS", false), ("legacy_cpu", "BB_LEGACY_CPU", false),
        ("sound_output", "BB_SOUND_OUTPUT", false), ("mute_unfocused", "BB_MUTE_UNFOCUSED", true),
        ("audio_priority", "BB_AUDIO_PRIORITY", true),
    ];

    /// <summary>
    /// The environment the game starts with: the SDL hints, the launcher's settings, the engine switches
    /// changed from their defaults, and the extra variables last, so they win over all of these.
    /// <paramref name="launch"/> is true for the game being started now; false (the party-hash
    /// fingerprint) leaves the co-op session out, since setting it up takes the pending join and the
    /// host's handed-over options.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Build(LauncherSettings s, bool launch)
    {
        var env = new Dictionary<string, string>();
        foreach (var (key, value) in SdlHints()) env[key] = value;
        // exp_fast_loading is BB_FAST_LOADING, and so on; the camera easing is the BB_CAMERA_FIX that
        // ExperimentalVariables names.
        foreach (var (key, _) in s.All)
            if (key.StartsWith("exp_", StringComparison.Ordinal))
                env[key == "exp_camera_easing" ? "BB_CAMERA_FIX" : "BB_" + key[4..].ToUpperInvariant()] = s.Bool(key) ? "1" : "0";
        foreach (var (key, name) in Diagnostics) env[name] = s.Bool(key) ? "1" : "0";
        foreach (var (key, name, onOff) in PageSettings) env[name] = onOff ? s.Bool(key) ? "1" : "0" : s.Str(key);
        env["BB_FPS"] = Fps(s);
        env["BB_USER_DIR"] = UserDir(s);
        // An empty folder means none, as DlcDir gives when nothing is found.
        env["BB_DLC_DIR"] = s.Bool("dlc_enabled") ? DlcDir(s) : "";
        // A start in safe mode runs without mods.
        env["BB_MODS_DIR"] = CuratedMods.ModsOn(s) && !s.Bool("safe_mode_next") ? ModsDir(s) : "";
        env["BB_PATCHES_DIR"] = PatchesDir(s);
        if (RegionPatchOnline is { } region) env["BB_REGION_PATCH"] = region;
        if (ResolutionPatchChoice is { } resolution) env["BB_RESOLUTION_PATCH"] = resolution;
        MapPrep.AddEnvironment(s, env);
        ZstdFiles.AddEnvironment(s, env);
        foreach (var (key, value) in EngineSwitches.Changed(s)) env[key] = value;
        if (launch) SeamlessSettings.Apply(s, env);
        foreach (var (key, value) in ExtraVariables(s)) env[key] = value;
        return env;
    }
}
