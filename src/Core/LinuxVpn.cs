/*
 * Sets up and drives a VPN connection on a Linux host that runs the launcher under Wine. It writes
 * the key material, certificates, an OpenVPN profile and an embedded bash script into a directory
 * under the Unix home. It then runs that script through Wine's start.exe /unix and reads the
 * script's one-word result from a status file. Every path comes from Dir, which pairs the Windows
 * view and the Unix view of the same directory; when Dir is null the path helpers return null and
 * RunAsync reports NoHost. WriteFiles puts the script in place before RunAsync can launch it, and
 * RemoveAsync deletes the files only after the script reports success.
 */
using System.Windows;
using System.Text;
using WPFMessageBox = System.Windows.MessageBox;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;

namespace BloodborneLauncher.Core;

public static class LinuxVpn
{
    public const string ScriptName = "nightwatch-vpn-linux.sh";
    public const string ProfileName = "Nightwatch.ovpn";
    public const string ConnectionName = "Nightwatch";
    private const string ScriptResource = "BloodborneLauncher.Assets.nightwatch-vpn-linux.sh";

    
    /// <summary>
    /// Null when WineHost.InHome gives no home; otherwise Win is the path this process opens for
    /// file I/O and Unix is the same directory as bash and the profile see it.
    /// </summary>
    public static (string Win, string Unix)? Dir => WineHost.InHome(".local", "share", "nightwatch-vpn");

    /// <summary>
    /// Joins a file name onto the Windows side of Dir, or yields null when Dir is null, so callers
    /// can test for presence with a pattern.
    /// </summary>
    private static string? Win(string name) => 
        Dir is var (w, _) ? Path.Combine(w, name) : null;

    /// <summary>
    /// Joined with a forward slash instead of Path.Combine because the result is handed to bash,
    /// not opened from Windows.
    /// </summary>
    public static string? ScriptUnixPath => 
        Dir is var (_, u) ? u + "/" + ScriptName : null;

    /// The setup marker file is present.
    public static bool Ready => Win("setup.ok") is { } m && File.Exists(m);

    public static string? ProfilePath => Win(ProfileName);

    /// OpenVPN config-file quoting
    /// Plain output unless a character would split the value or be read as a
    /// comment or quote.
    public static string Quote(string path) => path.Any(c => char.IsWhiteSpace(c) ||
            c is '"' or '#' or '\'' or ';' or '\\')
        ? "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
        : path;

    /// The profile with the CA, certificate, key and tls-crypt-v2 key
    /// referenced as absolute Unix paths.
    public static string FileProfile(VpnInstall install, string unixDir) =>
        install.Profile.TrimEnd('\n') + "\n" +
        $"ca {Quote(unixDir + "/ca.crt")}\n" +
        $"cert {Quote(unixDir + "/client.crt")}\n" +
        $"key {Quote(unixDir + "/client.key")}\n" +
        $"tls-crypt-v2 {Quote(unixDir + "/tls-crypt-v2.key")}\n";

