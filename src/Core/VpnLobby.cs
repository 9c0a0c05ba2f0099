using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>One advertised game from a lobby reply.</summary>
public sealed class LobbyGame
{
    public required string Name { get; init; }
    public required int Players { get; init; }
    public required int Max { get; init; }
    public required bool Password { get; init; }
    public required string Build { get; init; }
    public required bool Own { get; init; }
    /// <summary>Big-endian, as read off the wire.</summary>
    public required uint Ip { get; init; }
    public required int Port { get; init; }
    public bool Invaders { get; init; }
    public string Mods { get; init; } = "";
    public IReadOnlyDictionary<string, string>? Rules { get; init; }

    /// <summary>
    /// Example: Invaders with 3 of 4 players is invadable, and 4 of 4 is not.
    /// </summary>
    public bool Invadable => Invaders && Players < Max;

    /// <summary>The <c>host:port</c> string a friend pastes into the join dialog.</summary>
    public string JoinCode => NetworkRoute.HostAddress(NetworkRoute.Text(Ip), Port);

    public override string ToString() => Name;
}

/// <summary>
/// The client side of the lobby server that lives inside the tunnel: it pages through the list of
/// advertised games over UDP, stepping down to an older request form when the server does not
/// answer the newer one.
/// </summary>
public static class VpnLobby
{
    public const int Port = 9310;
    public const int PollMs = 5000;
    public const int TimeoutMs = 1000;
    public const int MaxPages = 20;
    public const string Address = "10.8.0.1";

    private const int FlagPassword = 1;
    private const int FlagOwn = 2;
    private const int FlagInvaders = 4;
    private const int FlagBoss = 8;

    private const byte TypeReply = 3;
    private const byte TypeList2 = 8;
    private const byte TypeReply2 = 9;
    private const byte TypeList3 = 11;
    private const byte TypeReply3 = 12;
    private const byte TypeList4 = 14;
    private const byte TypeReply4 = 15;

    /// <summary>The rule byte's "rules present" bit.</summary>
    private const int RulesKnown = 0x80;

    /// <summary>The longest mods label a reply may carry.</summary>
    public const int MaxModsLabel = 255;

    /// <summary>
    /// When a server does not answer the newer request form, the lower level it did answer is kept in
    /// <see cref="_cap"/> and used until this tick count; after that the newest form is tried again.
    /// </summary>
    private static long _capUntil;
    /// <summary>
    /// This starts at 4, the newest request form.
    /// </summary>
    private static int _cap = 4;

    /// <summary>
    /// Tunnel addresses lie in 10.8.0.0/22, excluding the network address, the server (10.8.0.1)
    /// and the broadcast address.
    /// </summary>
    public static bool IsTunnelAddress(uint ip) =>
        (ip & 0xFFFFFC00U) == 0x0A080000 && ip != 0x0A080000 && ip != 0x0A080001 && ip != 0x0A0803FF;

    /// <summary>The address of the first adapter that sits on the tunnel, if any.</summary>
    public static string? TunnelIp(IEnumerable<NetAdapter> adapters) =>
        adapters.FirstOrDefault(a => IsTunnelAddress(a.Ip))?.IpText;

    /// <summary>Dev hook: BB_PARTY_VPNLOBBY_ADDR=ip:port aims the fetch somewhere else.</summary>
    public static IPEndPoint? TestTarget()
    {
        var v = Environment.GetEnvironmentVariable("BB_PARTY_VPNLOBBY_ADDR");
        return !string.IsNullOrEmpty(v) && IPEndPoint.TryParse(v, out var ip) ? ip : null;
    }

    /// <summary>
    /// Six bytes: the FA 4C 01 header, the request type, then the offset big-endian. Offset 300 at
    /// level 4 gives FA 4C 01 0E 01 2C. Level 1 or below sends type 2.
    /// </summary>
    public static byte[] ListRequest(int offset, int level = 1) =>
        [0xFA, 0x4C, 0x01, level switch { >= 4 => TypeList4, 3 => TypeList3, 2 => TypeList2, _ => 0x02 },
         (byte)(offset >> 8), (byte)offset];

