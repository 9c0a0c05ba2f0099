using System.Linq;

namespace BloodborneLauncher.Core;

/// <summary>
/// What a reachable host announced, with its source IP and when it was last seen. Mods and rules
/// come from their own datagrams and are merged in when the list is read.
/// </summary>
public sealed record FoundParty(PartyAnnounce Info, string Ip, long SeenMs, string Mods = "", System.Collections.Generic.IReadOnlyDictionary<string, string>? Rules = null)
{
    public string Address => NetworkRoute.HostAddress(Ip, Info.Port);
}

/// <summary>
/// The lobby browser. Joiners collect host announcements, expire them after 6 s and drop their own
/// reflection. Every field is validated before it is shown.
///
/// WIRE FORMAT (UDP 9308):
///   Announce  0-2 magic FA 41 01   3 flags (bit0 started, bit1 lamps, bit2..5 only with bit6, bit7 reserved)
///             4..7 host id  8..9 TCP game port (big-endian)  10..11 seconds up (big-endian)  12 players  13 cap
///             14.. build label, character, area (each length-prefixed printable ASCII, max 64/16/32)
///   Mods      0-2 magic FA 4D 01   3..6 host id  7 label length  8.. label
///   Rules     0-2 magic FA 52 01   3..6 host id  7 flags (bits 0-4)  8 insight (0-2)
/// </summary>
public static class PartyDiscovery
{
    public const int Port = 9308;
    public const int MaxPacket = 160;
    public const int MaxBuild = 64;
    public const int MaxName = 16;
    public const int MaxArea = 32;
    public const int TtlMs = 6000;
    public const int MaxEntries = 64;
    public const int MaxPerSecond = 20;
    public const int MaxModsPacket = 263;

    /// <summary>
    /// A monotonic clock is used, so wall-clock changes cannot expire rows or reset rate buckets.
    /// </summary>
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    public static long NowMs => Clock.ElapsedMilliseconds;

    public static PartyAnnounce? Parse(System.ReadOnlySpan<byte> d)
    {
        // 17 bytes is the 14-byte header plus three length bytes, which allows an empty build
        // label and area. The name must be non-empty (checked below).
        if (d.Length < 17 || d.Length > MaxPacket) return null;
        if (d[0] != 0xFA || d[1] != 0x41 || d[2] != 0x01 || (d[3] & 0x80) != 0) return null;
        // Bits 2..5 are invite flags and are valid only when bit 6 is set. Without bit 6 they must
        // be zero.
        if ((d[3] & 0x3C) != 0 && (d[3] & 0x40) == 0) return null;
        uint id = (uint)d[4] << 24 | (uint)d[5] << 16 | (uint)d[6] << 8 | d[7];
        int port = d[8] << 8 | d[9];
        int up = d[10] << 8 | d[11];
        int players = d[12], max = d[13];
        if (port == 0 || max == 0 || max > 8 || players > max) return null;
        int at = 14;
        if (!Text(d, ref at, MaxBuild, out string build)) return null;
        if (!Text(d, ref at, MaxName, out string who)) return null;
        if (!Text(d, ref at, MaxArea, out string area)) return null;
        // Trailing bytes after the area are rejected, so each valid announce has exactly one
        // layout.
        if (at != d.Length || who.Length == 0) return null;
        // The raw flags byte is kept so AdoptEnv can read the invite bits.
        return new(id, port, up, players, max, (d[3] & 1) != 0, (d[3] & 2) != 0, build, who, area, d[3]);
    }

    public static (uint HostId, string Mods)? ParseMods(System.ReadOnlySpan<byte> d)
    {
        // The 9-byte minimum means the label is at least one byte. 263 is the 8-byte header plus
        // the largest one-byte length, 255.
        if (d.Length < 9 || d.Length > MaxModsPacket || d[0] != 0xFA || d[1] != 0x4D || d[2] != 0x01) return null;
        if (d[7] + 8 != d.Length) return null;
        var body = d[8..];
        if (!VpnLobby.ValidModsLabel(body)) return null;
        return ((uint)d[3] << 24 | (uint)d[4] << 16 | (uint)d[5] << 8 | d[6],
                System.Text.Encoding.ASCII.GetString(body));
    }

    /// <summary>Rules datagram -> host id + the rule shortlist as the env pairs the launcher sends.
    /// Malformed datagram = nothing learned.</summary>
    public static (uint HostId, System.Collections.Generic.Dictionary<string, string> Env)? ParseRules(System.ReadOnlySpan<byte> d)
    {
        if (d.Length != 9 || d[0] != 0xFA || d[1] != 0x52 || d[2] != 0x01) return null;
        // Rule bits 5..7 must be clear. Insight 0 maps to "parity", 1 to "full" and 2 to "0".
        if ((d[7] & 0xE0) != 0 || d[8] > 2) return null;
        return ((uint)d[3] << 24 | (uint)d[4] << 16 | (uint)d[5] << 8 | d[6], RulesEnv(d[7], d[8]));
    }

