using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BloodborneLauncher.Core;

/// <summary>
/// The machine's networks as the party sees them: which adapters are plain LAN and which are a VPN,
/// and which of them a host is reached over. IPv4 addresses are packed big-endian, 10.8.0.1 as 0x0A080001.
/// </summary>
public static class NetworkRoute
{
    /// <summary>Every IPv4 address of every interface that is up, one adapter each.</summary>
    public static IReadOnlyList<NetAdapter> Enumerate()
    {
        var list = new List<NetAdapter>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            var ip = nic.GetIPProperties();
            bool gateway = ip.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            foreach (var unicast in ip.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
                list.Add(new NetAdapter(nic.Name, Parse(unicast.Address.ToString()), Parse(unicast.IPv4Mask.ToString()),
                    Loopback: nic.NetworkInterfaceType == NetworkInterfaceType.Loopback,
                    Tunnel: nic.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp,
                    Gateway: gateway,
                    Physical: nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211,
                    Vendor: nic.Description));
        }
        return list;
    }

    /// <summary>Dotted IPv4 text packed into a number; anything else is 0.</summary>
    public static uint Parse(string ip) =>
        IPAddress.TryParse(ip, out var address) && address.AddressFamily == AddressFamily.InterNetwork
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes())
            : 0;

    public static string Text(uint ip) => $"{ip >> 24}.{(ip >> 16) & 255}.{(ip >> 8) & 255}.{ip & 255}";

    /// <summary>The <c>host:port</c> a friend joins.</summary>
    public static string HostAddress(string ip, int port) => $"{ip}:{port}";

    /// <summary>
    /// The VPN an adapter belongs to: by name for ZeroTier, by address range as the log redaction names
    /// them, and Other for any other tunnel, the Nightwatch one included.
    /// </summary>
    public static VpnKind KindOf(NetAdapter a)
    {
        if (a.Loopback || a.Ip == 0) return VpnKind.None;
        if ((a.Name + " " + a.Vendor).Contains("ZeroTier", StringComparison.OrdinalIgnoreCase)) return VpnKind.ZeroTier;
        return LogCopy.VpnKind(a.IpText) switch
        {
            "Radmin" => VpnKind.Radmin,
            "Hamachi" => VpnKind.Hamachi,
            "Tailscale" => VpnKind.Tailscale,
            _ => a.Tunnel || VpnLobby.IsTunnelAddress(a.Ip) ? VpnKind.Other : VpnKind.None,
        };
    }

    /// <summary>What the picker and the route row call an adapter: its name.</summary>
    public static string Label(NetAdapter a) => a.Name;

    /// <summary>An adapter other machines can find parties on: an address that is neither loopback nor link-local.</summary>
    public static bool DiscoveryOk(NetAdapter a) => a.Ip != 0 && !a.Loopback && (a.Ip & 0xFFFF0000) != 0xA9FE0000;

    /// <summary>A datagram counts only when it comes from the subnet of one of these adapters.</summary>
    public static bool SourceAllowed(uint ip, IEnumerable<NetAdapter> adapters) =>
        ip != 0 && adapters.Any(a => DiscoveryOk(a) && a.Mask != 0 && (a.Ip & a.Mask) == (ip & a.Mask));

    /// <summary>The labels of the VPNs that are up, in adapter order.</summary>
    public static List<string> VpnLabels(IEnumerable<NetAdapter> adapters) =>
        adapters.Where(a => DiscoveryOk(a) && KindOf(a) != VpnKind.None).Select(Label).Distinct().ToList();

    /// <summary>The plain local network: an adapter with a gateway first, then a physical one.</summary>
    public static NetAdapter? SelectLan(IEnumerable<NetAdapter> adapters) =>
        adapters.Where(a => DiscoveryOk(a) && KindOf(a) == VpnKind.None)
            .OrderByDescending(a => a.Gateway).ThenByDescending(a => a.Physical).FirstOrDefault();

    /// <summary>The party_vpn setting read as a choice: "auto" (or nothing), "off" for the internet, else a VPN's label.</summary>
    public static HostOver HostOverOf(string pref) => pref switch
    {
        "" or "auto" => HostOver.Automatic,
        "off" => HostOver.Internet,
        _ => HostOver.Vpn,
    };

    /// <summary>
    /// The way friends reach this host: the VPN the preference names (matched either way round, ignoring
    /// case, as the picker does), or with "auto" the first VPN that is up; else the LAN. None over the internet.
    /// </summary>
    public static Route Choose(IEnumerable<NetAdapter> adapters, string pref, int port)
    {
        var list = adapters.ToList();
        var over = HostOverOf(pref);
        if (over == HostOver.Internet) return Route.None;
        var vpn = list.FirstOrDefault(a => DiscoveryOk(a) && KindOf(a) != VpnKind.None
            && (over == HostOver.Automatic || Label(a).Contains(pref, StringComparison.OrdinalIgnoreCase)
                || pref.Contains(Label(a), StringComparison.OrdinalIgnoreCase)));
        if (vpn is not null) return new Route(Label(vpn), true, HostAddress(vpn.IpText, port), true);
        return SelectLan(list) is { } lan ? new Route("LAN", true, HostAddress(lan.IpText, port), false) : Route.None;
    }
}
