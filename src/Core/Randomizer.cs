using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Core;

/// <summary>
/// Randomized worlds: runs the bundled generator, reads back the world folders it writes, and
/// turns the page's choices into world codes and back.
/// </summary>
public static class Randomizer
{
    /// <summary>The generator major version this launcher can drive; codes from a newer one are
    /// refused rather than generated wrong.</summary>
    public const int GeneratorMajor = 2;

    /// <summary>The setting that names the world folder in use.</summary>
    public const string WorldKey = "world_folder";
    const string ReturnKey = "world_return_mode";

    /// <summary>The generator's build id, once it has said it.</summary>
    internal static string? KnownBuildId;

    /// <summary>Entity ids the extra boss swaps place in the maps.</summary>
    public const int CoiledHostEntity = 2700806, ScorchedBeastEntity = 2300820, MoonPresenceTwoEntity = 2100860,
        CainhurstKingEntity = 2500820;

    public static string Generator => Path.Combine(Paths.PortDir, "randomizer", "source", "randomizer.py");

    /// <summary>Generating needs the generator script and the bundled Python.</summary>
    public static bool Supported => File.Exists(Generator)
                                    && File.Exists(Paths.SeamlessPython);

    /// <summary>"Randomizer [first 12 hex of the code's SHA-256] [check]", so two worlds from one code
    /// do not clash.</summary>
    public static string FolderName(string code, string check) => $"Randomizer {Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(code))).Substring(0, 12).ToLowerInvariant()} {check}";

    /// <summary>"Randomizer [letters, digits or -]" then the eight hex digits of the check.</summary>
    static readonly Regex WorldName = new(@"^Randomizer [0-9A-Za-z-]+ ([0-9a-f]{8})$",
        RegexOptions.CultureInvariant);

    public static bool IsWorld(string folderName) => WorldName.IsMatch(folderName);

    /// <summary>A world folder whose manifest agrees with its name.</summary>
    public sealed record World(string Folder, string Code, string Hash);

    /// <summary>The manifest as written down: what the world is made of.</summary>
    public sealed record WorldManifest(string Code, int Generator, string InputHash,
        IReadOnlyList<string> Mods, string? BaseLabel, string? LobbyLabel,
        string? GeneratorBuild = null, IReadOnlyList<string>? Inputs = null);

