using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text.Json.Nodes;
namespace BloodborneLauncher.Core;

/// <summary>Seamless party settings shared by the wizard, launch flow and generated environment.</summary>
public static class SeamlessSettings
{
    /// <summary>
    /// Unknown keys come back unchanged, so a rule without a label still shows its raw key.
    /// </summary>
    public static string StartupRuleLabel(string key)
        => key switch
        {
            "party_guest_lamps" => Localization.T("Guests use lamps"),
            "party_guest_mark" => Localization.T("Guests can use Hunter's Mark"),
            "party_full_rewards" => Localization.T("Full Blood Echo rewards"),
            "party_guest_insight" => Localization.T("Insight for bosses"),
            "party_start" => Localization.T("Party starts"),
            "party_items" => Localization.T("Key items for every player"),
            _ => key,
        };

    /// <summary>Reads the host policy from a guest's refusal text so settings can be aligned automatically.</summary>
    public static Dictionary<string, string> StartupRulesFromRefusal(string text)
    {
        // Parses the English refusal sentence. The lazy host group stops at the first ", yours: ".
        // A null text is treated as empty, which gives no matches.
        var matches = Regex.Matches(text ?? "", "set \"([^\"]+)\" like the host \\(host: (.+?), yours: ");
        var result = new Dictionary<string, string>();
        foreach (Match match in matches)
        {
            // An unrecognised label maps to "". The value switch below then also yields "", so the
            // match is dropped at the length check.
            string key = match.Groups[1].Value switch
            {
                "Guests use lamps" => "party_guest_lamps",
                "Guests can use Hunter's Mark" => "party_guest_mark",
                "Full rewards for guests" => "party_full_rewards",
                "Insight for bosses" => "party_guest_insight",
                "Party starts" => "party_start",
                "Key items for every player" => "party_items",
                _ => "",
            };
            string host = match.Groups[2].Value;
            // Only known host values are translated into stored values. An unexpected value such
            // as "maybe" yields "" and is skipped.
            string value = (key, host) switch
            {
                ("party_guest_lamps" or "party_guest_mark" or "party_full_rewards" or "party_items", "on") => "1",
                ("party_guest_lamps" or "party_guest_mark" or "party_full_rewards" or "party_items", "off") => "0",
                ("party_guest_insight", "Same as the host") => "parity",
                ("party_guest_insight", "Full bonus") => "full",
                ("party_guest_insight", "Game's own (+1)") => "0",
                ("party_start", "Right away") => "immediate",
                ("party_start", "After the prologue") => "prologue_solo",
                _ => "",
            };
            // If the same rule appears twice, the later match wins.
            if (value.Length > 0) result[key] = value;
        }
        return result;
    }
    /// <summary>A guest follows the host's policy and adopts it before launch instead of refusing on mismatch.</summary>
    public static List<string> TakeHostStartupRules(LauncherSettings s, IniFile ini, SeamlessSession.Status status)
    {
        var adopted = new List<string>();
        // Only a guest in join mode adopts rules. Every other case returns an empty list and
        // changes nothing.
        if (status is null || status.role != "guest" || s.Str("party_mode") != "join") return adopted;
        // The newline keeps a match from spanning detail and alert, because "." in the pattern
        // does not cross line breaks.
        foreach (var (key, host) in StartupRulesFromRefusal(status.detail + "\n" + status.alert))
        {
            // party_start lives in the launcher settings and every other rule lives in the ini.
            // Both sides are normalised first, so a stored "off" already equals the host's "0" and
            // is not rewritten.
            string current = StartupValue(key, key == "party_start" ? s.Str(key) : ini.Get(key, ""));
            if (current == host) continue;
            if (key == "party_start") s.Set(key, host); else ini.Set(key, host);
            // The returned keys are only those whose stored value actually changed.
            adopted.Add(key);
        }
        return adopted;
    }
    /// <summary>
    /// Normalises a stored value to the form the host sends. Empty or unknown input gives the
    /// defaults: "parity", "prologue_solo", or "1" for on/off rules. Only "0", "false" or "off"
    /// count as off.
    /// </summary>
    public static string StartupValue(string key, string raw)
    {
        string value = (raw ?? "").Trim();
        return key switch
        {
            "party_guest_insight" => value is "full" or "0" ? value : "parity",
            "party_start" => value == "immediate" ? "immediate" : "prologue_solo",
            _ => value is "0" or "false" or "off" ? "0" : "1",
        };
    }

