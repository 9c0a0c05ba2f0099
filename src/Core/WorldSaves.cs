using System.IO;
using System.Text.Json;

namespace BloodborneLauncher.Core;

/// <summary>
/// Each randomized world keeps its saves in a folder of its own under the player profile,
/// worlds/[code] [check], and may carry a name that lives only on this PC. The names sit in one small
/// file per profile; a world with saves but no name here was joined through a host rather than made on
/// the randomizer page. Worlds played before this layout kept their saves in the legacy folder
/// (<see cref="Randomizer.SaveFolder"/>); those are copied over, and the old folder stays as a backup.
/// </summary>
public static class WorldSaves
{
    /// <summary>A world's saves folder, the name it goes by, and whether it is only known from joining it.</summary>
    public sealed record Entry(string Name, string Folder, bool Joined);

    /// <summary>One legacy folder's copy: where from, where to (null when it failed) and why it failed.</summary>
    public sealed record Moved(string From, string? To, string? Error);

    /// <summary>A named world as the names file holds it, its folder relative to the profile so a renamed
    /// profile keeps it.</summary>
    private sealed record Named(string Code, string Hash, string Name, string Folder);

    private static string NamesFile(string profile) => Path.Combine(profile, "worlds", "names.json");

    private static string OwnFolder(string profile, Randomizer.World world) =>
        Path.Combine(profile, "worlds", $"{world.Code} {world.Hash}");

    /// <summary>A damaged names file counts as no names.</summary>
    private static List<Named> Names(string profile)
    {
        var file = NamesFile(profile);
        if (!File.Exists(file)) return [];
        try { return JsonSerializer.Deserialize<List<Named>>(File.ReadAllText(file)) ?? []; }
        catch (JsonException) { return []; }
    }

    private static void Write(string profile, List<Named> names)
    {
        var file = NamesFile(profile);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Written beside and moved over, so the reads every two seconds never see half a file.
        File.WriteAllText(file + ".new", JsonSerializer.Serialize(names));
        File.Move(file + ".new", file, overwrite: true);
    }

    private static bool Is(Named n, string code, string hash) => n.Code == code && n.Hash == hash;

    /// <summary>The world of this code and check named in the profile, or null.</summary>
    public static Entry? Find(string profile, string code, string hash) =>
        Names(profile).Where(n => Is(n, code, hash))
            .Select(n => new Entry(n.Name, Path.Combine(profile, n.Folder), false)).FirstOrDefault();

    /// <summary>
    /// The folder the game reads the world's saves from: the named one, else the legacy one while its saves
    /// have not been copied, else the world's own. It only reads, as it is asked every two seconds.
    /// </summary>
    public static string Folder(string profile, Randomizer.World world, string modsDir) =>
        Find(profile, world.Code, world.Hash)?.Folder
        ?? (Directory.Exists(LegacyFolder(profile, world)) ? LegacyFolder(profile, world) : OwnFolder(profile, world));

    /// <summary>Where the world's saves were kept before each world had a folder of its own.</summary>
    public static string LegacyFolder(string profile, Randomizer.World world) => Randomizer.SaveFolder(profile, world);

    /// <summary>The world a legacy folder is named after, "[code] [check]".</summary>
    private static Randomizer.World? WorldOf(string folder) =>
        Path.GetFileName(folder).Split(' ') is [{ Length: > 0 } code, { Length: 8 } hash]
            ? new Randomizer.World(Randomizer.FolderName(code, hash), code, hash)
            : null;

    /// <summary>The profile's legacy world folders whose saves are not in a folder of their own yet.</summary>
    public static List<string> LegacyFolders(string profile)
    {
        // The folder Randomizer.SaveFolder puts them in.
        var root = Path.Combine(profile, "randomizer");
        if (!Directory.Exists(root)) return [];
        return Directory.GetDirectories(root).Where(d => WorldOf(d) is { } world && !Copied(profile, world)).ToList();
    }

    /// <summary>True once the world's name points at a folder other than the legacy one.</summary>
    private static bool Copied(string profile, Randomizer.World world) =>
        Find(profile, world.Code, world.Hash) is { } named && !OnLegacy(profile, world, named.Folder);

