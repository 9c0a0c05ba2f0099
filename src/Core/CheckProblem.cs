namespace BloodborneLauncher.Core;

/// <summary>
/// A single thing the preflight found wrong (or blocking).
/// </summary>
public sealed record CheckProblem(string Id, string Text, CheckFix Fix);
