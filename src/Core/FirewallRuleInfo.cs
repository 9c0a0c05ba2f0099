namespace BloodborneLauncher.Core;

/// <summary>
/// A firewall rule as enumerated from the OS, produced by the platform wrapper.
/// </summary>
public sealed record FirewallRuleInfo(
    bool Inbound,
    bool Allow,
    bool Enabled,
    string Program,
    int Protocol,
    string Ports);
