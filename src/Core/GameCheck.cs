using System.IO;
using System.Text;
using System.Text.Json;

namespace BloodborneLauncher.Core;

/// <summary>
/// TitleId and Version stay "" when the check stops before param.sfo is read.
/// </summary>
public sealed record GameStatus(Health Health, string Summary, string TitleId = "", string Version = "");

/// <summary>Checks a chosen Bloodborne folder: right title, right version, console work done.</summary>
public static class GameCheck
{
    /// <summary>The game title IDs that are retail Bloodborne and play here.</summary>
    public static readonly string[] SupportedTitles =
        { "CUSA00900", "CUSA00207", "CUSA00208", "CUSA00299", "CUSA01363",
          "CUSA03179", "CUSA03173", "CUSA03014", "CUSA03023" };

    /// <summary>The update the patchset is built for.</summary>
    public const string SupportedVersion = "01.09";

    public static GameStatus Inspect(string? gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir))
            return new(Health.Bad, Localization.T("No game folder chosen"));
        if (!File.Exists(Path.Combine(gameDir, "eboot.bin")))
            return new(Health.Bad, Localization.T("No eboot.bin in this folder: choose the folder that contains it"));

        // The game folder's sfo, and the version of an update folder laid beside it.
        var param = ReadSfo(Path.Combine(gameDir, "sce_sys", "param.sfo"));
        // "?" marks a value that could not be read. It passes the title and version checks, and an
        // unknown title is reported further down.
        var title = param.GetValueOrDefault("TITLE_ID", "?");
        var version = param.GetValueOrDefault("APP_VER", "?");
        var update = UpdateFolder(gameDir);
        if (update is not null)
        {
            // The update's version wins only when its sfo is readable; otherwise the game folder's
            // version stays.
            var updateVersion = ReadSfo(Path.Combine(update, "sce_sys", "param.sfo")).GetValueOrDefault("APP_VER", "?");
            if (updateVersion != "?")
                version = updateVersion;
        }

        if (title != "?" && !SupportedTitles.Contains(title))
            return new(Health.Bad, Localization.F($"This is not a retail Bloodborne (found {title}): any region with update 1.09 is needed"), title, version);
        if (version != "?" && version != SupportedVersion)
            return new(Health.Warning, Localization.F($"Update 1.09 is needed: put the dumped 1.09 update beside the game as {Path.GetFileName(Path.TrimEndingDirectorySeparator(gameDir))}-UPDATE, or copy it into the game folder (found {version})"), title, version);
        if (title == "?")
            return new(Health.Warning, Localization.T("sce_sys/param.sfo is missing or unreadable; the game may not start"), title, version);
        // The eboot hash is checked only once title and version have passed.
        if (PatchedEboot(gameDir))
            return new(Health.Warning, PatchedEbootText, title, version);
        return new(Health.Good, update is not null
            ? Localization.F($"Bloodborne {title}, version {version} (update from {Path.GetFileName(update)})")
            : Localization.F($"Bloodborne {title}, version {version}"), title, version);
    }

    /// <summary>
    /// The update folder beside the game, unless its files were laid over the game folder:
    /// it is returned when its version is unknown or differs from the game folder's, or when
    /// it holds files the game folder does not. Null when there is no update folder.
    /// </summary>
    public static string? LaidOverGame(string gameDir)
    {
        var update = UpdateFolder(gameDir);
        if (update is null) return null;
        var param = ReadSfo(Path.Combine(update, "sce_sys", "param.sfo"));
        var appVer = param.GetValueOrDefault("APP_VER");
        // An unreadable update version counts as not laid over. The cheap version compare runs
        // before the file walk.
        return appVer is null
               || ReadSfo(Path.Combine(gameDir, "sce_sys", "param.sfo")).GetValueOrDefault("APP_VER") != appVer
               || MissesUpdateFiles(update, gameDir)
            ? update : null;
    }

    /// <summary>Whether the update holds any file the game folder does not.</summary>
    public static bool MissesUpdateFiles(string update, string gameDir)
    {
        try
        {
            var root = Path.Combine(update, "dvdroot_ps4");
            // With no dvdroot_ps4 in the update, nothing counts as missing. Any I/O error below
            // also gives false.
            if (!Directory.Exists(root)) return false;
            var gameRoot = Path.Combine(gameDir, "dvdroot_ps4");
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                            .Any(f => !File.Exists(Path.Combine(gameRoot, Path.GetRelativePath(root, f))));
        }
        catch (Exception) { return false; }
    }

    /// <summary>The update folder a dumper lays next to the game: "Name-UPDATE" or "Name-patch" beside a "Name" folder.</summary>
    public static string? UpdateFolder(string gameDir)
    {
        try
        {
            var game = new DirectoryInfo(Path.TrimEndingDirectorySeparator(gameDir));
            var parent = game.Parent;
            // A drive root has no parent, so no update folder can sit beside it.
            if (parent is null) return null;
            // Either suffix matches, ignoring case. A candidate needs its own eboot.bin; when both
            // suffixes qualify, the first one enumerated wins.
            return parent.EnumerateDirectories()
                         .Where(d => d.Name.Equals(game.Name + "-UPDATE", StringComparison.OrdinalIgnoreCase)
                                     || d.Name.Equals(game.Name + "-patch", StringComparison.OrdinalIgnoreCase))
                         .FirstOrDefault(d => File.Exists(Path.Combine(d.FullName, "eboot.bin")))?.FullName;
        }
        catch (Exception) { return null; }
    }

    public static string PatchedEbootText =>
        Localization.T("eboot.bin is a pre-patched 1.09 (for example a 60 FPS package). It is not supported: the game plays at 30 FPS and holds a co-op party at 30. Copy the clean eboot.bin from your dumped 1.09 update over it; Nightwatch makes the 60 FPS itself.");

    /// <summary>
    /// True when the eboot.bin in use, the update folder's when there is one, has the
    /// hash that prepared.json names.
    /// </summary>
    public static bool PatchedEboot(string gameDir)
    {
        try
        {
            // A missing or unreadable prepared.json, a missing key or a non-string value all give
            // false, so the eboot counts as not patched.
            using var baseline = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(Paths.BinariesDir, "prepared.json")));
            if (!baseline.RootElement.TryGetProperty("eboot_sha256", out var expected))
                return false;
            // The update's eboot is the one hashed when there is one, since it is the one in use.
            using var f = File.OpenRead(Path.Combine(UpdateFolder(gameDir) ?? gameDir, "eboot.bin"));
            // ToHexString gives uppercase, so the case of the stored hash does not matter.
            return string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)),
                                 expected.GetString(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Reads a param.sfo into key/value; numeric fields come out raw.</summary>
    public static Dictionary<string, string> ReadSfo(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var b = File.ReadAllBytes(path);
            // A file under 20 bytes or without the leading bytes 0, 'P', 'S', 'F' gives an empty
            // result.
            if (b.Length < 20 || b[0] != 0 || b[1] != (byte)'P' || b[2] != (byte)'S' || b[3] != (byte)'F')
                return result;
            var keys = BitConverter.ToInt32(b, 8);
            var data = BitConverter.ToInt32(b, 12);
            var count = BitConverter.ToInt32(b, 16);
            for (var i = 0; i < count; i++)
            {
                // Entries are 16 bytes each, starting right after the 20-byte header.
                var entry = 20 + i * 16;
                var keyOff = BitConverter.ToUInt16(b, entry);
                var type = BitConverter.ToUInt16(b, entry + 2);
                var size = BitConverter.ToInt32(b, entry + 4);
                var dataOff = BitConverter.ToInt32(b, entry + 12);
                var kstart = keys + keyOff;
                // A key without a terminating zero makes IndexOf return -1. The read below then
                // throws, and parsing stops with the entries read so far.
                var kend = Array.IndexOf(b, (byte)0, kstart);
                var key = Encoding.ASCII.GetString(b, kstart, kend - kstart);
                var vstart = data + dataOff;
                // Type 0x0404 entries are read as an unsigned 32-bit number and written as decimal
                // text. Others are 'size' bytes of UTF-8 with trailing NULs cut. A later duplicate
                // key overwrites an earlier one.
                result[key] = type == 0x0404
                    ? BitConverter.ToUInt32(b, vstart).ToString()
                    : Encoding.UTF8.GetString(b, vstart, size).TrimEnd('\0');
            }
        }
        catch { /* keep what parsed, default for the rest */ }
        // A missing file or a read past the end still returns whatever was parsed, possibly
        // nothing.
        return result;
    }
}
