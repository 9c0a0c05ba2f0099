using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

public static class NightwatchVpn
{
    public const string ConfigName = "nightwatch";
    /// <summary>
    /// At most 1,048,576 characters (1 &lt;&lt; 20) of a reply are accepted. Anything longer is
    /// refused as BadReply.
    /// </summary>
    private const int MaxReply = 1 << 20;

    /// <summary>The shipped endpoint, whose trust is the pinned certificate in it.</summary>
    public static VpnEndpoint? Shipped { get; } = ReadShipped();

    private static VpnEndpoint? ReadShipped()
    {
        string? host = null, pin = null;
        foreach (var attribute in typeof(NightwatchVpn).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>())
        {
            if (attribute.Key == "NwVpnHost") host = attribute.Value;
            if (attribute.Key == "NwVpnPin") pin = attribute.Value;
        }
        // An endpoint exists only when the assembly carries both a host and a 64-digit hex pin.
        // The pin is lowercased because PinMatches compares bytes exactly against the lowercase
        // SpkiHex output.
        return !string.IsNullOrWhiteSpace(host) && pin is { } p && Regex.IsMatch(p, "^[0-9a-fA-F]{64}$")
            ? new VpnEndpoint(host, 8443, p.ToLowerInvariant())
            : null;
    }

    private static readonly Regex InstallIdShape = new("^[0-9a-f]{32}$", RegexOptions.Compiled);
    private static string InstallFile(string dir) => System.IO.Path.Combine(dir, "nightwatch-vpn.json");
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Reads the stored install; a corrupt or unreadable one is no install at all.</summary>
    public static VpnInstall? Load(string dir)
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<VpnInstall>(System.IO.File.ReadAllText(InstallFile(dir)));
            // A record without an install id, including a literal JSON null, counts as no install,
            // the same as a missing file.
            return loaded is { InstallId.Length: > 0 } ? loaded : null;
        }
        catch (Exception e) when (e is System.IO.IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(string dir, VpnInstall install)
    {
        System.IO.Directory.CreateDirectory(dir);
        // The record is written beside the target and then moved over it, so an interrupted write
        // leaves the previous record intact rather than truncated.
        var path = InstallFile(dir) + ".new";
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(install));
        System.IO.File.Move(path, InstallFile(dir), overwrite: true);
        // Under Wine the helper reads its own copy of the files, so it is refreshed with the new material.
        if (WineHost.IsWine && install.KeyProtected.Length > 0 && Secret.IsProtected(install.KeyProtected))
            try { LinuxVpn.RefreshFiles(install, Unprotect(install.KeyProtected), Unprotect(install.TlsProtected)); }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or VpnException or CryptographicException) { }
    }

    private static string Protect(string plain)
    {
        var wrapped = Secret.Protect(plain);
        // An empty result is treated as a failure, so an empty protected value is never stored.
        return wrapped is { Length: > 0 } ? wrapped : throw new VpnException(VpnFailure.Protect);
    }

    private static string Unprotect(string wrapped)
    {
        var plain = Secret.IsProtected(wrapped) ? Secret.Unprotect(wrapped) : null;
        // A value that is not in protected form, or that unwraps to empty, throws rather than
        // yielding an empty key.
        return plain is { Length: > 0 } ? plain : throw new VpnException(VpnFailure.Protect);
    }

    // A record that cannot be read back gets replaced by a fresh enrollment rather than used and failed forever.
    private static bool CanRead(VpnInstall install) =>
        Secret.IsProtected(install.KeyProtected) && Secret.IsProtected(install.TlsProtected)
            && Secret.Unprotect(install.KeyProtected).Length > 0 && Secret.Unprotect(install.TlsProtected).Length > 0;

    /// <summary>Lowercase hex SHA-256 of the server certificate's public key — the trust anchor of the channel.</summary>
    public static string SpkiHex(X509Certificate2 cert) =>
        Convert.ToHexString(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    /// <summary>Compares the certificate's key fingerprint with the pin in fixed time.</summary>
    public static bool PinMatches(X509Certificate2? cert, string pin) =>
        cert is not null
        && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(SpkiHex(cert)), Encoding.ASCII.GetBytes(pin));

    /// <summary>
    /// What a renewal proves. The hash of the request is signed rather than its bytes, and the
    /// server builds the same message to verify.
    /// </summary>
    public static string RenewMessage(string installId, string csr, long timestamp) =>
        "nwsign-renew-v1\n" + installId + "\n"
        + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(csr))).ToLowerInvariant()
        + "\n" + timestamp;

    /// <summary>The profile with its certificates and keys inlined.</summary>
    public static string BuildProfile(VpnInstall install, string key, string tls) =>
        install.Profile.TrimEnd('\n')
        + "\n<ca>\n" + install.CaBundle.Trim() + "\n</ca>"
        + "\n<cert>\n" + install.Cert.Trim() + "\n</cert>"
        + "\n<key>\n" + key.Trim() + "\n</key>"
        + "\n<tls-crypt-v2>\n" + tls.Trim() + "\n</tls-crypt-v2>\n";

    /// <summary>How far this machine's clock runs from the server's, when a reply shows it does.</summary>
    public static TimeSpan? ClockSkew { get; private set; }

    // Falls back to the minutes named in the reply when the response carries no retry hint.
    public static int SignUpRetrySeconds(double? retryAfterSeconds, string reply)
    {
        // A Retry-After delta is used only when positive and finite. It is rounded up and capped
        // at int.MaxValue, so 90.2 gives 91.
        if (retryAfterSeconds is > 0 and var supplied && double.IsFinite(supplied))
            return (int)Math.Min(int.MaxValue, Math.Ceiling(supplied));
        // Matches "minutes left: 12" in group 1 or "5 minutes" in group 2. "try again in 5
        // minutes" gives 300 seconds.
        var minutes = Regex.Match(reply, @"(?:minutes\s+left\s*[:=]?\s*(\d+)|(\d+)\s*minutes?)",
                                   RegexOptions.IgnoreCase);
        var value = minutes.Groups[1].Success ? minutes.Groups[1].Value : minutes.Groups[2].Value;
        // With no number, or a zero, the wait defaults to one hour.
        if (!double.TryParse(value, out var count) || count <= 0) return 3_600;
        return (int)Math.Min(int.MaxValue, Math.Ceiling(count * 60));
    }

    public static string FormatSignUpLimit(int seconds)
    {
        var format = seconds < 3_600
            ? Localization.T("Sign-up limit reached, try again in about {0} minutes.")
            : Localization.T("Sign-up limit reached, try again in about {0} hours.");
        // Under an hour the wait is shown in minutes, otherwise in hours, always rounded up and at
        // least 1. 90 s shows as 2 minutes, 3,601 s as 2 hours, and 0 as 1 minute.
        var value = Math.Max(1, Math.Ceiling(seconds / (seconds < 3_600 ? 60d : 3_600d)));
        return string.Format(format, value) + " "
            + Localization.T("Ask in the Nightwatch Discord if this keeps happening.");
    }

    /// <summary>
    /// One request to the endpoint and its parsed reply, over a channel trusted only
    /// through the pinned key.
    /// </summary>
    private static async Task<JsonElement> PostAsync(VpnEndpoint endpoint, string path, object body)
    {
        bool pinMismatch = false;
        // The policy errors are ignored, so trust rests on the pin alone. The flag lets a pin
        // rejection surface as PinMismatch instead of Unreachable.
        bool Pin(HttpRequestMessage _, X509Certificate2? cert, X509Chain? __, SslPolicyErrors ___)
        {
            if (PinMatches(cert, endpoint.Pin)) return true;
            pinMismatch = true;
            return false;
        }
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = Pin };
        // Hitting the 10-second limit raises TaskCanceledException, which is reported as
        // Unreachable.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        HttpResponseMessage sent;
        try
        {
            sent = await client.PostAsync(new Uri(endpoint.BaseUrl + path),
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        }
        catch (HttpRequestException) { throw new VpnException(pinMismatch ? VpnFailure.PinMismatch : VpnFailure.Unreachable); }
        catch (TaskCanceledException) { throw new VpnException(VpnFailure.Unreachable); }
        using var response = sent;
        // This is read before the status is checked, so error replies also update the skew. It is
        // positive when the local clock runs ahead: local 1000 against server 940 gives +60 s.
        if (response.Headers.TryGetValues("X-Nightwatch-Time", out var values)
            && long.TryParse(values.FirstOrDefault(), out var stamp))
            ClockSkew = TimeSpan.FromSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - stamp);
        double? retry = response.Headers.RetryAfter?.Delta?.TotalSeconds;
        string reply;
        using (var source = await response.Content.ReadAsStreamAsync())
        using (var reader = new StreamReader(source, Encoding.UTF8))
        {
            // The buffer holds one character more than the limit. A reply of exactly MaxReply
            // passes, and a longer one is detected without reading it all.
            var buffer = new char[MaxReply + 1];
            var read = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
            if (read > MaxReply) throw new VpnException(VpnFailure.BadReply);
            reply = new string(buffer, 0, read);
        }
        // 429 is tested before the general status check so it yields a retry time rather than
        // Refused.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new VpnException(VpnFailure.RateLimited, SignUpRetrySeconds(retry, reply));
        if (!response.IsSuccessStatusCode) throw new VpnException(VpnFailure.Refused);
        try
        {
            using var document = JsonDocument.Parse(reply);
            // Cloned because the document is disposed on return.
            return document.RootElement.Clone();
        }
        catch (JsonException) { throw new VpnException(VpnFailure.BadReply); }
    }

    private static VpnInstall FromReply(JsonElement reply, string keyPem)
    {
        try
        {
            // A missing property throws KeyNotFoundException and a wrongly typed one
            // InvalidOperationException. Both become BadReply below.
            var install = new VpnInstall
            {
                InstallId = reply.GetProperty("install_id").GetString() ?? "",
                Cert = reply.GetProperty("cert").GetString() ?? "",
                CaBundle = reply.GetProperty("ca_bundle").GetString() ?? "",
                Profile = reply.GetProperty("profile").GetString() ?? "",
                Expires = reply.GetProperty("expires").GetInt64(),
                RenewAfter = reply.GetProperty("renew_after").GetInt64(),
            };
            var tlsKey = reply.GetProperty("tls_crypt_v2_client_key").GetString() ?? "";
            // An incomplete reply is refused whole rather than stored with a blank field.
            if (!InstallIdShape.IsMatch(install.InstallId) || tlsKey.Length == 0 || install.Cert.Length == 0
                || install.CaBundle.Length == 0 || install.Profile.Length == 0)
                throw new VpnException(VpnFailure.BadReply);
            // Both keys are stored only in protected form.
            install.KeyProtected = Protect(keyPem);
            install.TlsProtected = Protect(tlsKey);
            return install;
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new VpnException(VpnFailure.BadReply);
        }
    }

    /// <summary>Obtains a new install and its certificate, and stores the result.</summary>
    public static async Task<VpnInstall> EnrollAsync(VpnEndpoint endpoint, string dir)
    {
        (string keyPem, string csr) = VpnKey.New();
        var reply = await PostAsync(endpoint, "/v1/enroll", new Dictionary<string, object>
        {
            ["csr"] = csr,
        });
        // Saved only after the reply has been fully validated, so a failure leaves the stored
        // record untouched.
        var install = FromReply(reply, keyPem);
        Save(dir, install);
        return install;
    }

    /// <summary>
    /// Renews the certificate with a new key, proven by the old one. An install the server
    /// refuses is enrolled anew.
    /// </summary>
    public static async Task<VpnInstall> RenewAsync(VpnEndpoint endpoint, string dir, VpnInstall old)
    {
        (string keyPem, string csr) = VpnKey.New();
        // Taken once, so the signed message and the sent field carry the same value.
        var timestamp = Now;
        // Possession is proven with the old key; the new key appears only in the CSR. An
        // unreadable old key throws before any request is sent.
        var signature = VpnKey.Sign(Unprotect(old.KeyProtected),
            Encoding.UTF8.GetBytes(RenewMessage(old.InstallId, csr, timestamp)));
        try
        {
            var reply = await PostAsync(endpoint, "/v1/renew", new Dictionary<string, object>
            {
                ["install_id"] = old.InstallId,
                ["csr"] = csr,
                ["timestamp"] = timestamp,
                ["signature"] = Convert.ToBase64String(signature),
                ["cert"] = old.Cert,
            });
            var install = FromReply(reply, keyPem);
            Save(dir, install);
            return install;
        }
        catch (VpnException e) when (e.Failure == VpnFailure.Refused)
        {
            // Only Refused starts a fresh enrollment, which replaces the stored install id. Every
            // other failure propagates.
            return await EnrollAsync(endpoint, dir);
        }
    }

    /// <summary>Renews the stored install once its renewal time has passed.</summary>
    public static async Task RenewIfDueAsync(VpnEndpoint endpoint, string dir)
    {
        var install = Load(dir);
        // Before RenewAfter no request is made.
        if (install == null || Now < install.RenewAfter) return;
        try { await RenewAsync(endpoint, dir, install); }
        // Keep the old install; a background check must not throw.
        catch (Exception e) when (e is VpnException or CryptographicException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The install to connect with, renewing it first when its time has come. A failed
    /// renewal leaves the old install in use while it is still valid.
    /// </summary>
    public static async Task<VpnInstall> ReadyAsync(VpnEndpoint endpoint, string dir)
    {
        var install = Load(dir);
        // Renewing needs the old key, so a missing or undecryptable record goes straight to
        // enrollment.
        if (install == null || !CanRead(install)) return await EnrollAsync(endpoint, dir);
        if (Now < install.RenewAfter) return install;
        try
        {
            return await RenewAsync(endpoint, dir, install);
        }
        catch (VpnException e) when (e.Failure != VpnFailure.Blocked && Now < install.Expires)
        {
            return install;
        }
    }

    private static readonly object GuiLock = new();

    public static string? GuiExe()
    {
        // The installer records its folder in the registry; the default location is the fallback.
        var roots = new List<string?>();
        try
        {
            // The 64-bit view finds the installer's key even when this process runs as 32-bit.
            using var openvpn = Microsoft.Win32.RegistryKey
                .OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\OpenVPN");
            // The folder is stored in the key's default value.
            roots.Add(openvpn?.GetValue("") as string);
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
        roots.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN"));
        // The registry folder is tried before Program Files. The first one whose
        // bin\openvpn-gui.exe exists wins.
        return roots.Where(r => !string.IsNullOrEmpty(r))
            .Select(r => System.IO.Path.Combine(r!, "bin", "openvpn-gui.exe")).FirstOrDefault(System.IO.File.Exists);
    }

    /// <summary>
    /// The folder the GUI imports profiles from — wherever its settings say, rather
    /// than the place it usually is.
    /// </summary>
    public static string GuiConfigDir()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\OpenVPN-GUI");
            if (key?.GetValue("config_dir") is string dir && dir.Length > 0)
                return Environment.ExpandEnvironmentVariables(dir);
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "OpenVPN", "config");
    }

    /// <summary>Where the GUI will look for the profile (with a blank config_dir the documented default).</summary>
    public static string ProfilePath => WineHost.IsWine ? LinuxVpn.ProfilePath ?? System.IO.Path.Combine(GuiConfigDir(), "nightwatch.ovpn")
        : System.IO.Path.Combine(GuiConfigDir(), "nightwatch.ovpn");

    /// <summary>The program that drives the tunnel on this system, or null when there is none.</summary>
    public static string? Backend() => WineHost.IsWine
        ? (LinuxVpn.Ready ? LinuxVpn.ScriptUnixPath : null)
        : GuiExe();

    /// <summary>Writes a file only the current user can access.</summary>
    public static void WriteUserOnly(string path, string text)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Removing any existing file first means CreateNew makes a new file with the ACL below
        // rather than keeping old permissions. CreateNew also fails if a file reappears in
        // between.
        System.IO.File.Delete(path);
        var security = new System.Security.AccessControl.FileSecurity();
        // Inherited rules are dropped, so the current user's rule is the only one.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            System.Security.Principal.WindowsIdentity.GetCurrent().User!,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        using var stream = System.IO.FileSystemAclExtensions.Create(new System.IO.FileInfo(path),
            System.IO.FileMode.CreateNew, System.Security.AccessControl.FileSystemRights.FullControl,
            System.IO.FileShare.None, 4096, System.IO.FileOptions.None, security);
        // Written without a byte order mark.
        stream.Write(new UTF8Encoding(false).GetBytes(text));
    }

    public static void Connect(VpnInstall install, string guiExe)
    {
        if (WineHost.IsWine) { ConnectLinux(install); return; }
        lock (GuiLock)
        {
            // Checked on entry and again after the rescan wait, so an exit that began meanwhile
            // prevents the connect. Holding GuiLock lets DisconnectOnExit wait for this sequence.
            if (_closing) return;
            WriteUserOnly(ProfilePath, BuildProfile(install, Unprotect(install.KeyProtected), Unprotect(install.TlsProtected)));
            // Gives the GUI up to 3 s to pick up the new profile before connecting. The connect
            // goes ahead even if the rescan is still running.
            Gui(guiExe, "--command", "rescan").WaitForExit(3_000);
            if (_closing) return;
            Gui(guiExe, "--command", "connect", ConfigName);
        }
    }

    public static void WriteLinuxFiles(VpnInstall install) =>
        LinuxVpn.WriteFiles(install, Unprotect(install.KeyProtected), Unprotect(install.TlsProtected));

    private static void ConnectLinux(VpnInstall install)
    {
        lock (GuiLock)
        {
            if (_closing) return;
            WriteLinuxFiles(install);
            // Blocks the caller on the helper while GuiLock is held. Any result other than Success
            // is thrown.
            var result = LinuxVpn.RunAsync("up", 90).GetAwaiter().GetResult();
            if (result != LinuxVpnResult.Ok) throw new VpnException(result);
        }
    }

    /// <summary>Disconnects this profile; on Windows its file is removed as well.</summary>
    public static void Disconnect(string guiExe)
    {
        if (WineHost.IsWine) { LinuxVpn.RunAsync("down", 30).GetAwaiter().GetResult(); return; }
        Gui(guiExe, "--command", "disconnect", ConfigName);
        // The profile file holds the private key inlined, so it is removed once the disconnect has
        // been requested.
        DeleteProfile();
    }

    /// <summary>Asks the GUI to exit. Nothing to do under Wine, where there is no GUI.</summary>
    public static void ExitGui(string guiExe)
    {
        if (!WineHost.IsWine) Gui(guiExe, "--command", "exit");
    }

    /// <summary>Removes this user's profile file; under Wine the helper keeps its own.</summary>
    public static void DeleteProfile()
    {
        if (WineHost.IsWine) return;
        try { System.IO.File.Delete(ProfilePath); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
    }

    // One process owns the tunnel at a time.
    private const string OwnerMutex = @"Local\NightwatchVpnOwner";
    private static Mutex? _owner;

    /// <summary>Whether this process owns the tunnel.</summary>
    public static bool OwnedHere => _owner is not null;

    /// <summary>Whether this process now owns the tunnel. Nonblocking — if someone else holds it, this says so immediately.</summary>
    public static bool TryOwn()
    {
        // Repeated calls keep the mutex already held instead of opening another.
        if (_owner is not null) return true;
        var mutex = new Mutex(false, OwnerMutex);
        // A zero timeout never blocks; a mutex held elsewhere is disposed and reported at once.
        try { if (!mutex.WaitOne(0)) { mutex.Dispose(); return false; } }
        catch (AbandonedMutexException) { }   // a process that died owning it leaves the next one holding it
        _owner = mutex;
        return true;
    }

    /// <summary>Gives up ownership so another process can take the tunnel.</summary>
    public static void ReleaseOwnership()
    {
        _owner?.ReleaseMutex();
        _owner?.Dispose();
        _owner = null;
    }

    private static volatile bool _closing;

    /// <summary>
    /// Takes the tunnel down on exit, but only when this process owns it. Returns false
    /// when the tunnel could not be seen going down in time.
    /// </summary>
    public static bool DisconnectOnExit()
    {
        // Set before anything else so a Connect that has not yet taken the lock returns early. It
        // is set even when this process is not the owner.
        _closing = true;
        if (!OwnedHere) return true;
        // A bounded wait for a connect in progress; the process is about to exit either way.
        var claimed = System.Threading.Monitor.TryEnter(GuiLock, TimeSpan.FromSeconds(4));
        // Goes ahead whether or not the lock was obtained within the wait.
        try
        {
            var backend = Backend();
            if (backend != null)
            {
                if (WineHost.IsWine) LinuxVpn.RunAsync("down", 12).GetAwaiter().GetResult();
                else Gui(backend, "--command", "disconnect", ConfigName);
                // Polls every 250 ms for up to 6 s until no tunnel address remains. It returns
                // false if one is still present.
                var deadline = DateTime.UtcNow.AddSeconds(6);
                while (VpnLobby.TunnelIp(NetworkRoute.Enumerate()) != null)
                    if (DateTime.UtcNow >= deadline) return false;
                    else System.Threading.Thread.Sleep(250);
            }
            // Reached only once the tunnel is gone or there is no backend.
            DeleteProfile();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        { return false; }
        finally { if (claimed) System.Threading.Monitor.Exit(GuiLock); }
    }

    private static System.Diagnostics.Process Gui(string exe, params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo(exe)
        { UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList passes each argument separately, so none needs quoting.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return System.Diagnostics.Process.Start(start)!;
    }
}
