using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace BloodborneLauncher.Core;

/// <summary>
/// The VPN client is installed only on request, never by the launcher's own installer.
/// </summary>
public static class OpenVpnSetup
{
    public const string MsiName = "OpenVPN-2.7.7-I001-amd64.msi";
    /// <summary>The checksum published beside the installer on openvpn.net.</summary>
    public const string MsiSha256 = "9069a48397c4fd4135fb9c9baea4863c74a465651f67e55a423a433e503100bb";
    /// <summary>The features installed; no desktop shortcuts.</summary>
    public const string Features = "OpenVPN,OpenVPN.GUI,OpenVPN.Service,Drivers,Drivers.OvpnDco,Drivers.TAPWindows6";
    public const string LearnMoreUrl = "https://nightwatch-coop.example/#nightwatch-online";
    /// <summary>The copy shipped with the launcher; it is never downloaded.</summary>
    public static string PackagedMsi => System.IO.Path.Combine(Paths.PortDir, "openvpn", MsiName);

    /// <summary>
    /// The whole stream is hashed and compared as hex, ignoring case.
    /// </summary>
    public static bool HashMatches(Stream msi) =>
        Convert.ToHexString(SHA256.HashData(msi)).Equals(MsiSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// /qn runs silently, /norestart suppresses reboots, ADDLOCAL limits the features, and /L*v
    /// writes a verbose log. The paths are quoted for spaces.
    /// </summary>
    public static string Arguments(string msi, string log) =>
        $"/i \"{msi}\" /qn /norestart ADDLOCAL={Features} /L*v \"{log}\"";

    public static string UninstallArguments(string msi, string log) =>
        $"/x \"{msi}\" /qn /norestart /L*v \"{log}\"";

    /// <summary>
    /// 1641 and 3010 are successes that started or need a restart. 1602 and 1223 are cancellations.
    /// 1618 means another installation is running. 1605 means the product is not installed.
    /// </summary>
    public static OpenVpnSetupResult ResultOf(int exitCode) => exitCode switch
    {
        0 or 1641 or 3010 => OpenVpnSetupResult.Installed,
        1602 or 1223 => OpenVpnSetupResult.Declined,
        1618 => OpenVpnSetupResult.Busy,
        1605 => OpenVpnSetupResult.NotOurs,
        _ => OpenVpnSetupResult.Failed,
    };

    /// <remarks>
    /// The installer is checked against the published checksum immediately before elevation.
    /// </remarks>
    public static Task<OpenVpnSetupResult> InstallAsync() => RunAsync(Arguments, "openvpn-setup.log");

    /// <summary>Removes the client package installed from the shipped installer.</summary>
    public static Task<OpenVpnSetupResult> UninstallAsync() => RunAsync(UninstallArguments, "openvpn-remove.log");

    private static async Task<OpenVpnSetupResult> RunAsync(Func<string, string, string> arguments, string logName)
    {
        try
        {
            // Opened before checking, so its bytes cannot change between the check and the elevated read.
            await using var msi = new FileStream(PackagedMsi, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!HashMatches(msi)) return OpenVpnSetupResult.Tampered;
            // msiexec reads the same path while this handle stays open with FileShare.Read, which
            // blocks writers until the installer exits.
            var start = new ProcessStartInfo("msiexec.exe", arguments(PackagedMsi, System.IO.Path.Combine(Paths.ConfigDir, logName)))
            {
                UseShellExecute = true,   // the installer itself asks for administrator rights
                Verb = "runas",
            };
            // Declining the elevation prompt throws Win32Exception 1223, which is mapped to
            // Declined below.
            using var installer = Process.Start(start);
            if (installer is null) return OpenVpnSetupResult.Failed;
            await installer.WaitForExitAsync();
            return ResultOf(installer.ExitCode);
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return OpenVpnSetupResult.Declined; }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return OpenVpnSetupResult.Missing; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { return OpenVpnSetupResult.Failed; }
    }
}