    public static string ReadScript()
    {
        // The resource name must match the embedded resource exactly; a mismatch throws here
        // instead of writing an empty script.
        using var stream = typeof(LinuxVpn).Assembly.GetManifestResourceStream(ScriptResource)
            ?? throw new FileNotFoundException(ScriptResource);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // LINUX line endings regardless of how git checked the resource out.
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    /// Writes the key material, certificates, profile and script into the
    /// Unix-side directory.
    public static void WriteFiles(VpnInstall install, string key, string tls)
    {
        // The pattern both tests Dir for null and deconstructs it, giving the Windows path for
        // writing and the Unix path that goes inside the profile.
        if (Dir is not var (dir, unixDir))
        {
            throw new DirectoryNotFoundException("Unix home");
        }
        Directory.CreateDirectory(dir);
        // Each value is trimmed and ended with exactly one newline, so surrounding whitespace from
        // the source never leaves blank lines or a missing final newline.
        NightwatchVpn.WriteUserOnly(Path.Combine(dir, "client.key"), key.Trim() + "\n");
        NightwatchVpn.WriteUserOnly(Path.Combine(dir, "tls-crypt-v2.key"), tls.Trim() + "\n");
        NightwatchVpn.WriteUserOnly(Path.Combine(dir, "client.crt"), install.Cert.Trim() + "\n");
        NightwatchVpn.WriteUserOnly(Path.Combine(dir, "ca.crt"), install.CaBundle.Trim() + "\n");
        // The profile names the other four files by their Unix paths, so it only resolves when
        // read from the Linux side.
        NightwatchVpn.WriteUserOnly(Path.Combine(dir, ProfileName), FileProfile(install, unixDir));
        // Written as UTF-8 without a byte-order mark, since a BOM before the first line would keep
        // bash from reading the shebang.
        File.WriteAllText(Path.Combine(dir, ScriptName), ReadScript(),
            new UTF8Encoding(false));
    }

    public static void RefreshFiles(VpnInstall install, string key, string tls)
    {
        // Rewrites only when a profile already exists, so new key material reaches an existing
        // setup but never starts one.
        if (ProfilePath is { } p && File.Exists(p))
        {
            WriteFiles(install, key, tls);
        }
    }

    /// <summary>
    /// Only the first word of the trimmed status counts; null, empty or unknown text maps to
    /// Failed, so "no-plugin\n" gives NoPlugin and "okay" gives Failed.
    /// </summary>
    public static LinuxVpnResult Parse(string status) =>
        (status ?? "").Trim().Split(' ', '\t', '\n')[0] switch
        {
            "ok" => LinuxVpnResult.Ok,
            "no-nmcli" => LinuxVpnResult.NoNmcli,
            "no-plugin" => LinuxVpnResult.NoPlugin,
            "nm-down" => LinuxVpnResult.NmDown,
            "denied" => LinuxVpnResult.Denied,
            "no-profile" => LinuxVpnResult.NoProfile,
            "no-connection" => LinuxVpnResult.NoConnection,
            _ => LinuxVpnResult.Failed,
        };

    /// <param name="waitSeconds">How long to wait for the script's status
    /// file. Read errors while the file is being written are retried
    /// instead of ending the wait.</param>
    public static async Task<LinuxVpnResult> RunAsync(string verb, int waitSeconds)
    {
        // Win("status.txt") is null only when Dir is, so both checks fail together; either way
        // there is nothing to run.
        if (Dir is not var (_, unixDir) || Win("status.txt") is not { } status)
        {
            return LinuxVpnResult.NoHost;
        }
        try
        {
            // Removing the old status first keeps a result left by an earlier run from being read
            // as this one's; File.Delete does not throw when the file is absent.
            File.Delete(status);
            // Wine's start.exe with /unix runs a Unix path on the host, here /bin/bash with the
            // script path and verb as separate ArgumentList entries, so a space in the home path
            // stays inside one argument.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "start.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (string argument in new[] { "/unix", "/bin/bash", $"{unixDir}/{ScriptName}", verb })
            {
                psi.ArgumentList.Add(argument);
            }
            // The process is not waited on; completion is seen only through the status file, and
            // disposing the object does not stop the process.
            using var process = Process.Start(psi);
            if (process is null)
            {
                return LinuxVpnResult.NoHost;
            }
            // With waitSeconds 20 and a 250 ms delay before each check, the file is checked about
            // 80 times before giving up.
            var until = DateTime.UtcNow.AddSeconds(waitSeconds);
            while (DateTime.UtcNow < until)
            {
                await Task.Delay(250).ConfigureAwait(false);
                try
                {
                    // A zero length means the script has created the file but not written it yet,
                    // so the loop keeps waiting instead of parsing an empty string as Failed.
                    if (File.Exists(status) && new FileInfo(status).Length > 0)
                    {
                        return Parse(File.ReadAllText(status));
                    }
                }
                catch (IOException)
                {
                }
            }
            // A timeout is reported the same as a failed launch.
            return LinuxVpnResult.NoHost;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or Win32Exception or InvalidOperationException)
        {
            // /unix start failed: the host isn't Wine.
            return LinuxVpnResult.NoHost;
        }
    }

    public static async Task<bool> RemoveAsync()
    {
        var result = await RunAsync("remove", 20);
        // NoConnection is treated like Ok here; any other result returns false before any file is
        // touched, so the same files remain for another try.
        if (result is not (LinuxVpnResult.Ok or LinuxVpnResult.NoConnection))
        {
            return false; // keep the files
        }
        if (Dir is var (dir, _))
        {
            foreach (string name in new[] { "client.key", "tls-crypt-v2.key",
                "client.crt", "ca.crt", ProfileName, "setup.ok", "status.txt" })
            {
                // Each delete is tried on its own, so one locked or denied file does not stop the
                // rest.
                try { File.Delete(Path.Combine(dir, name)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        return true;
    }

    /// <summary>
    /// Falls back to the default location under ~ when Dir is null; the double quotes keep a path
    /// with spaces as one argument.
    /// </summary>
    public static string ManualCommand(string verb) =>
        $"bash \"{ScriptUnixPath ?? "~/.local/share/nightwatch-vpn/nightwatch-vpn-linux.sh"}\" {verb}";

    /// <summary>
    /// Lines for the user to run on SteamOS: they unlock the read-only filesystem, set up the
    /// pacman keyring, install the OpenVPN NetworkManager plugin and restore the lock before
    /// running the script's own command.
    /// </summary>
    public static string SteamOsCommands(string verb) =>
        "sudo steamos-readonly disable\n" +
        "sudo pacman-key --init && sudo pacman-key --populate\n" +
        "sudo pacman -S --needed networkmanager-openvpn\n" +
        "sudo steamos-readonly enable\n" +
        ManualCommand(verb);
}
