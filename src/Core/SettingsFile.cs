using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace BloodborneLauncher.Core;

/// <summary>
/// Reads and writes the game's own config files without losing what was there before.
///
/// Reading gets a few quick retries while the file is being swapped by another program, and reports whether it
/// succeeded at all. A failed or unparseable read is a refusal to write rather than a signal to start fresh, so
/// the file stays as it was and the player is warned once.
/// </summary>
public static class SettingsFile
{
    static readonly object Gate = new();
    /// <summary>
    /// Holds the paths already warned about, compared case-insensitively like Windows paths.
    /// </summary>
    static readonly HashSet<string> Told = new(StringComparer.OrdinalIgnoreCase);
    public static event Action<string>? Warned;

    /// <returns>The text, or null if it simply wasn't there; <paramref name="failed"/> says which in that case.</returns>
    public static string? ReadText(string path, out bool failed)
    {
        failed = false;
        // There are three attempts, 40 ms apart. A missing file returns null with failed left
        // false.
        for (int attempt = 0; ; attempt++)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 2) { failed = true; return null; }
                Thread.Sleep(40);
            }
        }
    }

    public static bool IsJsonObject(string text)
    {
        // Any parse error counts as false, and so do valid JSON arrays or values.
        try { return JsonNode.Parse(text) is JsonObject; }
        catch { return false; }
    }

    /// <summary>True if <paramref name="path"/> is safe to replace: read fine and either empty or readable as what it was to be.</summary>
    public static bool CanReplace(string path, bool json)
    {
        string? text = ReadText(path, out bool failed);
        if (failed) return false;
        // An empty or whitespace-only file counts as replaceable.
        if (text is null || text.Trim().Length == 0) return true;
        return !json || IsJsonObject(text);
    }

    /// <returns>True if the file was written; false if the existing one was unreadable and was left as it was.</returns>
    public static bool Write(string path, string text, bool json)
    {
        lock (Gate)
        {
            string? old = ReadText(path, out bool failed);
            // Because && binds tighter than ||, this refuses on any read failure, but only refuses
            // on bad content when json is set and the old file is non-empty.
            if (failed || (old is not null && old.Trim().Length > 0) && json && !IsJsonObject(old))
            {
                Warn(path, failed ? "could not be read" : "is not valid and was kept as it is");
                return false;
            }
            // A write that gets this far clears the warning for its path.
            Told.Remove(path);   // warn again if it breaks later
            // Stage next to the real file, then move it in: the file is either the old one or the new one,
            // never missing or half written.
            string temp = path + ".tmp";
            try
            {
                // GetFullPath gives a bare file name a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(temp, text, new UTF8Encoding(false));
                // An empty old file is not copied, so it cannot replace a good .bak.
                if (old is not null && old.Trim().Length > 0) try
                {
                    // Keep one known-good copy at a stable sibling path.
                    File.Copy(path, path + ".bak", true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                File.Move(temp, path, true);
                return true;
            }
            catch { try { File.Delete(temp); } catch { } throw; }
        }
    }

    /// <summary>Once per file and run, so a write that fails every time tells the player once.</summary>
    public static void Warn(string path, string why)
    {
        string name = Path.GetFileName(path);
        // Only the check is locked, so handlers run outside the lock.
        lock (Gate) { if (!Told.Add(path)) return; }
        Warned?.Invoke($"{name} {why}: your changes to it are not saved (the file was not overwritten; the last good copy, if any, is {name}.bak).");
    }
}
