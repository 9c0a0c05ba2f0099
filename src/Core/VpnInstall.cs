namespace BloodborneLauncher.Core;

/// <summary>
/// This machine's enrolment with the Nightwatch VPN, as saved in nightwatch-vpn.json: its id, its
/// certificate and profile, when to renew and when it expires (Unix seconds), and its two private keys,
/// stored only in protected form.
/// </summary>
public sealed class VpnInstall
{
    public string InstallId { get; set; } = "";
    public string Cert { get; set; } = "";
    public string CaBundle { get; set; } = "";
    public string Profile { get; set; } = "";
    public long Expires { get; set; }
    public long RenewAfter { get; set; }
    public string KeyProtected { get; set; } = "";
    public string TlsProtected { get; set; } = "";
}

/// <summary>An enrolment service and the pin of its key, the only trust the channel has.</summary>
public sealed record VpnEndpoint(string Host, int Port, string Pin)
{
    public string BaseUrl => $"https://{Host}:{Port}";
}

/// <summary>Why the VPN could not be made ready; a Linux helper's refusal carries its result in <see cref="Host"/>.</summary>
public sealed class VpnException : Exception
{
    public VpnFailure Failure { get; }
    public LinuxVpnResult Host { get; }
    /// <summary>How long the service asked to wait, for <see cref="VpnFailure.RateLimited"/>.</summary>
    public int RetryAfterSeconds { get; }

    public VpnException(VpnFailure failure) : base(failure.ToString()) => Failure = failure;

    public VpnException(VpnFailure failure, int retryAfterSeconds) : this(failure) => RetryAfterSeconds = retryAfterSeconds;

    public VpnException(LinuxVpnResult host) : this(VpnFailure.Host) => Host = host;
}
