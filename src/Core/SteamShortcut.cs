using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace BloodborneLauncher.Core;

/// <summary>
/// Adds the launcher to Steam as a non-Steam game, by writing the entry into the Steam account's
/// shortcuts.vdf. Steam rewrites that file from memory when it exits, so it must be closed meanwhile.
/// </summary>
public static class SteamShortcut
{
    /// <summary>Steam's folder for this Windows user, or null when Steam is not installed.</summary>
    public static string? SteamDir()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return key?.GetValue("SteamPath") is string dir && Directory.Exists(dir) ? Path.GetFullPath(dir) : null;
    }

    public static bool SteamRunning()
    {
        var steam = Process.GetProcessesByName("steam");
        foreach (var p in steam) p.Dispose();
        return steam.Length > 0;
    }

    /// <summary>
    /// Adds <paramref name="exe"/> to the shortcuts of the Steam account last used on this PC; an exe
    /// already listed there is not added twice. Throws when no account has signed in to Steam yet.
    /// </summary>
    public static void Add(string exe)
    {
        var account = Directory.GetDirectories(Path.Combine(SteamDir() ?? throw new DirectoryNotFoundException("Steam"), "userdata"))
            .Select(d => new DirectoryInfo(Path.Combine(d, "config")))
            .Where(c => c.Exists).OrderByDescending(c => c.LastWriteTimeUtc).FirstOrDefault()
            ?? throw new DirectoryNotFoundException(Localization.T("No Steam account has signed in on this PC yet."));
        var file = Path.Combine(account.FullName, "shortcuts.vdf");
        var quoted = "\"" + exe + "\"";
        // The binary format: 0 opens a map, 1 a text, 2 a 32-bit number, 8 closes a map; names end in 0.
        var old = File.Exists(file) ? File.ReadAllBytes(file) : [0, .. Encoding.UTF8.GetBytes("shortcuts"), 0, 8, 8];
        if (Encoding.UTF8.GetString(old).Contains(quoted, StringComparison.OrdinalIgnoreCase)) return;
        var entry = new List<byte>();
        void Name(byte type, string name) { entry.Add(type); entry.AddRange(Encoding.UTF8.GetBytes(name)); entry.Add(0); }
        void Text(string name, string value) { Name(1, name); entry.AddRange(Encoding.UTF8.GetBytes(value)); entry.Add(0); }
        void Number(string name, int value) { Name(2, name); entry.AddRange(BitConverter.GetBytes(value)); }
        Name(0, Entries(old).ToString());
        Text("AppName", "Nightwatch Co-op");
        Text("Exe", quoted);
        Text("StartDir", "\"" + Path.GetDirectoryName(exe) + "\"");
        Text("icon", exe);
        Text("LaunchOptions", "");
        Number("AllowOverlay", 1);
        Number("AllowDesktopConfig", 1);
        Name(0, "tags");
        entry.AddRange([8, 8]);
        // The new entry goes before the two bytes that close the list and the file.
        File.WriteAllBytes(file, [.. old[..^2], .. entry, 8, 8]);
    }

    /// <summary>How many entries the shortcuts map holds: the maps one level inside it.</summary>
    private static int Entries(byte[] vdf)
    {
        int at = 0, depth = 0, count = 0;
        while (at < vdf.Length)
        {
            var type = vdf[at++];
            if (type == 8) { depth--; continue; }
            // Past the name, then past the value: a text ends in 0, a number is 4 bytes (7: 8 bytes).
            var end = Array.IndexOf(vdf, (byte)0, at);
            if (end < 0) break;
            at = end + 1;
            if (type == 0 && ++depth == 2) count++;
            else if (type == 1) at = Array.IndexOf(vdf, (byte)0, at) + 1;
            else if (type != 0) at += type == 7 ? 8 : 4;
            if (at == 0) break;
        }
        return count;
    }
}
