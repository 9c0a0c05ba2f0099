namespace BloodborneLauncher.Core;

/// <summary>
/// Time-limited actions whose deadlines are observed by polling state without sleeping the caller.
/// </summary>
public sealed class VpnConnection
{
    public static readonly TimeSpan ConnectLimit = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DisconnectLimit = TimeSpan.FromSeconds(15);

    public VpnPhase Phase { get; private set; } = VpnPhase.Off;
    public bool TimedOut { get; private set; }
    private DateTime _deadline;

    public bool Busy => Phase is VpnPhase.Connecting or VpnPhase.Disconnecting;

    public void BeginConnect(DateTime now) => Begin(VpnPhase.Connecting, now + ConnectLimit);
    public void BeginDisconnect(DateTime now) => Begin(VpnPhase.Disconnecting, now + DisconnectLimit);

    /// <summary>For when the backend never accepted the request and there is therefore nothing to wait for.</summary>
    public void Abort(bool tunnelUp)
    {
        // Settles straight to the observed tunnel state with no deadline, clearing any earlier
        // timeout.
        Phase = tunnelUp ? VpnPhase.On : VpnPhase.Off;
        TimedOut = false;
    }

    private void Begin(VpnPhase phase, DateTime deadline)
    {
        Phase = phase;
        _deadline = deadline;
        TimedOut = false;
    }

    /// <remarks>Settles on a timeout rather than staying Busy, so a dead backend cannot wedge the setting.</remarks>
    public VpnPhase Observe(bool tunnelUp, DateTime now)
    {
        // Outside Connecting and Disconnecting, done is always true, so Observe simply follows the
        // tunnel.
        var done = Phase switch
        {
            VpnPhase.Connecting => tunnelUp,
            VpnPhase.Disconnecting => !tunnelUp,
            _ => true,
        };
        // Past the deadline the phase still follows the real tunnel state, with TimedOut set. A
        // connect begun at t with the tunnel still down at t+60 s ends Off and timed out.
        if (done || now >= _deadline)
        {
            TimedOut = !done;
            Phase = tunnelUp ? VpnPhase.On : VpnPhase.Off;
        }
        return Phase;
    }
}
