namespace BloodborneLauncher.Core;

/// <summary>
/// How a join will be completed, as shown to the player before confirming:
/// by a <paramref name="Code"/> entered afterwards, or — where
/// the tokens already agree and the package is signed — straight in, trusted or
/// merely validated.
/// </summary>
/// <param name="Kind">The join path.</param>
/// <param name="Version">The matched Nocturne version.</param>
/// <param name="Code">The join code to share, for <see cref="JoinKind.Pairing"/>.</param>
/// <param name="Check">The code-phrase to confirm it by, for <see cref="JoinKind.Pairing"/>.</param>
/// <param name="PatchesDiffer">Whether the swaps differ, for <see cref="JoinKind.Pairing"/>.</param>
/// <param name="Base">The launcher version both sides carry, where known.</param>
/// <param name="Missing">The declared optional swaps that are not enabled, for the player to consider.</param>
public readonly record struct JoinChoice(
    JoinKind Kind, string? Version = null, string? Code = null,
    string? Check = null, bool PatchesDiffer = false, string? Base = null,
    string? Missing = null);
