using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// Several players can keep saves on the same PC without ever sharing a single save slot. The original is one name because
/// that is what the game expects; everything that wants a second player adds another, and the save folder follows.
/// </summary>
public static class PlayerProfiles
{
    public const string Main = "Main";

    /// <summary>
    /// Main always comes first and is never stored.
    /// </summary>
    public static List<string> All(LauncherSettings s)
    {
        var all = new List<string> { Main };
        // Entries are trimmed, blanks dropped, and case-insensitive duplicates dropped with the
        // first spelling kept. "Ann| ann |Bo|" gives Main, Ann, Bo.
        foreach (var p in s.Str("player_profiles").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!all.Contains(p, StringComparer.OrdinalIgnoreCase)) all.Add(p);
        return all;
    }

    /// <summary>The stored choice, unless it no longer exists - a deleted profile must not strand the player somewhere empty.</summary>
    public static string Current(LauncherSettings s)
    {
        var chosen = s.Str("player_profile");
        // The match ignores case, but the stored spelling is returned.
        return chosen.Length > 0 && All(s).Contains(chosen, StringComparer.OrdinalIgnoreCase) ? chosen : Main;
    }

    /// <summary>Main's is the original location on purpose; any other one lives under `profiles` so it can never be confused with a slot.</summary>
    public static string Folder(LauncherSettings s, string profile)
        => IsMain(profile) ? GameEnvironment.SavesRoot(s) : Path.Combine(GameEnvironment.SavesRoot(s), "profiles", SafeName(profile));

    public static bool IsMain(string profile) => string.Equals(profile, Main, StringComparison.OrdinalIgnoreCase);

    public static string? Validate(LauncherSettings s, string name, out string error, string? renaming = null)
    {
        // Callers should use the returned name, which is the trimmed one.
        name = name.Trim();
        error = "";
        if (name.Length == 0) { error = Localization.T("Enter a name."); return null; }
        if (name.Length > 32) { error = Localization.T("Use 32 characters or fewer."); return null; }
        // Fails on any character SafeName would drop, so the folder name always equals the profile
        // name.
        if (SafeName(name) != name) { error = Localization.T("Use letters, numbers, spaces, - or _ only."); return null; }
        // The profile being renamed doesn't clash with itself, so a change of case passes. "Main"
        // always clashes.
        if (All(s).Any(p => p.Equals(name, StringComparison.OrdinalIgnoreCase) && !p.Equals(renaming, StringComparison.OrdinalIgnoreCase)))
        { error = Localization.F($"There is already a profile called {name}."); return null; }
        return name;
    }

    public static void Add(LauncherSettings s, string name)
    {
        // Main is filtered out because All adds it back on every read.
        s.Set("player_profiles", string.Join("|", All(s).Where(p => !IsMain(p)).Append(name)));
        Directory.CreateDirectory(Folder(s, name));   // one that has never played starts from nothing, as a new game would
    }

    public static void Rename(LauncherSettings s, string from, string to)
    {
        var old = Folder(s, from);
        var neu = Folder(s, to);
        // If the target folder already exists, both folders are left as they are.
        if (Directory.Exists(old) && !Directory.Exists(neu)) Directory.Move(old, neu);
        s.Set("player_profiles", string.Join("|", All(s).Where(p => !IsMain(p)).Select(p => p.Equals(from, StringComparison.OrdinalIgnoreCase) ? to : p)));
        if (Current(s).Equals(from, StringComparison.OrdinalIgnoreCase) || s.Str("player_profile").Equals(from, StringComparison.OrdinalIgnoreCase)) s.Set("player_profile", to);
    }

    public static void Remove(LauncherSettings s, string name)
    {
        // Only the list entry goes; the profile's save folder stays on disk.
        s.Set("player_profiles", string.Join("|", All(s).Where(p => !IsMain(p) && !p.Equals(name, StringComparison.OrdinalIgnoreCase))));
        // An empty stored choice reads back as Main.
        if (Current(s).Equals(Main) || s.Str("player_profile").Equals(name, StringComparison.OrdinalIgnoreCase)) s.Set("player_profile", "");
    }

    /// <summary>Profile names become folder names, so nothing that can escape one is allowed through.</summary>
    internal static string SafeName(string name) => new string(name.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_').ToArray()).Trim();
}
