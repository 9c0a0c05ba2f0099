using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// The launcher running under Wine on Linux: there the VPN is the Linux host's, and its files live
/// in the Unix home, which Wine shows as drive Z:.
/// </summary>
public static class WineHost
{
    /// <summary>Wine's ntdll carries wine_get_version, which Windows' own never has.</summary>
    public static bool IsWine { get; } = OperatingSystem.IsWindows()
        && NativeLibrary.TryLoad("ntdll.dll", out var ntdll) && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);

    /// <summary>
    /// A path under the Unix home, as Windows (Z:\home\me\...) and as Unix (/home/me/...) name it. Null
    /// off Wine, or when the home is not found through Z:.
    /// </summary>
    public static (string Win, string Unix)? InHome(params string[] parts)
    {
        if (!IsWine) return null;
        // Wine hands the Unix HOME over as WINEHOME; otherwise the usual place for this user.
        var home = Environment.GetEnvironmentVariable("WINEHOME") is { Length: > 0 } h ? h.TrimEnd('/') : "/home/" + Environment.UserName;
        if (!Directory.Exists("Z:" + home.Replace('/', '\\'))) return null;
        var unix = string.Join('/', [home, .. parts]);
        return ("Z:" + unix.Replace('/', '\\'), unix);
    }
}
