using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BloodborneLauncher.Core;

/// <summary>One published version of a mod, as the feed lists it.
/// <see cref="Requires"/> is the oldest launcher build this version can run on (omit it for any launcher); it is
/// compared after <see cref="CuratedMods.Plain"/>.</summary>
public sealed record ModVersion(string Version, string Url, string Sha256, long Size, string Content, string? Requires = null)
{
    /// <summary>True when this launcher build can run the version.</summary>
    public bool RunsOn(System.Version nightwatch) => Requires is null
        || System.Version.TryParse(Requires, out var min) && nightwatch >= CuratedMods.Plain(min);
}

/// <summary>One mod's entry in the mod index: every version published, with the launcher-build requirement
/// each one carries. <see cref="Page"/> is the mod's own page.</summary>
public sealed record ModManifest(string Name, string Page, string Latest, IReadOnlyList<ModVersion> Versions)
{
    /// <summary>The version by name, or null when the feed never published it.</summary>
    public ModVersion? Find(string version) => Versions.FirstOrDefault(
        v => string.Equals(v.Version, version, StringComparison.OrdinalIgnoreCase));

    /// <summary>The version to use on this launcher build: the newest one it can run, falling back to the feed's own <see cref="Latest"/> (or the first version) when nothing it lists runs here.</summary>
    public ModVersion Newest => NewestFor(Updater.Current);

    /// <summary>The newest version listed that <paramref name="nightwatch"/> can run (see <see cref="ModVersion.RunsOn"/>), ordered by the mod's own version numbers.</summary>
    public ModVersion NewestFor(System.Version nightwatch) =>
        Versions.Where(v => v.RunsOn(nightwatch)).OrderByDescending(v => CuratedMods.Plain(ModNumber(v.Version))).FirstOrDefault()
        ?? Find(Latest) ?? Versions[0];

    /// <summary>The newest version that is newer than what this launcher build can run, or null when this
    /// build already runs everything it publishes.</summary>
    public ModVersion? NeedsNewer(System.Version nightwatch)
    {
        // This is the mod number of the version this build would pick, which may be a fallback
        // that does not run here.
        var newest = CuratedMods.Plain(ModNumber(NewestFor(nightwatch).Version));
        // Only versions this build cannot run, and that are numbered above what it would pick,
        // count as needing a newer launcher.
        return Versions.Where(v => !v.RunsOn(nightwatch)
                && CuratedMods.Plain(ModNumber(v.Version)) > newest)
            .OrderByDescending(v => CuratedMods.Plain(ModNumber(v.Version))).FirstOrDefault();
    }

    /// <summary>
    /// A version name that does not parse counts as 0.0, so it sorts below every numbered version.
    /// </summary>
    private static System.Version ModNumber(string version) => System.Version.TryParse(version, out var v) ? v : new(0, 0);
}