    /// <summary>
    /// A mods label is 1..=255 bytes of [a-z0-9_:+.@-]. An empty or over-long label is malformed,
    /// never truncated.
    /// </summary>
    public static bool ValidModsLabel(ReadOnlySpan<byte> label)
    {
        if (label.Length is < 1 or > MaxModsLabel) return false;
        foreach (var b in label)
            if (b is not ((>= (byte)'a' and <= (byte)'z') or (>= (byte)'0' and <= (byte)'9')
                   or (byte)'_' or (byte)':' or (byte)'+' or (byte)'.' or (byte)'@' or (byte)'-'))
                return false;
        return true;
    }

    /// <summary>The game list out of one reply, or null when it is not one we can account for.
    /// Strict by design: a datagram that fails here is our peer going wrong, and the caller turns
    /// that into an error the user can act on rather than an empty lobby.</summary>
    public static (int Total, int Got, List<LobbyGame>? Games)? ParseReply(ReadOnlySpan<byte> d)
    {
        // A frame is 9 to 1024 bytes: the FA 4C 01 header, one of four reply types, a 16-bit
        // total, a 16-bit echoed offset and a row count.
        if (d.Length is < 9 or > 1024 || d[0] != 0xFA || d[1] != 0x4C || d[2] != 0x01 ||
            d[3] is not (TypeReply or TypeReply2 or TypeReply3 or TypeReply4)) return null;
        // Types 9, 12 and 15 add six bytes per row, 12 and 15 add a mods label, and only 15 adds
        // the rule bytes.
        bool withRules = d[3] == TypeReply4, v2 = d[3] is TypeReply2 or TypeReply3 or TypeReply4, withMods = d[3] is TypeReply3 or TypeReply4;
        // The row count is one byte, so a page holds at most 255 rows.
        int total = d[4] << 8 | d[5], offset = d[6] << 8 | d[7], n = d[8];
        int i = 9;
        var list = new List<LobbyGame>();
        // Every byte of the frame must be accounted for by the rows themselves.
        var enc = new UTF8Encoding(false, true);
        // Old rows may set only password and own (1|2). Newer rows may also set invaders and boss
        // (4|8). Any other bit rejects the frame.
        var recordFlags = 3 | (v2 ? 12 : 0);
        for (int k = 0; k < n; k++)
        {
            // The fixed part of a row is 10 bytes, or 16 in the newer forms. The six extra bytes
            // sit before the name length, so moving i by 6 lets d[i + 9] read the name length in
            // both layouts.
            if (i + (v2 ? 16 : 10) > d.Length) return null;
            uint ip = (uint)d[i] << 24 | (uint)d[i + 1] << 16 | (uint)d[i + 2] << 8 | d[i + 3];
            int port = d[i + 4] << 8 | d[i + 5], flags = d[i + 6];
            int players = d[i + 7], max = d[i + 8];
            if (v2)
            {
                byte wb = d[i + 13]; int rb = d[i + 14];
                // The byte at 13 must be 0..4, and the byte at 14 must be 0..7 or 255.
                if (wb > 4 || rb > 7 && rb != MaxModsLabel) return null;
                i += 6;
            }
            byte nameLen = d[i + 9];
            i += 10;
            // The +1 reserves the build length byte that follows the name.
            if ((flags & ~recordFlags) != 0 || port < 1024 || max is < 1 or > 8 ||
                players > max || nameLen == 0 || i + nameLen + 1 > d.Length) return null;
            string name;
            // The strict decoder throws on invalid UTF-8. Its DecoderFallbackException derives
            // from ArgumentException.
            try { name = CleanName(enc.GetString(d.Slice(i, nameLen))); }
            catch (ArgumentException) { return null; }
            i += nameLen;
            int bLen = d[i++];
            // A name made only of dropped characters is rejected.
            if (i + bLen > d.Length || name.Length == 0) return null;
            // Printable ASCII only.
            foreach (byte b in d.Slice(i, bLen)) if (b is < 32 or >= 127) return null;
            string build = Encoding.ASCII.GetString(d.Slice(i, bLen));
            i += bLen;
            string mods = "";
            if (withMods)
            {
                // The mods length byte must be present. Zero means no label, which bypasses
                // ValidModsLabel since that rejects empty labels.
                if (i >= d.Length) return null;
                int ml = d[i++];
                if (i + ml > d.Length || ml > 0 && !ValidModsLabel(d.Slice(i, ml))) return null;
                mods = Encoding.ASCII.GetString(d.Slice(i, ml));
                i += ml;
            }
            // The rule byte and its insight byte: unknown bits, or values without the rules bit, are
            // a hard parse error.
            Dictionary<string, string>? rules = null;
            if (withRules)
            {
                if (i + 2 > d.Length) return null;
                int rf = d[i], insight = d[i + 1];
                i += 2;
                if ((rf & 0x60) != 0 || insight > 2 || (rf & RulesKnown) == 0 && (rf | insight) != 0) return null;
                if ((rf & RulesKnown) != 0) rules = PartyDiscovery.RulesEnv(rf, insight);
            }
            list.Add(new()
            {
                Name = name, Players = players, Max = max, Password = (flags & FlagPassword) != 0,
                Own = (flags & FlagOwn) != 0, Build = build, Ip = ip, Port = port, Invaders = (flags & FlagInvaders) != 0,
                Mods = mods, Rules = rules
            });
        }
        // Trailing bytes after the last row reject the whole frame. Got is the echoed offset.
        return i != d.Length ? null : (total, offset, list);
    }

