/*
 * Packs a 32-bit seed and a dictionary of named options into a short checksummed text code, and
 * reads such codes back. Encode merges the caller's options over Defaults, Normalize sorts and
 * range-checks them, and Text builds the code. Text writes the seed, a varint of core flags and
 * stepped fields, and id-tagged extras that differ from their defaults, all behind a varint
 * length, then Base32 encodes it with a 10-bit checksum. DecodeOrThrow runs these steps in reverse
 * and then re-encodes the result, so only the exact canonical text counts as Ok.
 */
using System.Collections;

namespace BloodborneLauncher.Core;

public static class WorldCode
{
    /// <summary>
    /// This is the number after "R" in the tag; a code with a larger number is reported as Newer,
    /// and one with a smaller number as Bad.
    /// </summary>
    public const int Schema = 2;
    /// <summary>
    /// The nine flags use bits 0-8, scaling uses 9-10, enemy_chance uses 11-15 and headroom uses
    /// 16-21, for 22 bits in all.
    /// </summary>
    public const int CoreBits = 22;

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The flag at index i is bit i of the core value, so this order is part of the format.
    /// </summary>
    private static readonly string[] CoreFlags =
    [
        "boss_swap", "treasure", "shops", "drops", "treasure_by_type", "starters", "boss_cutscenes", "chalice_materials", "rewards",
    ];

    // (name, shift, bits)
    private static readonly (string Name, int Shift, int Bits)[] CoreFields =
    [
        ("scaling", 9, 2), ("enemy_chance", 11, 5), ("headroom", 16, 6),
    ];

    // (id, name, kind, default) — kind 'i' integer, 'l' list, 'p' pairs (chance in steps of 5 on the wire)
    private static readonly (int Id, string Name, char Kind, long Def)[] Extras =
    [
        (2, "area_chance", 'p', 0), (3, "exclude", 'l', 0), (4, "oops_all", 'i', 0),
        (6, "fixed_effect", 'i', 0), (8, "map_models", 'i', 24), (9, "map_mb", 'i', 343),
        (10, "big_models", 'i', 2), (11, "variety", 'i', 0), (23, "starter_melee", 'i', 3),
        (24, "starter_guns", 'i', 2), (26, "witch_mix", 'i', 0), (27, "shadows_mix", 'i', 0),
        (28, "emissary_mix", 'i', 0), (29, "failures_mix", 'i', 0), (30, "bell_maidens", 'i', 0),
        (31, "chalice_bosses", 'i', 0), (32, "hard_rom", 'i', 0), (33, "hard_amygdala", 'i', 0),
        (34, "hard_ebrietas", 'i', 0), (35, "difficult_enemies", 'i', 0), (36, "second_stage", 'i', 0),
        (37, "away_from_home", 'i', 0), (38, "free_poses", 'i', 0), (39, "starter_armor", 'i', 0),
        (40, "shadows_summons", 'i', 0), (41, "chalice_enemies", 'i', 0), (42, "bosses_as_enemies", 'i', 0),
        (43, "coiled_host", 'i', 0), (44, "gem_roulette", 'i', 0), (45, "cursed_gems", 'i', 0),
        (46, "boss_enemy_chance", 'i', 25), (47, "boss_enemy_max", 'i', 1),
        (48, "huge_bosses_as_enemies", 'i', 0), (49, "boss_enemy_hp", 'i', 8),
        (50, "no_winter_lanterns", 'i', 0), (51, "include_only", 'l', 0), (52, "scorched_beast", 'i', 0),
        (53, "moon_presence_two", 'i', 0), (54, "cainhurst_king", 'i', 0),
    ];