    /// <summary>
    /// Key is the launcher setting and Env is the variable Apply sets to "1" or "0".
    /// </summary>
    public static readonly (string Key, string Env, string Label)[] Switches =
    {
        ("party_restart", "BB_PARTY_RESTART", Localization.T("Restart and rejoin after a crash")),
    };

    /// <summary>Host switches applied and broadcast by the DLL.</summary>
    public static readonly (string Key, string Label)[] GameSwitches =
    {
        ("party_grant_bells", Localization.T("Grant co-op bells")),
        ("party_open_world", Localization.T("Remove multiplayer barriers")),
        ("party_guest_respawn", Localization.T("Guest respawn")),
        ("party_guest_refill", Localization.T("Refill guest supplies")),
        ("party_chalice_rejoin", Localization.T("Stay in Chalice Dungeons")),
        ("party_guest_mark", Localization.T("Guests can use Hunter's Mark")),
        ("party_full_rewards", Localization.T("Full Blood Echo rewards")),
        ("party_items", Localization.T("Key items for every player")),
        ("party_progress", Localization.T("Shared progression")),
        ("party_progress_npc", Localization.T("Shared NPC quest choices")),
        ("party_story", Localization.T("Shared story and endings")),
        ("party_story_mirror", Localization.T("Cutscenes for every player")),
    };

    public static readonly string[] OwnSwitches = { "party_grant_bells", "party_progress", "party_progress_npc", "party_story" };

    /// <summary>Per-player startup rules streamed from the host, with their defaults.</summary>
    public static readonly (string Key, string Default)[] StartupRules =
    {
        ("party_guest_lamps", "1"),
        ("party_guest_mark", "1"),
        ("party_full_rewards", "1"),
        ("party_guest_insight", "parity"),
        ("party_start", "prologue_solo"),
        ("party_items", "1"),
    };

    /// <summary>
    /// While set, this overrides the saved code and password in Code and Password.
    /// </summary>
    public static (string Code, string Password)? PendingJoin { get; set; }
    public static bool PendingInvade { get; set; }
    /// <summary>The host's startup options, handed down so the guest uses the same ones. Null when there are none pending.</summary>
    public static Dictionary<string, string> PendingHostOptions { get; set; }

    public static bool Enabled(LauncherSettings s) => s.Str("party_mode") is "host" or "join";

    /// <summary>
    /// A key that was never stored uses the fallback, which is on by default. A stored key is read
    /// as a bool even if that reads false.
    /// </summary>
    public static bool Flag(LauncherSettings s, string key, bool fallback = true)
        => s.All.Any(item => item.Key == key) ? s.Bool(key) : fallback;

    /// <summary>
    /// Each disallowed UTF-16 unit becomes one "_", so the length is unchanged and the slice stays
    /// in range. For example, "Émile Z!" becomes "_mile_Z_".
    /// </summary>
    public static string SanitizeName(string value) => Regex.Replace(value, @"[^A-Za-z0-9_-]", "_")[..Math.Min(16, value.Length)];
    public static bool HasLatin(string value) => Regex.IsMatch(value, "[A-Za-z0-9]");

    /// <summary>Random default "hunter_NNNN" (0000-9999), used when a name has no Latin letters or digits.</summary>
    public static string HunterName() => "hunter_" + Random.Shared.Next(10000).ToString("D4");

    /// <summary>Hero name backup for party mode, up to 16 characters like the game.</summary>
    public static string DefaultName() => "Hunter-" + Random.Shared.Next(65536).ToString("x4");

    /// <summary>True if a name still looks like one derived from the account's user name, which should not be sent to
    /// the host as if the player had chosen it.</summary>
    public static bool IsUserDerivedName(string name, string user)
    {
        // The user part is cut to 11 characters so "user-xxxx" fits 16. "Hunter" is excluded so
        // that DefaultName's own output is not mistaken for a user-derived name.
        string u = SanitizeName(user);
        u = u[..Math.Min(11, u.Length)];
        if (u.Length == 0 || u == "Hunter") return false;
        return Regex.IsMatch(name, "^" + Regex.Escape(u) + "-[0-9a-f]{4}$");
    }
    public static bool NameIsUnset(LauncherSettings s)
        => SanitizeName(s.Str("party_name")).Length == 0 || IsUserDerivedName(s.Str("party_name"), Environment.UserName);

