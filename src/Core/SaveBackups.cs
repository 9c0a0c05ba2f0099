using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>
/// Local snapshots of the saves on this device.
///
///   1. Backups are copies, never moves: taking or restoring one touches nothing
///      but the copy until the final swap.
///
///   2. Copies are staged in a sibling folder first and renamed into place last,
///      so a listing never sees half a snapshot.
///
///   3. A restore can be undone: the current saves are snapshotted first (marked
///      "before restore").
///
///   4. Backups are kept per profile, and per world when a world is active.
/// </summary>
public static class SaveBackups
{
    /// <summary>Snapshots kept per profile, not counting those made during play.</summary>
    public const int Keep = 10;

    /// <summary>Snapshots kept for "while playing" (automatic), separately from Keep.</summary>
    public const int PlayKeep = 6;

    /// <summary>How often an open session re-snapshots. Only ever adds a snapshot when
    /// something has actually changed.</summary>
    public static readonly TimeSpan PlayEvery = TimeSpan.FromMinutes(10);

    // How long the saves must have gone unwritten before a during-play snapshot is taken.
    private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(30);

    /// <summary>The folder the game reads saves from for the currently selected profile/world.</summary>
    public static string SaveData(LauncherSettings s) => Path.Combine(GameEnvironment.UserDir(s), "savedata");

    /// <summary>
    /// Where this save's snapshots live: the profile's backup folder, or, while a
    /// world is active, a worlds/&lt;id&gt;/ folder beneath it.
    /// </summary>
    public static string Folder(LauncherSettings s)
    {
        string keyed = Path.Combine(GameEnvironment.SavesRoot(s), "launcher-backups", PlayerProfiles.Current(s));
        // The per-world folder is named after the last segment of the user directory.
        return Randomizer.Active(s) is { } world
            ? Path.Combine(keyed, "worlds", Path.GetFileName(GameEnvironment.UserDir(s)))
            : keyed;
    }

    /// <summary>Snapshots for the current profile, newest first.</summary>
    public static List<Backup> List(LauncherSettings s) => ListIn(Folder(s));

    /// <summary>
    /// A profile's snapshots, newest first — the folder's NAME is the whole record.
    /// </summary>
    public static List<Backup> ListIn(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var found = new List<Backup>();
        foreach (var dir in Directory.GetDirectories(folder))
        {
            var name = Path.GetFileName(dir);
            // "_before-restore" is stripped first, then "_play", so a name carrying both suffixes
            // still parses.
            bool beforeRestore = name.EndsWith(BeforeRestore, StringComparison.Ordinal);
            if (beforeRestore) name = name[..^BeforeRestore.Length];
            bool duringPlay = name.EndsWith(DuringPlay, StringComparison.Ordinal);
            if (duringPlay) name = name[..^DuringPlay.Length];
            // Folders still being staged end in ".copying", so their names never parse and they
            // stay out of the listing until they are renamed into place.
            if (DateTime.TryParseExact(name, Stamp, System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None, out var when))
                found.Add(new Backup(dir, when, Size(dir), beforeRestore, duringPlay));
        }
        // Prune's Skip and every "newest snapshot" comparison depend on this newest-first order.
        return found.OrderByDescending(b => b.When).ToList();
    }

    /// <summary>
    /// Snapshot the saves as they are now. Returns the folder, or null when there is
    /// nothing to back up or the saves are identical to the newest snapshot (so opening
    /// and closing the launcher without playing doesn't fill the history with copies).
    /// </summary>
    public static string? Create(LauncherSettings s, bool beforeRestore = false)
    {
        string data = SaveData(s);
        if (!Directory.Exists(data) || !Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories).Any()) return null;

        string current = Fingerprint(data);
        // A before-restore snapshot skips the unchanged check, so a restore gets its own undo
        // point even when the saves match the newest snapshot.
        if (!beforeRestore && List(s).FirstOrDefault() is { } newest &&
            ReadFingerprint(newest.Dir) == current)
            return null;

        // Local time, to the second. That matches the stamp ListIn parses back.
        string dest = Path.Combine(Folder(s), DateTime.Now.ToString(Stamp, System.Globalization.CultureInfo.InvariantCulture)
                                              + (beforeRestore ? BeforeRestore : ""));
        if (Directory.Exists(dest)) return null;   // two creates in the same second — first wins

