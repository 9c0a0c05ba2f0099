using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

public static partial class CuratedMods
{
    /// <summary>
    /// The manifest's JSON: name, page and latest (all optional) and its versions, each with version, url,
    /// sha256, content and an optional size and requires. Null when it lists no version; a missing or
    /// malformed required field throws FormatException, the failure the manifest's readers catch.
    /// </summary>
    public static ModManifest? ParseManifest(string json)
    {
        JsonObject root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("manifest is not an object");
        }
        catch (JsonException e) { throw new FormatException(e.Message, e); }

        var versions = new List<ModVersion>();
        if (root["versions"] is JsonArray list)
            foreach (var v in list.Select(n => n as JsonObject))
                versions.Add(new ModVersion(
                    RequiredString(v?["version"], "version"),
                    RequiredString(v?["url"], "url"),
                    RequiredSha256(v?["sha256"], "sha256"),
                    // An unknown size is 0: the download then reports progress only when the server
                    // gives a length, and only its checksum is checked.
                    OptionalLong(v?["size"]) ?? 0,
                    RequiredSha256(v?["content"], "content"),
                    Optional(v?["requires"])));
        if (versions.Count == 0) return null;

        // Without a latest, NewestFor falls back to the first version listed.
        return new ModManifest(Optional(root["name"]) ?? FolderName, Optional(root["page"]) ?? NexusPage,
            Optional(root["latest"]) ?? versions[0].Version, versions);

        static string? Optional(JsonNode? node) =>
            node is JsonValue value && value.TryGetValue(out string? text) && text.Trim().Length > 0 ? text.Trim() : null;
    }
}
