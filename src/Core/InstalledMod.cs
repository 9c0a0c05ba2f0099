namespace BloodborneLauncher.Core;

/// <summary>
/// A mod found already installed in the game root, with its version where one
/// is declared. Reading the version avoids re-deriving what the files already
/// state; the name stays the primary identity, because nothing here is signed
/// and a version can only be taken at face value.
/// </summary>
/// <param name="Kind">Its <see cref="InstalledKind">kind</see>.</param>
/// <param name="Version">
/// The declared version for a Nocturne copy, where one is declared; otherwise
/// <see langword="null"/>.
/// </param>
public sealed record InstalledMod(InstalledKind Kind, string? Version = null);
