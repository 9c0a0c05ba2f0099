using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace BloodborneLauncher.Core;

/// <summary>
/// Invite codes in the BBP3 format: a 4-bit header - bit 0 LAN (then only the last IP byte), bit 1 password,
/// bit 3 default port - then the IP, an optional 16-bit port, the secret bytes (4 with a password, 6 without) and a
/// CRC whose width pads the bit string to whole 5-bit characters, written in groups of four.
/// Also finds the host's public IPv4 address, by a manual override or a STUN binding request.
/// </summary>
public static class PartyCodes
{
    public const string DefaultStun = "stun.l.google.com:19302";
    /// <summary>
    /// 32 symbols, one per 5-bit group, with I, L, O and U left out.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>CRC polynomials indexed by the CRC width, 8 to 12 bits.</summary>
    private static readonly uint[] Polynomials = [0x07, 0x119, 0x233, 0x385, 0x80F];

    private const int SecretBytes = 6;
    private const int SecretBytesWithPassword = 4;

    public static string Encode(bool lan, bool password, byte[] ipv4, int port, byte[] secret)
    {
        // Port 9307 sets header bit 8 and leaves the port out of the code.
        int header = (lan ? 1 : 0) | (password ? 2 : 0) | (port == 9307 ? 8 : 0);
        var bits = new List<byte>();
        void put(uint value, int count)
        {
            for (int i = count - 1; i >= 0; i--) bits.Add((byte)((value >> i) & 1));
        }
        put((uint)header, 4);
        // LAN codes carry only the last IPv4 byte.
        if (lan) put(ipv4[3], 8);
        else foreach (var b in ipv4) put(b, 8);
        if ((header & 8) == 0) put((uint)port, 16);
        for (int i = 0; i < (password ? SecretBytesWithPassword : SecretBytes); i++) put(secret[i], 8);
        int body = bits.Count;
        // The CRC width comes out between 8 and 12. Example: an internet code without password on
        // port 9307 has a body of 4 + 32 + 48 = 84 bits, so groups = 96 / 5 = 19 and k = 95 - 84 =
        // 11. With an explicit port the body is 100 bits, giving 22 groups and k = 10.
        int groups = (body + 8 + 4) / 5;  // the crc plus padding, rounded up to whole 5-bit characters
        int k = groups * 5 - body;
        // At this point bits holds only the body, so the CRC covers header, address, port and
        // secret.
        put(Crc(bits, k), k);
        var code = new System.Text.StringBuilder("BBP3");
        for (int g = 0; g < groups; g++)
        {
            // A dash goes before every fourth character, the first included. Example: 19
            // characters give "BBP3-" plus four groups of four and one group of three.
            if (g % 4 == 0) code.Append('-');
            int value = 0;
            for (int i = 0; i < 5; i++) value = (value << 1) | bits[g * 5 + i];
            code.Append(Alphabet[value]);
        }
        return code.ToString();
    }

    /// <summary>Division by the width-k polynomial, high bit first, starting from all ones.</summary>
    private static uint Crc(List<byte> bits, int k)
    {
        uint poly = Polynomials[k - 8];
        uint mask = (1u << k) - 1;
        // Starting at all ones makes leading zero bits change the CRC.
        uint r = mask;
        foreach (var bit in bits)
        {
            uint feedback = ((r >> (k - 1)) & 1) ^ bit;
            r = (r << 1) & mask;
            if (feedback != 0) r ^= poly;
        }
        return r;
    }

