using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BloodborneLauncher.Build;

/// <summary>
/// Identifies a launcher build by its sources. It names the projects, the shared folder and where the built app lives.
/// <see cref="Compute"/> hashes a content snapshot of the sources. The stamp written beside the built app records
/// those hashes and the source root the build was made from.
/// </summary>
public static class SourceStamp
{
    public const string LauncherProject = "BloodborneLauncher";
    public const string BuilderProject = "LauncherBuilder";
    public const string SharedFolder = "Shared";
    public const string AppFolder = "LauncherApp";
    public const string StampName = "build-stamp.json";
    public const string LauncherExe = "Bloodborne Launcher.exe";
    public const string BuilderExe = "Build Launcher.exe";

    /// <summary>
    /// Folders skipped when the sources are hashed: build output and editor state.
    /// </summary>
    static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", ".vs", ".idea",
    };

    /// <summary>
    /// Files skipped by extension: editor window memory, lock files and the like.
    /// </summary>
    static readonly HashSet<string> SkippedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".user", ".suo", ".swp", ".tmp",
    };

    /// <summary>
    /// The first <b>launcher/windows</b> folder that holds the launcher project. The search starts in the starting
    /// folder and goes up through each folder above it. Null where there is none.
    /// </summary>
    public static string? FindSourceRoot(string start)
    {
        // Stops after the drive root, whose Parent is null.
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "launcher", "windows");
            if (File.Exists(Path.Combine(candidate, LauncherProject, "BloodborneLauncher.csproj")))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Two folders up from the source root, so "C:\repo\launcher\windows" gives "C:\repo". It
    /// throws when fewer than two folders sit above the root.
    /// </summary>
    public static string RepoOf(string sourceRoot) => Directory.GetParent(Directory.GetParent(sourceRoot)!.FullName)!.FullName;

    /// <summary>
    /// Where the built launcher lives. This is the folder written down in <b>install.txt</b> next to the sources, with
    /// environment variables expanded. Without it, <b>LauncherApp</b> under the repository.
    /// </summary>
    public static string AppDirOf(string sourceRoot)
    {
        var file = Path.Combine(sourceRoot, "install.txt");
        if (File.Exists(file))
        {
            // Trimmed so a trailing newline isn't taken into the path. A blank file falls back to
            // the repository folder.
            var chosen = File.ReadAllText(file).Trim();
            if (chosen.Length > 0)
            {
                return Environment.ExpandEnvironmentVariables(chosen);
            }
        }

        return Path.Combine(RepoOf(sourceRoot), AppFolder);
    }

    /// <summary>
    /// Where the sources to build from live. This is the source root at or above the starting folder. Otherwise it is
    /// the source recorded in a stamp there, as long as that still holds the launcher project. Null where neither holds it.
    /// </summary>
    public static string? LocateSources(string start)
    {
        var root = FindSourceRoot(start);
        if (root != null)
        {
            return root;
        }
        // Here the starting folder is read as an app folder. Read gives an empty Source when there
        // is no stamp, so the length check covers that.
        var recorded = Read(start).Source;
        return recorded.Length > 0 && File.Exists(Path.Combine(recorded, LauncherProject, "BloodborneLauncher.csproj")) ? recorded : null;
    }

    /// <summary>
    /// 64 hex characters identifying everything that could change the build output: the named project's files and the
    /// shared folder, by path and bytes.
    /// </summary>
    public static string Compute(string sourceRoot, string project)
    {
        using var hash = SHA256.Create();
        // Project first, then the shared folder, always in that order. A missing folder adds
        // nothing, so an absent project hashes like an empty one.
        foreach (var name in new[] { project, SharedFolder })
        {
            var root = Path.Combine(sourceRoot, name);
            if (!Directory.Exists(root))
            {
                continue;
            }

            // An ordinal sort keeps the hash independent of enumeration order and culture.
            foreach (var file in Files(root).OrderBy(file => file, StringComparer.Ordinal))
            {
                // Prefixed with the folder name and using forward slashes, so the same file in the
                // project and in the shared folder hashes differently on any machine.
                var rel = name + "/" + Path.GetRelativePath(root, file).Replace('\\', '/');
                // Name first, then bytes, so the same bytes under a different name can't look unchanged.
                var nameBytes = Encoding.UTF8.GetBytes(rel + "\n");
                hash.TransformBlock(nameBytes, 0, nameBytes.Length, null, 0);
                var bytes = Normalise(File.ReadAllBytes(file));
                hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
            }
        }

        // Finishing with an empty block completes the digest. Hash stays null until this runs.
        hash.TransformFinalBlock([], 0, 0);
        // 32 bytes give 64 lowercase hex characters.
        return Convert.ToHexString(hash.Hash!).ToLowerInvariant();
    }

    static IEnumerable<string> Files(string root)
    {
        foreach (var file in Directory.EnumerateFiles(root))
        {
            // Only the last extension counts, so "App.csproj.user" is skipped.
            if (!SkippedExtensions.Contains(Path.GetExtension(file)))
            {
                yield return file;
            }
        }

        // A folder's own files come before its subfolders. Skipped names match at any depth, in
        // any case.
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            if (!SkippedFolders.Contains(Path.GetFileName(dir)))
            {
                foreach (var file in Files(dir))
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// Bytes with each CRLF turned into LF, so a working tree with core.autocrlf=true hashes like the same checkout with
    /// core.autocrlf=false. A CR that isn't half of a CRLF stays: deleting it would make two different files hash alike.
    /// </summary>
    static byte[] Normalise(byte[] bytes)
    {
        var result = new List<byte>(bytes.Length);
        for (int i = 0; i < bytes.Length; i++)
        {
            // "a\r\nb" becomes "a\nb", while "a\rb" and a trailing lone "\r" stay as they are.
            if (bytes[i] == '\r' && i + 1 < bytes.Length && bytes[i + 1] == '\n')
            {
                continue;
            }

            result.Add(bytes[i]);
        }

        return result.ToArray();
    }

    public sealed class Stamp
    {
        public string Launcher { get; set; } = "";
        public string Builder { get; set; } = "";

        /// <summary>
        /// The source root the build was made from, so a built copy that's run on its own can find the sources again.
        /// </summary>
        public string Source { get; set; } = "";

        public DateTime Built { get; set; }
    }

    public static Stamp Read(string appDir)
    {
        try
        {
            var path = Path.Combine(appDir, StampName);
            // A missing file, unreadable JSON or a JSON null all give an empty stamp. Read never
            // throws.
            return File.Exists(path) ? JsonSerializer.Deserialize<Stamp>(File.ReadAllText(path)) ?? new Stamp() : new Stamp();
        }
        catch
        {
            return new Stamp();
        }
    }

    /// <summary>
    /// Overwrites any earlier stamp. The app folder has to exist already.
    /// </summary>
    public static void Write(string appDir, Stamp stamp) =>
        File.WriteAllText(Path.Combine(appDir, StampName), JsonSerializer.Serialize(stamp, new JsonSerializerOptions { WriteIndented = true }));
}
