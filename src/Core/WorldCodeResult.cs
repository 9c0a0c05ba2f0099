/*
 * Record pairing a kind with optional canonical text, seed and options; unset ones stay null or
 * zero.
 */
using System.Security.Cryptography;

namespace BloodborneLauncher.Core;

public sealed record WorldCodeResult(
    WorldCodeKind Kind,
    string? Canonical = null,
    uint Seed = 0,
    IReadOnlyDictionary<string, object>? Options = null);
