using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BloodborneLauncher.Core;

/// <summary>
/// Finds the connection problems friends actually hit, and names the specific file, setting, or
/// program blocking. Scanners see symptoms ("connection error"); this turns them into causes.
///
/// The decision logic looks only at gathered findings (CheckFacts, CheckProblem) and the firewall
/// rule type (FirewallRuleInfo), never at Windows. Checks that could not be done (an unreadable
/// firewall, a failed internet lookup) are recorded as unknown (null), not as false.
/// </summary>
public static class ConnectionCheck
{
    // Windows firewall rule values.
    private const int TcpProtocol = 6;
    private const int UdpProtocol = 17;
    private const int AnyProtocol = 256;     // "any protocol" in a firewall rule
    private static readonly TimeSpan ClockLimit = TimeSpan.FromMinutes(10);

    /// <summary>Turns gathered findings into the problems a friend would hit.</summary>
    public static List<CheckProblem> Detect(CheckFacts f)
    {
        var found = new List<CheckProblem>();

        foreach (var file in f.MissingFiles)
            Add("files", file + Localization.T(" is missing. An antivirus may have quarantined it: restore it, or reinstall Nightwatch Co-op."), found);

        // A block rule takes precedence, so at most one firewall problem is reported.
        if (f.Hosting && f.FirewallBlock == true)
            Add("firewall", Localization.T("Windows Firewall blocks the game, so friends cannot reach your party."), found, CheckFix.Firewall);
        else if (f.Hosting && f.FirewallAllowMissing == true)
            Add("firewall", Localization.T("Windows Firewall has no rule for the party port, so friends may not reach your party."), found, CheckFix.Firewall);

        if (f.Hosting && f.PortBusy)
        {
            var holder = f.PortHolder.Length > 0 ? f.PortHolder + Localization.T(" is using the party port.")
                                                 : Localization.T("Another program is using the party port.");
            // Fix text and the Port fix are offered only when a free port was found.
            var fix = f.NextFreePort > 0 ? " " + Localization.T("Fix moves the party to port ") + f.NextFreePort + Localization.T("; friends then need your new code.") : "";
            Add("port", holder + fix, found, f.NextFreePort > 0 ? CheckFix.NextPort : CheckFix.None);
        }

        if (f.Internet == false)
            Add("internet", Localization.T("This PC could not reach the internet. Friends over the internet and the Nightwatch VPN will not work."), found);

        if (f.Hosting && !f.PublicParty && IsCarrierNat(f.LocalAddress))
            Add("nat", Localization.T("Your provider shares one public address between customers (CGNAT), so friends may not reach you directly. Use Nightwatch Online, or port forwarding if your provider allows it (Advanced)."), found);

        if (f.Hosting && !f.PublicParty && f.AutomaticRoute && f.VpnsUp.Count > 1)
            Add("vpns", Localization.T("Several VPNs are up: ") + string.Join(", ", f.VpnsUp) + Localization.T(". Pick the one your friends are in under Advanced."), found);

        if (f.VpnNote.Length > 0)
            Add("vpn", f.VpnNote, found);

        // Duration makes the skew absolute, so a clock that is ahead and one that is behind both
        // count. A null skew means the clock was not checked.
        if (f.ClockSkew is { } skew && skew.Duration() > ClockLimit)
            Add("clock", Localization.T("This PC's clock is wrong, so VPN certificates can fail. Set the date and time in Windows."), found);

        return found;
    }

    private static void Add(string id, string text, List<CheckProblem> problems, CheckFix fix = CheckFix.None)
        => problems.Add(new CheckProblem(id, text, fix));

    // ---- network checks (pure) ----