    /// <summary>
    /// Normalize requires each extra named here to be 0 or 1.
    /// </summary>
    private static readonly string[] BoolExtras =
    [
        "witch_mix", "shadows_mix", "emissary_mix", "failures_mix", "chalice_bosses", "hard_rom", "hard_amygdala",
        "hard_ebrietas", "difficult_enemies", "second_stage", "away_from_home", "free_poses", "starter_armor",
        "shadows_summons", "chalice_enemies", "bosses_as_enemies", "coiled_host", "gem_roulette", "cursed_gems",
        "huge_bosses_as_enemies", "no_winter_lanterns", "scorched_beast", "moon_presence_two", "cainhurst_king",
    ];

    /// <summary>
    /// When a decoded id has no entry in Extras, an id in this set makes the code Bad; any other id
    /// makes it Newer.
    /// </summary>
    private static readonly HashSet<int> KnownIds =
    [
        1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 21, 22, 23, 24, 26, 27, 28, 29, 30, 31, 32,
        33, 34, 35, 36, 37,
    ];

    /// <summary>
    /// Null is treated as an empty string, which fails the tag check; format and overflow failures
    /// come back as Bad with null fields instead of an exception.
    /// </summary>
    public static WorldCodeResult Decode(string code)
    {
        try
        {
            return DecodeOrThrow(code ?? "");
        }
        catch (BadCode)
        {
            return new WorldCodeResult(WorldCodeKind.Bad, null, 0, null);
        }
        catch (OverflowException)
        {
            return new WorldCodeResult(WorldCodeKind.Bad, null, 0, null);
        }
    }

    private sealed class BadCode : Exception;

    private static WorldCodeResult DecodeOrThrow(string code)
    {
        string raw = code.Trim().ToUpperInvariant();
        // Only the first dash separates the tag; the dashes between groups after it are removed
        // later.
        int d = raw.IndexOf('-');
        string tag = d < 0 ? raw : raw[..d];
        string text = d < 0 ? "" : raw[(d + 1)..];
        // The tag must be "R" followed by one to five digits, which keeps int.Parse within int
        // range.
        if (tag.Length < 2 || tag[0] != 'R' || !tag[1..].All(c => c is >= '0' and <= '9') || tag.Length > 6)
            throw new BadCode();
        int tagSchema = int.Parse(tag[1..]);
        // For example, "R3" returns Newer and "R1" throws BadCode.
        if (tagSchema > Schema)
            return new WorldCodeResult(WorldCodeKind.Newer, null, 0, null);
        if (tagSchema != Schema)
            throw new BadCode();

        text = text.Replace("-", "").Replace('O', '0').Replace('I', '1').Replace('L', '1');
        // At least three symbols are needed: the two checksum symbols plus at least one body
        // symbol.
        if (text.Length < 3 || text.Any(c => !Alphabet.Contains(c)))
            throw new BadCode();
        string body = text[..^2];
        // Only whole bytes are kept, so the padding bits are dropped; for example, 13 body symbols
        // give 65 bits, which is 8 bytes.
        int size = body.Length * 5 / 8;
        byte[] bytes = Unbase32(body, size);
        int at = 0;
        ulong length = ReadVarint(bytes, ref at, size);
        // The length must fit inside the decoded bytes and be at least 5, which covers four seed
        // bytes plus at least one core varint byte.
        if ((ulong)at + length > (ulong)size || length < 5)
            throw new BadCode();
        int end = at + (int)length;
        // Trimming to the length prefix plus body makes the CRC cover the same bytes that Text
        // checksummed.
        bytes = bytes[..end];
        // The first checksum symbol carries the high 5 of the 10 CRC bits, and the second carries
        // the low 5.
        if (Crc10(bytes) != (Alphabet.IndexOf(text[^2]) << 5 | Alphabet.IndexOf(text[^1])))
            throw new BadCode();

        uint seed = (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]);
        at += 4;
        ulong core = ReadVarint(bytes, ref at, end);
        // Any set bit above bit 21 means a later schema defined more core fields.
        if (core >> CoreBits != 0)
            return new WorldCodeResult(WorldCodeKind.Newer, null, 0, null); // core bits beyond this schema
        var o = Defaults();
        for (int i = 0; i < CoreFlags.Length; i++)
            o[CoreFlags[i]] = (long)(core >> i & 1);
        foreach (var (name, shift, bits) in CoreFields)
            o[name] = Unstep(name, (long)(core >> shift & (1UL << bits) - 1));

