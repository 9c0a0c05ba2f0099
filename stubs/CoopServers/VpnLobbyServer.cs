// Stand-in for the co-op lobby server inside the VPN (UDP, 10.8.0.1:9310 on the real tunnel), which
// can't be had here. It runs on loopback and answers list requests with the parties it was given at
// its start, a page at a time, in the reply form that matches the request's level.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CoopServers;

/// <summary>One advertised party. RuleFlags and Insight are the rule byte's low bits and its padding
/// byte; with Rules false the party says nothing about its rules.</summary>
public sealed record LobbyParty(string Name, IPAddress Address, int Port, int Players, int Max, string Build,
    bool Password = false, bool Own = false, bool Invaders = false, string Mods = "",
    bool Rules = false, int RuleFlags = 0, int Insight = 0);

public sealed class VpnLobbyServer : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly IReadOnlyList<LobbyParty> _parties;
    private readonly int _pageSize;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Where clients send their requests (BB_PARTY_VPNLOBBY_ADDR takes it as ip:port).</summary>
    public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;
    /// <summary>The request types received, in order.</summary>
    public List<byte> Requests { get; } = new();

    public VpnLobbyServer(IReadOnlyList<LobbyParty> parties, int pageSize = 8)
    {
        _parties = parties;
        _pageSize = pageSize;
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            var d = got.Buffer;
            // A request is FA 4C 01, the type, then the 16-bit offset.
            if (d.Length != 6 || d[0] != 0xFA || d[1] != 0x4C || d[2] != 0x01) continue;
            lock (Requests) Requests.Add(d[3]);
            int level = d[3] switch { 14 => 4, 11 => 3, 8 => 2, 2 => 1, _ => 0 };
            if (level == 0) continue;
            await _udp.SendAsync(Reply(level, d[4] << 8 | d[5]), got.RemoteEndPoint);
        }
    }

    /// <summary>The page from the offset: header, reply type, total, echoed offset, row count, rows.</summary>
    private byte[] Reply(int level, int offset)
    {
        var rows = _parties.Skip(offset).Take(_pageSize).ToList();
        var frame = new List<byte> { 0xFA, 0x4C, 0x01, (byte)(level switch { 4 => 15, 3 => 12, 2 => 9, _ => 3 }),
            (byte)(_parties.Count >> 8), (byte)_parties.Count, (byte)(offset >> 8), (byte)offset, (byte)rows.Count };
        foreach (var p in rows)
        {
            frame.AddRange(p.Address.GetAddressBytes());
            frame.Add((byte)(p.Port >> 8));
            frame.Add((byte)p.Port);
            int flags = (p.Password ? 1 : 0) | (p.Own ? 2 : 0) | (level >= 2 && p.Invaders ? 4 : 0);
            frame.Add((byte)flags);
            frame.Add((byte)p.Players);
            frame.Add((byte)p.Max);
            // The newer forms carry six more bytes here; the stand-in sends them as zero.
            if (level >= 2) frame.AddRange(new byte[6]);
            var name = Encoding.UTF8.GetBytes(p.Name);
            frame.Add((byte)name.Length);
            frame.AddRange(name);
            frame.Add((byte)p.Build.Length);
            frame.AddRange(Encoding.ASCII.GetBytes(p.Build));
            if (level >= 3)
            {
                frame.Add((byte)p.Mods.Length);
                frame.AddRange(Encoding.ASCII.GetBytes(p.Mods));
            }
            if (level >= 4)
            {
                frame.Add((byte)(p.Rules ? 0x80 | p.RuleFlags & 0x1F : 0));
                frame.Add((byte)(p.Rules ? p.Insight : 0));
            }
        }
        return frame.ToArray();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