    public static string Name(LauncherSettings s)
    {
        // An unset or user-derived name is treated as empty, so a new default is generated and
        // saved.
        string raw = NameIsUnset(s) ? "" : s.Str("party_name");
        string sanitized = SanitizeName(raw);
        if (sanitized.Length > 0)
        {
            // A name with only underscores or hyphens, such as "___", becomes hunter_NNNN. A name
            // that is changed is saved back.
            if (!HasLatin(sanitized)) sanitized = HunterName();
            if (sanitized != raw) s.Set("party_name", sanitized);
            return sanitized;
        }
        raw = DefaultName();
        s.Set("party_name", raw);
        return raw;
    }

    /// <summary>Why the party settings cannot be used as they are, or null when they can.</summary>
    public static string Validate(LauncherSettings s)
    {
        if (!Enabled(s)) return null;
        // Calling Name here can save a generated name as a side effect of validation.
        if (!Regex.IsMatch(Name(s), "^[A-Za-z0-9_-]{1,16}$")) return Localization.T("Your name must contain 1–16 letters, numbers, underscores or hyphens.");
        // An empty password is allowed. One made only of whitespace is not.
        if (s.Str("party_mode") != "join" && Password(s).Length > 0 && Password(s).Trim().Length == 0)
            return Localization.T("Set a party password first: the host and every guest use the same one.");
        // An empty port is allowed, and Apply then uses 9307.
        if (s.Str("party_port").Length > 0 && (!int.TryParse(s.Str("party_port"), out int port) || port is < 1 or > 65535))
            return Localization.T("Party port must be between 1 and 65535.");
        if (s.Str("party_mode") == "join" && Code(s).Trim().Length == 0)
            return Localization.T("Enter the host's party code or address before joining.");
        string address = Code(s);
        // This check also applies to hosts, whose saved code is still passed through.
        if (address.Any(char.IsControl) || address.Length > 512)
            return Localization.T("The party code or address contains invalid characters.");
        return null;
    }

    /// <summary>Code and password of the session being connected to: a pending join wins over the saved values.</summary>
    public static string Code(LauncherSettings s) => PendingJoin?.Code ?? s.Str("party_code");
    /// <summary>
    /// A host uses its own party password. A guest uses the pending join password first, then the
    /// one stored for the saved code.
    /// </summary>
    public static string Password(LauncherSettings s) => s.Str("party_mode") != "join"
        ? s.PartyPassword
        : PendingJoin?.Password ?? s.JoinPassword(s.Str("party_code"));

