using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BloodborneLauncher.Core;

/// <summary>
/// A mod's <c>nightwatch.json</c>. It states which Nightwatch release the mod was written for,
/// and which features it uses.
/// <para>
/// A mod that needs something this build doesn't have says so in this file. The launcher can then
/// refuse the mod instead of installing it and letting it fail without any sign.
/// </para>
/// <para>
/// The file is optional. If it is absent, the mod has no requirements
/// (<see cref="Problem.None"/> with no manifest).
/// </para>
/// </summary>
public sealed record ModFeatureManifest(
    string Id,
    string Name,
    string Version,
    string Author,
    string Requires,
    IReadOnlyList<string> Features)
{
    public const string FileName = "nightwatch.json";

    /// <summary>What this build knows how to do. A mod claiming one not on this list is refused
    /// whatever its <c>requires</c> says — the number is about when the feature arrived, the list
    /// is about whether <i>this</i> build has it.</summary>
    public static readonly IReadOnlyList<string> KnownFeatures = ["hit_effects", "weapon_clip_groups", "sounds"];

    public enum Problem
    {
        /// <summary>Recognised and compatible with this build (or carries no requirements).</summary>
        None,
        /// <summary>The file exists but is not a usable nightwatch.json.</summary>
        Bad,
        /// <summary><c>requires</c> is newer than this build.</summary>
        TooNew,
        /// <summary>Needs a feature this build does not have.</summary>
        UnknownFeature,
    }

    /// <param name="Manifest">Null when there is no file, or when the file could not be read as a
    /// manifest.</param>
    /// <param name="Detail">The version or the feature, for the message — empty when there is
    /// nothing specific to say.</param>
    public sealed record Verdict(ModFeatureManifest? Manifest, Problem Problem, string Detail)
    {
        /// <summary>There is a nightwatch.json, including one that could not be used.</summary>
        public bool HasManifest => Manifest != null || Problem == Problem.Bad;
        /// <summary>
        /// Bad counts as refused too. An unreadable manifest blocks the mod just like a TooNew one.
        /// </summary>
        public bool Refused => Problem != Problem.None;
    }

    /// <summary>
    /// Reads <paramref name="modFolder"/>'s nightwatch.json, when there is one.
    /// <para>
    /// <paramref name="nightwatch"/> is the running build, passed in rather than fetched so a test
    /// can say what it is.
    /// </para>
    /// </summary>
    public static Verdict Read(string modFolder, Version nightwatch)
    {
        var path = Path.Combine(modFolder, FileName);
        try
        {
            // Only a missing file means no requirements. An empty file reaches Parse and fails
            // there as Bad.
            if (!File.Exists(path)) return new Verdict(null, Problem.None, "");

            var manifest = Parse(File.ReadAllBytes(path), out var error);
            // Judge always returns a verdict, so the fallback fires only when Parse returned null,
            // and then error holds Parse's reason.
            return manifest?.Judge(nightwatch)
                ?? new Verdict(null, Problem.Bad, error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that exists but cannot be opened counts as Bad, not as absent, so HasManifest
            // stays true and the mod is refused.
            return new Verdict(null, Problem.Bad, "cannot read nightwatch.json: " + ex.Message);
        }
    }

    public static Verdict Read(string modFolder) => Read(modFolder, Updater.Current);

    /// <summary>
    /// Parses the file's bytes, or returns null with <paramref name="error"/> saying why. It checks
    /// that <c>requires</c> has the form of a version. It does not compare the version or the
    /// feature list with a build. <see cref="Judge"/> does that.
    /// </summary>
    public static ModFeatureManifest? Parse(byte[] bytes, out string error)
    {
        error = "";

        // The file is read whole. Without a cap, a 2 GB nightwatch.json would take 2 GB of RAM.
        // 1 MiB holds several thousand feature names.
        if (bytes.Length > MaxBytes)
        {
            // This text names the limit in MaxBytes, so change both together.
            error = "nightwatch.json is larger than 1 MiB";
            return null;
        }

        // A manifest written on Windows may start with a UTF-8 BOM. JsonDocument does not skip it.
        ReadOnlySpan<byte> span = bytes;
        if (span is [0xEF, 0xBB, 0xBF, ..]) span = span[3..];

        JsonDocument doc;
        // An empty or malformed file throws JsonException here and gets the same message as a
        // non-object root.
        try { doc = JsonDocument.Parse(span.ToArray()); }
        catch (JsonException) { error = "nightwatch.json is not a JSON object"; return null; }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "nightwatch.json is not a JSON object";
                return null;
            }

            // The checks run in this order and stop at the first failure, so a file missing both
            // "id" and "requires" reports only "id".
            if (!GetString(root, "id", required: true, out var id, out error)
                || !GetString(root, "requires", required: true, out var requires, out error)
                || !GetString(root, "name", required: false, out var name, out error)
                || !GetString(root, "version", required: false, out var version, out error)
                || !GetString(root, "author", required: false, out var author, out error))
                return null;

            // Parse and Judge use the same check, so Judge's Bad branch is reached only by a
            // manifest built without Parse.
            if (!TryParseVersion(requires, out _))
            {
                error = "nightwatch.json: \"requires\" is not a version like 0.3.0: " + requires;
                return null;
            }

            var features = new List<string>();
            if (root.TryGetProperty("features", out var arr))
            {
                if (arr.ValueKind != JsonValueKind.Array)
                {
                    error = "nightwatch.json: \"features\" is not a list";
                    return null;
                }
                foreach (var f in arr.EnumerateArray())
                {
                    // Duplicates are kept as written. Only non-strings and empty names are
                    // refused.
                    if (f.ValueKind != JsonValueKind.String || f.GetString()!.Length == 0)
                    {
                        error = "nightwatch.json: \"features\" holds something other than a feature name";
                        return null;
                    }
                    features.Add(f.GetString()!);
                }
            }

            return new ModFeatureManifest(id, name, version, author, requires, features);
        }
    }

    /// <summary>
    /// Gets <paramref name="key"/>, or sets <paramref name="error"/> and returns false when it is
    /// present but not a string, or required and absent or empty. Returns true with "" for an
    /// optional thing that is not there — that is how absent is treated everywhere in a manifest.
    /// </summary>
    private static bool GetString(JsonElement root, string key, bool required,
        out string value, out string error)
    {
        value = "";
        if (!root.TryGetProperty(key, out var v))
        {
            error = required ? "nightwatch.json has no \"" + key + "\"" : "";
            return !required;
        }
        // A present optional key must still be a string. "name": null is refused, while "name": ""
        // is accepted.
        if (v.ValueKind != JsonValueKind.String || (required && v.GetString()!.Length == 0))
        {
            error = $"{FileName}: \"{key}\" is not a{(required ? " non-empty" : "")} string";
            return false;
        }

        value = v.GetString() ?? "";
        error = "";
        return true;
    }

    public Verdict Judge(Version nightwatch)
    {
        // TooNew is checked before features, so a manifest that is both too new and uses an
        // unknown feature reports only TooNew.
        if (!TryParseVersion(Requires, out var needed))
            return new Verdict(this, Problem.Bad, Requires);

        // A build's Version may have only two places, and then its Build is -1. The value is
        // clamped to 0, so a two-place build compares the same as x.y.0.
        var current = new Version(nightwatch.Major, nightwatch.Minor, Math.Max(0, nightwatch.Build));

        // Too new, and unknown features, both — and the second is not covered by the first. A
        // manifest with a low "requires" but a feature this build lacks is the dangerous case:
        // the mod author remembered the version and forgot what they changed, and nothing else
        // in the file says they did.
        if (current < needed) return new Verdict(this, Problem.TooNew, Requires);

        // The match is exact and case-sensitive, so "Sounds" is refused. The first unknown name in
        // list order is reported.
        foreach (var f in Features)
            if (!KnownFeatures.Contains(f))
                return new Verdict(this, Problem.UnknownFeature, f);

        return new Verdict(this, Problem.None, "");
    }

    /// <summary>
    /// A version in the "0.3.0" style, with two or three numeric places. Anything from the first
    /// hyphen or plus onward is ignored.
    /// </summary>
    public static bool TryParseVersion(string text, out Version version)
    {
        // On failure the caller still gets 0.0.0 rather than null.
        version = new Version(0, 0, 0);

        // Prerelease (1.0-rc1) and build metadata (1.0+abc): only the numbers are kept.
        var cut = text.IndexOfAny(['-', '+']);
        // A leading hyphen cuts everything. "-1.0" becomes "", which splits into one part and is
        // refused.
        if (cut >= 0) text = text[..cut];

        var parts = text.Split('.');

        // Two places is allowed: "requires": "0.3" is what a mod written against this release says.
        if (parts.Length is < 2 or > 3) return false;

        // Three places, always: a missing patch place reads as 0.
        var ints = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            // Digits only. int.Parse on its own would also accept a sign or whitespace.
            var p = parts[i];
            if (p.Length == 0 || p.Any(c => c is < '0' or > '9')) return false;

            // Leading zeros are dropped. More than five significant digits is refused before
            // parsing, so a long run of digits cannot overflow.
            var trimmed = p.TrimStart('0');
            // Five digits tops out at 99999, well inside int. "000123" becomes "123". "0" trims to
            // "" and reads as 0 below.
            if (trimmed.Length > 5) return false;
            ints[i] = trimmed.Length == 0 ? 0 : int.Parse(trimmed);
        }

        version = new Version(ints[0], ints[1], ints[2]);
        return true;
    }

    // A manifest holds only a few strings. 1 MiB is far more than one needs, and it is small
    // enough that reading the file never stalls the launcher.
    private const int MaxBytes = 1024 * 1024;
}