    /// <summary>
    /// Keyed by the full folder path, ignoring case.
    /// </summary>
    static readonly Dictionary<string, (DateTime stamp, World? world)> Loaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The world in a folder, read again only when its manifest changes.</summary>
    public static World? Load(string modsDir, string folderName)
    {
        var match = WorldName.Match(folderName);
        if (!match.Success) return null;
        var folder = Path.Combine(modsDir, folderName);
        DateTime stamp;
        // A missing manifest does not throw here; it yields a fixed placeholder time. The folder
        // is then cached as no world until a manifest appears and changes the stamp.
        try { stamp = File.GetLastWriteTimeUtc(Path.Combine(folder, "randomizer_manifest.json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        // Parsing happens outside the lock, so two callers may read the same manifest at once.
        // Both reach the same result, and the later write simply replaces the earlier one.
        lock (Loaded)
            if (Loaded.TryGetValue(folder, out var known) && known.stamp == stamp) return known.world;

        var hash = match.Groups[1].Value;
        var manifest = ReadManifest(folder);
        // The eight hex digits in the folder name must be a prefix of the manifest's 64-character
        // input hash, compared ordinally. For example, a folder ending " 3fa1c09b" needs an
        // input_hash starting "3fa1c09b".
        var world = manifest is not null && manifest.InputHash.StartsWith(hash, StringComparison.Ordinal)
            ? new World(folderName, manifest.Code, hash)
            : null;
        // A null result is cached too, so a broken folder is not parsed again until its manifest's
        // write time changes.
        lock (Loaded) Loaded[folder] = (stamp, world);
        return world;
    }

    /// <summary>The world in use, or null when safe mode is next or the world profile is not on.</summary>
    public static World? Active(LauncherSettings s) =>
        s.Bool("safe_mode_next") || CuratedMods.Mode(s) != "world"
            ? null
            : Load(GameEnvironment.ModsDir(s), s.Str(WorldKey));

    /// <summary>Switches to the world, remembering the profile to go back to.</summary>
    public static void Use(LauncherSettings s, string worldFolderName)
    {
        // The return profile is only recorded when leaving a non-world profile. Moving from one
        // world to another keeps the profile first left.
        if (CuratedMods.Mode(s) != "world") s.Set(ReturnKey, CuratedMods.Mode(s));
        s.Set(WorldKey, worldFolderName);
        s.Set("mod_profile", "world");
    }

    /// <summary>Back to the remembered profile, or "my" when there is none.</summary>
    public static void StopUsing(LauncherSettings s)
    {
        // Outside world mode there is nothing to restore, and the profile in use is left alone.
        if (CuratedMods.Mode(s) != "world") return;
        // Any remembered value other than "standard" or "nocturne", including none at all, goes to
        // "my".
        s.Set("mod_profile", s.Str(ReturnKey) is "standard" or "nocturne"
            ? s.Str(ReturnKey)
            : "my");
        // "my" reads as My mods only while mods_enabled is on, as the mods page sets it.
        if (s.Str("mod_profile") == "my") s.Set("mods_enabled", true);
    }

    /// <summary>The world's manifest, or null when it is missing or incomplete.</summary>
    public static WorldManifest? ReadManifest(string worldFolder)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(Path.Combine(worldFolder, "randomizer_manifest.json"))) is not JsonObject o
                || Text(o, "code") is not { } code || Text(o, "input_hash") is not { } hash
                || hash.Length != 64 || o["generator"] is not JsonValue g || !g.TryGetValue<int>(out var gen))
                return null;
            // Non-string entries become "" rather than being dropped, so positions still line up
            // with mod_inputs.
            var mods = o["mods"] is JsonArray a
                ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var t) ? t : "").ToList()
                : [];
            // all of them or none: a list naming only some of the mods is dropped
            List<string>? inputs = null;
            if (o["game_input"] is { } game && o["mod_inputs"] is JsonArray listed)
            {
                inputs = new List<string> { InputText(game) };
                inputs.AddRange(listed.Select(p => InputText(p?["hash"])));
                // Game input first, then one per mod. With two mods there must be three entries,
                // and none of them may be an unreadable "?".
                if (inputs.Contains("?") || inputs.Count != mods.Count + 1) inputs = null;
            }

            var build = Text(o, "generator_build");
            // A build id of any length but 64 is dropped, not kept.
            return new WorldManifest(code, gen, hash, mods, Text(o, "base_label"), Text(o, "lobby_label"),
                build is { Length: 64 } ? build : null, inputs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    static string? Text(JsonObject o, string key) => o[key] is JsonValue { } v && v.TryGetValue<string>(out var t) ? t : null;

    /// <summary>An input hash as the manifest lists it: empty or 64 characters, else "?".</summary>
    internal static string InputText(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var t) && t.Length is 0 or 64 ? t : "?";

    /// <summary>The caption for the mods a world is built on, when it fits a lobby cell.</summary>
    public static (bool ok, string? title) BaseLabel(string modsDir, IReadOnlyList<string> baseMods)
    {
        try
        {
            var title = CuratedMods.BaseLabelOf(modsDir, baseMods);
            // past this no lobby cell takes it
            return title is not null && title.Length > 180 ? default : (true, title);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return default; }
    }

    /// <summary>Where this world's saves live: one folder per world under the profile.</summary>
    public static string SaveFolder(string profileFolder, World world) =>
        Path.Combine(profileFolder, "randomizer", $"{world.Code} {world.Hash}");

    /// <summary>The generator's command line.</summary>
    public static List<string> GenerateArguments(string game, string code, string modsDir,
        IEnumerable<string> modFolders, string? baseLabel = null, string? update = null)
    {
        var a = new List<string> { "generate", "--game", game, "--code", code, "--out", modsDir };
        if (update is not null) a.AddRange(["--update", update]);
        if (baseLabel is not null) a.AddRange(["--base-label", baseLabel]);
        var mods = modFolders.ToList();
        // With no mods, the --mods flag is left out entirely, not passed empty.
        if (mods.Count > 0) { a.Add("--mods"); a.AddRange(mods); }
        return a;
    }

    /// <summary>The mods the world's own file says it was built on.</summary>
    public static List<string>? BuiltOn(string worldFolder)
    {
        // This path needs none of the other manifest fields. A missing "mods" key gives null
        // through the ?. chain, and a non-array or non-string entry throws and also gives null.
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(worldFolder, "randomizer_manifest.json")))?["mods"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToList(); }
        catch { return null; }
    }

    public static string BuiltOnText(List<string>? builtOn) =>
        builtOn is null ? T("Built on: unknown.") :
        builtOn.Count == 0 ? T("Built on the game alone.") : F($"Built on {string.Join(", ", builtOn)}.");

    /// <summary>Whether any of the mods places Coiled Host.</summary>
    public static bool HasCoiledHost(string modsDir, IEnumerable<string> modFolders) =>
        modFolders.Any(m => PlacesCoiledHost(Path.Combine(modsDir, m)));

    public static bool PlacesCoiledHost(string folder) =>
        PlacesEntity(folder, "m27_00_00_00", CoiledHostEntity);

    /// <summary>Whether any of the mods places Scorched Beast.</summary>
    public static bool HasScorchedBeast(string modsDir, IEnumerable<string> modFolders) =>
        modFolders.Any(m => PlacesScorchedBeast(Path.Combine(modsDir, m)));

    public static bool PlacesScorchedBeast(string folder) =>
        PlacesEntity(folder, "m23_00_00_00", ScorchedBeastEntity);

    /// <summary>Whether any of the mods places the Moon Presence's second phase.</summary>
    public static bool HasMoonPresenceTwo(string modsDir, IEnumerable<string> modFolders) =>
        modFolders.Any(m => PlacesMoonPresenceTwo(Path.Combine(modsDir, m)));

    public static bool PlacesMoonPresenceTwo(string folder) =>
        PlacesEntity(folder, "m21_00_00_00", MoonPresenceTwoEntity, "c5420");

    /// <summary>Whether any of the mods places the Cainhurst King.</summary>
    public static bool HasCainhurstKing(string modsDir, IEnumerable<string> modFolders) =>
        modFolders.Any(m => PlacesCainhurstKing(Path.Combine(modsDir, m)));

    public static bool PlacesCainhurstKing(string folder) =>
        PlacesEntity(folder, "m25_00_00_00", CainhurstKingEntity, "c2310");

    /// <summary>A map file names who stands where: the entity number, and -- where the entity shares its
    /// number with other things in the game -- the character model it has to ship with.</summary>
    public static bool PlacesEntity(string folder, string map, int entity, string? model = null)
    {
        try
        {
            // A missing mod folder or map file means not placed, rather than an error.
            if (!Directory.Exists(folder)) return false;
            // content root, not install root
            var root = CuratedMods.ContentRoot(folder);
            // Prefer the dvdroot_ps4 subfolder when it exists; otherwise the maps sit under the
            // root itself.
            var dvd = Path.Combine(root, "dvdroot_ps4");
            var file = Path.Combine(Directory.Exists(dvd) ? dvd : root,
                "map", "MapStudio", map + ".msb.dcx");
            if (!File.Exists(file)) return false;
            // GetBytes uses the machine's byte order. The match is a plain byte search: the four
            // bytes anywhere in the map count as placed.
            var entityBytes = BitConverter.GetBytes(entity);
            var data = Dcx(File.ReadAllBytes(file));
            // The model name is looked for as UTF-16 text.
            return data.AsSpan().IndexOf(entityBytes) >= 0
                   && (model is null || data.AsSpan().IndexOf(Encoding.Unicode.GetBytes(model)) >= 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>The maps are shipped compressed; searching the wrapper finds nothing either way.
    /// Only the one format the game uses for them.</summary>
    internal static byte[] Dcx(byte[] file)
    {
        // Anything not starting with "DCX\0" is returned as it is and searched uncompressed.
        if (file.Length < 4 || file[0] != 'D' || file[1] != 'C' || file[2] != 'X' || file[3] != 0)
            return file;
        // Only DFLT is read. Any other format throws InvalidDataException, which PlacesEntity
        // turns into false.
        if (file.Length < 76 || Encoding.ASCII.GetString(file, 40, 4) != "DFLT")
            throw new InvalidDataException("unsupported DCX compression");
        // Both sizes are big-endian. The compressed body starts at byte 76, right after the
        // header.
        var size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(28));
        var packed = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(32));
        // Reading as long keeps 76 + packed from overflowing. For example, packed = 1000 needs a
        // file of at least 1076 bytes.
        if (size < 0 || packed < 0 || 76 + (long)packed > file.Length) throw new InvalidDataException("bad DCX sizes");
        using var inflate = new ZLibStream(new MemoryStream(file, 76, packed), CompressionMode.Decompress);
        var body = new byte[size];
        // A body shorter than the declared size throws EndOfStreamException, an IOException, so
        // callers see false rather than a half-filled buffer.
        inflate.ReadExactly(body);
        return body;
    }

    /// <summary>The mods a world is generated on: the ticked ones, never another world.</summary>
    public static List<string> Picked(IEnumerable<Mods.Entry> mods, IReadOnlyDictionary<string, bool> ticks) =>
        mods.Where(m => !IsWorld(m.Name) && (ticks.TryGetValue(m.Name, out var t) ? t : m.Enabled))
            .Select(m => m.Name).ToList();

    /// <summary>The list with this world on at the end and every other world off.</summary>
    public static List<Mods.Entry> WithWorld(IEnumerable<Mods.Entry> mods, string worldFolderName) =>
        mods.Where(m => m.Name != worldFolderName)
            .Select(m => IsWorld(m.Name) ? m with { Enabled = false } : m)
            .Append(new Mods.Entry(worldFolderName, true)).ToList();

    /// <summary>The generator's build id, asked once and kept; null when it cannot say.</summary>
    public static async Task<string?> BuildIdAsync(CancellationToken cancel = default)
    {
        // Only a well-formed id is kept. A failed ask leaves KnownBuildId null, so the next call
        // asks again.
        if (KnownBuildId is not null) return KnownBuildId;
        try
        {
            var id = (await Run(["build-id"], null, cancel)).Trim();
            if (id.Length == 64 && id.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9')) KnownBuildId = id;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException) { }
        return KnownBuildId;
    }

    /// <summary>The page's choices for a world code.</summary>
    public sealed record Options(ulong Seed, int Chance, string Scaling, string Rewards, IReadOnlyList<int> Exclude, bool Bosses = false,
        bool Treasure = false, bool Shops = false, bool Drops = false, bool TreasureByType = false, bool Starters = false,
        int Headroom = 100, bool ChaliceMaterials = false, int StarterMelee = 3, int StarterGuns = 2,
        bool WitchMix = false, bool ShadowsMix = false, bool EmissaryMix = false, bool FailuresMix = false,
        string BellMaidens = "off", bool ChaliceBosses = false,
        bool HardRom = false, bool HardAmygdala = false, bool HardEbrietas = false, bool DifficultEnemies = false,
        bool SecondStage = false, bool AwayFromHome = false, bool FreePoses = false,
        bool StarterArmor = false, bool ShadowsSummons = false, bool ChaliceEnemies = false,
        bool BossesAsEnemies = false, bool CoiledHost = false, bool GemRoulette = false,
        bool CursedGems = false, int BossEnemyChance = 25, int BossEnemyMax = 1,
        bool HugeBossesAsEnemies = false, int BossEnemyHp = 8, bool NoWinterLanterns = false,
        IReadOnlyList<int>? IncludeOnly = null, bool ScorchedBeast = false, bool MoonPresenceTwo = false,
        bool CainhurstKing = false);

    public static readonly string[] BellMaidenChoices = { "off", "normal", "difficult" };

    /// <summary>The page's starting choices: every enemy and the drops shuffled.</summary>
    public static Options Standard(ulong seed) => new(seed, 100, "slot", "slot", [], Drops: true);

    /// <summary>A known seed round-trips. Scaling comes back under three boxes that cannot all be
    /// true, the way the page has them: off beats fixed.</summary>
    public static (Options options, bool hidden) FromCode(WorldCodeResult code)
    {
        if (code is not { Kind: WorldCodeKind.Ok, Options: { } o })
            throw new ArgumentException("not a valid code", nameof(code));

        // Option values must be boxed longs: unboxing a boxed int as long throws
        // InvalidCastException, which is why ToCode casts every number to long before storing it.
        long I(string key) => (long)o[key];
        bool B(string key) => I(key) != 0;
        // The unnamed arguments after Exclude bind by position to the record's parameter order, so
        // adding or moving an Options parameter shifts every one of them.
        var simple = new Options(
            Seed: code.Seed,
            Chance: (int)I("enemy_chance"),
            Scaling: I("scaling") switch { 1 => "off", 2 => "fixed", _ => "slot" },
            Rewards: B("rewards") ? "replacement" : "slot",
            Exclude: [.. ((long[])o["exclude"]).Select(x => (int)x)],
            B("boss_swap"), B("treasure"), B("shops"), B("drops"),
            B("treasure_by_type"), B("starters"), (int)I("headroom"),
            B("chalice_materials"), (int)I("starter_melee"), (int)I("starter_guns"),
            B("witch_mix"), B("shadows_mix"), B("emissary_mix"), B("failures_mix"),
            BellMaidenChoices[(int)I("bell_maidens")], B("chalice_bosses"),
            B("hard_rom"), B("hard_amygdala"), B("hard_ebrietas"), B("difficult_enemies"),
            B("second_stage"), B("away_from_home"), B("free_poses"), B("starter_armor"),
            B("shadows_summons"), B("chalice_enemies"), B("bosses_as_enemies"),
            B("coiled_host"), B("gem_roulette"), B("cursed_gems"),
            (int)I("boss_enemy_chance"), (int)I("boss_enemy_max"), B("huge_bosses_as_enemies"),
            (int)I("boss_enemy_hp"), B("no_winter_lanterns"), IncludeOnly: [.. ((long[])o["include_only"]).Select(x => (int)x)],
            B("scorched_beast"), B("moon_presence_two"), B("cainhurst_king"));

        // Any of these keys away from the value checked here means the code holds settings the
        // page cannot show. They keep their values only if ToCode is given the world's own values
        // as "from".
        var hidden = (((long, long)[])o["area_chance"]).Length > 0 || I("oops_all") != 0 || I("fixed_effect") != 0
                     || I("variety") != 0 || I("map_models") != 24 || I("map_mb") != 343;
        return (simple, hidden);
    }

    /// <summary>Back to the code this page would write. Settings the page has no row for are nobody's to
    /// change: where a world came from, its values are kept.</summary>
    public static string? ToCode(Options o, IReadOnlyDictionary<string, object>? from = null)
    {
        // The code stores a 32-bit seed, so larger seeds have no code and give null.
        if (o.Seed > uint.MaxValue) return null;
        // The incoming values are copied, so the caller's dictionary is never changed.
        var values = from is not null ? new Dictionary<string, object>(from) : WorldCode.Defaults();
        values["enemy_chance"] = (long)o.Chance;
        values["scaling"] = o.Scaling switch { "off" => 1L, "fixed" => 2L, _ => 0L };
        // fixed_effect only counts under fixed scaling. It is zeroed otherwise so that FromCode
        // does not report it as a hidden setting.
        if (o.Scaling != "fixed") values["fixed_effect"] = 0L;
        values["rewards"] = B(o.Rewards == "replacement");
        values["exclude"] = o.Exclude.Select(x => (long)x).ToArray();
        values["boss_swap"] = B(o.Bosses);
        values["treasure"] = B(o.Treasure);
        values["shops"] = B(o.Shops);
        values["drops"] = B(o.Drops);
        values["treasure_by_type"] = B(o.TreasureByType);
        values["starters"] = B(o.Starters);
        values["headroom"] = (long)o.Headroom;
        values["chalice_materials"] = B(o.ChaliceMaterials);
        values["starter_melee"] = (long)o.StarterMelee;
        values["starter_guns"] = (long)o.StarterGuns;
        values["witch_mix"] = B(o.WitchMix);
        values["shadows_mix"] = B(o.ShadowsMix);
        values["emissary_mix"] = B(o.EmissaryMix);
        values["failures_mix"] = B(o.FailuresMix);
        values["bell_maidens"] = (long)Array.IndexOf(BellMaidenChoices, o.BellMaidens);
        values["chalice_bosses"] = B(o.ChaliceBosses);
        values["hard_rom"] = B(o.HardRom);
        values["hard_amygdala"] = B(o.HardAmygdala);
        values["hard_ebrietas"] = B(o.HardEbrietas);
        values["difficult_enemies"] = B(o.DifficultEnemies);
        values["second_stage"] = B(o.SecondStage);
        values["away_from_home"] = B(o.AwayFromHome);
        values["free_poses"] = B(o.FreePoses);
        values["starter_armor"] = B(o.StarterArmor);
        values["shadows_summons"] = B(o.ShadowsSummons);
        values["chalice_enemies"] = B(o.ChaliceEnemies);
        values["gem_roulette"] = B(o.GemRoulette);
        values["cursed_gems"] = B(o.CursedGems);
        values["bosses_as_enemies"] = B(o.BossesAsEnemies);
        values["boss_enemy_chance"] = (long)o.BossEnemyChance;
        values["boss_enemy_max"] = (long)o.BossEnemyMax;
        values["huge_bosses_as_enemies"] = B(o.HugeBossesAsEnemies);
        values["boss_enemy_hp"] = (long)o.BossEnemyHp;
        values["coiled_host"] = B(o.CoiledHost);
        values["no_winter_lanterns"] = B(o.NoWinterLanterns);
        values["scorched_beast"] = B(o.ScorchedBeast);
        values["moon_presence_two"] = B(o.MoonPresenceTwo);
        values["cainhurst_king"] = B(o.CainhurstKing);
        // No IncludeOnly list is written as an empty one.
        values["include_only"] = (o.IncludeOnly ?? []).Select(x => (long)x).ToArray();
        return WorldCode.Encode((uint)o.Seed, values);
    }

    /// <summary>A code stores its switches as 0 and 1.</summary>
    internal static long B(bool b) => b ? 1 : 0;

    /// <summary>What the world will be asked for: how many enemies, what else is shuffled, and the
    /// settings that differ from the page's defaults.</summary>
    public static string Summary(Options o, bool hidden = false)
    {
        List<string> items = [o.Chance == 100 ? T("enemies") : F($"{o.Chance} % of enemies")];
        if (o.Bosses) items.Add(T("boss arenas"));
        if (o.Treasure) items.Add(T("treasure"));
        if (o.Shops) items.Add(T("shops"));
        if (o.Drops) items.Add(T("drops"));
        if (o.GemRoulette) items.Add(o.CursedGems ? T("blood gems (cursed ones too)") : T("blood gems"));
        if (o.StarterArmor) items.Add(T("starting armor"));
        if (o.ShadowsSummons) items.Add(T("random summons"));
        if (o.BossesAsEnemies) items.Add(T("bosses as enemies"));
        if (o.Starters) items.Add(T("starting weapons"));
        if (o.ChaliceMaterials) items.Add(T("chalice materials"));
        var text = T("Shuffled: ") + string.Join(", ", items) + ".";
        if (o.Headroom != 100)
            text += " " + (o.Headroom > 150 ? T("Most enemy kinds per area.") : T("More enemy kinds per area."));

        List<string> mixed = [];
        if (o.WitchMix) mixed.Add(T("Witch of Hemwick"));
        if (o.ShadowsMix) mixed.Add(T("Shadows of Yharnam"));
        if (o.EmissaryMix) mixed.Add(T("Celestial Emissary"));
        if (o.FailuresMix) mixed.Add(T("Living Failures"));
        // The boss-swap extras are only described when boss swaps are on. Their values are kept
        // either way.
        if (o.Bosses && mixed.Count > 0) text += " " + T("Mixed fights: ") + string.Join(", ", mixed) + ".";
        if (o.Bosses && o.SecondStage)
            text += " " + T("Gascoigne, Ludwig and the Orphan turn into another boss.");
        if (o.Bosses && o.CoiledHost) text += " " + T("Coiled Host in the boss swaps.");
        if (o.Bosses && o.ScorchedBeast) text += " " + T("Scorched Beast in the boss swaps.");
        if (o.Bosses && o.MoonPresenceTwo) text += " " + T("The Moon Presence brings her phase two.");
        if (o.Bosses && o.CainhurstKing) text += " " + T("Cainhurst King in the boss swaps.");
        if (o.DifficultEnemies) text += " " + T("Difficult enemies.");
        if (o.AwayFromHome) text += " " + T("Enemies away from home.");
        if (o.FreePoses) text += " " + T("More randomness.");
        if (o.ChaliceEnemies) text += " " + T("Chalice dungeon enemies.");
        if (o.NoWinterLanterns) text += " " + T("No Winter Lanterns.");
        if (o.BellMaidens != "off")
            text += " " + (o.BellMaidens == "difficult"
                ? T("Bell maidens: difficult enemies.") : T("Bell maidens: enemies."));
        if ((o.Bosses || o.BossesAsEnemies) && o.ChaliceBosses) text += " " + T("Chalice bosses in the pool.");
        // 25 and 1 match the Options defaults, so only changed values are mentioned.
        if (o.BossesAsEnemies && (o.BossEnemyChance != 25 || o.BossEnemyMax != 1))
            text += " " + F($"Bosses as enemies: {o.BossEnemyChance} % of areas, up to {o.BossEnemyMax} each.");
        if (o.BossesAsEnemies && o.HugeBossesAsEnemies) text += " " + T("Huge bosses as enemies.");
        if (o.BossesAsEnemies && o.BossEnemyHp != 8)
            text += " " + F($"Boss HP as an enemy: {o.BossEnemyHp}x.");
        if (o.HardRom || o.HardAmygdala || o.HardEbrietas)
        {
            List<string> chosen = [];
            if (o.HardRom) chosen.Add(T("Rom"));
            if (o.HardAmygdala) chosen.Add(T("Amygdala"));
            if (o.HardEbrietas) chosen.Add(T("Ebrietas"));
            text += " " + T("Chalice-strength: ") + string.Join(", ", chosen) + ".";
        }

        if (o.StarterMelee != 3) text += " " + F($"Melee starting weapons offered: {o.StarterMelee}.");
        if (o.StarterGuns != 2) text += " " + F($"Firearm starting weapons offered: {o.StarterGuns}.");
        if (o.Exclude.Count > 0) text += " " + F($"{o.Exclude.Count} enemies left out.");
        if (o.IncludeOnly is { Count: > 0 } only) text += " " + F($"Only {only.Count} kinds of enemies.");
        if (hidden) text += " " + T("Also has settings this page has no row for.");
        return text;
    }

    /// <summary>The generator prints "progress [step] [done] [total]"; each step covers its own share
    /// of the whole run.</summary>
    static readonly (string step, double from, double to)[] Steps =
    [
        ("read", 0, .10), ("plan", .10, .25), ("maps", .25, .70), ("effects", .70, .80),
        ("items", .80, .88), ("text", .88, .92), ("write", .92, 1)
    ];

    public static (double share, string step)? ParseProgress(string line)
    {
        var parts = line.Trim().Split(' ');
        // Exactly four space-separated fields. A total of zero or less is rejected so that the
        // division below cannot be by zero.
        if (parts.Length != 4 || parts[0] != "progress" || !int.TryParse(parts[2], out var done) || !int.TryParse(parts[3], out var total) || total <= 0) return null;
        var step = Steps.FirstOrDefault(x => x.step == parts[1]);
        // An unknown step name gives null: FirstOrDefault yields a default tuple whose step is
        // null. A done count past total is clamped to the end of its step.
        return step.step is null ? null : (step.from + (step.to - step.from) * Math.Clamp((double)done / total, 0, 1), step.step);
    }

    public static string StepText(string step) => step switch
    {
        "read" => T("Reading your game files…"), "plan" => T("Choosing enemies…"),
        "maps" => T("Placing enemies in the maps…"), "items" => T("Shuffling items…"),
        "text" => T("Writing item text…"), "effects" => T("Copying enemy effects…"),
        "write" => T("Writing the world…"), _ => T("Generating…")
    };

    /// <summary>Messages for the generator's own exit codes; other codes fall back to its last error
    /// line.</summary>
    public static string? ExitText(int code) => code switch
    {
        3 => T("This code comes from a newer randomizer. Update the launcher to use it."),
        4 => T("That is not a valid world code. Check it for typing mistakes."),
        5 => T("That world's folder is in use. Close the game and try again."),
        7 => string.Format(
            T("Your game is missing files of the 1.09 update, which the randomizer needs. Open the {0} and press \"{1}\" to copy the whole update into the game folder, then generate again."),
            T("Setup guide"), T("Choose update folder…")),
        _ => null
    };

    /// <summary>Runs the generator and hands back the name of the world folder it wrote.</summary>
    public static async Task<string> Generate(LauncherSettings s, string code,
        IReadOnlyList<string> modNames, Action<double, string>? progress = null, CancellationToken cancel = default)
    {
        var root = GameEnvironment.ModsDir(s);
        // The output folder has to exist before the label is read and the generator writes into
        // it.
        Directory.CreateDirectory(root);
        // When the label is too long or unreadable, the title is null and the generator gets no
        // --base-label.
        var label = BaseLabel(root, modNames).title;
        string output;
        try
        {
            output = await Run(GenerateArguments(GameEnvironment.GameDir(s), code, root,
                    modNames.Select(n => Path.Combine(root, n)), baseLabel: label,
                    update: GameCheck.LaidOverGame(GameEnvironment.GameDir(s))),
                line =>
                {
                    if (ParseProgress(line) is { } p) progress?.Invoke(p.share, StepText(p.step));
                }, cancel);
        }
        catch (OperationCanceledException)
        {
            // a canceled run can leave a half-written staging folder behind
            RemoveUnfinished(root);
            throw;
        }

        // the generator prints the folder it wrote on a line of its own
        var wrote = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("wrote "));
        // The path may end in a separator, so it is trimmed first and GetFileName returns the
        // folder. For example, "wrote C:\mods\Randomizer ab 12345678\" gives "Randomizer ab
        // 12345678".
        var name = wrote is null ? null : Path.GetFileName(wrote["wrote ".Length..].TrimEnd('\\', '/'));
        // A printed name that is not a world folder name is treated the same as no name at all.
        return name is null || !IsWorld(name)
            ? throw new InvalidOperationException(T("The generator ended without writing a world."))
            : name;
    }

    /// <summary>Removes the staging folders a stopped generator leaves behind.</summary>
    public static void RemoveUnfinished(string modsDir)
    {
        if (!Directory.Exists(modsDir)) return;
        foreach (var folder in Directory.EnumerateDirectories(modsDir, "Randomizer *.tmp"))
        {
            var stage = Path.GetFileName(folder);
            // The suffix ".tmp" is four characters. Only staging folders whose remaining name is a
            // world name are deleted; other folders matching the pattern stay.
            var name = stage[..^4];
            // A folder that cannot be deleted, for example one still in use, is left for a later
            // run.
            if (IsWorld(name)) try { Directory.Delete(folder, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    static async Task<string> Run(IEnumerable<string> arguments, Action<string>? line = null, CancellationToken cancel = default)
    {
        var info = new ProcessStartInfo(Paths.SeamlessPython)
        {
            WorkingDirectory = Path.GetDirectoryName(Generator)!, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        // -I ignores the user's Python environment and site-packages, -B writes no .pyc files, and
        // -X utf8 makes the generator's output UTF-8 to match the decoding set above.
        foreach (var a in new[] { "-I", "-B", "-X", "utf8", Generator }.Concat(arguments)) info.ArgumentList.Add(a);
        // A token that is already canceled starts no process.
        cancel.ThrowIfCancellationRequested();
        using var process = Process.Start(info)!;
        // The whole process tree is killed, so anything the generator started ends with it. The
        // output loop then sees end of stream and finishes.
        using var registration = cancel.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        });

        // Stderr is drained alongside stdout. If one pipe were read to the end first, a full
        // buffer on the other could stall the generator.
        var errors = process.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        while (await process.StandardOutput.ReadLineAsync() is { } read)
        {
            output.AppendLine(read);
            line?.Invoke(read);
        }

        await process.WaitForExitAsync();
        // Checked after exit so that a run killed by cancellation reports cancellation rather than
        // the exit code the kill left behind.
        cancel.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
        {
            // A known exit code's message comes before the last non-empty stderr line, which comes
            // before the generic text.
            var warning = (await errors).Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);
            throw new InvalidOperationException(ExitText(process.ExitCode) ?? warning ?? T("The generator failed."));
        }

        return output.ToString();
    }
}