    /// <summary>Stable public rule values -> launcher env names.</summary>
    public static System.Collections.Generic.Dictionary<string, string> RulesEnv(int flags, int insight)
    {
        string Bit(int bit) => (flags & bit) != 0 ? "1" : "0";
        return new()
        {
            ["BB_PARTY_GUEST_LAMPS"] = Bit(1),
            ["BB_PARTY_GUEST_MARK"] = Bit(2),
            ["BB_PARTY_FULL_REWARDS"] = Bit(4),
            ["BB_PARTY_START"] = (flags & 8) != 0 ? "immediate" : "prologue_solo",
            ["BB_PARTY_ITEMS"] = Bit(16),
            ["BB_PARTY_GUEST_INSIGHT"] = insight == 1 ? "full" : insight == 2 ? "0" : "parity",
        };
    }

    /// <summary>One-byte length + bytes; printable ASCII only (display strings).</summary>
    static bool Text(System.ReadOnlySpan<byte> d, ref int pos, int limit, out string text)
    {
        text = "";
        if (pos >= d.Length) return false;
        int n = d[pos++];
        // pos stays within 160 and n within 255, so pos + n cannot overflow.
        if (n > limit || pos + n > d.Length) return false;
        var s = d.Slice(pos, n);
        // Only bytes 32..126 are allowed, so no control characters or non-ASCII reach the display.
        for (int i = 0; i < s.Length; i++) if (s[i] < 32 || s[i] >= 127) return false;
        text = System.Text.Encoding.ASCII.GetString(d.Slice(pos, n));
        pos += n;
        return true;
    }

    /// <summary>A host's build matches when it starts with the prefix and does not continue
    /// with `beta.`.</summary>
    public static bool BuildMatches(string hostBuild, string prefix) =>
        hostBuild.StartsWith(prefix, System.StringComparison.Ordinal) &&
        !hostBuild.AsSpan(prefix.Length).StartsWith("beta.", System.StringComparison.Ordinal);

    /// <summary>
    /// The trailing dash keeps version "1.2" from matching a build like "nightwatch-coop-1.20-x".
    /// </summary>
    public static string BuildPrefix(string version) => "nightwatch-coop-" + version + "-";

    public enum RowState { Join, Full, OtherBuild }

    /// <summary>
    /// A build mismatch wins over a full party. Players above Max cannot occur after Parse.
    /// </summary>
    public static RowState StateOf(PartyAnnounce info, string prefix) =>
        !BuildMatches(info.Build, prefix) ? RowState.OtherBuild
        : info.Players >= info.Max ? RowState.Full
        : RowState.Join;