    /// <summary>The stored value is exactly sixteen hex digits, not all zero; anything else is no secret.</summary>
    public static byte[] ParseSecret(string text)
    {
        text = text?.Trim();
        // 8 bytes are sixteen hex digits. FromHexString takes either case and throws
        // FormatException on other characters.
        if (text is null || text.Length != (SecretBytes + 2) * 2) return null;
        try
        {
            var bytes = Convert.FromHexString(text);
            return bytes.Any(b => b != 0) ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>The 8-byte secret always exists; what differs is how many bytes the code carries.</summary>
    public static byte[] FitSecret(byte[] stored, bool password)
    {
        // Eight bytes are always kept, but the code carries at most six. Bytes 6 and 7 end up
        // zero.
        var secret = new byte[SecretBytes + 2];
        if (stored is { Length: SecretBytes + 2 } && stored.Any(b => b != 0)) stored.CopyTo(secret, 0);
        int share = password ? SecretBytesWithPassword : SecretBytes;
        // A new secret fills only the shared bytes and retries until they are not all zero.
        if (secret.All(b => b == 0))
        {
            do RandomNumberGenerator.Fill(secret.AsSpan(0, share));
            while (secret.Take(share).All(b => b == 0));
        }
        else if (secret[6] != 0 || secret[7] != 0 || (password && (secret[4] != 0 || secret[5] != 0)))
            Array.Clear(secret, share, secret.Length - share);
        // without a password, zero bytes 4 and 5 are filled with random ones
        else if (!password && secret[4] == 0 && secret[5] == 0)
            do RandomNumberGenerator.Fill(secret.AsSpan(4, 2));
            while (secret[4] == 0 && secret[5] == 0);
        return secret;
    }

    /// <summary>Loads this host's stored secret, missing or damaged being renewed; saved only when asked and only when it changed.</summary>
    public static byte[] HostSecret(string userDir, bool password, bool save)
    {
        string path = Path.Combine(userDir, "party_secret.txt");
        string text = null;
        try { if (File.Exists(path)) text = File.ReadAllText(path); } catch (IOException) { }
        var secret = FitSecret(ParseSecret(text), password);
        // The comparison lower-cases and trims what was read, so case or trailing whitespace alone
        // does not trigger a rewrite.
        string stored = Convert.ToHexString(secret).ToLowerInvariant();
        if (save && text?.Trim().ToLowerInvariant() != stored)
            try { Directory.CreateDirectory(userDir); File.WriteAllText(path, stored + "\n"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return secret;
    }

    /// <summary>Previously generated codes, read from the `internet=` and `lan=` lines; anything unreadable shows as blank.</summary>
    public static (string Internet, string Lan) ReadFile(string userDir)
    {
        // A missing file throws FileNotFoundException, an IOException, so both codes stay blank.
        string internet = "", lan = "";
        try
        {
            // When a key repeats, the later line wins.
            foreach (var line in File.ReadAllLines(Path.Combine(userDir, "party_code.txt")))
                if (line.StartsWith("internet=")) internet = line[9..].Trim();
                else if (line.StartsWith("lan=")) lan = line[4..].Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return (internet, lan);
    }

    /// <summary>The host's address for internet codes: the manual override when it resolves, otherwise a STUN answer. Null when neither resolves or when the setting turns discovery off.</summary>
    public static async Task<string> PublicAddressAsync(string overrideAddress, string stunServer, CancellationToken cancel = default)
    {
        overrideAddress = overrideAddress.Trim();
        // A ":port" suffix on the override is dropped; only the host part is resolved.
        if (overrideAddress.Length > 0 && await ResolveAsync(overrideAddress.Contains(':') ? overrideAddress[..overrideAddress.LastIndexOf(':')] : overrideAddress) is { } fixedAddress)
            return fixedAddress;
        stunServer = stunServer.Trim();
        // "off" or "0" turns off STUN only; a resolvable override is still returned above.
        if (stunServer is "off" or "0") return null;
        if (stunServer.Length == 0) stunServer = DefaultStun;
        int port = 19302;
        string host = stunServer;
        // Without a valid number after the last colon, the whole string is the host and port 19302
        // is used.
        if (stunServer.LastIndexOf(':') is > 0 and var colon && int.TryParse(stunServer[(colon + 1)..], out var parsed))
            (host, port) = (stunServer[..colon], parsed);
        if (port is < 1 or > 65535 || await ResolveAsync(host) is not { } server) return null;
        // At most three 2-second tries. Cancellation is checked only between tries.
        for (int attempt = 0; attempt < 3 && !cancel.IsCancellationRequested; attempt++)
            if (await StunOnceAsync(IPAddress.Parse(server), port, TimeSpan.FromSeconds(2)) is { } address)
                return address;
        return null;
    }

    /// <summary>An IPv4 literal as is, or a named host's first IPv4 address; null otherwise.</summary>
    private static async Task<string> ResolveAsync(string host)
    {
        // An IPv6 literal gives null instead of a DNS lookup.
        if (IPAddress.TryParse(host, out var literal))
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal.ToString() : null;
        try { return (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString(); }
        catch (SocketException) { return null; }
    }

    /// <summary>One binding request, one answer read within the timeout (null when none arrives in time).</summary>
    private static async Task<string> StunOnceAsync(IPAddress server, int port, TimeSpan timeout)
    {
        try
        {
            // the hand-rolled request is always 20 bytes (length 0), so the marker, type and transaction all sit at fixed offsets
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            byte[] request = new byte[20];
            request[1] = 1;  // binding request
            request[4] = 0x21; request[5] = 0x12; request[6] = 0xA4; request[7] = 0x42;
            // The random 12-byte transaction ID is what the reply must echo back.
            RandomNumberGenerator.Fill(request.AsSpan(8, 12));
            await udp.SendAsync(request, new IPEndPoint(server, port));
            using var timer = new CancellationTokenSource(timeout);
            // Only one datagram is read. A mismatched reply gives null, and this attempt ends
            // there.
            var reply = await udp.ReceiveAsync(timer.Token);
            return ParseBindingResponse(reply.Buffer, request.AsSpan(8, 12));
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException or ObjectDisposedException) { return null; }
    }

    /// <summary>The binding response's XOR-mapped IPv4 address (type 0x20), or else the plain mapped one (type 1); null when the response does not match the transaction.</summary>
    public static string ParseBindingResponse(ReadOnlySpan<byte> data, ReadOnlySpan<byte> transaction)
    {
        // 0x0101 is a binding success response, and it must carry our transaction ID.
        if (data.Length < 20 || data[0] != 1 || data[1] != 1 || !data.Slice(8, 12).SequenceEqual(transaction)) return null;
        // The declared message length is clamped to the bytes actually received.
        int end = Math.Min(data.Length, 20 + (data[2] << 8 | data[3]));
        string fallback = null;
        for (int p = 20; p + 4 <= end;)
        {
            int type = data[p] << 8 | data[p + 1], length = data[p + 2] << 8 | data[p + 3], v = p + 4;
            // A truncated attribute ends the scan.
            if (v + length > end) break;
            // Family byte 1 means IPv4. The 4 address bytes follow the 2-byte port.
            if (type is 0x20 or 0x01 && length >= 8 && data[v + 1] == 1)
            {
                byte[] magic = [0x21, 0x12, 0xA4, 0x42], b = new byte[4];
                // Only the XOR-mapped form is XORed with the magic cookie; the plain mapped form
                // is read as is.
                for (int j = 0; j < 4; j++) b[j] = (byte)(data[v + 4 + j] ^ (type == 0x20 ? magic[j] : 0));
                string at = new IPAddress(b).ToString();
                // XOR-mapped wins at once. For plain mapped addresses the last one seen is kept.
                if (type == 0x20) return at;
                fallback = at;
            }
            // Attribute values are padded to 4 bytes. Example: a length of 5 advances 8 bytes.
            p = v + ((length + 3) & ~3);
        }
        return fallback;
    }
}