        string work = dest + ".copying";
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Copy(data, Path.Combine(work, "savedata"));
        File.WriteAllText(Path.Combine(work, FingerprintFile), current);
        Directory.Move(work, dest);
        Prune(s);
        return dest;
    }

    /// <summary>
    /// Snapshot the saves while the game is running.
    ///
    /// Skipped while a file is mid-write, while the saves changed within the last
    /// <see cref="Quiet"/> span, when nothing changed since the newest snapshot, and
    /// when the saves changed during the copy. These snapshots are kept separately
    /// from the idle ones (<see cref="PlayKeep"/>).
    ///
    /// Returns null for "nothing new to keep".
    /// </summary>
    public static string? CreateDuringPlay(LauncherSettings s)
    {
        string source = SaveData(s);
        if (!Directory.Exists(source)) return null;
        // Directories are checked too, not only files.
        if (Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories)
                     .Any(Writing)) return null;

        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .Where(f => !Staging(source, f))
            .ToList();
        if (files.Count == 0) return null;
        // The newest write time counts. A file written 20 seconds ago skips this round; at 30
        // seconds or more the snapshot proceeds.
        if (DateTime.UtcNow - files.Max(File.GetLastWriteTimeUtc) < Quiet) return null;

        string current = Fingerprint(source);
        // The comparison is against the newest snapshot of either kind, so an unchanged save after
        // an idle snapshot adds nothing.
        if (SaveBackups.List(s).FirstOrDefault() is { } newest &&
            ReadFingerprint(newest.Dir) == current)
            return null;

        string dest = Path.Combine(Folder(s), DateTime.Now.ToString(Stamp,
            System.Globalization.CultureInfo.InvariantCulture) + DuringPlay);
        if (Directory.Exists(dest)) return null;

        // All in a sibling folder first, renamed into place last — rule 2's shape,
        // so the folder the listing walks is never half a snapshot.
        string work = dest + ".copying";
        // A ".copying" folder left by an interrupted earlier run is cleared before reuse.
        if (Directory.Exists(work)) Directory.Delete(work, true);

        Copy(source, Path.Combine(work, "savedata"));

        // The game may have written while the files were being copied; such a
        // snapshot is discarded.
        if (Fingerprint(source) != current)
        {
            Directory.Delete(work, true);
            return null;
        }

        File.WriteAllText(Path.Combine(work, FingerprintFile), current);
        // The fingerprint is written before the rename, so a listed during-play snapshot always
        // has one.
        Directory.Move(work, dest);

        Prune(s);        // its own sets, its own limits
        return dest;
    }

    /// <summary>
    /// Keep the newest few of each kind: idle snapshots and during-play snapshots
    /// are counted separately, so one kind never pushes out the other.
    /// </summary>
    private static void Prune(LauncherSettings s)
    {
        // Newest first, so Skip keeps the RECENT ones.
        var backups = SaveBackups.List(s);
        // With 12 idle and 7 during-play snapshots, the 2 oldest idle and the oldest during-play
        // one are deleted.
        var idle = backups.Where(b => !b.MadeDuringPlay).Skip(Keep);
        var playing = backups.Where(b => b.MadeDuringPlay).Skip(PlayKeep);

        // A folder that can't be deleted is left for the next prune to try again.
        foreach (var old in idle.Concat(playing))
            try { Directory.Delete(old.Dir, true); } catch { }
    }

    /// <summary>
    /// Whether a path is a file still being written: names ending in `.lantern-work`
    /// or `.lantern-commit`.
    /// </summary>
    private static bool Writing(string path)
    {
        var name = Path.GetFileName(path);
        return name.EndsWith(".lantern-work", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".lantern-commit", StringComparison.OrdinalIgnoreCase);
    }

    private const string FingerprintFile = "fingerprint.txt";

    /// <summary>
    /// What "unchanged" is measured against — file names, sizes and date modified.
    /// Cheaper than hashing the file contents on every launcher open. A file rewritten
    /// in place with the same size and timestamp would not be noticed.
    /// </summary>
    internal static string Fingerprint(string dir)
    {
        var sb = new StringBuilder();
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                                      .Where(f => !Staging(dir, f))
                                      .OrderBy(f => f, StringComparer.Ordinal))
        {
            var info = new FileInfo(file);
            sb.Append(Path.GetRelativePath(dir, file)).Append('|')
              .Append(info.Length).Append('|')
              .Append(info.LastWriteTimeUtc.Ticks).Append('\n');
        }
        // Uppercase hex, compared as text against the trimmed contents of fingerprint.txt.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static string? ReadFingerprint(string backup)
    {
        // A missing or unreadable fingerprint gives null, which never equals a computed one, so a
        // new snapshot is taken.
        try { return File.ReadAllText(Path.Combine(backup, FingerprintFile)).Trim(); }
        catch { return null; }
    }

    private static long Size(string dir)
    {
        // The total includes fingerprint.txt. Any failure reports 0 instead of dropping the
        // snapshot from the listing.
        try { return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
        catch { return 0; }
    }

    public sealed record Backup(string Dir, DateTime When, long Bytes, bool MadeBeforeRestore,
                                bool MadeDuringPlay = false);

    /// <summary>
    /// Folder names carry the time to the second. Folders whose names don't parse
    /// with this format are left out of the listing.
    /// </summary>
    private const string Stamp = "yyyy-MM-dd_HH-mm-ss";
    private const string BeforeRestore = "_before-restore";
    private const string DuringPlay = "_play";

    /// <summary>Replace the game's savedata with the contents of a backup — never a move (rule 1).</summary>
    public static void Restore(LauncherSettings s, Backup backup)
    {
        string src = Path.Combine(backup.Dir, "savedata");
        if (!Directory.Exists(src))
            throw new DirectoryNotFoundException(Localization.T("This backup has no savedata folder."));
        if (!Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories).Any())
            throw new IOException(Localization.T("This backup is empty, so your saves were left as they are."));

        string dest = SaveData(s);
        string staged = dest + ".restoring";
        // A ".restoring" folder left by an interrupted earlier restore is cleared first.
        if (Directory.Exists(staged)) Directory.Delete(staged, true);

        Copy(src, staged);
        // Rule 3: the current saves are snapshotted before they are replaced.
        Create(s, beforeRestore: true);
        // The staged copy is complete before the current saves are deleted, so a failed copy
        // leaves them untouched.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.Move(staged, dest);
    }

    /// <summary>
    /// A path inside an `.importing` folder, or a file still being written, is never
    /// part of a save — snapshotting one would mean restoring it later.
    /// </summary>
    private static bool Staging(string from, string path) =>
        Path.GetRelativePath(from, path).Split(Path.DirectorySeparatorChar).Any(part =>
            part.EndsWith(".importing", StringComparison.OrdinalIgnoreCase) ||
            Writing(part));

    internal static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Directories are created first, so empty ones survive the copy.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
        {
            if (Staging(from, dir)) continue;
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        }
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            if (Staging(from, file)) continue;
            // Overwrite lets the copy land on a folder that already holds files.
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
        }
    }
}