    public static bool Selected(FoundParty party, string savedCode) =>
        savedCode.Trim().Equals(party.Address, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>A seen party's settings as launcher env: party size, the host's rules, and the
    /// invite flags when the announce carries them.</summary>
    public static System.Collections.Generic.Dictionary<string, string> AdoptEnv(PartyAnnounce info, System.Collections.Generic.IReadOnlyDictionary<string, string>? rules = null)
    {
        var e = new System.Collections.Generic.Dictionary<string, string>();
        var size = PartySize(info.Max);
        if (size != null) e["BB_PARTY_MAX"] = size;
        foreach (var (k, v) in rules ?? new System.Collections.Generic.Dictionary<string, string>())
            e[k] = v;
        if ((info.Flags & 0x40) == 0) return e;
        // When bit 6 is set, the announce's lamps bit overrides any lamps value from the rules
        // datagram.
        e["BB_PARTY_GUEST_LAMPS"] = (info.Flags & 4) != 0 ? "1" : "0";
        e["BB_PARTY_HEADSTONES"] = (info.Flags & 8) != 0 ? "1" : "0";
        e["BB_PARTY_GUEST_TALK"] = (info.Flags & 16) != 0 ? "1" : "0";
        e["BB_PARTY_SHARED_DROP_ROLL"] = (info.Flags & 32) != 0 ? "1" : "0";
        return e;
    }

    /// <summary>`key=value` lines -> the adopted settings. Strict on the known keys; anything
    /// else is ignored, not guessed at.</summary>
    public static System.Collections.Generic.Dictionary<string, string> ParseAdopt(string text)
    {
        var r = new System.Collections.Generic.Dictionary<string, string>();
        foreach (var line in text.Split('\n'))
        {
            var kv = line.Trim().Split('=', 2);
            if (kv.Length == 2 && kv[0] switch
            {
                "BB_PARTY_MAX" => int.TryParse(kv[1], out int m) && PartySize(m) == kv[1],
                "BB_PARTY_GUEST_LAMPS" or "BB_PARTY_HEADSTONES" or "BB_PARTY_GUEST_TALK"
                    or "BB_PARTY_SHARED_DROP_ROLL" => kv[1] is "0" or "1",
                _ => false,
            }) r[kv[0]] = kv[1];
        }
        return r;
    }

    /// <summary>Party sizes 2..6; anything else is null.</summary>
    public static string? PartySize(int max) => max is >= 2 and <= 6 ? max.ToString() : (string?)null;

    /// <summary>Which network a found host's address means.</summary>
    public static string Tag(FoundParty party, System.Collections.Generic.IEnumerable<NetAdapter> adapters)
    {
        uint ip = NetworkRoute.Parse(party.Ip);
        // The tunnel range is checked before any adapter, so it wins even when an adapter subnet
        // also covers it.
        if (VpnLobby.IsTunnelAddress(ip)) return "Nightwatch Online";
        // Adapters with a zero IP or mask are skipped, since a zero mask would match every
        // address. The first matching subnet decides.
        var match = System.Linq.Enumerable.FirstOrDefault(adapters, a => a.Ip != 0 && a.Mask != 0 && (a.Ip & a.Mask) == (ip & a.Mask));
        return match is null || NetworkRoute.KindOf(match) == VpnKind.None ? "LAN" : "VPN";
    }

    /// <summary>The network picker: usable labels in adapter order plus whether a Tailscale
    /// adapter has an address. Labels are `LAN` or the adapter name.</summary>
    public static (System.Collections.Generic.List<string> Labels, bool TailscaleUp) Networks(System.Collections.Generic.IEnumerable<NetAdapter> adapters)
    {
        var list = adapters.ToList();
        // Distinct folds several plain LAN adapters into one "LAN" entry.
        return (list.Where(NetworkRoute.DiscoveryOk).Select(a => NetworkRoute.KindOf(a) == VpnKind.None ? "LAN" : NetworkRoute.Label(a)).Distinct().ToList(),
                list.Any(a => a.Ip != 0 && NetworkRoute.KindOf(a) == VpnKind.Tailscale));
    }

    /// <summary>Collected hosts. Rows come from receives only: own reflections dropped by IP,
    /// malformed or wrong-magic datagrams dropped silently, gone after 6 s, capped at
    /// 64 (new hosts are refused while full), listed by name, then address.</summary>
    public sealed class Book
    {
        readonly object _lock = new();
        readonly System.Collections.Generic.HashSet<string> _own;
        /// <summary>
        /// Rows are keyed by host id alone, so the same id from a second IP replaces the row.
        /// Extras are keyed by (IP, id), so mods or rules from another source never attach to it.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<uint, FoundParty> _entries = new();
        readonly System.Collections.Generic.Dictionary<(string Ip, uint Id), (string Mods, System.Collections.Generic.IReadOnlyDictionary<string, string>? Rules, long Ms)> _extra = new();
        readonly System.Collections.Generic.Dictionary<string, (long Sec, int Count)> _rate = new();

        public Book(System.Collections.Generic.IEnumerable<string>? ownIps = null) =>
            _own = new(ownIps ?? System.Array.Empty<string>());

        /// <summary>Feed one received datagram; returns whether a row changed.</summary>
        public bool Feed(System.ReadOnlySpan<byte> data, string ip, long nowMs)
        {
            // _own is only read after construction, so this check runs outside the lock.
            if (_own.Contains(ip)) return false;
            lock (_lock)
            {
                // Every datagram draws from its source IP's budget (20/s) before validation.
                long sec = nowMs / 1000;
                // The budget is per wall-second bucket (nowMs / 1000), not a sliding window. A
                // datagram in a new second starts the count at zero.
                var r = _rate.TryGetValue(ip, out var slot) && slot.Sec == sec ? slot : (Sec: sec, Count: 0);
                _rate[ip] = (r.Sec, r.Count + 1);
                // Pruning starts only past 256 tracked sources and drops slots older than the
                // previous second. The map can stay above 256 while that many sources are still
                // recent.
                if (_rate.Count > 256)
                    foreach (var k in _rate.Where(k => k.Value.Sec < sec - 1).Select(k => k.Key).ToList()) _rate.Remove(k);
                // r.Count is the count before this datagram, so the first 20 in a second pass and
                // the 21st is refused. The slot is still bumped, so a flooding source stays
                // refused until the second rolls over.
                if (r.Count >= MaxPerSecond) return false;
                // Mods and rules datagrams extend cached host rows; neither changes presence or member counts.
                var mods = ParseMods(data);
                var rules = mods is null ? ParseRules(data) : null;
                if (mods is not null || rules is not null)
                {
                    var key = (ip, mods?.HostId ?? rules!.Value.HostId);
                    if (!_extra.ContainsKey(key) && _extra.Count >= MaxEntries)
                    {
                        Expire(nowMs);
                        if (_extra.Count >= MaxEntries) return false;
                    }
                    // Mods and rules arrive in separate datagrams, so each keeps the other's last
                    // value. Any accepted datagram refreshes the shared timestamp that Expire
                    // checks.
                    var prior = _extra.TryGetValue(key, out var l) ? l : (Mods: "", Rules: (System.Collections.Generic.IReadOnlyDictionary<string, string>?)null, Ms: 0L);
                    _extra[key] = (mods?.Mods ?? prior.Mods, rules?.Env ?? prior.Rules, nowMs);
                    return true;
                }
                var info = Parse(data);
                if (info is null) return false;
                // A known id may always refresh its row. Expiry runs only when a new id meets a
                // full book.
                if (!_entries.ContainsKey(info.Id) && _entries.Count >= MaxEntries)
                {
                    Expire(nowMs);
                    if (_entries.Count >= MaxEntries) return false;
                }
                // The fresh record carries no Mods or Rules. Snapshot merges them back from _extra
                // by the row's current IP.
                _entries[info.Id] = new(info, ip, nowMs);
                return true;
            }
        }

        void Expire(long nowMs)
        {
            // A row aged exactly 6000 ms is kept, because the test is strictly greater than TtlMs.
            foreach (var k in _entries.Where(e => nowMs - e.Value.SeenMs > TtlMs).Select(e => e.Key).ToList())
                _entries.Remove(k);
            foreach (var k in _extra.Where(e => nowMs - e.Value.Ms > TtlMs).Select(e => e.Key).ToList())
                _extra.Remove(k);
        }

        /// <summary>Drop expired rows and return the current list (host name, then address, order).</summary>
        public System.Collections.Generic.List<FoundParty> Snapshot(long nowMs)
        {
            lock (_lock)
            {
                Expire(nowMs);
                return _entries.Values.Select(e =>
                        {
                            if (!_extra.TryGetValue((e.Ip, e.Info.Id), out var x)) return e;
                            return e with { Mods = x.Mods, Rules = x.Rules };
                        })
                        .OrderBy(e => e.Info.Name, System.StringComparer.OrdinalIgnoreCase)
                        .ThenBy(e => e.Ip, System.StringComparer.Ordinal)
                        .ToList();
            }
        }

        public void Clear() { lock (_lock) { _entries.Clear(); _extra.Clear(); _rate.Clear(); } }
    }

    /// <summary>Listens on UDP 9308 and feeds a Book.</summary>
    public sealed class Listener : System.IDisposable
    {
        readonly Book _book;
        readonly System.Func<System.Collections.Generic.IReadOnlyList<NetAdapter>> _adapters;
        readonly System.Threading.Thread _thread;
        volatile bool _stop;
        public volatile string Error = "";
        readonly int _port;
        // Off by default: only sources the adapters allow feed the book.
        readonly bool _anySource;

        /// <summary>Binds UDP on the wildcard address at the given port (0 = OS-assigned).
        /// Adapters are re-queried per datagram so a changed network lines up with the row's IP.</summary>
        public Listener(Book book, System.Func<System.Collections.Generic.IReadOnlyList<NetAdapter>> adapters, int port = Port, bool anySource = false)
        {
            _anySource = anySource; _book = book; _adapters = adapters; _port = port;
            _thread = new(Run) { IsBackground = true, Name = "party discovery" };
            _thread.Start();
        }

        void Run()
        {
            System.Net.Sockets.Socket sock;
            try
            {
                sock = new(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
                sock.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.IpTimeToLive, true);
                sock.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, _port));
                // The timeout lets the loop re-check _stop at least every 500 ms.
                sock.ReceiveTimeout = 500;
            }
            catch (System.Net.Sockets.SocketException e) { Error = e.Message; return; }
            using (sock)
            {
                var buf = new byte[512];
                System.Net.EndPoint from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                while (!_stop)
                {
                    int n;
                    try { n = sock.ReceiveFrom(buf, ref from); }
                    catch (System.Net.Sockets.SocketException se) when (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset || se.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut) { continue; }
                    catch (System.Exception e) when (e is System.Net.Sockets.SocketException || e is System.ObjectDisposedException) { return; } // socket closed
                    if (n <= 0 || from is not System.Net.IPEndPoint ep) continue;
                    // MapToIPv4 keeps the string in the same form as the own-IP set and the Book's
                    // keys.
                    string ip = ep.Address.MapToIPv4().ToString();
                    if (_anySource || NetworkRoute.SourceAllowed(NetworkRoute.Parse(ip), _adapters())) _book.Feed(buf.AsSpan(0, n), ip, NowMs);
                }
            }
        }

        public void Dispose()
        {
            // The loop sees the flag within its 500 ms receive timeout and closes the socket itself.
            _stop = true;
        }
    }
}
