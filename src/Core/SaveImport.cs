using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Brings a Bloodborne save into the game from a copy pulled off another PC or emulator.
/// </summary>
public static class SaveImport
{
    public const string SaveDir = "SPRJ0005";
    public const string SlotFile = "userdata0010";

    /// <summary>
    /// The folder under savedata/1 that this game writes. Read from param.sfo first; failing
    /// that, a title folder that already holds a SPRJ0005 folder.
    /// </summary>
    public static string GameId(LauncherSettings s)
    {
        var sfo = GameCheck.ReadSfo(Path.Combine(GameEnvironment.GameDir(s), "sce_sys", "param.sfo"));

        // INSTALL_DIR_SAVEDATA is preferred, TITLE_ID is the fallback.
        if (sfo.TryGetValue("INSTALL_DIR_SAVEDATA", out var dir) && dir.Length > 0)
            return dir;
        if (sfo.TryGetValue("TITLE_ID", out var id) && id.Length > 0)
            return id;

        // When param.sfo gives neither key, the folder is guessed from what already sits under
        // savedata/1, and the fixed name is used when nothing there fits.
        var users = Path.Combine(SaveBackups.SaveData(s), "1");
        if (!Directory.Exists(users))
            return "CUSA00207";
        // The first title folder in file-system listing order that holds SPRJ0005 wins.
        return Directory.GetDirectories(users).Select(Path.GetFileName)
                        .FirstOrDefault(d => Directory.Exists(Path.Combine(users, d!, SaveDir)))
               ?? "CUSA00207";
    }

    public static string Target(LauncherSettings s)
        => Path.Combine(SaveBackups.SaveData(s), "1", GameId(s), SaveDir);

    public static bool HasSaves(string dir)
        => Directory.Exists(dir) && Directory.EnumerateFiles(dir, "userdata*").Any();

    public static bool IsComplete(string dir)
        // userdata0010 is the file the game needs to find the save slots.
        => File.Exists(Path.Combine(dir, SlotFile));

    /// What belongs inside SPRJ0005.
    public static bool IsSaveFile(string path)
    {
        var name = Path.GetFileName(path);
        return Regex.IsMatch(name, @"^(userdata|backup)\d{4}$", RegexOptions.IgnoreCase)
            || name.Equals("icon0.png", StringComparison.OrdinalIgnoreCase)
            || name.Equals("param.bin", StringComparison.OrdinalIgnoreCase)
            || name.Equals("sce_param.bin", StringComparison.OrdinalIgnoreCase);
    }