    /// <summary>
    /// Keeps at most 16 characters of a game name, dropping line and paragraph separators, controls,
    /// format, surrogate, private-use and unassigned characters, and any space other than U+0020.
    /// </summary>
    private static string CleanName(string name)
    {
        var bytes = new StringBuilder();
        int k = 0;
        foreach (var r in name.EnumerateRunes())
        {
            // The limit counts kept runes, not UTF-16 chars. An emoji counts once, and dropped
            // characters do not count.
            if (k >= 16) break;
            var cat = Rune.GetUnicodeCategory(r);
            if (cat is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control
                or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
                or UnicodeCategory.OtherNotAssigned)
                continue;
            // For example, U+00A0 no-break space is dropped.
            if (Rune.GetUnicodeCategory(r) == UnicodeCategory.SpaceSeparator && r.Value != ' ') continue;
            bytes.Append(r.ToString()); k++;
        }
        return bytes.ToString();
    }

    /// <summary>Games this client did not host, on the tunnel unless any address is allowed,
    /// sorted by name and then address.</summary>
    public static List<LobbyGame> Rows(IEnumerable<LobbyGame> games, bool anyAddress = false) =>
        games.Where(g => !g.Own && (anyAddress || IsTunnelAddress(g.Ip))).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
             .ThenBy(g => g.Ip).ToList();

    /// <summary>"nightwatch-coop-0.3.7-beta.8" reads as "0.3.7 beta 8"; a value that does not
    /// match is shown raw.</summary>
    public static string VersionOf(string build)
    {
        var m = Regex.Match(build, @"^nightwatch-coop-(\d+\.\d+\.\d+)(?:-beta\.(\d+))?(?:-|$)");
        if (!m.Success) return build;
        return m.Groups[2].Success ? $"{m.Groups[1].Value} beta {m.Groups[2].Value}" : m.Groups[1].Value;
    }

