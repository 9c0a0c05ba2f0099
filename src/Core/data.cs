/*
 * Turns the game's "Game status:" log lines into a LiveGameInfo record, keeps the latest one as
 * process-wide static state and raises Changed whenever it differs from the previous one. Take is
 * fed each line and claims every line that starts with the prefix. A prefixed line that does not
 * match the full pattern clears the status instead of keeping a stale one. AreaName and BossName
 * turn the raw map and boss numbers into display names, falling back to an empty string or the
 * generic "a boss" for values missing from their tables.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WPFMessageBox = System.Windows.MessageBox;

namespace BloodborneLauncher.Core;

/// <summary>
/// A record, so two infos with the same five values are equal; Take relies on this to skip Changed
/// when a repeated line carries nothing new.
/// </summary>
public sealed record LiveGameInfo(uint Map, int Boss, int Level, long Echoes, int Insight)
{
    public string Area => LiveGame.AreaName(Map);

    /// <summary>
    /// Zero or a negative id, as in Example's -1, yields an empty name instead of BossName's
    /// generic fallback.
    /// </summary>
    public string BossName => Boss <= 0 ? "" : LiveGame.BossName(Boss);
}

public static partial class LiveGame
{
    public const string Prefix = "Game status:";

    /// <summary>
    /// Traced through AreaName, map 0x18000000 has area 0x18 = 24 and instance 0, giving Cathedral
    /// Ward, and boss -1 gives no boss name.
    /// </summary>
    public static readonly LiveGameInfo Example = new(
        0x18000000, -1, 52, 12480, 9);

    /// <summary>
    /// Written only by Take and Clear, with no locking around their read, compare and write.
    /// </summary>
    private static LiveGameInfo? _current;
    public static LiveGameInfo? Current => _current;

    /// Raised when the current game status changes.
    public static event Action? Changed;

    /// <summary>
    /// Anchored at both ends and requiring exactly eight lowercase hex digits for the map, so
    /// trailing text or uppercase hex makes the match fail.
    /// </summary>
    [GeneratedRegex(@"^Game status: map ([0-9a-f]{8}), boss (-?\d+), level (\d+), echoes (\d+), insight (\d+)$")]
    private static partial Regex Line();

    public static bool Take(string line)
    {
        // A line without the prefix returns false and leaves the status untouched, so the caller
        // can handle it some other way.
        if (!line.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        var match = Line().Match(line);
        LiveGameInfo? info = null;
        if (match.Success)
        {
            // The regex already limits each group to digits, so a parse can throw only on a value
            // too large for its type, such as a level beyond int range.
            info = new(
                uint.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture),
                long.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture));
        }
        // Handles null on either side: a mismatched line after a valid one sets null and notifies,
        // while repeated mismatches stay silent.
        if (info != _current)
        {
            _current = info;
            // Handlers run synchronously on the caller's thread before Take returns.
            Changed?.Invoke();
        }
        // True even when the pattern failed, because the prefix alone marks the line as a status
        // line.
        return true;
    }

    public static void Clear()
    {
        // Clearing an already empty status raises no event.
        if (_current is null)
        {
            return;
        }
        _current = null;
        Changed?.Invoke();
    }

    public static string AreaName(uint map)
    {
        // The top byte is the area and the next byte the instance, so 0x18010000 gives area 24 and
        // instance 1, hence Central Yharnam; the low 16 bits are ignored.
        int area = (int)(map >> 24);
        int instance = (int)((map >> 16) & 0xFF);
        // Guarded arms come before the plain arm for the same area because a switch takes the
        // first arm that matches; unlisted areas give an empty string.
        return area switch
        {
            21 when instance == 1 => "Abandoned Old Workshop",
            21 => "Hunter's Dream",
            22 => "Hemwick Charnel Lane",
            23 => "Old Yharnam",
            24 when instance == 1 => "Central Yharnam",
            24 when instance == 2 => "Upper Cathedral Ward",
            24 => "Cathedral Ward",
            25 => "Forsaken Cainhurst Castle",
            26 => "Nightmare of Mensis",
            27 => "Forbidden Woods",
            28 => "Yahar'gul, Unseen Village",
            29 => "Chalice Dungeon",
            32 => "Byrgenwerth",
            33 => "Nightmare Frontier",
            34 => "Hunter's Nightmare",
            35 => "Research Hall",
            36 => "Fishing Hamlet",
            _ => "",
        };
    }

    /// <summary>
    /// Keyed by the raw boss id from the status line; several ids can share one name.
    /// </summary>
    private static readonly Dictionary<int, string> Bosses = new()
    {
        [1000] = "Madman's Escort",
        [1010] = "Forgotten Madman",
        [6400] = "Old Hunter Henryk",
        [6500] = "Valtr, Master of the League",
        [6505] = "Valtr, Beast Eater",
        [6530] = "Yamamura the Wanderer",
        [6540] = "Younger Madaras Twin",
        [6550] = "Mensis Scholar Damian",
        [6600] = "Henriett",
        [6640] = "Defector Antal",
        [7040] = "Tomb Prospector Olek",
        [7045] = "Tomb Prospector Gremia",
        [7060] = "Beastclaw Jozef",
        [7160] = "Queen Killer",
        [7300] = "Vitus",
        [7310] = "Madman Wallar",
        [101000] = "Degenerate Beast",
        [106000] = "Brainsucker",
        [127000] = "Maneater Boar",
        [209000] = "Blood-starved Beast",
        [209010] = "Blood-starved Beast",
        [210000] = "The Witch of Hemwick",
        [212010] = "Shadow of Yharnam",
        [212020] = "Shadow of Yharnam",
        [212030] = "Shadow of Yharnam",
        [216000] = "Keeper of the Old Lords",
        [218000] = "Loran Silverbeast",
        [232000] = "Martyr Logarius",
        [251000] = "Ebrietas, Daughter of the Cosmos",
        [251010] = "Ebrietas, Daughter of the Cosmos",
        [257000] = "Celestial Emissary",
        [257010] = "Celestial Emissary",
        [271000] = "Father Gascoigne",
        [272000] = "Father Gascoigne",
        [304000] = "Merciless Watcher",
        [304001] = "Watcher Chieftain",
        [304002] = "Merciless Watcher",
        [304003] = "Merciless Watcher",
        [305000] = "Pthumerian Descendant",
        [305001] = "Pthumerian Descendant",
        [305002] = "Pthumerian Elder",
        [306000] = "Pthumerian Bride",
        [306001] = "Yharnam, Pthumerian Queen",
        [313000] = "Undead Giant",
        [403000] = "Living Failures",
        [450000] = "Laurence, the First Vicar",
        [451000] = "Ludwig the Accursed",
        [451005] = "Ludwig, the Holy Blade",
        [452000] = "Lady Maria of the Astral Clocktower",
        [453000] = "Orphan of Kos",
        [454000] = "Orphan of Kos",
        [500000] = "Cleric Beast",
        [501000] = "Watchdog of the Old Lords",
        [502000] = "Vicar Amelia",
        [504000] = "Loran Darkbeast",
        [504010] = "Abhorrent Beast",
        [507000] = "The One Reborn",
        [508000] = "Darkbeast Paarl",
        [508010] = "Loran Darkbeast",
        [509000] = "Bloodletting Beast",
        [509010] = "Bloodletting Beast",
        [510000] = "Rom, the Vacuous Spider",
        [510010] = "Rom, the Vacuous Spider",
        [511000] = "Great One Beast",
        [512000] = "Amygdala",
        [512010] = "Amygdala",
        [540000] = "Moon Presence",
        [551000] = "Mergo's Wet Nurse",
        [551010] = "Mergo's Wet Nurse",
        [750000] = "Beast-possessed Soul",
        [802000] = "Slug Princess",
        [803000] = "Heroine Doll",
        [804000] = "Gehrman, the First Hunter",
        [805000] = "Gehrman, the First Hunter",
        [899000] = "Micolash, Host of the Nightmare",
        [899010] = "Vileblood Hunter Alfred",
        [900020] = "The Vileblood",
        [900030] = "The Executioners",
        [900040] = "Hunter of Hunters",
        [901040] = "Nameless Tomb Prospector",
        [901060] = "Izzy's Admirer",
        [901070] = "Nameless Madman",
        [901110] = "Bone Ash Hunter Carla",
        [901150] = "Drifting Vileblood Leo",
        [901160] = "Ardeo Man",
        [901170] = "Defeated Hunter",
        [901180] = "Choir Intelligencer Edgar",
    };

    /// <summary>
    /// An id missing from the table, such as 1234, still yields the generic "a boss" text.
    /// </summary>
    public static string BossName(int id) =>
        Bosses.TryGetValue(id, out var name) ? name : "a boss";
}