    /// <summary>True for a Shared Address Space address (RFC 6598, 100.64.0.0/10): a carrier-grade NAT.</summary>
    public static bool IsCarrierNat(string address)
    {
        if (!IPAddress.TryParse(address, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        var b = ip.GetAddressBytes();
        return b is { Length: >= 2 } && b[0] == 100 && b[1] >= 64 && b[1] <= 127;
    }

    /// <summary>
    /// Reads the enabled inbound rules. Block is true when a block rule names this program.
    /// AllowMissing is true when no rule ALLOWS TCP, or no rule ALLOWS UDP, on the port; rules that
    /// cover all programs count too.
    /// </summary>
    public static (bool Block, bool AllowMissing) ReadRules(IEnumerable<FirewallRuleInfo> rules, string exe, int port)
    {
        var mine = rules.Where(r => r.Inbound && r.Enabled).ToList();
        bool Covers(int protocol)
            => mine.Any(r => r.Allow
                && (r.Program.Length == 0 || string.Equals(r.Program, exe, StringComparison.OrdinalIgnoreCase))
                && (r.Protocol == AnyProtocol || r.Protocol == protocol)
                && CoversPort(r.Ports, port));
        // Only rules that name this program count as a block. Block rules for all programs are
        // ignored here.
        var block = mine.Where(r => string.Equals(r.Program, exe, StringComparison.OrdinalIgnoreCase)).ToList().Any(r => !r.Allow);
        // One missing protocol is enough. TCP allowed without UDP still counts as missing.
        return (block, !Covers(TcpProtocol) || !Covers(UdpProtocol));
    }

    /// <summary>
    /// An empty or "*" port list covers every port. Each part is one port or an inclusive range, so
    /// port 1500 matches "80, 1000-2000". A part that does not parse matches nothing.
    /// </summary>
    private static bool CoversPort(string ports, int port) => ports is "" or "*" || ports.Split(',').Any(part =>
    {
        var bounds = part.Trim().Split('-');
        return int.TryParse(bounds[0], out var low)
            && (bounds.Length == 1 ? low == port
                : int.TryParse(bounds[1], out var high) && port >= low && port <= high);
    });

    /// <summary>The PID that `netstat -ano` lists for a UDP or TCP port, or null if none is using it.</summary>
    public static int? PortHolderPid(string netstat, int port)
    {
        foreach (var line in netstat.Split('\n'))
        {
            // A null separator array splits on any whitespace, so the column padding disappears.
            var c = line.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
            // UDP lines have no state column (4 fields), TCP lines have 5.
            if (c.Length < 4 || c[0] is not ("TCP" or "UDP")) continue;
            // The colon keeps port 80 from matching ":8080", because that address ends in "080",
            // not ":80".
            if (!c[1].EndsWith(":" + port)) continue;
            // UDP has no LISTENING state, so any foreign column counts; TCP only counts when listening.
            if ((c[0] == "UDP" || c[2].EndsWith(":0")) && int.TryParse(c[^1], out var pid))
                return pid;
        }
        return null;
    }

    /// <summary>True when the port is free for both TCP and UDP.</summary>
    private static bool PortFree(int port)
    {
        try
        {
            // The port counts as free only if both a TCP listener and a UDP socket can bind it.
            // Any SocketException means it is busy.
            var tcp = new TcpListener(IPAddress.Any, port);
            tcp.Start();
            tcp.Stop();
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch (SocketException) { return false; }
    }

    // ---- Windows reads ----

    private static string HolderName(int port)
    {
        try
        {
            using var netstat = Process.Start(new ProcessStartInfo("netstat.exe", "-ano")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            if (netstat == null) return "";
            string output = netstat.StandardOutput.ReadToEnd();
            // Reading the output to the end before waiting keeps netstat from stalling on a full
            // pipe. The wait is capped at 3 seconds.
            netstat.WaitForExit(3000);
            if (PortHolderPid(output, port) is not { } pid) return "";
            using var holder = Process.GetProcessById(pid);
            return holder.ProcessName;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception or IOException)
        { return ""; }
    }

    /// <summary>Firewall rules through the COM interface, which needs no elevation. null if unreadable.</summary>
    private static (bool? Block, bool? AllowMissing) ReadFirewall(string exe, int port)
    {
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type == null) return (null, null);
            dynamic policy = Activator.CreateInstance(type)!;
            var rules = new List<FirewallRuleInfo>();
            foreach (dynamic r in policy.Rules)
                rules.Add(new FirewallRuleInfo(
                    (int)r.Direction == 1, (int)r.Action == 1, (bool)r.Enabled,
                    (string)r.ApplicationName ?? "", (int)r.Protocol, (string)r.LocalPorts ?? ""));
            var (block, missing) = ReadRules(rules, exe, port);
            return (block, missing);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or UnauthorizedAccessException)
        { return (null, null); }
    }

    // ---- the async half: gathers the facts the synchronous Detect reads ----

    public static async Task<CheckFacts> Gather(CheckFacts start, int port, string stun, bool gameRunning)
    {
        var exe = Path.Combine(Paths.BinariesDir, Paths.Program("bb-probe"));
        // When the binaries folder itself is absent, no file is reported missing.
        var facts = start with { MissingFiles = Directory.Exists(Paths.BinariesDir)
            ? new[] { "bb-probe", "bb-start" }.Select(Paths.Program).Where(f => !File.Exists(Path.Combine(Paths.BinariesDir, f))).ToArray()
            : Array.Empty<string>() };

        if (start.Hosting)
        {
            var (block, missing) = ReadFirewall(exe, port);
            facts = facts with { FirewallBlock = block, FirewallAllowMissing = missing };

            if (!gameRunning && !PortFree(port))
            {
                // A busy port is only a problem before launch; while the game itself holds it that is
                // the normal state. The error names the program when the name can be read.
                var next = Enumerable.Range(port + 1, 20).FirstOrDefault(p => p <= 65535 && PortFree(p));
                facts = facts with { PortBusy = true, PortHolder = HolderName(port), NextFreePort = next };
            }
        }

        // Everything below is skipped outright when the matchmaking address is switched off: the
        // friend-pasted party never talks to it, and a known-failed lookup is better recorded as
        // not-checked (null) than as a false conclusion.
        // "0" is the older saved word for the same switch; both mean off.
        if (stun is not ("off" or "0"))
        {
            string? publicAddr = null;
            bool lookupDone = true;
            try { publicAddr = await PartyCodes.PublicAddressAsync("", stun).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { lookupDone = false; }
            // Internet is null when the lookup threw, false when it returned no address, and true
            // otherwise. Detect reports only false, so a failed lookup adds no problem.
            facts = facts with { Internet = lookupDone ? publicAddr != null : null };
        }

        return facts;
    }
}
