using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Control profiles: the Bindings reorganized into named, shareable control sets.
/// A profile does nothing the individual settings would
/// not: choosing one fills the forty inputs in, and from then on they are yours to
/// change, so a friend's layout can be adopted wholesale and still adjusted.
///
/// A profile is the "lantern-controls" format (the launcher's own earlier
/// "bbport-controls" in Bloodborne Port's days is still read), a JSON object of
/// engine input name to key: "Mouse1, Mouse3" for both buttons of one input. An empty
/// string clears an input, and anything absent keeps its default binding, so a small
/// export layers over a preset. Built-ins ship inside the installation and cannot be
/// deleted; the rest live in the profiles folder, their title read from the file.
/// </summary>
public static class ControlProfiles
{
    /// <summary>
    /// The format a shared control profile carries; the port's earlier "bbport-controls"
    /// is still read, so a profile someone sent before the rename keeps working.
    /// </summary>
    public const string Format = "lantern-controls";

    private const string OldFormat = "bbport-controls";

    /// <summary>
    /// Written into every saved file; Parse does not check it.
    /// </summary>
    public const int Version = 2;

    /// <summary>
    /// A profile is a few hundred bytes; nobody's control layout is remotely this big.
    /// </summary>
    private const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Where the saved profiles live.
    /// </summary>
    public static string Folder => Path.Combine(Paths.ConfigDir, "profiles");

    /// <summary>
    /// Every input at its default, for starting a profile afresh.
    /// </summary>
    public static Dictionary<string, string> DefaultBindings() =>
        InputMap.Controls.ToDictionary(c => c.Name, c => c.Default);