    /// <summary>
    /// One poll, answered within the caller's timeout. Null means no complete reply came back, so the
    /// row list must not be cleared by it. A bind address, when given, pins the source address.
    /// </summary>
    public static List<LobbyGame>? Fetch(IPEndPoint target, string? bindIp, int timeoutMs = TimeoutMs)
    {
        try
        {
            // A receive timeout surfaces as SocketException, which drives the step-down below.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = timeoutMs };
            // A malformed bind address throws FormatException, which the outer catch turns into
            // null.
            if (bindIp != null) s.Bind(new IPEndPoint(IPAddress.Parse(bindIp), 0));
            s.Connect(target);
            var all = new List<LobbyGame>();
            var buf = new byte[2048];
            int offset = 0;
            // Use the newest form unless a step-down is still within its five minutes.
            int level = Environment.TickCount64 >= Interlocked.Read(ref _capUntil) ? 4 : Volatile.Read(ref _cap);
            for (int pages = 0; pages < MaxPages; pages++)
            {
                // From the eighth page on, each request waits 550 ms, so a full 20-page fetch adds
                // 13 × 550 = 7150 ms.
                if (pages >= 7) Thread.Sleep(550);
                s.Send(ListRequest(offset, level));
                int n;
                for (;;)
                {
                    // Stepping down happens only on the first page. A timeout on a later page, or
                    // at level 1, escapes to the outer catch and the whole fetch returns null.
                    try { n = s.Receive(buf); break; }
                    catch (SocketException) when (level > 1 && pages == 0)
                    {
                        // No answer to the first page: step down to an older request form and
                        // remember it for five minutes.
                        level--;
                        Volatile.Write(ref _cap, level);
                        Interlocked.Exchange(ref _capUntil, Environment.TickCount64 + 300_000);
                        s.Send(ListRequest(offset, level));
                    }
                }
                var reply = ParseReply(buf.AsSpan(0, n));
                // A bad frame or a wrong echoed offset keeps the rows already gathered, or yields
                // null if there are none.
                if (reply is not { Total: var total, Got: var got, Games: { } page } || got != offset)
                    return all.Count > 0 ? all : null;
                all.AddRange(page);
                offset += page.Count;
                // Stop on an empty page or once the reported total has been read.
                if (page.Count == 0 || offset >= total) break;
            }
            // An empty list here means the server answered with no games, which differs from null.
            return all;
        }
        catch (Exception exc) when (exc is SocketException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls on a background thread for the life of the page. Values are null whenever the last poll
    /// got no complete answer — including while the destination is unknown — so the caller clears the
    /// rows rather than serving an old answer.
    /// </summary>
    public sealed class Poller : IDisposable
    {
        /// <summary>
        /// Each poll publishes a fresh list reference that this class never modifies afterwards.
        /// </summary>
        public volatile List<LobbyGame>? Games;
        public volatile bool Answered;
        private readonly Func<(IPEndPoint Target, string? BindIp)?> _source;
        private readonly ManualResetEventSlim _stop = new();

        /// <summary>The endpoint is asked for again before every poll.</summary>
        public Poller(Func<(IPEndPoint Target, string? BindIp)?> source)
        {
            _source = source;
            // As a background thread it does not keep the process alive at exit.
            new Thread(Run) { IsBackground = true, Name = "vpn lobby" }.Start();
        }

        private void Run()
        {
            do
            {
                // With no destination, the rows are cleared. The continue still goes through the
                // PollMs wait in the loop condition.
                if (_source() is not (var target, var bindIp))
                {
                    Answered = false; Games = null;
                    continue;
                }
                var got = VpnLobby.Fetch(target, bindIp);
                Answered = got is not null;
                Games = got;
            } while (!_stop.Wait(PollMs));
        }

        /// <summary>
        /// This wakes the wait at once, but a Fetch already in progress runs to its timeout first,
        /// and the thread is not joined.
        /// </summary>
        public void Dispose() => _stop.Set();
    }
}