    public static void Apply(LauncherSettings s, Dictionary<string, string> env)
    {
        // These are set before the early return, so they are defined even with party mode off.
        env["BB_PARTY"] = Enabled(s) ? s.Str("party_mode") : "off";
        // The launcher owns relaunching now; the old continuation is off.
        env["BB_PARTY_AUTOCONTINUE"] = "0";
        env["BB_PARTY_RESTARTED"] = "0";
        if (!Enabled(s)) return;
        env["BB_ONLINE"] = "0";
        env["BB_PARTY_NAME"] = Name(s);
        env["BB_PARTY_PORT"] = s.Str("party_port") is { Length: > 0 } port ? port : "9307";
        env["BB_PARTY_CODE"] = Code(s).Trim();
        string password = Password(s);
        env["BB_PARTY_PASSWORD"] = password;
        // An unparseable setting becomes 0. When PartySize yields null for that, "3" is used.
        env["BB_PARTY_MAX"] = PartyDiscovery.PartySize(int.TryParse(s.Str("party_max"), out var max) ? max : 0) ?? "3";
        env["BB_PARTY_UPNP"] = Flag(s, "party_upnp") ? "1" : "0";
        env["BB_PARTY_STUN"] = s.Str("party_stun");
        // Only a host advertises a public address; guests always send an empty one.
        env["BB_PARTY_PUBLIC_ADDR"] = s.Str("party_mode") == "host" ? s.Str("party_public_addr") : "";
        env["BB_PARTY_SAVE"] = "separate";
        env["BB_PARTY_START"] = s.Str("party_start") == "immediate" ? "immediate" : "prologue_solo";
        env["BB_SAVE_BACKUP_MINUTES"] = s.Str("party_backup_minutes") is { Length: > 0 } minutes ? minutes : "10";
        env["BB_SAVE_BACKUP_KEEP"] = s.Str("party_backup_keep") is { Length: > 0 } keep ? keep : "10";
        env["BB_PARTY_SEAMLESS"] = "1";
        env["BB_PARTY_DIRECT_SUMMON"] = "1";
        // The first player can start alone, visitors may arrive at any time, and everyone automatically rejoins.
        env["BB_PARTY_AUTO"] = "1";
        env["BB_RELAUNCH_LOOP"] = "1";
        env["BB_PARTY_LOG"] = s.Str("party_log");
        foreach (var (key, env_name, _) in Switches) env[env_name] = Flag(s, key) ? "1" : "0";
        // A guest takes the host's own options rather than its own.
        if (s.Str("party_mode") == "join") ApplyHostOptions(s, env);
        // This runs after the host options, so the invade flag and the cleared password cannot be
        // overridden by them.
        if (PendingInvade && PendingJoin is not null)
        {
            env["BB_PARTY_INVADE"] = "1";
            env["BB_PARTY_PASSWORD"] = "";
        }
        // This is computed from the final BB_PARTY_MAX, after any value the host options supplied.
        env["BB_PARTY_LARGE"] = LargeParty(env["BB_PARTY_MAX"]);
        // A guest joining normally remembers the session so it can rejoin; anything else forgets it.
        if (s.Str("party_mode") == "join" && (!PendingInvade || PendingJoin is null))
            WorldRejoin.Started(Code(s).Trim(), password, PendingHostOptions);
        else WorldRejoin.Forget();
    }

    /// <summary>The seamless release's selector for its two large-party payloads.</summary>
    public static string LargeParty(string max) => max switch { "6" => "2", "5" => "1", _ => "0" };

    /// <summary>Take the re-link handoff if one is fresh. Consumed rather than read so stale values from an older launch
    /// can never leak into a later one, and discarded once it is old enough to be from an abandoned attempt.</summary>
    static void ApplyHostOptions(LauncherSettings s, Dictionary<string, string> env)
    {
        string path = Path.Combine(GameEnvironment.UserDir(s), "party_adopt.txt");
        var values = PendingHostOptions;
        try
        {
            if (File.Exists(path))
            {
                // In-memory options win. The file is read only when none are pending and it is no
                // more than two days old.
                if (values is null && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) <= TimeSpan.FromDays(2))
                    values = PartyDiscovery.ParseAdopt(File.ReadAllText(path));
                // The file is deleted even when it was stale or unused, so it applies to at most
                // one launch.
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // An I/O failure falls back to whatever was pending in memory.
        if (values is null) return;
        // Keys are environment variable names and are copied verbatim.
        foreach (var (key, value) in values) env[key] = value;
    }

    /// <summary>Move switches created before this version into their dedicated files.</summary>
    public static bool MoveToIni(LauncherSettings s, IniFile ini)
    {
        // Values are only copied where the ini lacks the key, so existing ini values are never
        // overwritten. The result tells the caller whether the ini needs saving.
        bool changed = false;
        foreach (var (key, _) in GameSwitches)
            if (ini.Raw(key) is null && s.All.Any(item => item.Key == key)) { ini.Set(key, s.Bool(key) ? "1" : "0"); changed = true; }
        if (ini.Raw("party_rendezvous") is null && s.All.Any(item => item.Key == "party_rendezvous"))
        {
            ini.Set("party_rendezvous", s.Bool("party_rendezvous") ? "1" : "0");
            changed = true;
        }
        // "parity" is the default, so only a non-default choice is carried over.
        if (ini.Raw("party_guest_insight") is null && s.Str("party_guest_insight") is "full" or "0")
        {
            ini.Set("party_guest_insight", s.Str("party_guest_insight"));
            changed = true;
        }
        return changed;
    }
}