        // The remaining bytes are (id, value) records; the canonical check below rejects any that
        // are out of order or repeated.
        while (at < end)
        {
            ulong id = ReadVarint(bytes, ref at, end);
            // When no entry matches, FirstOrDefault returns a default tuple whose Name is null.
            var field = Extras.FirstOrDefault(e => e.Id == (long)id);
            if (field.Name == null)
            {
                if (id <= int.MaxValue && KnownIds.Contains((int)id))
                    throw new BadCode(); // our id with impossible bytes
                return new WorldCodeResult(WorldCodeKind.Newer, null, 0, null); // a later schema's field
            }
            switch (field.Kind)
            {
                case 'i':
                    // The checked cast throws OverflowException above long.MaxValue, and Decode
                    // turns that into Bad.
                    o[field.Name] = checked((long)ReadVarint(bytes, ref at, end));
                    break;
                case 'l':
                {
                    ulong count = ReadVarint(bytes, ref at, end);
                    // Each element takes at least one byte, so a count larger than the remaining
                    // bytes is rejected before the array is allocated.
                    if (count > (ulong)(end - at))
                        throw new BadCode();
                    var list = new long[count];
                    for (ulong n = 0; n < count; n++)
                        list[n] = checked((long)ReadVarint(bytes, ref at, end));
                    o[field.Name] = list;
                    break;
                }
                default: // 'p': steps of 5 on the wire
                {
                    ulong count = ReadVarint(bytes, ref at, end);
                    if (count > (ulong)(end - at))
                        throw new BadCode();
                    var pairs = new (long, long)[count];
                    for (ulong n = 0; n < count; n++)
                        pairs[n] = checked(((long)ReadVarint(bytes, ref at, end), (long)ReadVarint(bytes, ref at, end) * 5));
                    o[field.Name] = pairs;
                    break;
                }
            }
        }
        // Normalize range-checks the decoded values, and the re-encoding comparison then rejects
        // every non-canonical form, such as unsorted lists, an extra equal to its default,
        // over-long varints or nonzero padding bits.
        Normalize(o);
        string canonical = Text(seed, o);
        if (canonical != text)
            throw new BadCode();
        // The canonical form is returned in five-symbol groups joined by dashes.
        return new WorldCodeResult(WorldCodeKind.Ok, "R" + Schema + "-" + string.Join("-", Chunk(canonical)), seed, o);
    }

    /// <summary>
    /// Each call builds a new dictionary, so a caller can change it freely; core flags start at 0,
    /// enemy_chance and headroom at 100, and extras at their defaults or as empty arrays.
    /// </summary>
    public static Dictionary<string, object> Defaults()
    {
        var o = new Dictionary<string, object>();
        foreach (string flag in CoreFlags)
            o[flag] = 0L;
        o["scaling"] = 0L;
        o["enemy_chance"] = 100L;
        o["headroom"] = 100L;
        foreach (var e in Extras)
            o[e.Name] = e.Kind == 'i' ? e.Def : e.Kind == 'l' ? Array.Empty<long>() : (object)Array.Empty<(long, long)>();
        return o;
    }

    /// <summary>
    /// Keys not present in Defaults are ignored; an out-of-range value or a value of the wrong type
    /// gives null.
    /// </summary>
    public static string? Encode(uint seed, IReadOnlyDictionary<string, object> options)
    {
        var o = Defaults();
        foreach (var (key, value) in options)
            if (o.ContainsKey(key))
                o[key] = value;
        try { Normalize(o); }
        catch (Exception ex) when (ex is BadCode or InvalidCastException) { return null; }
        return "R" + Schema + "-" + string.Join("-", Chunk(Text(seed, o)));
    }

    /// <summary>
    /// Returns the canonical code in lower case, or null unless Decode reports Ok.
    /// </summary>
    public static string? LabelForm(string code)
    {
        var r = Decode(code);
        return r != null && r.Kind == WorldCodeKind.Ok && r.Canonical != null ? r.Canonical.ToLowerInvariant() : null;
    }

    private static IEnumerable<string> Chunk(string text)
    {
        // The text is cut into groups of five, and the last group may be shorter.
        for (int i = 0; i < text.Length; i += 5)
            yield return text.Substring(i, Math.Min(5, text.Length - i));
    }

    /// <summary>
    /// For example, an enemy_chance step of 20 gives 100, and a headroom step of 40 gives 300.
    /// </summary>
    private static long Unstep(string name, long step) => name switch
    {
        "enemy_chance" => step * 5,
        "headroom" => 100 + step * 5,
        _ => step,
    };

    /// <summary>
    /// This reverses Unstep; Normalize has already enforced multiples of 5, so the division is
    /// exact, and headroom 300 gives 40, which fits in the 6-bit field.
    /// </summary>
    private static long Step(string name, long value) => name switch
    {
        "enemy_chance" => value / 5,
        "headroom" => (value - 100) / 5,
        _ => value,
    };

    private static void Normalize(Dictionary<string, object> o)
    {
        // Lists are deduplicated and sorted so that equal sets always encode the same way.
        o["exclude"] = ((long[])o["exclude"]).Distinct().OrderBy(x => x).ToArray();
        o["include_only"] = ((long[])o["include_only"]).Distinct().OrderBy(x => x).ToArray();
        var areaChance = new Dictionary<long, long>();
        // A repeated area keeps its last chance, and the pairs are then sorted by area.
        foreach (var (area, chance) in (ValueTuple<long, long>[])o["area_chance"])
            areaChance[area] = chance;
        o["area_chance"] = areaChance.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)).ToArray();

        long L(string k) => (long)o[k];
        bool chanceOffGrid = L("enemy_chance") is < 0 or > 100 || L("enemy_chance") % 5 != 0
            || ((ValueTuple<long, long>[])o["area_chance"]).Any(p => p.Item2 < 0 || p.Item2 > 100 || p.Item2 % 5 != 0);
        if (chanceOffGrid)
            throw new BadCode();
        if (L("scaling") is < 0 or > 2 || L("headroom") is < 100 or > 300 || L("headroom") % 5 != 0 || CoreFlags.Any(f => L(f) is not (0 or 1))
            || (L("scaling") == 2) != (L("fixed_effect") != 0))
            throw new BadCode();
        if (L("starter_melee") is < 1 or > 5 || L("starter_guns") is < 1 or > 3 || L("big_models") is < 0 or > 24
            || L("boss_enemy_chance") is < 0 or > 100 || L("boss_enemy_chance") % 5 != 0 || L("boss_enemy_max") is < 1 or > 5
            || L("boss_enemy_hp") is not (8 or 10 or 12 or 14 or 16)
            || BoolExtras.Any(f => L(f) is not (0 or 1)) || L("bell_maidens") is < 0 or > 2)
            throw new BadCode();
    }

    private static string Text(uint seed, Dictionary<string, object> o)
    {
        ulong core = 0;
        for (int i = 0; i < CoreFlags.Length; i++)
            core |= (ulong)(long)o[CoreFlags[i]] << i;
        foreach (var (name, shift, _) in CoreFields)
            core |= (ulong)Step(name, (long)o[name]) << shift;

        // The seed is written big-endian and read back the same way by DecodeOrThrow.
        var body = new List<byte> { (byte)(seed >> 24), (byte)(seed >> 16), (byte)(seed >> 8), (byte)seed };
        Varint(body, core);
        foreach (var e in Extras)
        {
            object v = o[e.Name];
            if (v is long n)
            {
                // Integers equal to their defaults are omitted; decoding restores them from
                // Defaults.
                if (e.Kind != 'i' || n == e.Def)
                    continue;
                Varint(body, (ulong)e.Id);
                Varint(body, (ulong)n);
            }
            else if (v is long[] list)
            {
                if (list.Length == 0)
                    continue;
                Varint(body, (ulong)e.Id);
                Varint(body, (ulong)list.Length);
                foreach (long item in list)
                    Varint(body, (ulong)item);
            }
            else if (v is ValueTuple<long, long>[] pairs)
            {
                if (pairs.Length == 0)
                    continue;
                Varint(body, (ulong)e.Id);
                Varint(body, (ulong)pairs.Length);
                foreach (var (area, chance) in pairs)
                {
                    Varint(body, (ulong)area);
                    Varint(body, (ulong)(chance / 5)); // Normalize guaranteed ×5
                }
            }
        }

        // The frame is a varint body length followed by the body, and the CRC is computed over the
        // whole frame.
        var frame = new List<byte>();
        Varint(frame, (ulong)body.Count);
        frame.AddRange(body);
        int crc = Crc10(frame.ToArray());
        return Base32(frame.ToArray()) + Alphabet[crc >> 5] + Alphabet[crc & 31];
    }

    // ---- low level ----

    private static void Varint(List<byte> into, ulong value)
    {
        // Writes 7 bits per byte, low group first, with the high bit set on every byte except the
        // last; for example, 300 becomes 0xAC 0x02.
        while (true)
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            if (value == 0)
            {
                into.Add(b);
                return;
            }
            into.Add((byte)(b | 0x80));
        }
    }

    private static ulong ReadVarint(byte[] data, ref int at, int end)
    {
        ulong value = 0;
        int shift = 0;
        while (true)
        {
            // Running past end, or reaching a shift above 63, rejects the input.
            if (at >= end || shift > 63)
                throw new BadCode();
            byte b = data[at++];
            ulong part = (ulong)(b & 0x7F);
            // This rejects bits that would be shifted past bit 63; at shift 63, only a part of 0
            // or 1 is accepted.
            if (shift > 0 && part >> (64 - shift) != 0)
                throw new BadCode();
            value |= part << shift;
            if ((b & 0x80) == 0)
                return value;
            shift += 7;
        }
    }

    /// <summary>
    /// Computes the CRC-16 with polynomial 0x1021 and initial value 0xFFFF, most significant bit
    /// first, and keeps its low 10 bits.
    /// </summary>
    private static int Crc10(byte[] data)
    {
        int crc = 0xFFFF;
        foreach (byte x in data)
        {
            crc ^= x << 8;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc & 0x3FF;
    }

    private static string Base32(byte[] data)
    {
        // The symbol count rounds up; for example, 8 bytes (64 bits) give 13 symbols, and the last
        // symbol ends with one zero padding bit.
        int count = (data.Length * 8 + 4) / 5;
        var c = new char[count];
        for (int j = 0; j < count; j++)
        {
            int v = 0;
            for (int k = 0; k < 5; k++)
            {
                int bit = j * 5 + k;
                // Bits are read most significant first, and positions past the data read as zero.
                bool on = bit < data.Length * 8 && (data[bit / 8] >> (7 - bit % 8) & 1) != 0;
                v = v << 1 | (on ? 1 : 0);
            }
            c[j] = Alphabet[v];
        }
        return new string(c);
    }

    /// <summary>
    /// Reads exactly size*8 bits, so any trailing bits of the last symbol are ignored.
    /// </summary>
    private static byte[] Unbase32(string text, int size)
    {
        var o = new byte[size];
        for (int bit = 0; bit < size * 8; bit++)
        {
            if ((Alphabet.IndexOf(text[bit / 5]) >> (4 - bit % 5) & 1) != 0)
                o[bit / 8] |= (byte)(1 << (7 - bit % 8));
        }
        return o;
    }
}
