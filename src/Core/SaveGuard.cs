using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Path = System.IO.Path;

namespace BloodborneLauncher.Core;

/// <summary>
/// Keeps a copy of the saves that the place launching them does not have. seamless keeps its
/// saves beside its own files, and a launcher settings file can never say otherwise.
/// </summary>
public static class SaveGuard
{
    public const int Keep = 5;
    private const string Stamp = "yyyy-MM-dd_HH-mm-ss";
    private const string PlaceFile = "place.txt";
    private const string FingerprintFile = "fingerprint.txt";

    // Kept outside the place: a reinstall, a copy of the folder and uninstalling the whole
    // program delete them with it, which is the situation a copy exists for.
    public static string VaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "bloodborne-seamless", "save-vault");

    /// <summary>The one savedata folder a place uses for a profile.</summary>
    public static string SaveData(string root, string profile) => Path.Combine(
        PlayerProfiles.IsMain(profile) ? root : Path.Combine(root, "profiles", PlayerProfiles.SafeName(profile)),
        "savedata");

    public static bool HasFiles(string dir)
    {
        try
        {
            // Any file at any depth counts. Empty subfolders do not, and an unreadable folder
            // counts as having none.
            return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any();
        }
        catch { return false; }
    }

    /// <summary>The profiles of a place that have anything saved in them, Main first, and how
    /// long ago that was.</summary>
    public static (List<string> profiles, DateTime saved) ProfilesWithSaves(string root)
    {
        var all = new List<string> { "Main" };
        try
        {
            var folder = Path.Combine(root, "profiles");
            if (Directory.Exists(folder))
                all.AddRange(Directory.GetDirectories(folder).Select(d => Path.GetFileName(d)!));
        }
        catch { }

        var have = new List<string>();
        // Stays DateTime.MinValue when no profile has saves. Otherwise it is the newest write
        // among all profiles, not per profile.
        var saved = DateTime.MinValue;
        foreach (var profile in all)
        {
            var dir = SaveData(root, profile);
            if (!HasFiles(dir)) continue;
            have.Add(profile);
            try
            {
                var newest = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Max(File.GetLastWriteTime);
                if (newest > saved) saved = newest;
            }
            catch { }
        }
        return (have, saved);
    }

    private static string PlaceId(string root)
    {
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Lowercased with trailing separators trimmed, so "C:\Game\" and "c:\game" share one vault
        // folder. The 12 hex characters are the first 48 bits of the SHA-1.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(full.ToLowerInvariant()))).Substring(0, 12);
    }

    /// <summary>Whether two paths are the same folder, spelled differently on purpose or not.</summary>
    private static bool SameDir(string a, string b)
    {
        try
        {
            // If either path cannot be resolved, the answer is "different", so no candidate is
            // merged with or hidden as the current folder.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                 Path.GetFullPath(b).TrimEnd('\\', '/'),
                                 OperatingSystem.IsWindows()
                                     ? StringComparison.OrdinalIgnoreCase
                                     : StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Copy whatever this place has saved to the vault when those files have changed since the
    /// last copy. Run before every launch: the saves a launch is about to run with are then
    /// already safe, whether the launch goes through or not.
    /// </summary>
    public static int Secure(string root)
    {
        // Only Secure takes this lock, so concurrent launches in this process do not copy into the
        // same stamp folder.
        lock (Lock)
        {
            try
            {
                var (have, _) = ProfilesWithSaves(root);
                if (have.Count == 0) return 0; // nothing to protect, and an empty copy would hide the saves elsewhere

                var place = Path.Combine(VaultDir, PlaceId(root));
                Directory.CreateDirectory(place);
                // What this folder holds is recorded before the copies exist.
                File.WriteAllText(Path.Combine(place, PlaceFile),
                                  Path.GetFullPath(root) + "\n" + string.Join("|", have) + "\n");

                var made = 0;
                foreach (var profile in have)
                {
                    var dir = SaveData(root, profile);
                    var folder = Path.Combine(place, PlayerProfiles.SafeName(profile));
                    var print = SaveBackups.Fingerprint(dir);
                    var latest = Copies(folder).FirstOrDefault();
                    // A copy whose fingerprint file is missing or unreadable reads as null, which
                    // never matches, so a fresh copy is made.
                    if (latest != null && Read(Path.Combine(latest, FingerprintFile)) == print)
                        continue; // nothing changed since the last copy

                    var stamp = Path.Combine(folder, DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture));
                    // Stamps have one-second resolution, so a second run within the same second
                    // makes no copy.
                    if (Directory.Exists(stamp)) continue; // already copied within this second

                    // Copied into a folder the name cannot reach first, so that no save is ever
                    // half a copy under the name a restore looks for.
                    var incoming = stamp + ".copying";
                    // Leftover from a run that stopped partway; copying on top of it would mix old
                    // and new files.
                    if (Directory.Exists(incoming)) Directory.Delete(incoming, true);
                    SaveBackups.Copy(dir, Path.Combine(incoming, "savedata"));
                    File.WriteAllText(Path.Combine(incoming, FingerprintFile), print);
                    // The rename is the commit. Until it runs, Copies cannot see the folder.
                    Directory.Move(incoming, stamp);
                    made++;

                    // Runs after the move, so the new copy counts among the Keep newest. A folder
                    // that cannot be deleted is left and tried again on the next copy.
                    foreach (var old in Copies(folder).Skip(Keep))
                    {
                        try { Directory.Delete(old, true); } catch { }
                    }
                }
                return made;
            }
            catch { return 0; }
        }
    }

    /// <summary>A place's copies of one profile's saves, newest first.</summary>
    private static List<string> Copies(string folder)
    {
        if (!Directory.Exists(folder)) return new();
        return Directory.GetDirectories(folder)
            .Where(d => DateTime.TryParseExact(Path.GetFileName(d), Stamp, CultureInfo.InvariantCulture,
                                               DateTimeStyles.None, out _))
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .ToList();
    }

    private static string? Read(string file)
    {
        try { return File.ReadAllText(file).Trim(); }
        catch { return null; }
    }

    public sealed record Found(string Root, List<string> Profiles, DateTime Saved, string? Copy);

    /// <summary>
    /// Saves that exist, for <paramref name="profile"/>, somewhere the current folder does not
    /// have them: the folders recorded in the settings of any other copy of this mod, and the
    /// safety copies of vanished folders. The current folder itself is never offered.
    /// </summary>
    public static List<Found> Elsewhere(string root, string profile, IEnumerable<string>? moreRoots = null)
    {
        var found = new List<Found>();
        try
        {
            // An empty list means nothing to offer, both when saves exist here and when nothing is
            // found.
            if (HasFiles(SaveData(root, profile))) return found; // nothing is missing here

            var candidates = new List<string>(moreRoots ?? Enumerable.Empty<string>());
            candidates.AddRange(SettingsRoots());
            var live = new List<(string Root, string PlaceDir)>();
            if (Directory.Exists(VaultDir))
            {
                foreach (var dir in Directory.GetDirectories(VaultDir))
                {
                    // Only the first line, the full path, is used. An unreadable or empty record
                    // is skipped.
                    var first = (Read(Path.Combine(dir, PlaceFile)) ?? "").Split('\n')[0].Trim();
                    if (first.Length == 0) continue;
                    candidates.Add(first);
                    live.Add((first, dir)); // its safety copies are the last keepers of a vanished or abandoned folder
                }
            }

            var known = new List<string>();
            foreach (var candidate in candidates)
            {
                // The first spelling of a folder wins. Order is moreRoots, then settings files,
                // then vault records, and the current folder is marked known here too.
                if (candidate.Length == 0 || known.Any(s => SameDir(s, candidate))) continue;
                known.Add(candidate);
                if (SameDir(candidate, root)) continue;
                var (have, saved) = ProfilesWithSaves(candidate);
                if (have.Count > 0) found.Add(new(Path.GetFullPath(candidate), have, saved, null));
            }

            foreach (var (livePlace, placeDir) in live)
            {
                // Vault copies are offered only for the current folder, or for a folder that now
                // has no saves in any profile.
                if (!SameDir(livePlace, root) && ProfilesWithSaves(livePlace).profiles.Count > 0) continue;
                // A vanished or abandoned folder can only offer its own profile's copies: every
                // other profile has saves of its own elsewhere or never had any.
                foreach (var name in new[] { profile, "Main" }.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var latest = Copies(Path.Combine(placeDir, PlayerProfiles.SafeName(name))).FirstOrDefault();
                    if (latest == null) continue;
                    found.Add(new(livePlace, new List<string> { name },
                        DateTime.TryParseExact(Path.GetFileName(latest), Stamp, CultureInfo.InvariantCulture,
                                               DateTimeStyles.None, out var t) ? t : DateTime.MinValue,
                        Path.Combine(latest, "savedata")));
                    break;
                }
            }
        }
        catch { }
        // Newest first. Entries with an unparseable time sort last as DateTime.MinValue.
        return found.OrderByDescending(f => f.Saved).ToList();
    }

    /// <summary>Every user_dir and port_dir another copy of this launcher has recorded.</summary>
    private static IEnumerable<string> SettingsRoots()
    {
        var files = new List<string>();
        foreach (var dir in new[] { Paths.ConfigDir })
        {
            if (!Directory.Exists(dir)) continue;
            try { files.AddRange(Directory.GetFiles(dir, "settings*.json")); } catch { }
        }
        foreach (var file in files)
        {
            string? user = null, port = null;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (doc.RootElement.TryGetProperty("user_dir", out var u) && u.ValueKind == JsonValueKind.String)
                    user = u.GetString();
                if (doc.RootElement.TryGetProperty("port_dir", out var p) && p.ValueKind == JsonValueKind.String)
                    port = p.GetString();
            }
            catch { continue; }
            // user_dir wins over port_dir. A port_dir contributes its "user" subfolder.
            if (!string.IsNullOrWhiteSpace(user)) yield return Paths.Expand(user);
            else if (!string.IsNullOrWhiteSpace(port)) yield return Path.Combine(Paths.Expand(port), "user");
        }
    }

    /// <summary>Plays with the folder the saves are in.</summary>
    public static void Use(LauncherSettings s, Found found)
    {
        s.Set("user_dir", found.Root);
        // Main is never stored in the list. Existing profiles keep their order, and found ones are
        // appended without case-only duplicates.
        var extra = PlayerProfiles.All(s).Concat(found.Profiles)
            .Where(p => !PlayerProfiles.IsMain(p))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        s.Set("player_profiles", string.Join("|", extra));
        // The chosen profile is cleared when the new folder has no saves for it.
        if (!found.Profiles.Contains(PlayerProfiles.Current(s), StringComparer.OrdinalIgnoreCase))
            s.Set("player_profile", "");
    }

    private static readonly object Lock = new();

    /// <summary>What to do when the chosen profile's saves are not in the folder being played
    /// with. Nothing is done until <paramref name="go"/> is true; <paramref name="changed"/>
    /// says whether settings were written.</summary>
    public static (bool go, bool changed) Ask(
        LauncherSettings s, Found found,
        Func<string, string, string[], int> choose, Action<string, string> tell)
    {
        var profile = PlayerProfiles.Current(s);
        var here = GameEnvironment.UserDir(s);
        if (found.Copy == null)
        {
            var choice = choose(
                Localization.T("Your saves are in another folder"),
                Localization.F($"The profile {profile} has no saves in {here}.\n\n") +
                Localization.F($"Bloodborne saves were found in {found.Root} (profiles: {string.Join(", ", found.Profiles)}), last saved {found.Saved:d MMM yyyy, HH:mm}.\n\n") +
                Localization.T("\"Use that folder\" plays with them. Playing here starts a new game; the saves there stay as they are."),
                new[] { Localization.T("Cancel"), Localization.T("Play anyway"), Localization.T("Use that folder") });
            // Cancel is 0. Any negative answer is also treated as cancel.
            if (choice <= 0) return (false, false);
            if (choice == 1) return (true, false);
            Use(s, found);
            return (true, true);
        }
        else
        {
            var choice = choose(
                Localization.T("Your saves have a safety copy"),
                Localization.F($"The profile {profile} has no saves in {here}.\n\n") +
                Localization.F($"A safety copy of the {found.Profiles[0]} profile's saves from {found.Saved:d MMM yyyy, HH:mm} is kept in {VaultDir} ") +
                Localization.F($"(they were in {found.Root}).\n\n") +
                Localization.T("\"Restore it here\" copies them in. Playing here without them starts a new game; the copy stays either way."),
                new[] { Localization.T("Cancel"), Localization.T("Play anyway"), Localization.T("Restore it here") });
            if (choice <= 0) return (false, false);
            if (choice == 1) return (true, false);
            try { Restore(s, found); return (true, true); }
            catch (Exception ex) { tell(Localization.T("Your saves have a safety copy"), Localization.T("Could not restore it: ") + ex.Message); return (false, false); }
        }
    }

    /// <summary>Copies a safety copy back into the place being played with. Refuses when that
    /// place has saves of its own.</summary>
    public static void Restore(LauncherSettings s, Found found)
    {
        if (found.Copy == null) return;
        var target = SaveBackups.SaveData(s);
        // Checked again because saves may have appeared since Elsewhere ran. Existing saves are
        // never overwritten.
        if (HasFiles(target))
            throw new IOException(Localization.T("This profile has saves now; nothing was replaced."));
        // The copy is finished beside the target and only then takes its place.
        var incoming = target + ".restoring";
        // Leftover from an interrupted restore.
        if (Directory.Exists(incoming)) Directory.Delete(incoming, true);
        SaveBackups.Copy(found.Copy, incoming);
        // Only an empty folder can reach this line, and it must go because Directory.Move fails
        // when the destination exists.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(incoming, target);
    }
}
