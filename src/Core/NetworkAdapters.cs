namespace BloodborneLauncher.Core;

/// <summary>
/// One network interface, classified. <c>Ip</c> and <c>Mask</c> are held as packed numbers;
/// <see cref="IpText"/> gives the address as text.
/// <c>Rx1</c>/<c>Rx2</c> are two byte-counter samples of the adapter.
/// </summary>
public sealed record NetAdapter(
    string Name,
    uint Ip,
    uint Mask = 0,
    bool Loopback = false,
    bool Tunnel = false,
    bool Gateway = false,
    bool Physical = false,
    string Vendor = "",
    long[]? Rx1 = null,
    long[]? Rx2 = null)
{
    /// <summary>
    /// Recomputed on every read and not stored, so a copy made with a changed Ip shows the new
    /// address, and record equality ignores it.
    /// </summary>
    public string IpText => NetworkRoute.Text(Ip);
}

/// <summary>One row of the connection path display: a label, whether it's live, its address, and whether it runs over a VPN.</summary>
public sealed record Route(string Label, bool Connected, string Address, bool Vpn)
{
    /// <summary>
    /// One shared instance; positional properties are init-only, so no caller can alter it.
    /// Equality is by value, so any blank, unconnected row equals None.
    /// </summary>
    public static readonly Route None = new("", false, "", false);
}