    /// A .zip is extracted to a time-stamped folder in the temp directory and that folder is
    /// returned; any other file gives its own folder.
    public static string FolderOfFile(string file)
    {
        // A non-zip file stands for the folder it sits in, so picking one file of a save selects
        // the whole folder.
        if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return Path.GetDirectoryName(file)!;
        // The name has one-second resolution, so two zips extracted within the same second share a
        // folder.
        var dir = Path.Combine(Path.GetTempPath(),
            "lantern-save-import-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        ZipFile.ExtractToDirectory(file, dir);
        return dir;
    }

    /// Bloodborne saves that exist outside this installation, newest first.
    public static List<Source> Known(LauncherSettings s)
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var roots = new (string Dir, string From)[]
        {
            (Path.Combine(roaming, "shadPS4"), "shadPS4"),
            (Path.Combine(docs,    "shadPS4"), "shadPS4"),
        };
        // Full paths compared without case, so this installation's own save never shows up as a
        // source.
        var ours = Path.GetFullPath(Target(s));
        return roots.Where(r => Directory.Exists(r.Dir))
                    .SelectMany(r => Find(r.Dir, r.From, 5))
                    .Where(f => !string.Equals(Path.GetFullPath(f.Dir), ours, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.Saved)
                    .ToList();
    }

    public sealed record Source(string Dir, DateTime Saved, string From);

    /// What the import may write into: the title folder, the shared party savedata, or both.
    public enum Where { Single, Party, Both }

    /// Every save folder under the given root, found by its name or by its slot file rather
    /// than by a fixed depth. The walk stops at the first hit going down, and skips
    /// dvdroot_ps4 and the backup folders.
    public static List<Source> Find(string root, string from, int depth = 7)
    {
        var found = new List<Source>();

        void Walk(string dir, int left)
        {
            var name = Path.GetFileName(dir);
            // Any folder whose name ends in SPRJ0005 counts, as does any folder holding
            // userdata0010, but only if it has userdata files.
            if ((name.EndsWith(SaveDir, StringComparison.OrdinalIgnoreCase)
                 || File.Exists(Path.Combine(dir, SlotFile)))
                && HasSaves(dir))
            {
                // Saved is the newest write time among the userdata files; HasSaves guarantees at
                // least one for Max. Returning stops the walk from looking inside a save folder.
                found.Add(new Source(dir, Directory.GetFiles(dir, "userdata*").Max(File.GetLastWriteTime), from));
                return;
            }
            // Depth counts levels below the root: depth 5 checks the root and five levels beneath
            // it.
            if (left == 0) return;
            string[] children;
            try
            {
                children = Directory.GetDirectories(dir);
            }
            catch { return; /* an unreadable branch is just skipped */ }
            foreach (var child in children)
            {
                var n = Path.GetFileName(child);
                if (n.Equals("dvdroot_ps4", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("launcher-backups", StringComparison.OrdinalIgnoreCase)
                    || n.Equals("save_backups", StringComparison.OrdinalIgnoreCase))
                    continue;
                Walk(child, left - 1);
            }
        }

        Walk(root, depth);
        return found.OrderByDescending(f => f.Saved).ToList();
    }

    /// Whether any sdimg_* file sits within the depth limit, which marks an encrypted PS4
    /// export.
    public static bool HasEncryptedPs4Save(string root, int depth = 7)
    {
        try
        {
            if (Directory.EnumerateFiles(root, "sdimg_*").Any())
                return true;
            // Each level catches its own errors, so an unreadable child only counts as having no
            // sdimg_ files.
            return depth > 0 && Directory.GetDirectories(root)
                .Any(child => HasEncryptedPs4Save(child, depth - 1));
        }
        catch { return false; }
    }

    /// The save folder inside the shared party savedata.
    public static string PartyTarget(LauncherSettings s)
        => Path.Combine(GameEnvironment.UserDir(s), "savedata_party", "1", GameId(s), SaveDir);

    /// Stages the files beside the destination and moves them into place, so a crash mid-copy
    /// leaves a half-finished .importing folder rather than a half-finished save.
    public static void Import(LauncherSettings s, string from, Where where = Where.Single)
    {
        if (!HasSaves(from))
            throw new IOException(Localization.T("That folder has no Bloodborne save files (userdata)."));

        // Refused before anything is backed up or written.
        if (!IsComplete(from))
            throw new IOException(
                Localization.F($"That save is incomplete: it has no {SlotFile}, the file the game needs to find the ")
                + Localization.T("save slots (importing it would make the game crash). Import the whole SPRJ0005 folder."));

        if (where != Where.Party)
        {
            SaveBackups.Create(s, true);
            CopyInto(Target(s), from);
        }

        if (where != Where.Single)
        {
            var party = PartyTarget(s);
            var partySaveData = Path.Combine(GameEnvironment.UserDir(s), "savedata_party");
            // The whole savedata_party folder is copied aside, not only this game's part, and only
            // when the party target already has userdata files.
            if (HasSaves(party))
            {
                // The existing party savedata is copied aside before this import replaces it.
                var dest = Path.Combine(GameEnvironment.UserDir(s), "save_backups",
                    "savedata_party", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-replaced-by-import");
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                SaveBackups.Copy(partySaveData, dest);
            }
            CopyInto(party, from);
        }
    }

    private static void CopyInto(string target, string from)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Staged beside the target so the final move stays on one volume.
        var tmp = target + ".importing";
        // A .importing folder left by an earlier failed run is cleared first.
        if (Directory.Exists(tmp))
            Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);

        try
        {
            // Only top-level files that pass IsSaveFile are copied.
            foreach (var f in Directory.GetFiles(from).Where(IsSaveFile))
                File.Copy(f, Path.Combine(tmp, Path.GetFileName(f)));

            // Directory.Move needs the destination absent; a crash between this delete and the
            // move leaves the save only in .importing.
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            Directory.Move(tmp, target);
        }
        finally
        {
            // After a successful move tmp is gone. The staged copy is removed only while a target
            // exists, so it survives if the old save was already deleted.
            try { if (Directory.Exists(tmp) && Directory.Exists(target)) Directory.Delete(tmp, true); }
            catch (Exception) { /* a leftover .importing is harmless */ }
        }
    }
}
