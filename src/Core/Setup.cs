namespace BloodborneLauncher.Core;

/// <summary>
/// One installation check: the step it belongs to, how healthy it found the install, what it says,
/// and whether it is optional.
/// </summary>
public sealed record SetupItem(SetupStep Step, Health Health, string Text, bool Optional = false);

public sealed class SetupReport
{
    // The game folder the report is about; empty when none is set.
    public string GameDir { get; init; } = "";
    public string Title { get; init; } = "?";
    public string Version { get; init; } = "?";
    // The version the installed update names, or "?" when it is unknown.
    public string UpdateVersion { get; init; } = "?";

    /// <summary>What the game will be once the installed update applies, or the base game's own version.</summary>
    public string Effective => UpdateDir is not null && UpdateVersion != "?" ? UpdateVersion : Version;
    public bool HasEboot { get; init; }
    public List<SetupItem> Items { get; } = new();

    /// <summary>The worst health among the mandatory items of one step.</summary>
    public Health Worst(SetupStep step) =>
        Items.Where(i => i.Step == step && !i.Optional).Select(i => i.Health).DefaultIfEmpty(Health.Good).Max();

    /// <summary>The worst health among all mandatory items.</summary>
    public Health Worst() => Items.Where(i => !i.Optional).Select(i => i.Health).DefaultIfEmpty(Health.Good).Max();

    /// <summary>A game folder found below the chosen one, or null when there is none.</summary>
    public string? GameBelow { get; init; }

    /// <summary>The update folder, or null when there is none.</summary>
    public string? UpdateDir { get; init; }
}
