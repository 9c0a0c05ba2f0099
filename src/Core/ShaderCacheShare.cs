using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace BloodborneLauncher.Core;

/// <summary>
/// Shares the engine's shader cache between players, so one who has not played yet does
/// not have to compile every shader the game asks for.
///
/// There are two flows. A catalog is written by the engine's shader lab and seeded into
/// the receiver's own cache by that lab. A whole cache is swapped in as it is, but only
/// when it was made by the same engine on the same kind of graphics card.
/// </summary>
public static class ShaderCacheShare
{
    // The game the catalog is for.
    const string Game = "CUSA03173";

    /// <summary>The port's cache folder.</summary>
    public static string CacheDir => Path.Combine(Paths.PortDir, "user", "cache");

    /// <summary>
    /// What the engine identity consists of: the recorded engine.txt, or else the card the
    /// engine was built on, or nothing when neither is known.
    /// </summary>
    static string Identity()
    {
        string recorded = Path.Combine(CacheDir, "engine.txt");
        if (File.Exists(recorded))
        {
            return File.ReadAllText(recorded).Trim();
        }
        // Built but never launched: the card it was built on is the best it can say, and is labelled as that.
        string id = Path.Combine(Paths.PortDir, "engine", "out", "gpu-cache.id");
        return File.Exists(id) ? "gpu " + File.ReadAllText(id).Trim() : "";
    }

    /// <summary>
    /// Which of the engine's own cache files are shared: the keys, the metas, the compiled
    /// shaders and the binaries, which include the profile stamp.
    /// </summary>
    static bool Shared(string name)
    {
        string extension = Path.GetExtension(name);
        return extension is ".key" or ".meta" or ".spv" or ".bin";
    }