    private static bool OnLegacy(string profile, Randomizer.World world, string folder) =>
        string.Equals(folder, LegacyFolder(profile, world), StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies every legacy world folder of these profiles, all of them before it returns.</summary>
    public static List<Moved> MigrateAll(IEnumerable<string> profiles)
    {
        var moved = new List<Moved>();
        foreach (var profile in profiles)
            foreach (var folder in LegacyFolders(profile))
                moved.Add(MigrateWorld(profile, WorldOf(folder)!));
        return moved;
    }

    /// <summary>
    /// Copies the world's legacy saves into its own folder and names it there, keeping any name it has.
    /// The legacy folder stays as it is, as a backup; a failure is reported, and the game keeps using it.
    /// </summary>
    public static Moved MigrateWorld(string profile, Randomizer.World world)
    {
        string from = LegacyFolder(profile, world), to = OwnFolder(profile, world);
        try
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwritten, so a copy cut short is simply done again.
                File.Copy(file, target, overwrite: true);
            }
            Name(profile, world, Find(profile, world.Code, world.Hash)?.Name ?? DefaultName(profile), to);
            return new Moved(from, to, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new Moved(from, null, e.Message); }
    }

    /// <summary>
    /// The profile's worlds that have saves: the named ones, and with <paramref name="withJoined"/> also those
    /// only joined (saves but no name here), which go by their code.
    /// </summary>
    public static List<Entry> List(string profile, bool withJoined)
    {
        var names = Names(profile);
        var list = names.Select(n => new Entry(n.Name, Path.Combine(profile, n.Folder), false)).Where(e => Directory.Exists(e.Folder)).ToList();
        var root = Path.GetDirectoryName(NamesFile(profile))!;
        if (withJoined && Directory.Exists(root))
            foreach (var folder in Directory.GetDirectories(root))
                if (WorldOf(folder) is { } world && !names.Any(n => Is(n, world.Code, world.Hash)))
                    list.Add(new Entry(world.Code, folder, true));
        return list;
    }

    /// <summary>"World 1", "World 2"…: the first one no world of the profile is called yet.</summary>
    public static string DefaultName(string profile)
    {
        var taken = Names(profile).Select(n => n.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (int n = 1; ; n++)
            if (Localization.F($"World {n}") is var name && !taken.Contains(name)) return name;
    }

    /// <summary>The name trimmed, or null and why it can't be one.</summary>
    public static string? ValidName(string text, out string? problem)
    {
        var name = text.Trim();
        problem = name.Length == 0 ? Localization.T("Enter a name.")
            : name.Length > 32 ? Localization.T("Use 32 characters or fewer.")
            : null;
        return problem is null ? name : null;
    }

    /// <summary>
    /// Names the world in this profile. When <paramref name="folderApplicable"/> (no game has the saves open),
    /// a world still on its legacy folder has its saves copied into its own first; otherwise the name goes on
    /// the folder in use, so a running game keeps its saves where they are.
    /// </summary>
    public static void SetName(string profile, Randomizer.World world, string name, string modsDir, bool folderApplicable)
    {
        string folder = Folder(profile, world, modsDir);
        if (folderApplicable && OnLegacy(profile, world, folder))
        {
            var moved = MigrateWorld(profile, world);
            folder = moved.To ?? throw new IOException(moved.Error);
        }
        Name(profile, world, name, folder);
    }

    private static void Name(string profile, Randomizer.World world, string name, string folder)
    {
        var names = Names(profile);
        var named = new Named(world.Code, world.Hash, name, Path.GetRelativePath(profile, folder));
        int at = names.FindIndex(n => Is(n, world.Code, world.Hash));
        if (at < 0) names.Add(named); else names[at] = named;
        Write(profile, names);
    }

    /// <summary>Deletes the world's saves in this profile for good: its folders, the legacy one too, and its name.</summary>
    public static void Delete(string profile, Randomizer.World world)
    {
        foreach (var folder in new[] { Find(profile, world.Code, world.Hash)?.Folder, OwnFolder(profile, world), LegacyFolder(profile, world) })
            if (folder is not null && Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        var names = Names(profile);
        if (names.RemoveAll(n => Is(n, world.Code, world.Hash)) > 0) Write(profile, names);
    }
}
