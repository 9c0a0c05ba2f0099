using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>
/// The contents of randomizer_spoiler.json's "readable" section: what the randomizer
/// did to an exported world - actor moves and item swaps - with area stems and props
/// resolved to the game's own names, plus the randomizer's error when it gave one.
/// </summary>
public sealed record WorldSpoiler(
    IReadOnlyDictionary<string, string> Areas, IReadOnlyDictionary<string, string> Models,
    IReadOnlyList<WorldSpoiler.Enemy> Enemies, IReadOnlyList<WorldSpoiler.Boss> Bosses, IReadOnlyList<WorldSpoiler.Trade> Treasure,
    IReadOnlyList<WorldSpoiler.Trade> Shops, IReadOnlyList<WorldSpoiler.Trade> Drops, IReadOnlyList<WorldSpoiler.Trade> Starters, string? Error)
{
    public const string FileName = "randomizer_spoiler.json";

    /// <summary>One enemy NPC changes places with another.</summary>
    public sealed record Enemy(string Map, string From, string To, int Count);

    /// <summary>One boss changes places with another.</summary>
    public sealed record Boss(string Map, string From, string To);

    /// <summary>One item changes places with another, from a chest, shop or enemy drop.</summary>
    public sealed record Trade(string Where, string Was, string Now);

    public static WorldSpoiler? Read(string worldFolder)
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(worldFolder, FileName));
            return Parse(JsonNode.Parse(stream));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A missing, unreadable or malformed file means no spoiler; any other exception still
            // propagates.
            return null;
        }
    }

    /// <summary>Null when there is no "readable" section at all; missing lists come back empty.</summary>
    public static WorldSpoiler? Parse(JsonNode spoiler)
    {
        // JsonNode.Parse gives null for a literal null document, hence the ?. even though the
        // parameter is non-nullable.
        if (spoiler?["readable"] is not JsonObject readable)
            return null;

        var areas = Map(readable["areas"]);
        var models = Map(readable["models"]);
        // Stems without an entry in "areas" show as the raw stem.
        string Area(string stem) => areas.TryGetValue(stem, out var name) ? name : stem;

        var enemies = new List<Enemy>();
        // Keyed by map stem, each map holding rows of [from, to, count]; a count that is missing
        // or not an integer counts as 1.
        if (readable["enemies"] is JsonObject byMap)
            foreach (var (map, rows) in byMap)
                foreach (var row in Rows(rows))
                    enemies.Add(new Enemy(Area(map), Str(row, 0), Str(row, 1),
                        row.Count > 2 && row[2] is JsonValue v && v.TryGetValue<int>(out var count) ? count : 1));

        var bosses = Rows(readable["bosses"])
            .Select(row => new Boss(Area(Str(row, 0)), Str(row, 1), Str(row, 2))).ToList();
        var treasure = Rows(readable["treasure"])
            .Select(row => new Trade(Area(Str(row, 0)), Str(row, 1), Str(row, 2))).ToList();
        // A shop number that is missing or not an integer becomes 0, which ShopName shows as
        // "Shop".
        var shops = Rows(readable["shops"])
            .Select(row => new Trade(ShopName(row[0] is JsonValue n && n.TryGetValue<int>(out var number) ? number : 0),
                Str(row, 1), Str(row, 2))).ToList();
        // The first column lists the dropping models; anything but an array leaves the source
        // blank.
        var drops = Rows(readable["drops"])
            .Select(row => new Trade(row[0] is JsonArray froms
                    ? string.Join(", ", froms.Select(m => ModelText(models, m?.GetValue<string>() ?? "")))
                    : "",
                Str(row, 1), Str(row, 2))).ToList();
        // Starter rows have no place column, so they hold [was, now] and the place is always the
        // Hunter's Dream.
        var starters = Rows(readable["starters"])
            .Select(row => new Trade(Localization.T("Hunter's Dream"), Str(row, 0), Str(row, 1))).ToList();

        return new WorldSpoiler(areas, models, enemies, bosses, treasure, shops, drops, starters,
            readable["error"] is JsonValue e && e.TryGetValue<string>(out var error) ? error : null);
    }

    /// <summary>"Hornstein Apothecary (c3220_mat003)", the game's prop name when there is one.</summary>
    public static string ModelText(IReadOnlyDictionary<string, string> models, string model) =>
        models.TryGetValue(model, out var name) ? $"{name} ({model})" : model;

    /// <summary>Display name for a shop number; unknown numbers are just "Shop".</summary>
    public static string ShopName(int number) => number switch
    {
        1 => Localization.T("Bath Messengers"),
        2 => Localization.T("Insight shop"),
        3 => Localization.T("Chalice merchant 1"),
        4 => Localization.T("Chalice merchant 2"),
        _ => Localization.T("Shop"),
    };

    /// <summary>
    /// Nested objects and arrays are left out.
    /// </summary>
    private static Dictionary<string, string> Map(JsonNode? node) => node is JsonObject o
        ? o.Where(p => p.Value is JsonValue).ToDictionary(p => p.Key, p => p.Value!.GetValue<string>())
        : new();

    /// <summary>
    /// Only arrays with at least two entries pass, so callers can index row[0] and row[1] directly;
    /// a missing third column reads as "" through Str.
    /// </summary>
    private static IEnumerable<JsonArray> Rows(JsonNode? node) => node is JsonArray a
        ? a.OfType<JsonArray>().Where(row => row.Count >= 2)
        : Enumerable.Empty<JsonArray>();

    private static string Str(JsonArray row, int index) =>
        index < row.Count && row[index] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
