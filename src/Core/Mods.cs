using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>The mod manager: a plain list of mod folders under a root directory. A mod is
/// "installed" when it is a folder there. Each caller passes its root in. The profile file keeps
/// the ORDER of the mods and which of them are switched off.</summary>
public static class Mods
{
    /// Top-level folders that belong to the game's own content hierarchy.
    static readonly HashSet<string> GameFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "adhoc", "chr", "event", "facegen", "font", "map", "menu", "movie", "msg", "mtd",
        "obj", "other", "param", "paramdef", "parts", "remo", "script", "sfx", "shader", "sound",
    };
    /// Known region serials, used as folder names inside a PS4 package layout.
    static readonly string[] Serials =
    {
        "CUSA03173", "CUSA00900", "CUSA00207", "CUSA00208", "CUSA00299", "CUSA01363", "CUSA03179",
        "CUSA03014", "CUSA03023",
    };
    /// File types that are allowed loose beside a game hierarchy.
    static readonly string[] LooseFileTypes = { ".txt", ".md", ".jpg", ".png", ".ini", ".toml" };

    /// Where the profile sits: in the data directory, not inside the mods folder.
    public static string ProfilePath => Path.Combine(Paths.DataDir, "mods.json");

    /// The mods present: every subfolder of the root that holds content, minus dot-folders,
    /// sorted by name (case-insensitive).
    public static List<string> Discover(string root) => !Directory.Exists(root) ? new()
        : Directory.GetDirectories(root).Where(d => !Path.GetFileName(d).StartsWith('.')).Where(HasContent)
                   .Select(Path.GetFileName).OfType<string>()
                   .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Does a mod folder hold something to enable? It does when it has a PS4-package shape
    /// (a <c>dvdroot_ps4</c> folder, directly, under <c>app0</c> or under a region serial), when all its
    /// top-level subfolders are known game folders, or when it has a single subfolder that qualifies
    /// and no loose file other than the allowed types.</summary>
    static bool HasContent(string folder)
    {
        try
        {
            bool ContentRoot(string f)
            {
                if (!Directory.Exists(f)) return false;
                // "" checks for dvdroot_ps4 directly in the folder; the other names check under
                // app0 or under a serial folder. Child matches each name case-insensitively.
                foreach (var d in new[] { "", "app0" }.Concat(Serials))
                    if (Directory.Exists(Child(d.Length > 0 ? Child(f, d) : f, "dvdroot_ps4"))) return true;
                var entries = Directory.EnumerateFileSystemEntries(f).Where(e => !Path.GetFileName(e).StartsWith('.')).ToList();
                var subfolders = entries.Where(Directory.Exists).ToList();
                // The count check is needed because All is true on an empty list, so an empty
                // folder or one with only files would otherwise pass.
                if (subfolders.Count > 0 && subfolders.All(s => GameFolders.Contains(Path.GetFileName(s)))) return true;
                // A lone wrapper folder, with only allowed loose files beside it, is descended
                // into one level per call until a content root is found.
                return subfolders.Count == 1 && !entries.Any(e => File.Exists(e) && !LooseFileTypes.Contains(Path.GetExtension(e), StringComparer.OrdinalIgnoreCase)) && ContentRoot(subfolders[0]);
            }
            return ContentRoot(folder);
        }
        catch { return false; }
    }

    /// One folder-entry name, resolved case-insensitively; falls back to the plain combined path.
    static string Child(string folder, string name) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFileSystemEntries(folder).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(folder, name)
            : Path.Combine(folder, name);

    /// A mod in the profile: its folder name and whether it is switched on.
    public sealed record Entry(string Name, bool Enabled);

    public static List<Entry> Load(string root)
    {
        var present = Discover(root);
        var order = new List<string>();
        var disabled = new HashSet<string>();
        try
        {
            if (File.Exists(ProfilePath) && JsonNode.Parse(File.ReadAllText(ProfilePath)) is JsonObject m)
            {
                // Null items become "", which no discovered folder name can equal. A non-string
                // item throws into the catch below. If only "disabled" fails, the order already
                // read is kept and every mod loads enabled.
                order = m["order"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToList() ?? order;
                disabled = m["disabled"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToHashSet() ?? disabled;
            }
        }
        catch { }
        // The saved order comes first and newly found mods follow in name order; Distinct keeps
        // the first occurrence, and the filter drops names no longer on disk. For example, order
        // [B, A] with present [A, B, C] gives B, A, C. A mod missing from "disabled" loads
        // enabled, so new mods start on.
        return order.Concat(present).Distinct().Where(present.Contains).Select(n => new Entry(n, !disabled.Contains(n))).ToList();
    }

    /// Another enabled mod that ships some of the same files, with up to three example paths.
    public sealed record Conflict(string With, IReadOnlyList<string> Examples);

    /// Maps each enabled mod (present on disk, in the root) to the OTHER enabled mods that ship the
    /// same files, with a few example files. Read-only over the folders; a leading
    /// <c>dvdroot_ps4/</c> is stripped so both layouts compare equal.
    public static Dictionary<string, List<Conflict>> Conflicts(string root, IEnumerable<string> enabled)
    {
        // Without Distinct, a name passed twice would count each of its files twice and appear to
        // conflict with nothing.
        var names = enabled.Distinct().ToList();
        var files = new Dictionary<string, List<string>>(StringComparer.Ordinal);   // asset path → enabled mods shipping it
        foreach (var name in names)
        {
            var root2 = Path.Combine(root, name);
            if (!Directory.Exists(root2)) continue;
            // On an IO or access error, the files gathered before the failure stay counted.
            try { foreach (var (_, r) in CuratedMods.GameFiles(root2)) { var p = r.StartsWith("dvdroot_ps4/", StringComparison.Ordinal) ? r["dvdroot_ps4/".Length..] : r; if (!files.TryGetValue(p, out var l)) files[p] = l = new(); l.Add(name); } }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        var found = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
        // Paths are taken in ordinal order, so each list of examples holds the first three paths
        // in that order.
        foreach (var (path, mods) in files.Where(p => p.Value.Count > 1).OrderBy(p => p.Key, StringComparer.Ordinal))
            foreach (var m in mods)
            {
                if (!found.TryGetValue(m, out var d)) found[m] = d = new(StringComparer.Ordinal);
                foreach (var other in mods.Where(o => o != m))
                {
                    if (!d.TryGetValue(other, out var ex)) d[other] = ex = new();
                    if (ex.Count < 3) ex.Add(path);
                }
            }
        // Keys and conflict lists follow the order of the enabled names. Mods without conflicts
        // are left out.
        return names.Where(found.ContainsKey).ToDictionary(n => n, n => names.Where(found[n].ContainsKey)
                              .Select(o => new Conflict(o, found[n][o])).ToList());
    }

    public static void Save(IEnumerable<Entry> mods)
    {
        var list = mods.ToList();
        var profile = new JsonObject
        {
            ["order"] = new JsonArray(list.Select(m => (JsonNode)m.Name).ToArray()),
            ["disabled"] = new JsonArray(list.Where(m => !m.Enabled).Select(m => (JsonNode)m.Name).ToArray()),
        };
        Directory.CreateDirectory(Paths.DataDir);
        SettingsFile.Write(ProfilePath, profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n", true);
    }
}
