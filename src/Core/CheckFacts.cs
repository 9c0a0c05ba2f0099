namespace BloodborneLauncher.Core;

/// <summary>
/// The facts the pre-flight reasons over, gathered once by the platform so
/// <see cref="PreflightChecks.Evaluate"/> stays pure. Null = could not be
/// determined (e.g. clock offline → skip rather than false-alarm).
/// </summary>
public sealed record CheckFacts
{
    public bool   Hosting
    { 
        get; 
        init; 
        }

    public bool   PublicParty
    { 
        get; 
        init; 
        }

    /// <summary>Whether a blocking firewall rule was found.</summary>
    public bool?   FirewallBlock        { get; init; }

    /// <summary>
    /// Null when the allow-rule lookup could not be made.
    /// </summary>
    public bool?   FirewallAllowMissing { get; init; }

    public bool   PortBusy
    { 
        get; 
        init; 
        }

    public string PortHolder
    { 
        get; 
        init; 
        } = "";

    public int    NextFreePort
    { 
        get; 
        init; 
        }

    /// <summary>
    /// Null means reachability is unknown, which differs from false.
    /// </summary>
    public bool?  Internet
    { 
        get; 
        init; 
        }

    public string LocalAddress
    { 
        get; 
        init; 
        } = "";

    public IReadOnlyList<string>   VpnsUp       
    { 
        get; 
        init; 
        } = [];

    public bool  AutomaticRoute           
    { 
        get; 
        init; 
        } = true;

    public string VpnNote 
    { 
        get; 
        init; 
        } = "";

    /// <summary>
    /// Null when the offset could not be measured; per the record's rule, the skew check is then
    /// skipped rather than raising a false alarm.
    /// </summary>
    public TimeSpan?               ClockSkew    
    { 
        get; 
        init; 
        }

    /// <summary>Paths of required files that are missing.</summary>
    public IReadOnlyList<string> MissingFiles        { get; init; } = [];
}
