namespace BloodborneLauncher.Core;

/// <summary>
/// What the local mod environment is: the resolved mode and its supporting
/// facts, so only the launcher mods the mode calls for are started.
/// </summary>
/// <param name="Mode">The <see cref="ModMode">mode</see>, by its name.</param>
/// <param name="NocturneVersion">The detected Nocturne version, or <see langword="null"/>.</param>
/// <param name="EnabledCount">What <see cref="ModShelf.Enabled"/> was at the time.</param>
/// <param name="ModsHash">The <see cref="ModShelf.CombinedHash"/>, or <see langword="null"/>.</param>
/// <param name="PatchesHash">The <see cref="FixPatches.InstalledHash"/>, or <see langword="null"/>.</param>
/// <param name="World">The <see cref="ModShelf.WorldName"/> contributed, or <see langword="null"/>.</param>
/// <param name="CanBuildWorlds">Whether the shared world generator is installed.</param>
/// <param name="WorldGenerator">The installed world-generator version, for the comparable answer.</param>
/// <param name="WorldBase">The common <see cref="ModShelf.WorldName">world name</see>, so what is enabled against it can be read.</param>
/// <param name="BaseTokens">The game-defining <see cref="ModShelf.BaseTokens">tokens</see> the shelf carries, combined.</param>
public sealed record LocalMods(
    string Mode, string? NocturneVersion, int EnabledCount,
    string? ModsHash = null, string? PatchesHash = null,
    string? World = null, bool CanBuildWorlds = false,
    int? WorldGenerator = null, string? WorldBase = null,
    string? BaseTokens = null);
