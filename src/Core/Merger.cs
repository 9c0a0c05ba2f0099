using System.Diagnostics;
using System.IO;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>Drives the bundled merger.py with the bundled Python, which combines mods into one
/// runnable set. Mod names are capped at 60 characters.</summary>
public static class Merger
{
    public const int MaxName = 60;

    public static string Script => Path.Combine(Paths.PortDir, "merger", "source", "merger.py");
    public static bool Supported => File.Exists(Script) && File.Exists(Paths.SeamlessPython);
    public static string LogFile => Path.Combine(Path.GetDirectoryName(GameRunner.SessionLog)!, "merge.log");

    /// <summary>Whether this folder name can be a mod; error says why not (empty for a blank name):
    /// characters Windows does not keep, names it reserves for devices, the suffix of an unfinished
    /// merge, a randomizer world's name, the 60-character cap, and a name already taken in this library.</summary>
    public static bool ValidName(string name, string modsDir, out string error)
    {
        error = "";
        var trimmed = name.Trim();
        // A blank name is invalid but gets no message.
        if (trimmed.Length == 0) return false;
        if (trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            trimmed.EndsWith('.') || trimmed.StartsWith('.') ||
            trimmed.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || Randomizer.IsWorld(trimmed) || IsReserved(trimmed))
        { error = Localization.T("That cannot be a folder name."); return false; }
        // The 60-character cap counts the trimmed name.
        if (trimmed.Length > MaxName) { error = Localization.T("That name is too long."); return false; }
        if (Directory.Exists(Path.Combine(modsDir, trimmed)) || File.Exists(Path.Combine(modsDir, trimmed)))
        { error = Localization.T("A mod with that name already exists."); return false; }
        return true;
    }

    static bool IsReserved(string name)
    {
        // Only the part before the first dot counts, so "con.txt" and "COM1.x" are reserved.
        var stem = name.Split('.')[0].TrimEnd().ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL"
            || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3]));
    }

    public static List<string> Arguments(string gameDir, string output, string log, IEnumerable<string> modDirs)
    {
        var args = new List<string> { "merge", "--game", gameDir, "--out", output, "--log", log };
        foreach (var mod in modDirs) { args.Add("--mod"); args.Add(mod); }
        return args;
    }

    /// <summary>Runs the merger; null when it finished, otherwise what to tell the player. Each
    /// output line goes to the given reader.</summary>
    public static async Task<string?> Merge(LauncherSettings s, string name, IReadOnlyList<string> mods,
        Action<string>? line = null, CancellationToken cancel = default)
    {
        var root = GameEnvironment.ModsDir(s);
        try
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            var info = new ProcessStartInfo(Paths.SeamlessPython)
            {
                WorkingDirectory = Path.GetDirectoryName(Script)!,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            // -I isolates Python from the user's environment and site packages, -B writes no .pyc
            // files, and -X utf8 forces UTF-8 mode.
            foreach (var word in new[] { "-I", "-B", "-X", "utf8", Script }
                .Concat(Arguments(GameEnvironment.GameDir(s), Path.Combine(root, name.Trim()), LogFile,
                    mods.Select(m => Path.Combine(root, m)))))
                info.ArgumentList.Add(word);

            // A merge the player gave up on must actually stop, not finish in the background.
            cancel.ThrowIfCancellationRequested();
            using var process = Process.Start(info)!;
            using var stop = cancel.Register(() =>
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            });
            // stderr is drained at the same time, so a full stderr pipe cannot stall the merger
            // while stdout is read.
            var errors = process.StandardError.ReadToEndAsync();
            while (await process.StandardOutput.ReadLineAsync() is { } progress) line?.Invoke(progress);
            await process.WaitForExitAsync();
            // A cancel that lands during the wait reports the merge as stopped, not as a failure.
            cancel.ThrowIfCancellationRequested();
            if (process.ExitCode == 0) return null;
            // stderr is read to the end alongside stdout, so the failure reason is not lost
            return (await errors).Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0)
                ?? Localization.T("The merge failed.");
        }
        catch (OperationCanceledException)
        {
            // Only the name.tmp folder is removed; a finished mod of that name is left alone.
            RemoveUnfinished(root, name.Trim());
            return Localization.T("The merge was stopped.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        { return ex.Message; }   // Python missing, an unreadable folder, a locked output
    }

    /// <summary>A stopped merge leaves a half-built folder behind; it is removed here.</summary>
    static void RemoveUnfinished(string root, string name)
    {
        try { Directory.Delete(Path.Combine(root, name + ".tmp"), recursive: true); }
        catch (IOException) { }   // a program holds the folder: it stays
        catch (UnauthorizedAccessException) { }
    }
}
