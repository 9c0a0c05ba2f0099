using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace BloodborneLauncher.Core;

/// XML patches from the patches directory plus a .json profile in the data directory.
public static class Patches
{
    // The byte region whose writers are reported by RegionChanging.
    private const long RegionStart = 0x23B9190, RegionEnd = 0x23B91E3;

    public sealed record Patch(string Key, string Name, string File, string Author, string Note,
        bool DefaultOn, bool ChangesRegion = false, bool SetsResolution = false);

    /// Name of the Metadata element in the engine's Bloodborne.xml that holds the resolution patch.
    private const string ResolutionTemplate = "Resolution Patch 1280x720 (16:9)";

    private static (long Address, long End)? Range(XElement line)
    {
        var a = ((string?)line.Attribute("Address") ?? "").Trim();
        if (a.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) a = a[2..];
        // Hex is parsed without the "0x" prefix, so "0x23B9190" and "23B9190" give the same
        // address. An unparseable address drops the line.
        if (!long.TryParse(a, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var addr)) return null;
        var value = ((string?)line.Attribute("Value") ?? "").Trim();
        var type = (string?)line.Attribute("Type") ?? "bytes";
        // The end is exclusive. For plain bytes the size is half the hex digits without spaces:
        // "90 90 90" gives 3 bytes. A size is never below 1.
        var size = type switch
        {
            "bytes16" => 2,
            "bytes32" or "float32" => 4,
            "bytes64" or "float64" => 8,
            _ => Math.Max(1, value.Replace(" ", "").Length / 2),
        };
        return (addr, addr + size);
    }

    /// Whether a line's target bytes fall inside the region.
    /// A line with no parseable address counts as not writing it.
    private static bool WritesRegion(XElement line)
    {
        var range = Range(line);
        // Half-open overlap test: a line ending exactly at RegionStart, or starting at RegionEnd,
        // does not count.
        return range.HasValue && range.Value.Address < RegionEnd && RegionStart < range.Value.End;
    }

    /// The byte footprint - as (address, end) pairs - that the resolution patch's Line elements touch.
    private static List<(long, long)> ResolutionFootprint()
    {
        try
        {
            var file = Path.Combine(Paths.EngineDir, "patches", "Bloodborne.xml");
            var doc = XDocument.Load(file);
            var meta = doc.Descendants("Metadata")
                .FirstOrDefault(m => (string?)m.Attribute("Name") == ResolutionTemplate);
            // A missing or unreadable engine file, or no matching Metadata, gives an empty
            // footprint, so no patch is flagged SetsResolution.
            return meta == null ? [] : meta.Descendants("Line").Select(Range)
                .Where(r => r.HasValue).Select(r => r!.Value).ToList();
        }
        catch { return []; }
    }

    /// Enabled patches whose lines overlap the resolution patch's footprint.
    public static List<Patch> ResolutionSetting(string directory)
    {
        var profile = LoadProfile();
        return Discover(directory).Where(p => p.SetsResolution && IsOn(p, profile)).ToList();
    }

    /// Enabled patches that write the 37458320-37458403 region.
    public static List<Patch> RegionChanging(string directory)
    {
        var profile = LoadProfile();
        return Discover(directory).Where(p => p.ChangesRegion && IsOn(p, profile)).ToList();
    }

    /// Profile state, saved as JSON to patches.json in the data directory.
    public static string ProfilePath { get => Path.Combine(Paths.DataDir, "patches.json"); }

    private static bool IsSupportedVersion(string? value)
    {
        var p = value?.Trim().Split('.') ?? [];
        // Both parts are parsed as integers, so "1.09" passes while "1.9.0" and "1.10" do not.
        return p.Length == 2 && int.TryParse(p[0], out var major) && int.TryParse(p[1], out var minor) && major == 1 && minor == 9;
    }