    /// <summary>How many pipelines a cache folder holds, which is what is worth sharing.</summary>
    public static int Pipelines(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return 0;
        }
        // Only top-level .key files are counted, one for each pipeline. A missing folder counts as
        // zero.
        return Directory.EnumerateFiles(folder, "*.key").Count();
    }

    // ----- the engine's side -----
    //
    // The catalog format belongs to the engine; the launcher runs its shader lab to write
    // and to seed catalogs, and reports what the lab answered.

    static string Lab => Path.Combine(Paths.EngineDir, "out", "bb-shader-lab.exe");

    /// <summary>
    /// Runs the engine's shader lab and collects what it reported. Its stdout is what it
    /// says about the file; its exit code is which answer it gave, and 5 means the catalog
    /// was made on another kind of graphics card.
    /// </summary>
    static (int Code, string Output) RunLab(params string[] args)
    {
        if (!File.Exists(Lab))
        {
            throw new InvalidOperationException("the engine's shader lab is missing (engine\\out\\bb-shader-lab.exe)");
        }
        var start = new ProcessStartInfo(Lab) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args)
        {
            start.ArgumentList.Add(a);
        }
        using Process p = Process.Start(start) ?? throw new InvalidOperationException("the shader lab did not start");
        // Stderr too: when the lab refuses a file it says why there.
        Task<string> err = p.StandardError.ReadToEndAsync();
        // Stderr is drained on a task while stdout is read to the end here, so neither pipe can
        // fill up and block the lab while the other is waited on.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }

    /// <summary>The value after the last occurrence of a prefix on its own line.</summary>
    static string Line(string output, string prefix)
    {
        int i = output.LastIndexOf(prefix, StringComparison.Ordinal);
        if (i < 0)
        {
            return "";
        }
        int end = output.IndexOf('\n', i);
        // For output "Shader catalog: 12 pipelines\n" and prefix "Shader catalog:", this returns
        // "12 pipelines". A later report overrides an earlier one, and no match gives "".
        return output[(i + prefix.Length)..(end < 0 ? output.Length : end)].Trim();
    }

    /// <summary>
    /// Writes your catalog as one importable file, made by the engine's shader lab.
    /// Returns how many pipelines it holds.
    /// </summary>
    public static int Export(string zip)
    {
        string folder = Path.Combine(CacheDir, Game);
        if (Pipelines(folder) == 0)
        {
            throw new InvalidOperationException("there is no shader cache yet: play for a while first");
        }
        // A fresh folder name for each call keeps runs apart; it is removed in the finally block.
        string staging = Path.Combine(Path.GetTempPath(), "lantern-catalog-" + Guid.NewGuid().ToString("N"));
        try
        {
            string produced = Path.Combine(staging, Game);
            (int code, string output) = RunLab("--export-catalog", folder, produced);
            int catalog = Pipelines(produced);
            if (code != 0 || catalog == 0)
            {
                throw new InvalidOperationException("the shader lab could not write it: " + Line(output, "Shader catalog:"));
            }
            // CreateFromDirectory throws when the destination already exists, so an earlier export
            // is removed first.
            if (File.Exists(zip))
            {
                File.Delete(zip);
            }
            // Without the base directory, entries are named "CUSA03173/...", which is the layout
            // IsCatalog and Merge look for.
            System.IO.Compression.ZipFile.CreateFromDirectory(staging, zip, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false);
            return catalog;
        }
        finally
        {
            // A failed cleanup is ignored so that it cannot replace the count or the lab's error.
            try { Directory.Delete(staging, recursive: true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Whether a file is a shader catalog rather than a cache to swap in. A whole cache
    /// carries engine.txt; a catalog does not, and carries the game's files.txt instead.
    /// </summary>
    public static bool IsCatalog(string zip)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        return archive.GetEntry("engine.txt") == null
            && archive.Entries.Any(e => e.FullName.Replace('\\', '/') == Game + "/files.txt");
    }

    /// <summary>
    /// Seeds your cache from a shared catalog by running the engine's shader lab over it
    /// against your game folder. Returns how many pipelines your cache gained.
    /// </summary>
    public static int Merge(string zip, string gameDir)
    {
        string folder = Path.Combine(CacheDir, Game);
        if (!File.Exists(Path.Combine(folder, "profile.bin")))
        {
            throw new InvalidOperationException("start the game once first, so the engine knows your graphics card");
        }
        string eboot = Path.Combine(Paths.EngineDir, "out", "eboot.elf");
        if (!File.Exists(eboot) || !Directory.Exists(Path.Combine(gameDir, "dvdroot_ps4", "shader")))
        {
            throw new InvalidOperationException("the game folder is not set up yet: start the game once first");
        }
        string staging = Path.Combine(Path.GetTempPath(), "lantern-catalog-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                // Only the game's entries, and none that would land outside the staging folder.
                string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                foreach (var entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // An empty Name marks a directory entry, which has nothing to extract.
                    if (name.StartsWith(Game + "/", StringComparison.Ordinal) && entry.Name.Length != 0)
                    {
                        string target = Path.GetFullPath(Path.Combine(staging, name));
                        // The root ends with a separator, so a sibling folder whose name merely
                        // starts with the staging name does not pass this check.
                        if (target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                            entry.ExtractToFile(target, overwrite: true);
                        }
                    }
                }
            }
            int before = Pipelines(folder);
            (int code, string output) = RunLab("--seed-cache", Path.Combine(staging, Game), folder, gameDir, eboot);
            // Code 5 is checked before the general failure so that the graphics-card mismatch gets
            // its own message.
            if (code == 5)
            {
                throw new InvalidOperationException("it was made on another kind of graphics card, which compiles shaders differently");
            }
            if (code != 0)
            {
                throw new InvalidOperationException("the shader lab could not use it: " + Line(output, "Shader catalog:"));
            }
            // Clamped at zero so that a lab run that leaves fewer keys reports no gain rather than
            // a negative one.
            return Math.Max(0, Pipelines(folder) - before);
        }
        finally
        {
            try { Directory.Delete(staging, recursive: true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Swaps in a whole shared cache. It is taken only when it was made by the same engine
    /// and, where you already have a cache, on the same kind of graphics card and driver.
    /// Returns how many pipelines it holds.
    /// </summary>
    public static int Import(string zip)
    {
        // The archive stays open until the end because the entries are only extracted after the
        // checks.
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        string shared;
        using (var reader = new StreamReader((archive.GetEntry("engine.txt")
            ?? throw new InvalidOperationException("this is not a shared shader cache")).Open()))
        {
            shared = reader.ReadToEnd().Trim();
        }
        string ours = Identity();
        // An empty identity is refused even when both sides are empty, so two unknown engines
        // never count as a match. A never-launched build's "gpu ..." identity only matches a cache
        // recorded the same way.
        if (shared.Length == 0 || shared != ours)
        {
            throw new InvalidOperationException("it was made by another engine version's shader compiler; both players need the same version");
        }

        var entries = archive.Entries
            .Where(e => e.FullName.StartsWith(Game + "/", StringComparison.Ordinal) && e.Name.Length > 0 && Shared(e.Name))
            .ToList();
        int pipelines = entries.Count(e => e.Name.EndsWith(".key", StringComparison.Ordinal));
        var profile = entries.FirstOrDefault(e => e.Name == "profile.bin");
        // profile.bin is required because later imports compare against it and Merge refuses to
        // run without it.
        if (pipelines == 0 || profile == null)
        {
            throw new InvalidOperationException("the file has no shaders in it");
        }

        string game = Path.Combine(CacheDir, Game);
        string installed = Path.Combine(game, "profile.bin");
        // With no profile installed there is nothing to compare against, so a first cache is
        // accepted from any card.
        if (File.Exists(installed))
        {
            // An existing cache is replaced only when the shared profile stamp matches yours.
            using (Stream theirs = profile.Open())
            using (var copy = new MemoryStream())
            {
                theirs.CopyTo(copy);
                // The stamps must match byte for byte.
                if (!copy.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(installed)))
                {
                    throw new InvalidOperationException("it was made on another kind of graphics card or driver, which compiles shaders differently");
                }
            }
        }

        // The previous cache is kept rather than deleted, one backup at a time.
        string kept = Path.Combine(CacheDir, Game + ".bak");
        // Any older backup is deleted first, so only the cache replaced by this import is kept.
        if (Directory.Exists(kept))
        {
            Directory.Delete(kept, true);
        }
        if (Directory.Exists(game))
        {
            // The old cache is moved before the new folder is created, so no old files mix with
            // the imported ones.
            Directory.Move(game, kept);
        }

        Directory.CreateDirectory(game);
        foreach (var entry in entries)
        {
            // Only the entry's file name is used, so files from subfolders under the game folder
            // all land flat in it.
            entry.ExtractToFile(Path.Combine(game, entry.Name), overwrite: true);
        }
        // Recording the identity here lets Identity read engine.txt from now on. It equals the
        // shared identity, since they matched above.
        File.WriteAllText(Path.Combine(CacheDir, "engine.txt"), ours + "\n");

        return pipelines;
    }
}
