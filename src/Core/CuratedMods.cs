/*
 * Manages the one hosted mod and turns mods folders into lobby labels and join advice.
 * FetchManifestAsync reads the manifest, and InstallAsync downloads an entry, checks its size and
 * SHA-256, and extracts it to a hidden folder. It then checks the extracted content hash, writes
 * the marker and swaps the folder into place. Folders are identified by content hashes that
 * HashCache keeps, and KnownBaseTokens works its token list out in the background under
 * TokensGate. Apply rewrites the mod list for the current mode, keeping the player's own list
 * under SavedKey, while WrittenKey records which mode last wrote the list. HostLabel and
 * WorldHostLabel build '+'-joined labels, which WorldOf, NocturneOf, BuildOf and InputsOf parse
 * back, so that JoinAdvice can choose a JoinKind for UseNocturneAsync or UseWorldAsync to act on.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>The one mod this launcher hosts, Nocturne, as listed by its manifest: its download and install, the
/// mod profiles that switch it on, and the lobby labels that tell players which mods and world a host plays.</summary>
public static partial class CuratedMods
{
    public const string DefaultManifestUrl = "https://cdn.example/nocturne/manifest.json";
    public const string FolderName = "Nocturne";
    /// <summary>
    /// The marker is a JSON file in the installed folder's root holding "version" and "content"
    /// (the content hash at install time). Counted excludes it from hashing at any depth.
    /// </summary>
    public const string Marker = "nocturne.json";
    public const string NexusPage = "https://www.nexusmods.com/bloodborne/mods/747";
    /// <summary>
    /// Settings key holding the chosen mode; Mode accepts only "standard", LabelKey or "world" from
    /// it.
    /// </summary>
    public const string ProfileKey = "mod_profile";
    /// <summary>
    /// Settings key holding the player's own list as JSON with "order" and "disabled" arrays,
    /// written by SavedList and read by ReadSaved.
    /// </summary>
    public const string SavedKey = "my_mods_saved";
    /// <summary>
    /// Mode the mod list was last written for; when absent or empty it is read as "my".
    /// </summary>
    private const string WrittenKey = "mod_profile_written";
    /// <summary>
    /// A mod token is this prefix followed by exactly eight lowercase hex digits (see IsModToken),
    /// ten characters in all.
    /// </summary>
    public const string ModToken = "m:";
    /// <summary>
    /// Last finished result of KnownBaseTokens with the folder and stamp it was worked out for;
    /// read and written only under TokensGate.
    /// </summary>
    private static (string ModsDir, string Stamp, string Tokens)? _tokens;
    /// <summary>
    /// Background run of KnownBaseTokens in progress, or null; while it is set no second run
    /// starts.
    /// </summary>
    private static Task? _tokensRun;
    /// <summary>
    /// Serves both as the mode name and as the start of "nocturne@" tokens: NocturneOf and
    /// MissingModsText skip LabelKey.Length + 1 characters to reach the version.
    /// </summary>
    public const string LabelKey = "nocturne";
    /// <summary>
    /// Label part naming the randomizer build: "g:" followed by eight lowercase hex digits, checked
    /// by BuildOf.
    /// </summary>
    private const string BuildKey = "g:";
    /// <summary>
    /// Label part listing input hashes: "i:" followed by one to sixteen eight-digit hex groups,
    /// checked by InputsOf.
    /// </summary>
    private const string InputsKey = "i:";
    /// <summary>
    /// WorldHostLabel adds the inputs part only while the whole label stays within this many
    /// characters.
    /// </summary>
    private const int LabelMax = 255;
    /// <summary>
    /// Label part carrying the host's patches hash; JoinAdvice reads it and ModsPart strips it
    /// before any other parsing.
    /// </summary>
    private const string PatchesKey = "patches:";
    /// <summary>
    /// Used by Short8 for hashes shorter than eight characters, and by ModsAdvice as a local mods
    /// hash that counts as a plain game.
    /// </summary>
    public const string NoGameplayMods = "00000000";

    /// <summary>The manifest's entry to read: the public address, or another, by BB_NOCTURNE_MANIFEST.</summary>
    public static string ManifestUrl =>
        Environment.GetEnvironmentVariable("BB_NOCTURNE_MANIFEST") is { Length: > 0 } v ? v.Trim() : DefaultManifestUrl;

    /// <summary>The version as major, minor and build, a missing build read as 0.</summary>
    internal static Version Plain(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>
    /// Only an absolute URI with the https scheme passes; relative addresses and http give false.
    /// </summary>
    public static bool IsHttps(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>Fetches the manifest. Null when unset (a build without Nocturne); throws when it can't be had.</summary>
    public static async Task<ModManifest?> FetchManifestAsync(CancellationToken ct = default)
    {
        // ManifestUrl is re-read on every call, so changing the environment variable takes effect
        // without a restart.
        string url = ManifestUrl;
        // The default address is never empty, so this is reached only when BB_NOCTURNE_MANIFEST
        // holds nothing but whitespace, which Trim leaves empty.
        if (url.Length == 0)
            return null;
        if (!IsHttps(url))
            throw new FormatException(Localization.T("The Nocturne download address is not https."));

        // Client from Updater with a 15-second timeout, disposed once the manifest text is read; a
        // non-success status makes GetStringAsync throw HttpRequestException.
        using var http = Updater.Client(TimeSpan.FromSeconds(15));
        return ParseManifest(await http.GetStringAsync(url, ct));
    }

    // --- The folder is found from what it holds ---

    /// <summary>The folder holding the game's layout: the folder itself, its "app0", or the first of its folders
    /// that holds "dvdroot_ps4"; the folder itself when none does.</summary>
    internal static string ContentRoot(string folder)
    {
        // Candidates are checked in order: the folder, its "app0", then every subfolder sorted
        // case-insensitively. The folder must exist or GetDirectories throws; a missing "app0" is
        // skipped by the Exists test.
        var candidates = new List<string> { folder, Path.Combine(folder, "app0") };
        candidates.AddRange(Directory.GetDirectories(folder).OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase));
        // A candidate wins when one of its direct subfolders is named "dvdroot_ps4" in any case.
        // For example, "X" holding "X/app0/dvdroot_ps4" returns "X/app0".
        foreach (string candidate in candidates)
            if (Directory.Exists(candidate) &&
                Directory.GetDirectories(candidate).Any(
                    c => string.Equals(Path.GetFileName(c), "dvdroot_ps4", StringComparison.OrdinalIgnoreCase)))
                return candidate;
        return folder;
    }

    /// <summary>Files that travel with a mod without being its content: readmes, pictures and settings.</summary>
    private static readonly string[] Loose =
        [".txt", ".md", ".jpg", ".png", ".ini", ".toml"];

    /// <summary>
    /// Case-insensitive, so "README.TXT" is left out just like "readme.txt"; the marker is left out
    /// by file name wherever it sits in the tree.
    /// </summary>
    private static bool Counted(string path) =>
        !Loose.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) &&
        !string.Equals(Path.GetFileName(path), Marker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks the content root recursively and pairs each counted file with its name relative to
    /// that root, lower case with forward slashes, so the same files give the same names however
    /// they are cased or separated.
    /// </summary>
    internal static IEnumerable<(string FullPath, string Name)> GameFiles(string folder)
    {
        string root = ContentRoot(folder);
        return new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f =>
                // The launcher's marker is not part of the mod, so it never changes the mod's hash.
                Counted(f.FullName))
            .Select(f => (f.FullName, Path.GetRelativePath(root, f.FullName).Replace('\\', '/').ToLowerInvariant()));
    }

    /// <summary>
    /// Works from GameFiles, so loose files and the marker never change the result. An install can
    /// therefore write its marker after checking this hash and still match it later in
    /// NocturneVersionIn.
    /// </summary>
    public static string ContentHash(string folder) // what a download is checked against
    {
        var lines = new List<string>();
        foreach ((string fullPath, string name) in GameFiles(folder))
        {
            using FileStream fs = File.OpenRead(fullPath);
            // One line per file: relative name, a tab, the file's lower-case SHA-256 hex and a
            // newline.
            lines.Add(name + "\t" + Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant() + "\n");
        }
        if (lines.Count == 0)
            throw new InvalidDataException(Localization.T("The folder holds no mod files."));
        // Sorted ordinally so the result does not depend on the order the file system lists files
        // in; the concatenated lines are then hashed again as UTF-8 and returned in lower-case
        // hex.
        lines.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(lines)))).ToLowerInvariant();
    }

    /// <summary>Hashes by folder, kept while the folder's newest write time and its file count stay the same.</summary>
    private static readonly Dictionary<string, (long Newest, int Files, string Hash)> HashCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards _tokens and _tokensRun; the background run takes it again to publish its result.
    /// </summary>
    private static readonly object TokensGate = new();

    /// <summary>
    /// Hashes what sits under the content root's "dvdroot_ps4" (or under the content root itself
    /// when there is none), with names relative to that folder. Unlike ContentHash no file is
    /// filtered out, so loose files and the marker there count too.
    /// </summary>
    public static string LoadedHash(string folder)
    {
        string root = ContentRoot(folder);
        // Only a direct child of the content root named "dvdroot_ps4" in any case is used.
        string under = Directory.GetDirectories(root).FirstOrDefault(
            d => string.Equals(Path.GetFileName(d), "dvdroot_ps4", StringComparison.OrdinalIgnoreCase)) ?? root;
        var lines = new List<string>();
        foreach (FileInfo f in new DirectoryInfo(under).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            using FileStream fs = File.OpenRead(f.FullName);
            string rel = Path.GetRelativePath(under, f.FullName).Replace('\\', '/').ToLowerInvariant();
            lines.Add(rel + "\t" + Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant() + "\n");
        }
        // An empty tree throws, as in ContentHash; callers such as BaseFolders catch
        // InvalidDataException and skip the folder.
        if (lines.Count == 0)
            throw new InvalidDataException(Localization.T("The folder holds no mod files."));
        lines.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(lines)))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns ContentHash or, with loaded set, LoadedHash, reusing the cached value while the
    /// folder's newest write time and file count are unchanged.
    /// </summary>
    private static string CachedHash(string folder, bool loaded = false)
    {
        // Full paths make relative and absolute spellings share one entry, and the dictionary
        // ignores case.
        string full = Path.GetFullPath(folder);
        long newest = 0;
        int n = 0;
        // The stamp walks the whole given folder, not only the content root, so any added, removed
        // or rewritten file that moves the newest time or the count forces a new hash.
        foreach (FileInfo f in new DirectoryInfo(full).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            newest = Math.Max(newest, f.LastWriteTimeUtc.Ticks);
            n++;
        }
        // Prefixes keep the two kinds of hash of the same folder apart.
        string key = (loaded ? "loaded|" : "content|") + full;
        // The lock is not held while hashing, so two callers may hash the same folder at once;
        // each stores a result for the same stamp.
        lock (HashCache)
            if (HashCache.TryGetValue(key, out var cached) && cached.Newest == newest && cached.Files == n)
                return cached.Hash;
        string hash = loaded ? LoadedHash(full) : ContentHash(full);
        lock (HashCache)
            HashCache[key] = (newest, n, hash);
        return hash;
    }

    /// <summary>The Nocturne version a folder holds: the one its marker names while the folder's content still
    /// matches it, else the manifest's version with that content. Null when neither says so.</summary>
    public static string? NocturneVersionIn(string folder, ModManifest? manifest = null)
    {
        // A folder that can't be read or holds no counted files yields null rather than an
        // exception.
        string hash;
        try
        {
            hash = CachedHash(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }

        try
        {
            // The marker is read from the given folder, not from its content root.
            string markerFile = Path.Combine(folder, Marker);
            // The marker is believed only while its "content" still equals the folder's current
            // hash, so any change to a counted file makes the folder fall back to the manifest
            // lookup.
            if (File.Exists(markerFile) &&
                JsonNode.Parse(File.ReadAllText(markerFile)) is JsonObject marker &&
                marker["version"] is JsonValue versionNode && versionNode.TryGetValue(out string? version) && version.Length > 0 &&
                marker["content"] is JsonValue contentNode && contentNode.TryGetValue(out string? content) &&
                string.Equals(content, hash, StringComparison.OrdinalIgnoreCase))
                return version;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        // Without a manifest, a folder whose marker is missing or stale has no known version.
        if (manifest == null)
            return null;
        // The first manifest version whose published content hash equals this folder's hash names
        // it.
        ModVersion? listed = manifest.Versions.FirstOrDefault(m => string.Equals(m.Content, hash, StringComparison.OrdinalIgnoreCase));
        return listed?.Version;
    }

    private static string? NocturneToken(string? version) =>
        version is { Length: > 0 and <= 16 } && version.ToLowerInvariant() is var v &&
        v.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.')
            ? "nocturne@" + v : null;

    /// <summary>The tokens a mods folder offers a host's world: its Nocturne version when it is one, then the
    /// mod token with the first eight hex digits of the hash of what the game loads from it.</summary>
    public static List<string> BaseTokensOf(string folder, ModManifest? manifest = null)
    {
        // At most two tokens: a version token first when the folder is recognised, then the mod
        // token, which is always present and always last.
        var tokens = new List<string>();
        if (NocturneToken(NocturneVersionIn(folder, manifest)) is { } nn)
            tokens.Add(nn);
        // The mod token uses the loaded hash, so it describes what the game reads, loose files
        // included.
        tokens.Add(ModToken + CachedHash(folder, true)[..8]);
        return tokens;
    }

    /// <summary>
    /// Builds the base part of a world label from the chosen base folders in their given order, one
    /// token per folder. A folder that is missing throws DirectoryNotFoundException with its name,
    /// and two folders giving the same token throw InvalidDataException.
    /// </summary>
    public static string? BaseLabelOf(string modsDir, IReadOnlyList<string> baseMods, ModManifest? manifest = null)
    {
        if (baseMods.Count == 0)
            return null;
        var tokens = new List<string>();
        bool named = false;
        foreach (string name in baseMods)
        {
            string dir = Path.Combine(modsDir, name);
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException(name);
            List<string> offered = BaseTokensOf(dir, manifest);
            string token = !named && offered[0].StartsWith("nocturne@", StringComparison.Ordinal) ? offered[0] : offered[^1];
            named |= token.StartsWith("nocturne@", StringComparison.Ordinal);
            if (tokens.Contains(token))
                throw new InvalidDataException(Localization.T("Two base mods have the same files."));
            tokens.Add(token);
        }
        return string.Join('+', tokens);
    }

    /// <summary>
    /// Unlike BaseLabelOf, each folder keeps every token it offers, joined by '|', with folders
    /// joined by '+'. No manifest is passed, so a version token comes only from a current marker.
    /// </summary>
    public static string? BaseKeysOf(string modsDir, IReadOnlyList<string> baseMods)
    {
        if (baseMods.Count == 0)
            return null;
        return string.Join('+', baseMods.Select(name =>
        {
            if (!Directory.Exists(Path.Combine(modsDir, name)))
                throw new DirectoryNotFoundException(name);
            return string.Join('|', BaseTokensOf(Path.Combine(modsDir, name)));
        }));
    }

    public static bool BaseMatches(string? keys, string? basePart)
    {
        string[] mine = (keys ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries);
        string[] host = (basePart ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries);
        return mine.Length == host.Length &&
               mine.Zip(host).All(p => p.First.Split('|').Contains(p.Second, StringComparer.Ordinal));
    }

    /// <summary>
    /// Maps every token to the folders offering it, in Mods.Discover order. A recognised folder is
    /// listed under both its version token and its mod token, and a folder that can't be read or is
    /// empty is left out.
    /// </summary>
    public static Dictionary<string, List<string>> BaseFolders(string modsDir, ModManifest? manifest = null)
    {
        var byToken = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (!Directory.Exists(modsDir))
            return byToken;
        foreach (string name in Mods.Discover(modsDir))
        {
            // World folders are never base mods, so they are not indexed.
            if (Randomizer.IsWorld(name))
                continue;
            try
            {
                foreach (string token in BaseTokensOf(Path.Combine(modsDir, name), manifest))
                {
                    if (!byToken.TryGetValue(token, out List<string>? folders))
                        byToken[token] = folders = new List<string>();
                    folders.Add(name);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
            }
        }
        return byToken;
    }

    /// <summary>
    /// Finds a local folder for each host base token. An empty base part needs no folders and
    /// returns two empty lists; otherwise Folders is null whenever any token stays unmatched, and
    /// Missing lists those tokens in label order.
    /// </summary>
    public static (List<string>? Folders, List<string> Missing) ResolveBase(string modsDir, string? basePart, ModManifest? manifest = null)
    {
        string[] tokens = (basePart ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return (new List<string>(), new List<string>());
        Dictionary<string, List<string>> byToken = BaseFolders(modsDir, manifest);
        var folders = new List<string>();
        var missing = new List<string>();
        foreach (string token in tokens)
        {
            // A folder is taken at most once, so two host tokens never resolve to the same folder;
            // the first candidate not yet used wins.
            string? folder = byToken.TryGetValue(token, out List<string>? candidates)
                ? candidates.FirstOrDefault(n => !folders.Contains(n))
                : null;
            if (folder == null)
                missing.Add(token);
            else
                folders.Add(folder);
        }
        return (missing.Count == 0 ? folders : null, missing);
    }

    /// <summary>The base tokens the mods folder offers, comma-separated; null while they are still being worked
    /// out in the background or when the folder can't be read.</summary>
    public static string? KnownBaseTokens(string modsDir)
    {
        // Returns the cached token list only when it was worked out for this folder with this
        // exact stamp; otherwise it starts at most one background run and returns null, so callers
        // ask again later.
        string stamp;
        try
        {
            var sb = new StringBuilder();
            if (Directory.Exists(modsDir))
                foreach (string name in Mods.Discover(modsDir))
                {
                    if (Randomizer.IsWorld(name))
                        continue;
                    // The stamp line per mod is "name|newest ticks|file count", so adding,
                    // removing or rewriting files in any non-world mod changes it.
                    long newest = 0;
                    int n = 0;
                    foreach (FileInfo f in new DirectoryInfo(Path.Combine(modsDir, name)).EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        newest = Math.Max(newest, f.LastWriteTimeUtc.Ticks);
                        n++;
                    }
                    sb.Append(name).Append('|').Append(newest).Append('|').Append(n).Append('\n');
                }
            stamp = sb.ToString();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only a failure while building the stamp ends here; per-folder read errors are
            // already skipped inside BaseFolders.
            return null;
        }

        lock (TokensGate)
        {
            if (_tokens is { } known && known.ModsDir == modsDir && known.Stamp == stamp)
                return known.Tokens;
            // When a run is already going, nothing new starts even if the stamp differs. The
            // finished run stores the stamp it started with, so the next call after it sees a
            // mismatch and starts again.
            if (_tokensRun == null)
                _tokensRun = Task.Run(() =>
                {
                    string? tokens = null;
                    try
                    {
                        tokens = string.Join(",", BaseFolders(modsDir).Keys.Order(StringComparer.Ordinal));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                    lock (TokensGate)
                    {
                        // A failed run leaves the previous result in place and only clears
                        // _tokensRun, so the next call tries again.
                        if (tokens != null)
                            _tokens = (modsDir, stamp, tokens);
                        _tokensRun = null;
                    }
                });
            return null;
        }
    }

    /// <summary>
    /// A version of 1 to 32 characters, made only of ASCII letters, digits, '+', '-', '.' or '_'
    /// and not ending in '.', gives "Nocturne v" plus the version. For example, "1.2.0" gives
    /// "Nocturne v1.2.0", while "1.2." or "1/2" give plain FolderName.
    /// </summary>
    public static string FolderFor(string version) =>
        version.Length is > 0 and <= 32 &&
        version.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.' or '_') &&
        !version.EndsWith('.')
            ? "Nocturne v" + version
            : FolderName;

    /// <summary>
    /// True for "Nocturne" or any name starting with "Nocturne v", ignoring case; this covers every
    /// name FolderFor can return.
    /// </summary>
    public static bool IsNocturneName(string name) =>
        string.Equals(name, FolderName, StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Nocturne v", StringComparison.OrdinalIgnoreCase);

    public static string? FolderIn(string modsDir)
    {
        if (!Directory.Exists(modsDir))
            return null;
        List<string> found = Directory.GetDirectories(modsDir)
            .Where(d => IsNocturneName(Path.GetFileName(d)))
            .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Among matching folders sorted case-insensitively, the first with a marker wins, else the
        // first at all; null when there is none or the mods folder is missing.
        return found.FirstOrDefault(d => File.Exists(Path.Combine(d, Marker))) ?? found.FirstOrDefault();
    }

    /// <summary>Renames the Nocturne folder after its version and follows the rename in the mod lists. True when
    /// the saved list changed.</summary>
    public static bool NameFolder(LauncherSettings s, string modsDir)
    {
        // Nothing is done while Paths.DataDir is empty or no Nocturne-named folder exists.
        if (Paths.DataDir.Length == 0 || FolderIn(modsDir) is not { } folder)
            return false;

        InstalledMod? installed = Installed(modsDir);
        // Only a folder with a known version is renamed; an unrecognised one keeps its name, but
        // the lists are still mapped to it below.
        if (installed is { Kind: InstalledKind.Known, Version: { } version })
        {
            string wanted = Path.Combine(modsDir, FolderFor(version));
            bool caseOnly = string.Equals(folder, wanted, StringComparison.OrdinalIgnoreCase);
            // The move happens when the name differs exactly and either only case differs or
            // nothing else already holds the wanted name. A failed move is ignored and the old
            // name stays in use.
            if (!string.Equals(folder, wanted, StringComparison.Ordinal) && (caseOnly || !Directory.Exists(wanted)))
                try
                {
                    Directory.Move(folder, wanted);
                    folder = wanted;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
        }

        string name = Path.GetFileName(folder);
        // Any Nocturne-like name in a list that is not the current folder's name and no longer
        // exists on disk is mapped to the current name; other names, and Nocturne folders still
        // present, stay as they are.
        string Map(string n) =>
            !IsNocturneName(n) || string.Equals(n, name, StringComparison.Ordinal) || Directory.Exists(Path.Combine(modsDir, n))
                ? n
                : name;

        try
        {
            // The profile file is rewritten when its lists change, but that alone does not make
            // the method return true.
            if (File.Exists(Mods.ProfilePath) &&
                JsonNode.Parse(File.ReadAllText(Mods.ProfilePath)) is JsonObject profile &&
                Renamed(profile, Map))
                SettingsFile.Write(Mods.ProfilePath, profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), true);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
        }

        try
        {
            // Only a change to the saved list in settings is reported, because that is the setting
            // this method changes. For example, saved order ["Nocturne", "X"] after a rename to
            // "Nocturne v1.2" becomes ["Nocturne v1.2", "X"].
            if (s.Str(SavedKey) is { Length: > 0 } saved &&
                JsonNode.Parse(saved) is JsonObject list &&
                Renamed(list, Map))
            {
                s.Set(SavedKey, list.ToJsonString());
                return true;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }
        return false;
    }

    /// <summary>
    /// Maps both "order" and "disabled" arrays in place and says whether either changed. A null
    /// item becomes "", a non-string item makes GetValue throw InvalidOperationException (which
    /// callers catch), and a missing or non-array key is skipped.
    /// </summary>
    private static bool Renamed(JsonObject list, Func<string, string> map)
    {
        bool changed = false;
        foreach (string key in new[] { "order", "disabled" })
        {
            if (list[key] is not JsonArray array)
                continue;
            List<string> names = array.Select(n => n?.GetValue<string>() ?? "").ToList();
            // Distinct drops entries the map has made equal, so ["Nocturne", "Nocturne v1.2"] both
            // mapping to "Nocturne v1.2" leave one entry; it compares with case.
            List<string> mapped = names.Select(map).Distinct().ToList();
            if (!names.SequenceEqual(mapped))
            {
                list[key] = new JsonArray(mapped.Select(n => (JsonNode?)n).ToArray());
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// None when no Nocturne-named folder exists, Unrecognised when one exists but no version can
    /// be read from its marker or the manifest, and Known with that version otherwise.
    /// </summary>
    public static InstalledMod Installed(string modsDir, ModManifest? manifest = null)
    {
        string? folder = FolderIn(modsDir);
        if (folder == null)
            return new InstalledMod(InstalledKind.None, null);
        string? version = NocturneVersionIn(folder, manifest);
        if (version == null)
            return new InstalledMod(InstalledKind.Unrecognised, null);
        return new InstalledMod(InstalledKind.Known, version);
    }

    public static Task InstallAsync(ModVersion entry, string modsDir, IProgress<double>? progress, CancellationToken ct) =>
        InstallAsync(entry, modsDir, progress, ct, DownloadAsync);

    /// <summary>
    /// The fetch delegate lets callers other than the public overload supply the download; every
    /// later step is the same.
    /// </summary>
    internal static async Task InstallAsync(ModVersion entry, string modsDir, IProgress<double>? progress, CancellationToken ct, Fetch fetch)
    {
        if (!IsHttps(entry.Url))
            throw new InvalidDataException(Localization.T("The Nocturne download address is not https."));
        // Trimming the trailing separator makes GetDirectoryName return the real parent; at a
        // drive root, where it returns null, the mods folder itself is used.
        modsDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(modsDir));
        Directory.CreateDirectory(modsDir);
        string parent = Path.GetDirectoryName(modsDir) ?? modsDir;
        string id = Guid.NewGuid().ToString("N")[..8];
        // The zip is written beside the mods folder, not inside it; the temporary folders inside
        // it start with '.' and share a random eight-digit id so parallel installs don't collide.
        string zip = Path.Combine(parent, ".nocturne-" + id + ".zip");
        string fresh = Path.Combine(modsDir, ".nocturne-new-" + id);
        string aside = Path.Combine(modsDir, ".nocturne-old-" + id);
        try
        {
            // Steps run in a fixed order: download, check the zip, extract, check the extracted
            // content hash, write the marker, then swap. The marker is written only after the
            // content hash matches, and the swap only after the marker exists.
            await fetch(entry, zip, progress, ct);
            // Hashing, extraction and moves run on the thread pool; the token cancels before the
            // work starts and, inside Extract, between entries.
            await Task.Run(() =>
            {
                Verify(entry, zip);
                Extract(zip, fresh, ct);
                string content = ContentHash(fresh);
                if (!string.Equals(content, entry.Content, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(Localization.T("The downloaded mod does not match its list entry."));
                File.WriteAllText(Path.Combine(fresh, Marker),
                    new JsonObject { ["version"] = entry.Version, ["content"] = content }
                        .ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
                Swap(modsDir, fresh, aside, entry.Version);
            }, ct);
        }
        finally
        {
            // Runs on success and failure alike. After a successful swap the fresh folder has
            // already moved, so only a failed or partial extraction is removed here.
            TryDelete(zip, false);
            TryDelete(fresh, true);
        }
    }

    private static async Task DownloadAsync(ModVersion entry, string zipPath, IProgress<double>? progress, CancellationToken ct)
    {
        // Client with a 30-minute timeout; ResponseHeadersRead lets the body be copied in chunks
        // while progress is reported.
        using var http = Updater.Client(TimeSpan.FromMinutes(30));
        using HttpResponseMessage response = await http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // The server's Content-Length is preferred, with the manifest's size as a fallback; when
        // neither is known (0), progress is never reported.
        long total = response.Content.Headers.ContentLength ?? entry.Size;
        await using Stream input = await response.Content.ReadAsStreamAsync(ct);
        await using FileStream output = File.Create(zipPath);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            if (total > 0)
                progress?.Report(Math.Min(1d, (double)done / total));
        }
    }

    /// <summary>
    /// entry.Sha256 is the hash of the zip file itself, while entry.Content, checked after
    /// extraction, is the ContentHash of the unpacked folder.
    /// </summary>
    private static void Verify(ModVersion entry, string zip)
    {
        // A known size is checked first so a truncated file fails without being hashed. ToHexString
        // is upper case, hence the case-insensitive compare.
        if (entry.Size > 0 && new FileInfo(zip).Length != entry.Size)
            throw new InvalidDataException(Localization.T("The download is not the expected size: it is damaged or incomplete."));
        using FileStream fs = File.OpenRead(zip);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(fs)), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Localization.T("The download is damaged: its checksum differs from the list."));
    }

    /// <summary>
    /// The first pass checks every entry before anything is written, so a refused archive leaves no
    /// files behind.
    /// </summary>
    private static void Extract(string zip, string destination, CancellationToken ct)
    {
        using ZipArchive archive = ZipFile.OpenRead(zip);
        // The trailing separator stops a sibling such as "dest-x" from passing a prefix test for
        // "dest"; an entry naming a path like "../x" resolves outside and is refused.
        string inside = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry e in archive.Entries)
            if (!Path.GetFullPath(Path.Combine(destination, e.FullName)).StartsWith(inside, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Localization.T("The download holds a file outside its folder and was refused."));

        Directory.CreateDirectory(destination);
        foreach (ZipArchiveEntry e in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            string target = Path.GetFullPath(Path.Combine(destination, e.FullName));
            // An entry with an empty Name is a directory entry and only creates the folder; file
            // entries create their parent folders first and overwrite any file already there.
            if (e.Name.Length == 0)
                Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                e.ExtractToFile(target, true);
            }
        }
    }

    /// <summary>
    /// Moves the current install aside, moves the fresh folder to the name FolderFor gives, and
    /// deletes the old one. For example, current "Nocturne v1.1" and version "1.2" give
    /// ".nocturne-old-id", then "Nocturne v1.2".
    /// </summary>
    private static void Swap(string modsDir, string fresh, string aside, string version)
    {
        string? current = FolderIn(modsDir);
        string target = Path.Combine(modsDir, FolderFor(version));
        // A folder already named like the target blocks the install unless it is the current
        // install itself, as when the same version is installed again; in that case moving it
        // aside frees the name.
        if (Directory.Exists(target) && !string.Equals(target, current, StringComparison.OrdinalIgnoreCase))
            throw new IOException(Localization.F(
                $"Your mods folder already has a folder named {Path.GetFileName(target)}. Remove or rename it, then try again."));
        if (current != null)
            Directory.Move(current, aside);
        try
        {
            Directory.Move(fresh, target);
        }
        catch
        {
            if (current != null)
                try
                {
                    Directory.Move(aside, current);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            throw;
        }
        // A failed delete leaves the ".nocturne-old-" folder behind without failing the install.
        if (current != null)
            TryDelete(aside, true);
    }

    /// <summary>
    /// Deletes a file, or a folder recursively, and ignores I/O and access errors so cleanup never
    /// hides the real outcome.
    /// </summary>
    private static void TryDelete(string path, bool folder)
    {
        try
        {
            if (folder)
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            else if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns "standard", "nocturne", "world" or "my". Any other stored profile, "my" included,
    /// falls back to the "mods_enabled" flag, which gives "my" when set and "standard" otherwise.
    /// </summary>
    public static string Mode(LauncherSettings s) =>
        s.Str(ProfileKey) is { } profile and ("standard" or LabelKey or "world")
            ? profile
            : s.Bool("mods_enabled") ? "my" : "standard";

    public static bool ModsOn(LauncherSettings s) => Mode(s) != "standard";

    /// <summary>Writes the mod list the current mode asks for, keeping the player's own list aside while another
    /// mode is on. True when a setting changed.</summary>
    public static bool Apply(LauncherSettings s, string modsDir)
    {
        // Does nothing while Paths.DataDir is empty or the mods folder doesn't exist.
        if (Paths.DataDir.Length == 0 || !Directory.Exists(modsDir))
            return false;
        // The folder is renamed first so the lists written below use its current name.
        bool changed = NameFolder(s, modsDir);
        List<string>? world = Mode(s) == "world" ? WorldLoad(modsDir, s.Str("world_folder")) : null;
        // A world that can't be loaded in full is dropped through Randomizer.StopUsing, which is
        // why the mode is read again afterwards.
        if (Mode(s) == "world" && world == null)
        {
            Randomizer.StopUsing(s);
            changed = true;
        }

        string mode = Mode(s);
        string written = s.Str(WrittenKey) is { Length: > 0 } w ? w : "my";
        List<Mods.Entry> current = Mods.Load(modsDir);
        if (mode != "my")
        {
            // The player's own list is saved only when leaving "my", so switching between forced
            // modes never overwrites it with a forced list.
            if (written == "my")
            {
                s.Set(SavedKey, SavedList(current));
                changed = true;
            }
            string? nocturne = FolderIn(modsDir) is { } folder ? Path.GetFileName(folder) : null;
            // Nocturne mode keeps only the first listed entry whose name matches the Nocturne
            // folder, ignoring case; world mode keeps the world's base mods then the world folder.
            // With no Nocturne folder or no world, nothing is kept.
            List<string> keep = mode == LabelKey
                ? current.Where(m => string.Equals(m.Name, nocturne, StringComparison.OrdinalIgnoreCase))
                    .Select(m => m.Name).Take(1).ToList()
                : world ?? new List<string>();
            // Kept mods come first and enabled, in keep order; every other mod follows disabled in
            // its current order.
            Mods.Save(keep.Select(n => new Mods.Entry(n, true))
                .Concat(current.Where(m => !keep.Contains(m.Name)).Select(m => m with { Enabled = false })));
        }
        else
        {
            List<Mods.Entry>? restored = null;
            // Coming back to "my" restores the saved list: saved names still present keep their
            // order, new folders are appended, and each is enabled unless the saved list disabled
            // it. For example, saved [B, A] with A disabled and present [A, B, C] gives B on, A
            // off, C on.
            if (written != "my" && ReadSaved(s.Str(SavedKey)) is { } saved)
            {
                List<string> present = Mods.Discover(modsDir);
                restored = saved.Order.Where(present.Contains).Concat(present).Distinct()
                    .Select(n => new Mods.Entry(n, !saved.Disabled.Contains(n))).ToList();
            }
            List<Mods.Entry> list = restored ?? current;
            // World folders are always disabled in "my" mode; the list is written only when it was
            // restored or a world was enabled in it.
            if (restored != null || list.Any(m => m.Enabled && Randomizer.IsWorld(m.Name)))
                Mods.Save(list.Select(m => Randomizer.IsWorld(m.Name) ? m with { Enabled = false } : m));
        }

        if (written != mode)
        {
            s.Set(WrittenKey, mode);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Returns the world's base mods followed by the world folder, or null when the name is not a
    /// world, the folder or its manifest can't be read, or any base mod is absent from the mods
    /// folder.
    /// </summary>
    private static List<string>? WorldLoad(string modsDir, string folderName)
    {
        if (!Randomizer.IsWorld(folderName))
            return null;
        string folder = Path.Combine(modsDir, folderName);
        if (!Directory.Exists(folder) || Randomizer.ReadManifest(folder) is not { } made)
            return null;
        List<string> available = Mods.Discover(modsDir);
        if (made.Mods.Any(n => !available.Contains(n)))
            return null;
        return made.Mods.Append(folderName).ToList();
    }

    /// <summary>
    /// Serialises the current list as the player's saved list. A Nocturne-named folder missing from
    /// the profile's "order" is saved as disabled, so a return to "my" brings it back off; if the
    /// profile can't be read, every Nocturne-named folder is saved disabled.
    /// </summary>
    private static string SavedList(List<Mods.Entry> current)
    {
        var known = new HashSet<string>();
        try
        {
            if (File.Exists(Mods.ProfilePath) &&
                JsonNode.Parse(File.ReadAllText(Mods.ProfilePath)) is JsonObject profile &&
                profile["order"] is JsonArray order)
                known = order.Select(n => n?.GetValue<string>() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
        }
        return new JsonObject
        {
            ["order"] = new JsonArray(current.Select(m => (JsonNode?)m.Name).ToArray()),
            ["disabled"] = new JsonArray(current
                .Where(m => !m.Enabled || (IsNocturneName(m.Name) && !known.Contains(m.Name)))
                .Select(m => (JsonNode?)m.Name).ToArray()),
        }.ToJsonString();
    }

    /// <summary>
    /// Missing arrays read as empty. Malformed JSON, a non-array value (AsArray throws) or a
    /// non-string item gives null; the disabled set compares with case.
    /// </summary>
    private static (List<string> Order, HashSet<string> Disabled)? ReadSaved(string json)
    {
        try
        {
            if (json.Length > 0 && JsonNode.Parse(json) is JsonObject saved)
            {
                List<string> order = saved["order"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToList()
                                     ?? new List<string>();
                HashSet<string> disabled = saved["disabled"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToHashSet()
                                           ?? new HashSet<string>();
                return (order, disabled);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }
        return null;
    }

    /// <summary>
    /// While a forced mode is written, the count comes from the saved list: present folders not
    /// marked disabled, including any added since. Otherwise it is the number enabled in the
    /// current list.
    /// </summary>
    public static int MyModsCount(LauncherSettings s, string modsDir)
    {
        string written = s.Str(WrittenKey) is { Length: > 0 } w ? w : "my";
        if (written != "my" && ReadSaved(s.Str(SavedKey)) is { } saved)
            return Mods.Discover(modsDir).Count(n => !saved.Disabled.Contains(n));
        return Mods.Load(modsDir).Count(m => m.Enabled);
    }

    /// <summary>
    /// Nocturne mode yields "nocturne@" plus the lower-cased installed version, kept only if
    /// VpnLobby accepts its ASCII bytes; "my" and "standard" give null.
    /// </summary>
    public static string? HostLabel(LauncherSettings s, string modsDir)
    {
        if (Mode(s) == "world")
            return WorldHostLabel(modsDir, s.Str("world_folder"));
        if (Mode(s) != LabelKey)
            return null;
        if (Installed(modsDir) is not { Kind: InstalledKind.Known, Version: { Length: > 0 } version })
            return null;
        string label = "nocturne@" + version.ToLowerInvariant();
        return VpnLobby.ValidModsLabel(Encoding.ASCII.GetBytes(label)) ? label : null;
    }

    /// <summary>
    /// The label is returned only when every check passes, and it must also equal the LobbyLabel
    /// the world's manifest stored when it was made.
    /// </summary>
    internal static string? WorldHostLabel(string modsDir, string folderName)
    {
        Randomizer.World? world = Randomizer.Load(modsDir, folderName);
        if (world == null || WorldLoad(modsDir, folderName) == null)
            return null;
        Randomizer.WorldManifest? made = Randomizer.ReadManifest(Path.Combine(modsDir, folderName));
        if (made == null || made.Generator != Randomizer.GeneratorMajor)
            return null;
        WorldCodeResult? decoded = WorldCode.Decode(made.Code);
        // The code must decode cleanly, already be in canonical form, and agree with both the
        // world and its manifest.
        if (decoded is not { Kind: WorldCodeKind.Ok, Canonical: { } code } || code != made.Code || code != world.Code)
            return null;
        // The world's hash must be a prefix of the manifest's input hash.
        if (!made.InputHash.StartsWith(world.Hash, StringComparison.Ordinal))
            return null;
        (bool ok, string? baseLabel) = Randomizer.BaseLabel(modsDir, made.Mods);
        if (!ok || baseLabel != made.BaseLabel)
            return null;

        // Layout is [base+]rando2:code+w:hash[+g:build], with the build cut to eight characters.
        string label = (baseLabel != null ? baseLabel + "+" : "") +
                       $"rando2:{code.ToLowerInvariant()}+w:{world.Hash}" +
                       (made.GeneratorBuild is { } build ? "+g:" + build[..8] : "");
        IReadOnlyList<string>? inputs = made.Inputs;
        // Each input adds eight characters plus "i:" and one '+'. For example, with three inputs
        // the label before this part may be at most 255 - 27 = 228 characters long.
        if (inputs != null && label.Length + InputsKey.Length + 1 + 8 * inputs.Count <= LabelMax)
            label += "+" + InputsKey + string.Concat(inputs.Select(h => h.Length >= 8 ? h[..8] : NoGameplayMods));
        if (made.LobbyLabel != label || !VpnLobby.ValidModsLabel(Encoding.ASCII.GetBytes(label)))
            return null;
        return label;
    }

    /// <summary>The randomized world a host label names: generator, code, check, Nocturne version and base
    /// tokens. Null when it names none; malformed when it names one badly.</summary>
    public static (int Generator, string Code, string Check, string? Nocturne, string? Base)? WorldOf(string? hostLabel, out bool malformed)
    {
        // Sorts the '+'-separated parts into the world part, the "w:" check, "g:" and "i:" parts,
        // and the rest, which are the base tokens. A label with no "rando…:" part is simply not a
        // world; one that has such a part but breaks a rule is malformed.
        malformed = false;
        string[] parts = (hostLabel ?? "").Split('+');
        List<string> worlds = parts.Where(p => p.StartsWith("rando", StringComparison.Ordinal) && p.Contains(':')).ToList();
        if (worlds.Count == 0)
            return null;
        List<string> checks = parts.Where(p => p.StartsWith("w:", StringComparison.Ordinal)).ToList();
        List<string> builds = parts.Where(p => p.StartsWith(BuildKey, StringComparison.Ordinal)).ToList();
        List<string> inputs = parts.Where(p => p.StartsWith(InputsKey, StringComparison.Ordinal)).ToList();
        List<string> rest = parts.Where(p => !worlds.Contains(p) && !checks.Contains(p) && !builds.Contains(p) && !inputs.Contains(p)).ToList();
        string? nocturne = NocturneOf(hostLabel);
        string prefix = worlds[0][..worlds[0].IndexOf(':')];

        // It is malformed unless it has exactly one world part and one check, at most eight
        // distinct base tokens, and at most one "nocturne@" token, which must carry NocturneOf's
        // version. Other base tokens must be mod tokens, and any "g:" or "i:" part must be single
        // and valid. The check is "w:" plus eight lowercase hex digits.
        bool bad = worlds.Count != 1 || checks.Count != 1 || rest.Count > 8 || rest.Distinct().Count() != rest.Count ||
                   rest.Count(p => p.StartsWith("nocturne@", StringComparison.Ordinal)) > 1 ||
                   rest.Any(p => !IsModToken(p) && p != "nocturne@" + nocturne) ||
                   builds.Count > 1 || (builds.Count == 1 && BuildOf(hostLabel) == null) ||
                   inputs.Count > 1 || (inputs.Count == 1 && InputsOf(hostLabel) == null) ||
                   checks[0].Length != 10 ||
                   !checks[0][2..].All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
        if (bad || prefix.Length is < 6 or > 9 || !prefix[5..].All(char.IsAsciiDigit))
        {
            malformed = true;
            return null;
        }

        int generator = int.Parse(prefix[5..]);
        string code = worlds[0][(prefix.Length + 1)..];
        return (generator, code, checks[0][2..], nocturne, rest.Count > 0 ? string.Join('+', rest) : null);
    }

    public static IReadOnlyList<string>? InputsOf(string? hostLabel)
    {
        // Exactly one "i:" part is required; none or several give null.
        List<string> found = (hostLabel ?? "").Split('+').Where(p => p.StartsWith(InputsKey, StringComparison.Ordinal)).ToList();
        if (found.Count != 1)
            return null;
        string hex = found[0][InputsKey.Length..];
        // Accepts 8 to 128 lowercase hex digits in groups of eight, so 1 to 16 hashes. For
        // example, "i:0011aabb22334455" gives ["0011aabb", "22334455"].
        if (hex.Length == 0 || hex.Length % 8 != 0 || hex.Length > 128 ||
            !hex.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            return null;
        return Enumerable.Range(0, hex.Length / 8).Select(i => hex.Substring(i * 8, 8)).ToList();
    }

    /// <summary>Whether the game files differ from the host's, and which base mods do. Null when it can't be told
    /// or nothing differs.</summary>
    public static (bool GameDiffers, IReadOnlyList<string> Mods)? WhatDiffers(string? hostLabel, Randomizer.WorldManifest made)
    {
        // Index 0 stands for the game files, and each later index i for base mod made.Mods[i - 1].
        // The host's eight-digit prefixes are compared with the first eight of each local hash.
        IReadOnlyList<string>? host = InputsOf(hostLabel);
        // Null when either side lacks inputs or the counts differ, so a mismatch can't be pinned
        // down.
        if (host == null || made.Inputs is not { } mine || host.Count != mine.Count)
            return null;
        List<string> mods = Enumerable.Range(1, mine.Count - 1)
            .Where(i => host[i] != Short8(mine[i]))
            .Select(i => made.Mods[i - 1])
            .ToList();
        bool game = host[0] != Short8(mine[0]);
        // Null also when everything compares equal, since then nothing can be named.
        if (!game && mods.Count <= 0)
            return null;
        return (game, mods);
    }

    public static string? BuildOf(string? hostLabel)
    {
        // Exactly one "g:" part holding eight lowercase hex digits; anything else gives null.
        List<string> found = (hostLabel ?? "").Split('+').Where(p => p.StartsWith(BuildKey, StringComparison.Ordinal)).ToList();
        if (found.Count == 1 && found[0].Length == BuildKey.Length + 8 &&
            found[0][BuildKey.Length..].All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')))
            return found[0][BuildKey.Length..];
        return null;
    }

    /// <summary>
    /// False when either side is unknown. A host label without a valid build part counts as another
    /// build; otherwise the own build must start with the host's eight digits.
    /// </summary>
    public static bool OtherBuild(string? hostLabel, string? ownBuild)
    {
        if (hostLabel == null || ownBuild == null)
            return false;
        string? build = BuildOf(hostLabel);
        return build == null || !ownBuild.StartsWith(build, StringComparison.Ordinal);
    }

    public static string OtherBuildText =>
        Localization.T("This world was made by another randomizer build; both players need the same Nightwatch package.");

    /// <summary>
    /// Returns the first "nocturne@" part whose version has 1 to 16 characters of a-z, 0-9, '-' or
    /// '.'; invalid parts are skipped rather than ending the search.
    /// </summary>
    public static string? NocturneOf(string? hostLabel)
    {
        foreach (string part in (hostLabel ?? "").Split('+'))
        {
            if (!part.StartsWith("nocturne@", StringComparison.Ordinal))
                continue;
            string version = part[(LabelKey.Length + 1)..];
            if (version.Length is > 0 and <= 16 &&
                version.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.'))
                return version;
        }
        return null;
    }

    /// <summary>
    /// Nothing is announced without a manifest, or when the newest version was already told. A
    /// missing install is invited to try it and a known older or other version to update; an
    /// unrecognised folder gets nothing.
    /// </summary>
    public static StartNews StartNewsOf(ModManifest? manifest, InstalledMod installed, string? toldVersion)
    {
        if (manifest == null || string.Equals(toldVersion, manifest.Newest.Version, StringComparison.OrdinalIgnoreCase))
            return StartNews.None;
        return installed.Kind switch
        {
            InstalledKind.None => StartNews.Try,
            InstalledKind.Known when !string.Equals(installed.Version, manifest.Newest.Version, StringComparison.OrdinalIgnoreCase)
                => StartNews.Update,
            _ => StartNews.None,
        };
    }

    public static JoinChoice JoinAdvice(string? hostLabel, LocalMods local, IReadOnlyCollection<string>? offered = null)
    {
        // The last "patches:" part wins when there are several; empty parts and surrounding spaces
        // are ignored.
        string? patches = (hostLabel ?? "").Trim().Split('+', StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(p => p.StartsWith(PatchesKey, StringComparison.Ordinal)) is { } part
            ? part[PatchesKey.Length..]
            : null;
        // A difference is reported only when both the host's and the local patches hash are known
        // and differ, ignoring case.
        bool patchesDiffer = patches != null && local.PatchesHash is { } mine &&
                             !string.Equals(patches, mine, StringComparison.OrdinalIgnoreCase);
        return ModsAdvice(ModsPart(hostLabel), local, offered) with { PatchesDiffer = patchesDiffer };
    }

    /// <summary>
    /// Drops every "patches:" part and empty part, so "a++patches:x+b" becomes "a+b"; WorldOf would
    /// otherwise count a patches part as an unknown base token.
    /// </summary>
    public static string ModsPart(string? hostLabel) =>
        string.Join('+', (hostLabel ?? "").Trim().Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith(PatchesKey, StringComparison.Ordinal)));

    /// <summary>
    /// Checks run in a fixed order, and the first that applies decides. Newer generator or code,
    /// then a non-canonical code, then an exact local world match, an older generator, no builder,
    /// an unavailable Nocturne version, missing base mods, and finally building.
    /// </summary>
    private static JoinChoice ModsAdvice(string label, LocalMods local, IReadOnlyCollection<string>? offered)
    {
        if (WorldOf(label, out bool malformed) is { } world)
        {
            if (world.Generator > Randomizer.GeneratorMajor)
                return new JoinChoice(JoinKind.WorldNewer, null, null, null, false, null, null);
            WorldCodeResult decoded = WorldCode.Decode(world.Code);
            if (decoded.Kind == WorldCodeKind.Newer)
                return new JoinChoice(JoinKind.WorldNewer, null, null, null, false, null, null);
            // Labels carry the code in lower case, so a code whose canonical form lowers to
            // something else is treated as plain modded.
            if (decoded is not { Kind: WorldCodeKind.Ok, Canonical: { } code } || code.ToLowerInvariant() != world.Code)
                return new JoinChoice(JoinKind.Modded, null, null, null, false, null, null);

            // Joining directly needs world mode, the same world folder, the same generator and
            // base keys that match the host's base part.
            if (local.Mode == "world" && local.World == Randomizer.FolderName(code, world.Check) &&
                local.WorldGenerator == world.Generator && BaseMatches(local.WorldBase, world.Base))
                return new JoinChoice(JoinKind.Join, world.Nocturne, code, world.Check, false, world.Base, null);
            if (world.Generator < Randomizer.GeneratorMajor)
                return new JoinChoice(JoinKind.WorldOlder, world.Nocturne, code, world.Check, false, world.Base, null);
            if (!local.CanBuildWorlds)
                return new JoinChoice(JoinKind.WorldNotAvailable, world.Nocturne, code, world.Check, false, world.Base, null);

            HashSet<string>? have = local.BaseTokens?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
            // The host's Nocturne version blocks the join only when it is not installed, not
            // offered for download and not among the local base tokens.
            if (world.Nocturne is { } version &&
                !string.Equals(local.NocturneVersion, version, StringComparison.OrdinalIgnoreCase) &&
                (offered == null || !offered.Contains(version, StringComparer.OrdinalIgnoreCase)) &&
                have?.Contains("nocturne@" + version) != true)
                return new JoinChoice(JoinKind.NocturneNotAvailable, version, null, null, false, null, null);

            // When the local tokens are still unknown (null), no mod is reported missing and the
            // world is offered for building.
            List<string> missing = have == null
                ? new List<string>()
                : (world.Base ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries)
                    .Where(t => t.StartsWith(ModToken, StringComparison.Ordinal) && !have.Contains(t)).ToList();
            if (missing.Count > 0)
                return new JoinChoice(JoinKind.WorldModMissing, world.Nocturne, code, world.Check, false, world.Base, string.Join(",", missing));
            return new JoinChoice(JoinKind.BuildWorld, world.Nocturne, code, world.Check, false, world.Base, null);
        }

        if (malformed)
            return new JoinChoice(JoinKind.Modded, null, null, null, false, null, null);

        // A plain Nocturne host can be joined directly in Nocturne mode with the same version.
        // Otherwise the player is offered the download when the version is local or offered, and
        // told it is unavailable when it is not.
        if (NocturneOf(label) is { } nocturne)
        {
            if (local.Mode == LabelKey && string.Equals(local.NocturneVersion, nocturne, StringComparison.OrdinalIgnoreCase))
                return new JoinChoice(JoinKind.Join, null, null, null, false, null, null);
            bool canHave = string.Equals(local.NocturneVersion, nocturne, StringComparison.OrdinalIgnoreCase) ||
                           offered?.Contains(nocturne, StringComparer.OrdinalIgnoreCase) == true;
            return new JoinChoice(canHave ? JoinKind.GetNocturne : JoinKind.NocturneNotAvailable, nocturne, null, null, false, null, null);
        }

        // A "mods:" label is compared with the local mods hash, ignoring case; with no local hash
        // it falls through to the generic rules below.
        if (label.StartsWith("mods:", StringComparison.Ordinal) && local.ModsHash is { } modsHash)
            return new JoinChoice(
                string.Equals(label[5..], modsHash, StringComparison.OrdinalIgnoreCase) ? JoinKind.Join : JoinKind.Modded,
                null, null, null, false, null, null);

        // Any other non-empty label is modded, unless the local hash is unknown while mods are on,
        // which offers joining anyway. An empty label joins when the local hash is NoGameplayMods
        // or mods are off.
        bool modsOn = local.Mode is LabelKey or "world" || (local.Mode == "my" && local.EnabledCount > 0);
        if (label.Length > 0)
            return new JoinChoice(local.ModsHash == null && modsOn ? JoinKind.MismatchJoinAnyway : JoinKind.Modded,
                null, null, null, false, null, null);
        if (local.ModsHash == NoGameplayMods)
            return new JoinChoice(JoinKind.Join, null, null, null, false, null, null);
        if (!modsOn)
            return new JoinChoice(JoinKind.Join, null, null, null, false, null, null);
        return new JoinChoice(JoinKind.MismatchJoinAnyway, null, null, null, false, null, null);
    }

    public static async Task UseNocturneAsync(LauncherSettings s, string modsDir, string version, ModManifest? manifest,
        IProgress<double>? progress, CancellationToken ct = default)
    {
        // Installs first so that Apply, run after the profile switch, finds the folder it must
        // keep enabled.
        await EnsureNocturneAsync(modsDir, version, manifest, progress, ct);
        s.Set(ProfileKey, LabelKey);
        Apply(s, modsDir);
    }

    /// <summary>
    /// Snapshot of local state for JoinAdvice. Base tokens are included only on request, because
    /// KnownBaseTokens may start background work and return null at first.
    /// </summary>
    public static LocalMods Local(LauncherSettings s, string modsDir, ModManifest? manifest, bool baseTokens = false)
    {
        string? worldFolder = Mode(s) == "world" ? s.Str("world_folder") : null;
        Randomizer.WorldManifest? made = worldFolder != null && Randomizer.IsWorld(worldFolder)
            ? Randomizer.ReadManifest(Path.Combine(modsDir, worldFolder))
            : null;
        // Unreadable base folders give "?" here, so BaseMatches fails against any host base rather
        // than throwing.
        string? worldBase = made != null ? SafeBaseKeys(modsDir, made.Mods) : null;
        string mode = Mode(s);
        InstalledMod installed = Installed(modsDir, manifest);
        return new LocalMods(mode, installed is { Kind: InstalledKind.Known } ? installed.Version : null, MyModsCount(s, modsDir),
            PartyHashes.Current.Mods, PartyHashes.Current.Patches, worldFolder, Randomizer.Supported, made?.Generator, worldBase,
            baseTokens ? KnownBaseTokens(modsDir) : null);
    }

    private static async Task EnsureNocturneAsync(string modsDir, string version, ModManifest? manifest,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Installed hashes every file, so it runs on the thread pool; a matching known version
        // means no download.
        InstalledMod installed = await Task.Run(() => Installed(modsDir, manifest), ct);
        if (installed.Kind == InstalledKind.Known && string.Equals(installed.Version, version, StringComparison.OrdinalIgnoreCase))
            return;
        // The requested version must be listed in the manifest; without a manifest or entry the
        // call throws.
        ModVersion? entry = manifest?.Find(version);
        if (entry == null)
            throw new InvalidDataException(Localization.F($"Nocturne {version} is not available for download."));
        await InstallAsync(entry, modsDir, progress, ct);
    }

    /// <summary>Switches to the host's world, building it first when it isn't here yet.</summary>
    public static async Task UseWorldAsync(LauncherSettings s, string modsDir, JoinChoice choice, ModManifest? manifest,
        IProgress<double>? progress, Action? building = null, CancellationToken ct = default, string? hostLabel = null,
        Action<double, string>? buildProgress = null)
    {
        // Only Join and BuildWorld advice carries a code and check this method can use.
        if (choice.Kind is not (JoinKind.Join or JoinKind.BuildWorld) || choice.Code is not { } code || choice.Check is not { } check)
            throw new InvalidOperationException(Localization.T("This host's world can't be built here."));
        // Renaming first lets ResolveBase and HasWorld see the folder under its versioned name.
        if (choice.Version != null)
            NameFolder(s, modsDir);

        string want = Randomizer.FolderName(code, check);
        if (!await Task.Run(() => HasWorld(modsDir, code, check, choice.Base), ct))
        {
            if (hostLabel != null && OtherBuild(hostLabel, await Randomizer.BuildIdAsync(ct)))
                throw new InvalidDataException(OtherBuildText);

            (List<string>? folders, List<string> missing) = await Task.Run(() => ResolveBase(modsDir, choice.Base, manifest), ct);
            // When Nocturne is among the missing tokens, that version is installed and named, and
            // the base is resolved again; any other missing token still ends in MissingModsText.
            if (folders == null && choice.Version is { } version && missing.Contains("nocturne@" + version.ToLowerInvariant()))
            {
                await EnsureNocturneAsync(modsDir, version, manifest, progress, ct);
                NameFolder(s, modsDir);
                (folders, missing) = await Task.Run(() => ResolveBase(modsDir, choice.Base, manifest), ct);
            }
            if (folders == null)
                throw new InvalidDataException(MissingModsText(missing));

            building?.Invoke();
            // Folders present before generation are recorded so DropBuilt never deletes a world
            // the player already had under the same name.
            var existed = new HashSet<string>(Mods.Discover(modsDir), StringComparer.OrdinalIgnoreCase);
            string name = await Randomizer.Generate(s, code, folders, buildProgress, ct);

            void DropBuilt()
            {
                if (existed.Contains(name))
                    return;
                try
                {
                    Directory.Delete(Path.Combine(modsDir, name), true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // A generated world from another generator major is removed and reported as a package
            // problem.
            Randomizer.WorldManifest? made = Randomizer.ReadManifest(Path.Combine(modsDir, name));
            if (made == null || made.Generator != Randomizer.GeneratorMajor)
            {
                DropBuilt();
                throw new InvalidDataException(Localization.T("This package's randomizer does not match the launcher. Reinstall Nightwatch Co-op."));
            }
            // The folder name comes from code and check, so a different name means the local
            // inputs produced another world than the host's.
            if (name != want)
            {
                // The report is kept before DropBuilt deletes the folder, because it reads the
                // folder's manifest.
                string? kept = KeepMismatch(Path.Combine(modsDir, name), hostLabel);
                DropBuilt();
                if (OtherBuild(hostLabel, made.GeneratorBuild))
                    throw new InvalidDataException(OtherBuildText);
                throw new InvalidDataException(MismatchText(WhatDiffers(hostLabel, made), choice.Version != null) +
                                               (kept != null ? " " + Localization.F($"The details are in {kept}.") : ""));
            }
        }

        // Reached both after a successful build and when a matching world already existed.
        Randomizer.Use(s, want);
        Apply(s, modsDir);
    }

    /// <summary>
    /// Without detail the message depends only on whether Nocturne is involved. Otherwise it names
    /// the game files, the differing mods, or both.
    /// </summary>
    public static string MismatchText((bool GameDiffers, IReadOnlyList<string> Mods)? differs, bool nocturne)
    {
        if (differs is not { } d)
            return nocturne
                ? Localization.T("Your game files or your Nocturne files differ from the host's, so this world would not match theirs. Check that your game is version 1.09 and Nocturne came from the launcher.")
                : Localization.T("Your game files differ from the host's, so this world would not match theirs. Check that your game is version 1.09.");

        string mods = string.Join(", ", d.Mods);
        if (d.GameDiffers && d.Mods.Count > 0)
            return Localization.F($"Your game files and your copy of {mods} differ from the host's, so this world would not match theirs.");
        if (d.GameDiffers)
            return Localization.T("Your game files differ from the host's (your mods match theirs), so this world would not match theirs. Your game folder holds changed files: another copy of the game, or a mod once copied into it.");
        return Localization.F($"Your copy of {mods} differs from the host's (your game files match theirs), so this world would not match theirs. Remove it from your mods folder and join again: the launcher downloads Nocturne again; another mod, get it from the host.");
    }

    private static string? KeepMismatch(string builtFolder, string? hostLabel)
    {
        try
        {
            // Written beside the session log, replacing any earlier report. Returns the path, or
            // null when the manifest or file can't be read or written.
            string path = Path.Combine(Path.GetDirectoryName(GameRunner.SessionLog)!, "world-mismatch.json");
            JsonNode? builtManifest = JsonNode.Parse(File.ReadAllText(Path.Combine(builtFolder, "randomizer_manifest.json")));
            var report = new JsonObject
            {
                ["host_label"] = hostLabel,
                ["built"] = Path.GetFileName(builtFolder),
                ["manifest"] = builtManifest,
            };
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static string MissingModsText(IEnumerable<string> keys)
    {
        IEnumerable<string> names = keys.Select(k =>
            k.StartsWith("nocturne@", StringComparison.Ordinal) ? "Nocturne " + k[(LabelKey.Length + 1)..] : k);
        return string.Format(
            Localization.T("This host's world is built on mods you don't have ({0}). Ask the host which mods they are and add the same files to your mods folder (any folder name works)."),
            string.Join(", ", names));
    }

    /// <summary>
    /// Gives text only for the world problems listed; every other kind, NocturneNotAvailable
    /// included, gives null.
    /// </summary>
    public static string? WorldProblemText(JoinChoice advice) => advice.Kind switch
    {
        JoinKind.WorldNewer => Localization.T("This host's world was made by a newer randomizer: update the launcher to join it."),
        JoinKind.WorldOlder => Localization.T("This host's world was made by an older randomizer: the host needs to make it again with the current launcher before you can join."),
        JoinKind.WorldNotAvailable => Localization.T("This host's randomized world can't be built here: you probably can't join."),
        JoinKind.WorldModMissing => MissingModsText((advice.Missing ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)),
        _ => null,
    };

    /// <summary>
    /// A world counts as present only when its folder's manifest has the current generator, the
    /// same code, an input hash starting with the check, and base keys matching the host's base
    /// part. A null base part matches a world without base mods.
    /// </summary>
    public static bool HasWorld(string modsDir, string code, string check, string? basePart)
    {
        Randomizer.WorldManifest? made = Randomizer.ReadManifest(Path.Combine(modsDir, Randomizer.FolderName(code, check)));
        return made != null && made.Generator == Randomizer.GeneratorMajor && made.Code == code &&
               made.InputHash.StartsWith(check, StringComparison.Ordinal) &&
               BaseMatches(SafeBaseKeys(modsDir, made.Mods), basePart);
    }

    private static string? SafeBaseKeys(string modsDir, IReadOnlyList<string> baseMods)
    {
        try
        {
            return BaseKeysOf(modsDir, baseMods);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // "?" splits into one entry, so it never matches an empty base part or a host's mod or
            // version token.
            return "?";
        }
    }

    internal static long? OptionalLong(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out long number) ? number : null;

    /// <summary>
    /// Whitespace is trimmed from the result; a missing, non-string or blank value throws
    /// FormatException naming the field.
    /// </summary>
    internal static string RequiredString(JsonNode? node, string name)
    {
        if (node is not JsonValue value || !value.TryGetValue(out string? text) || string.IsNullOrWhiteSpace(text))
            throw new FormatException(name + " missing");
        return text.Trim();
    }

    internal static string RequiredSha256(JsonNode? node, string name)
    {
        string text = RequiredString(node, name);
        // Exactly 64 hex digits in either case are accepted and returned in lower case.
        if (text.Length != 64 || !text.All(Uri.IsHexDigit))
            throw new FormatException(name + " is not a SHA-256");
        return text.ToLowerInvariant();
    }

    internal static bool IsModToken(string p) =>
        p.Length == ModToken.Length + 8 && p.StartsWith(ModToken, StringComparison.Ordinal) &&
        p[ModToken.Length..].All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// The first eight characters, or NoGameplayMods when the hash is shorter.
    /// </summary>
    internal static string Short8(string h) => h.Length < 8 ? NoGameplayMods : h[..8];

    /// <summary>
    /// Matches DownloadAsync, which the public InstallAsync passes; the fetch must leave the whole
    /// zip at zipPath before returning.
    /// </summary>
    internal delegate Task Fetch(ModVersion entry, string zipPath, IProgress<double>? progress, CancellationToken ct);
}