    public static List<Patch> Discover(string directory)
    {
        var list = new List<Patch>();
        try { Directory.CreateDirectory(directory); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The engine's own patch file is filtered out by its file name.
        var builtIn = Path.GetFullPath(Path.Combine(Paths.EngineDir, "patches", "Bloodborne.xml"));
        var footprint = ResolutionFootprint();
        // Duplicate paths are dropped, and a file whose title IDs don't overlap
        // SupportedTitles is skipped.
        foreach (var file in (Directory.Exists(directory)
                ? Directory.GetFiles(directory, "*.xml") : Array.Empty<string>())
            .Where(p => !string.Equals(Path.GetFileName(p), Path.GetFileName(builtIn), StringComparison.OrdinalIgnoreCase))
            .Distinct().ToList())
        {
            XElement? doc;
            try { doc = XDocument.Load(file).Root; } catch { continue; }
            var titles = doc!.Descendants("ID").Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToHashSet();
            // A file with no ID elements is kept. Only files that list IDs, none of them
            // supported, are skipped.
            if (titles.Count > 0 && !titles.Overlaps(GameCheck.SupportedTitles)) continue;
            foreach (var m in doc.Descendants("Metadata"))
            {
                // Only patches written for AppVer 1.9.
                if (!IsSupportedVersion((string?)m.Attribute("AppVer"))) continue;
                // Only patches for eboot.bin, which a missing AppElf defaults to.
                if (((string?)m.Attribute("AppElf") ?? "eboot.bin") != "eboot.bin") continue;
                var name = (string?)m.Attribute("Name") ?? "";
                var relFile = Path.GetFileName(file);
                // The key is the file name plus the Metadata name, and the profile matches on it.
                // Renaming either resets that patch's saved choice. An empty name shows the key
                // instead.
                list.Add(new Patch($"{relFile}/{name}", name.Length > 0 ? name : $"{relFile}/{name}", relFile,
                    (string?)m.Attribute("Author") ?? "",
                    ((string?)m.Attribute("Note") ?? "").Replace("\\n", "\n"),
                    string.Equals((string?)m.Attribute("isEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                    m.Descendants("Line").Any(WritesRegion),
                    m.Descendants("Line").Select(Range).Any(r => r.HasValue && footprint.Any(f => f.Item1 < r.Value.Item2 && r.Value.Item1 < f.Item2))));
            }
        }
        return list;
    }

    public static (HashSet<string> Enabled, HashSet<string> Disabled) LoadProfile()
    {
        try
        {
            if (File.Exists(ProfilePath) && JsonNode.Parse(File.ReadAllText(ProfilePath)) is JsonObject o)
                return (Strings(o["enabled"]), Strings(o["disabled"]));
        }
        catch { }
        return ([], []);
    }

    internal static HashSet<string> Strings(JsonNode? node) => node?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToHashSet() ?? [];

    /// <summary>
    /// An explicit enable wins even if the same key is also in Disabled.
    /// </summary>
    public static bool IsOn(Patch patch, (HashSet<string> Enabled, HashSet<string> Disabled) profile) =>
        profile.Enabled.Contains(patch.Key) || (patch.DefaultOn && !profile.Disabled.Contains(patch.Key));

    /// The state the shell saves: what is shown now, persisted per-key against each patch's real default.
    public static void Save(IEnumerable<(Patch Patch, bool On)> shown)
    {
        var list = shown.ToList();
        var keys = list.Select(p => p.Patch.Key).ToHashSet();
        var (enabled, disabled) = LoadProfile();
        // Only keys shown now are cleared, so saved choices for patches not listed this time
        // survive.
        enabled.RemoveWhere(keys.Contains);
        disabled.RemoveWhere(keys.Contains);
        foreach (var (patch, on) in list)
        {
            // Only departures from the default are stored. A patch left at its default follows any
            // later change of that default.
            if (on != patch.DefaultOn) (on ? enabled : disabled).Add(patch.Key);
        }
        Write(enabled, disabled);
    }

    private static void Write(HashSet<string> enabled, HashSet<string> disabled)
    {
        // Ordinal sorting keeps the file byte-stable when the sets are unchanged.
        var node = new JsonObject
        {
            ["enabled"] = new JsonArray(enabled.OrderBy(k => k, StringComparer.Ordinal).Select(k => (JsonNode)k).ToArray()),
            ["disabled"] = new JsonArray(disabled.OrderBy(k => k, StringComparer.Ordinal).Select(k => (JsonNode)k).ToArray()),
        };
        Directory.CreateDirectory(Paths.DataDir);
        SettingsFile.Write(ProfilePath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n", true);
    }
}
