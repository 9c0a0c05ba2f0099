using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BloodborneLauncher.Core;

public static partial class PartyHashes
{
    /// <summary>
    /// What the two folders have to agree on: the names and bytes in party-mods, the bytes in party-patches.
    /// </summary>
    public readonly record struct Hashes(string Mods, string Patches);

    /// <summary>
    /// Guards _current, _fingerprint and _running, so a reader never sees hashes from one answer
    /// paired with the fingerprint of another.
    /// </summary>
    private static readonly object Gate = new();
    private static Hashes _current;
    private static string? _fingerprint;     // what the last answer was about
    private static Task? _running;
    private static Process? _process;

    public static Hashes Current
    {
        get { lock (Gate) return _current; }
    }

    /// <summary>The already-shortened hash `net_doctor` prints, back out of its text.</summary>
    public static string? HashOf(string? text)
    {
        // The first "hash " line with a usable value wins. Trim also strips the '\r' of Windows
        // line endings.
        foreach (var line in (text ?? "").Split('\n'))
        {
            var l = line.Trim();
            if (l.StartsWith("hash ", StringComparison.Ordinal))
                if (Short(l[5..]) is { } h) return h;
        }
        return null;
    }

    /// <summary>An answer the game did not give back is not an answer.</summary>
    public static Hashes? ParseAnswer(string? line)
    {
        // Only the exact shape "party-hashes mods <hex> patches <hex>" counts. Any other token
        // count or wording is treated as no answer.
        var f = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5 || f[0] != "party-hashes" || f[1] != "mods" || f[3] != "patches") return null;
        return new Hashes(Short(f[2]), Short(f[4]));   // a missing folder says `none` and here says null
    }

    /// <summary>
    /// Accepts 8 to 64 hex digits and keeps the first 8 in lower case. "ABCDEF0123" gives
    /// "abcdef01". "none", short or non-hex text gives null.
    /// </summary>
    private static string? Short(string hex)
    {
        hex = hex.Trim();
        return hex.Length is >= 8 and <= 64 && hex.All(Uri.IsHexDigit)
            ? hex[..8].ToLowerInvariant()
            : null;
    }

    /// <summary>
    /// Everything the game will be switched on by, or configured from.
    /// </summary>
    public static string Fingerprint(IReadOnlyDictionary<string, string> environment,
        IEnumerable<string> folders, IEnumerable<string> files)
    {
        var text = new StringBuilder();

        // Keys are sorted ordinally so the dictionary's own order never changes the hash.
        foreach (var (k, v) in environment.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            text.Append(k).Append('=').Append(v).Append('\n');

        foreach (var folder in folders.Where(Directory.Exists))
        {
            try
            {
                // Ordinal order keeps the text, and so the hash, identical across runs for the
                // same files.
                foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    Stamp(text, f);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder still changes the text, so it can't pass for an empty or
                // missing one.
                text.Append('?').Append(folder).Append('\n');
            }
        }

        // Files are taken in the caller's order, not sorted. Reordering the list changes the hash.
        foreach (var f in files) Stamp(text, f);

        // Only paths, sizes and write times go in, never file contents. The result is 64 uppercase
        // hex digits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>Path, size, write time.</summary>
    private static void Stamp(StringBuilder text, string file)
    {
        try
        {
            var f = new FileInfo(file);
            // A missing file stamps size -1 and time 0, so removing a file changes the
            // fingerprint.
            text.Append(file).Append('|').Append(f.Exists ? f.Length : -1).Append('|')
                .Append(f.Exists ? f.LastWriteTimeUtc.Ticks : 0).Append('\n');
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            text.Append(file).Append("|?\n");
        }
    }

    /// <summary>Ask again if, and only if, something the Start menu acts on has changed since the last answer.</summary>
    public static void Refresh(LauncherSettings s, bool gameRunning)
    {
        // While the game runs, its own files are the answer. The null fingerprint makes the first
        // refresh after it exits ask again.
        if (gameRunning)
        {
            Set(new Hashes(HashOf(Read(Path.Combine(Paths.BinariesDir, "party_mods.txt"))),
                           HashOf(Read(Path.Combine(Paths.BinariesDir, "party_patch_hash.txt")))), null);
            return;
        }

        if (!File.Exists(Paths.Start)) return;         // no engine, no party folder to hash, and nothing to ask of
        string fingerprint;
        try
        {
            // Any change to the environment, the mods or patches folders, the profile,
            // patches.json or the ini gives a new fingerprint.
            fingerprint = Fingerprint(GameEnvironment.Build(s, false),
                [GameEnvironment.ModsDir(s), GameEnvironment.PatchesDir(s)],
                [Mods.ProfilePath, Path.Combine(Paths.DataDir, "patches.json"), Paths.IniPath]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return; }

        // Any failure above leaves the last hashes as they are. The next refresh simply tries
        // again.
        lock (Gate)
        {
            if (_running is not null || fingerprint == _fingerprint) return;   // one at a time, and not the same question again

            // Assigned inside the lock, so two refreshes at once can't both start an Ask.
            _running = Task.Run(() => Ask(s, fingerprint));
        }
    }

    private static void Set(Hashes value, string? fingerprint)
    {
        lock (Gate) { _current = value; _fingerprint = fingerprint; }
    }

    private static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