    /// <summary>
    /// The built-ins first, then what the profiles folder holds. The built-ins are
    /// always offered, under their shipped name.
    /// </summary>
    public static List<Profile> All()
    {
        // A copy of the built-ins, so adding saved profiles never touches the shared array.
        var all = BuiltIns.ToList();
        try
        {
            if (Directory.Exists(Folder))
            {
                // Sorted without regard to case, so the list order does not depend on the file
                // system.
                foreach (var file in Directory.GetFiles(Folder, "*.json")
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        // A file that fails to parse is left out silently, and the notes from a
                        // successful parse are discarded here.
                        var parsed = Parse(File.ReadAllText(file));
                        all.Add(parsed.Profile with { File = file });
                    }
                    catch { /* not a profile */ }
                }
            }
        }
        catch { }
        // If the folder cannot be read, the built-ins are still returned.
        return all;
    }

    /// <summary>
    /// Save a profile under its name, replacing one with the same name. Written with
    /// the full input list, one per line, so someone opening the folder can read what
    /// a profile does and edit the line that matters.
    /// </summary>
    public static string Save(Profile profile)
    {
        Directory.CreateDirectory(Folder);
        // The file name comes from the profile name, so saving under an existing name overwrites
        // that file.
        var file = Path.Combine(Folder, SafeFileName(profile.Name) + ".json");
        // Written without a byte-order mark.
        File.WriteAllText(file, ToJson(profile), new UTF8Encoding(false));
        return file;
    }

    public static void Delete(Profile profile)
    {
        // Built-ins have File set to "" and the flag set, so they are never deleted.
        if (!profile.BuiltIn && File.Exists(profile.File)) File.Delete(profile.File);
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names become "_", and trailing dots are dropped
        // because Windows drops them anyway. Two names that clean to the same string share one
        // file.
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // A name made only of invalid or dropped characters is saved as "profile.json".
        return safe.Length > 0 ? safe[..Math.Min(safe.Length, 60)] : "profile";
    }

    /// <summary>
    /// The engine input names to key strings, for selecting the current profile in the
    /// UI (difference with what's saved decides Modified).
    /// </summary>
    public static Dictionary<string, string> Current(IniFile ini) => Bindings.Current(ini);

    /// <summary>
    /// Make a profile the binding set: every input gets the profile's keys, or its default
    /// where the profile does not list it. Binding changes apply straight to the ini.
    /// </summary>
    public static void Apply(LauncherSettings s, IniFile ini, Profile profile)
    {
        foreach (var c in InputMap.Controls)
        {
            // An input the profile lists with "" is passed on as given, not replaced by the
            // default.
            var value = profile.Bindings.TryGetValue(c.Name, out var pick) ? pick : c.Default;
            Bindings.Set(ini, c, InputMap.Split(value));
        }
        // A profile that names pad bindings carries them too; one that doesn't leaves
        // the pad as it is.
        if (profile.Pad != null) PadMap.Apply(ini, profile.Pad);
        // Only the name is recorded, which is how Current is later compared against a saved
        // profile.
        s.Set("controls_profile", profile.Name);
    }

    public static string ToJson(Profile profile)
    {
        var bindings = new JsonObject();
        // Every input is written, using the default where the profile lacks it, so a saved file is
        // always complete.
        foreach (var c in InputMap.Controls)
            bindings[c.Name] = profile.Bindings.TryGetValue(c.Name, out var pick) ? pick : c.Default;
        var document = new JsonObject
        {
            ["format"] = Format,
            ["version"] = Version,
            ["name"] = profile.Name,
            ["author"] = profile.Author,
            ["description"] = profile.Description,
            ["bindings"] = bindings
        };
        // The pad belongs to the profile only when the profile names one.
        if (profile.Pad != null)
        {
            var pad = new JsonObject();
            foreach (var (id, sdl) in profile.Pad) pad[id] = sdl;
            document["pad"] = pad;
        }
        return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
    }

    public static Parsed Parse(string text)
    {
        // The limit is measured in UTF-8 bytes, the same measure the download uses, before any
        // parsing work.
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
            throw new FormatException(Localization.T("The file is too large to be a control profile."));

        JsonObject root;
        try
        {
            // Trailing commas and comments are allowed for files edited by hand. A byte-order mark
            // is stripped here because the parser does not accept it.
            root = JsonNode.Parse(text.Trim().TrimStart('\uFEFF'),
                documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) as JsonObject
                ?? throw new FormatException(Localization.T("This is not a control profile (expected a JSON object)."));
        }
        catch (JsonException ex)
        {
            throw new FormatException(Localization.T("This is not valid JSON: ") + ex.Message);
        }

        var format = Str(root, "format");
        // A file without a format field is still read; only a file naming some other format is
        // refused.
        if (format != null && format != Format && format != OldFormat)
            throw new FormatException(Localization.F($"This is a \"{format}\" file, not a control profile."));
        if (root["bindings"] is not JsonObject bindings)
            throw new FormatException(Localization.T("This file has no \"bindings\" section."));

        var notes = new List<string>();
        // Input names match in any case, but values are stored under the engine's own spelling of
        // the name.
        var known = InputMap.Controls.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, string>();

        foreach (var (name, node) in bindings)
        {
            if (!known.TryGetValue(name, out var info))
            {
                notes.Add(Localization.F($"Skipped unknown input \"{Clip(name, 30)}\"."));
                continue;
            }
            // The array form ["Q", "Mouse2"] is joined into the same comma string as "Q, Mouse2".
            // A number or other value is neither and is skipped below.
            string? raw = node is JsonValue v && v.TryGetValue<string>(out var s)
                ? s
                : node is JsonArray a ? string.Join(", ", a.Select(n => n?.ToString() ?? "")) : null;
            if (raw == null) { notes.Add(Localization.F($"Skipped {info.Label}: its binding is not text.")); continue; }

            var keys = new List<string>();
            foreach (var token in InputMap.Split(raw))
            {
                var canon = InputMap.Canonical(token);
                if (canon == null) { notes.Add(Localization.F($"{info.Label}: skipped unknown key \"{Clip(token, 30)}\".")); continue; }
                // Duplicates are compared without case, and the first spelling is the one kept.
                if (!keys.Contains(canon, StringComparer.OrdinalIgnoreCase)) keys.Add(canon);
            }
            // One key and one mouse input is a whole binding; a third name cannot reach
            // the reader, which stores two slots an input.
            var key = keys.FirstOrDefault(n => !InputMap.IsMouse(n));
            var mouse = keys.FirstOrDefault(InputMap.IsMouse);
            // The count exceeds what is kept only when something is dropped: "A, B, Mouse1" gives
            // three keys, of which "A" and "Mouse1" are kept, so the note is added.
            if (keys.Count > (key != null ? 1 : 0) + (mouse != null ? 1 : 0))
                notes.Add(Localization.F($"{info.Label}: kept one key and one mouse input."));

            // The key always comes before the mouse input, whatever order the file gave. An input
            // whose keys were all dropped is still recorded, with an empty list.
            keys = new[] { key, mouse }.Where(n => n != null).Select(n => n!).ToList();
            values[info.Name] = InputMap.Join(keys);
        }

        // Inputs recorded with no keys count here, so a file that only clears inputs is still
        // accepted.
        if (values.Count == 0)
            throw new FormatException(Localization.T("This profile binds nothing the launcher knows."));

        // The pad, when the profile says anything about it: each input it names keeps
        // only the buttons SDL knows, at most four.
        Dictionary<string, string>? pad = null;
        // With no pad section, Pad stays null and Apply leaves the controller untouched. An empty
        // pad object gives an empty dictionary instead.
        if (root["pad"] is JsonObject padNode)
        {
            pad = new Dictionary<string, string>();
            var padInputs = PadMap.Inputs.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Buttons with an empty SDL name can never be named in a file.
            var valid = PadMap.Buttons.Where(b => b.Sdl.Length > 0).Select(b => b.Sdl).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (id, node) in padNode)
            {
                if (!padInputs.Contains(id))
                {
                    notes.Add(Localization.F($"Controller: skipped unknown input \"{Clip(id, 30)}\"."));
                    continue;
                }
                // A button name SDL does not know is dropped; the rest of the file stands.
                var wanted = node is JsonValue v && v.TryGetValue<string>(out var sw) ? sw : "";
                // Only names SDL knows survive; they are lowercased, duplicates are removed, and
                // at most four are kept. For example, "A, a, X, bogus" gives "a, x".
                var held = wanted.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(valid.Contains).Select(b => b.ToLowerInvariant()).Distinct().Take(4).ToList();
                pad[id.ToLowerInvariant()] = string.Join(", ", held);
            }
        }

        // Clip can leave 60 characters plus "…", so a stored name is at most 61 characters long. A
        // name that is empty after cleaning falls back to "Imported profile".
        var profileName = Clip(Str(root, "name") ?? "", 60).Trim();
        return new Parsed(new Profile(profileName.Length > 0 ? profileName : "Imported profile",
            Clip(Str(root, "author") ?? "", 60).Trim(),
            Clip(Str(root, "description") ?? "", 400).Trim(),
            values,
            Pad: pad), notes);
    }

    /// <summary>
    /// A non-string value counts as absent, so "format": 2 is treated like no format at all.
    /// </summary>
    private static string? Str(JsonObject root, string key) =>
        root[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string Clip(string text, int n)
    {
        // Control characters are removed before measuring, so newlines and escape codes from a
        // shared file never reach a note or a title.
        var clean = new string(text.Where(c => !char.IsControl(c)).ToArray());
        return clean.Length > n ? clean[..n] + "…" : clean;
    }

    /// <summary>
    /// Turn whichever link the person copied into the address of the raw text: GitHub,
    /// gist and paste site pages become the file itself, anything else is
    /// used as it stands.
    /// </summary>
    public static Uri RawUrl(string link)
    {
        link = link.Trim();
        if (!link.Contains("://")) link = "https://" + link;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            throw new FormatException(Localization.T("That is not a web link."));
        var host = uri.Host.ToLowerInvariant();
        // Trailing slashes are trimmed so "/abc/" matches the same patterns as "/abc". Using only
        // the path drops any query string from rewritten links.
        var path = uri.AbsolutePath.TrimEnd('/');
        string? raw = null;
        Match m;
        if (host == "pastebin.com" && (m = Regex.Match(path, "^/(?:raw/)?([A-Za-z0-9]+)$")).Success)
            raw = "https://pastebin.com/raw/" + m.Groups[1].Value;
        else if (host == "gist.github.com" && !path.Contains("/raw"))
            raw = "https://gist.github.com" + path + "/raw";
        else if (host == "github.com" && (m = Regex.Match(path, @"^/([^/]+)/([^/]+)/blob/(.+)$")).Success)
            raw = $"https://raw.githubusercontent.com/{m.Groups[1].Value}/{m.Groups[2].Value}/{m.Groups[3].Value}";
        // rentry serves the raw address under both hostnames, so the host stays as given.
        else if ((host == "rentry.co" || host == "rentry.org") && !path.EndsWith("/raw"))
            raw = "https://" + host + path + "/raw";
        else if ((host == "hastebin.com" || host == "hastebin.skyra.pw" || host == "toptal.com"))
        {
            // Hastebin and its mirrors serve the text at a raw address; on toptal.com
            // the raw address lives under its developers path.
            if ((m = Regex.Match(path, @"/(?:raw/)?([A-Za-z0-9]+)(?:\.\w+)?$")).Success)
                raw = host == "toptal.com"
                    ? "https://www.toptal.com/developers/hastebin/raw/" + m.Groups[1].Value
                    : "https://" + host + "/raw/" + m.Groups[1].Value;
        }
        else if (host == "pastes.dev" && (m = Regex.Match(path, "^/([A-Za-z0-9]+)$")).Success)
            raw = "https://api.pastes.dev/" + m.Groups[1].Value;
        else if (host == "dpaste.org" && !path.EndsWith("/raw"))
            raw = "https://dpaste.org" + path + "/raw";
        else if (host == "dpaste.com" && !path.EndsWith(".txt"))
            raw = "https://dpaste.com" + path + ".txt";
        // Unknown hosts, and known hosts whose path matched no pattern, are fetched as given, with
        // their query string still attached.
        return new Uri(raw ?? link);
    }

    /// <summary>
    /// Fetch and read a profile someone shared by link. The answer is bounded before
    /// it is read in full, so a link to something huge costs a few kilobytes rather than
    /// the whole download.
    /// </summary>
    public static async Task<Parsed> DownloadAsync(string link)
    {
        var uri = RawUrl(link);
        // The timeout surfaces as a cancellation exception, not a FormatException.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BloodborneLauncher/1.0");
        // Reading only the headers first keeps the body unread until the size and status checks
        // have passed.
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new FormatException(Localization.F($"The link answered {(int)response.StatusCode} {response.ReasonPhrase}."));
        // A missing Content-Length (a chunked answer) is null, and the pattern is false for null,
        // so such answers fall through to the counted read below.
        if (response.Content.Headers.ContentLength is > MaxBytes)
            throw new FormatException(Localization.T("That link is too large to be a control profile."));

        await using var stream = await response.Content.ReadAsStreamAsync();
        // One byte more than the limit fits, so filling the buffer completely proves the body is
        // over 64 KiB even when no length was announced or the announced one was wrong. The loop
        // stops as soon as the buffer is full, so no more than 65,537 bytes are ever read.
        var buffer = new byte[MaxBytes + 1];
        int read = 0, n;
        while (read < buffer.Length && (n = await stream.ReadAsync(buffer.AsMemory(read))) > 0) read += n;
        if (read > MaxBytes) throw new FormatException(Localization.T("That link is too large to be a control profile."));

        // Invalid UTF-8 bytes decode to replacement characters rather than failing. Parse then
        // checks the size again.
        var text = Encoding.UTF8.GetString(buffer, 0, read);
        // A body starting with "<" is taken to be an HTML page.
        if (text.TrimStart().StartsWith('<'))
            throw new FormatException(Localization.T("That link shows a web page, not the raw profile. Use the paste's \"raw\" link."));
        return Parse(text);
    }

    /// <summary>
    /// The built-in profiles. "PC default" is the engine's own, with the firearm and the
    /// transform on the mouse as well; Elden Ring's PC layout is the package default;
    /// "Mouse focus" puts both attacks and lock on on the mouse; "Souls PC" is hollis's
    /// mouse & keyboard, and "Keyboard only" the classic layout for a keyboard without one.
    /// </summary>
    public static readonly Profile[] BuiltIns =
    {
        new("PC default", "Lantern Engine", Localization.T("The engine's own layout: attack on left click, firearm and transform on the mouse too."),
            DefaultBindings(), BuiltIn: true),
        new("EldenRingStyle", "Lantern Engine", Localization.T("Elden Ring's PC layout (the package default): left click attacks, Shift + left click strong attack, ")
                   + Localization.T("right click left hand (firearm / parry), Q or middle click lock on, R Blood Vial, E interact, arrows switch."),
            new Dictionary<string, string>(DefaultBindings())
            {
                ["attack"] = "Mouse1", ["strong_modifier"] = "Left Shift", ["strong_attack"] = "Mouse4",
                ["firearm"] = "X, Mouse3", ["transform"] = "C, Mouse5", ["lock_on"] = "Q, Mouse2",
                ["roll"] = "Space", ["blood_vial"] = "R", ["use_item"] = "F", ["interact"] = "E",
                ["switch_item"] = "Down", ["switch_right"] = "Right", ["switch_left"] = "Left",
                ["dpad_up"] = "Up", ["walk"] = "Left Alt"
            }, BuiltIn: true),
        new("Mouse focus", "Lantern Engine", Localization.T("Both attacks and lock on on the mouse: left click attack, right click strong attack, ")
                   + Localization.T("middle click lock on; firearm F, quick item V."),
            new Dictionary<string, string>(DefaultBindings())
            {
                ["attack"] = "Mouse1", ["strong_attack"] = "Mouse3", ["lock_on"] = "Mouse2",
                ["firearm"] = "F", ["use_item"] = "V", ["transform"] = "C"
            }, BuiltIn: true),
        new("Souls PC", "hollis", Localization.T("hollis's mouse & keyboard layout: left click attack, Shift + left click or side button 2 strong attack, ")
                   + Localization.T("right click firearm, side button 1 transform, middle click or Q lock on, X Blood Vial, 1-4 and the wheel the d-pad."),
            new Dictionary<string, string>(DefaultBindings())
            {
                ["attack"] = "Mouse1", ["strong_modifier"] = "Left Shift", ["strong_attack"] = "Mouse5",
                ["firearm"] = "Mouse3", ["transform"] = "Mouse4", ["lock_on"] = "Q, Mouse2",
                ["roll"] = "Space", ["l3"] = "C", ["blood_vial"] = "X", ["use_item"] = "R",
                ["interact"] = "E", ["confirm"] = "Return", ["back"] = "",
                ["dpad_up"] = "1, WheelUp", ["switch_item"] = "2, WheelDown", ["switch_left"] = "3", ["switch_right"] = "4",
                ["gestures"] = "Tab", ["personal_effects"] = "Backspace", ["menu"] = "Escape",
                ["walk"] = "Left Alt", ["ping"] = "V"
            }, BuiltIn: true),
        new("Keyboard only", "hollis", Localization.T("hollis's classic layout without the mouse: camera on I J K L, 3 attack, F strong attack, R firearm, ")
                   + Localization.T("1 transform, C lock on, Space interact, Left Shift dodge, Q Blood Vial, E quick item."),
            new Dictionary<string, string>(DefaultBindings())
            {
                ["attack"] = "3", ["strong_modifier"] = "", ["strong_attack"] = "F",
                ["firearm"] = "R", ["transform"] = "1", ["lock_on"] = "C",
                ["roll"] = "Left Shift", ["l3"] = "Z", ["blood_vial"] = "Q", ["use_item"] = "E",
                ["interact"] = "Space", ["confirm"] = "Return", ["back"] = "Escape",
                ["dpad_up"] = "Up", ["switch_item"] = "Down", ["switch_left"] = "Left", ["switch_right"] = "Right",
                ["gestures"] = "Tab", ["personal_effects"] = "Backspace", ["menu"] = "F1",
                ["walk"] = "Left Alt", ["ping"] = "V"
            }, BuiltIn: true),
    };

    /// <param name="Pad">The controller bindings the profile carries, keyed by engine
    /// input name with the button values joined by ", " (null when the file named no
    /// pad section, so the profile says nothing about the pad).</param>
    public sealed record Profile(string Name, string Author, string Description,
        Dictionary<string, string> Bindings, bool BuiltIn = false, string File = "",
        Dictionary<string, string>? Pad = null);

    /// <summary>The notes are the lines an import did not take as is, for showing back.</summary>
    public sealed record Parsed(Profile Profile, List<string> Notes);
}
