using System;

namespace BloodborneLauncher.Core;

/// <summary>
/// One engine switch passed to the game as an environment variable. Key is the
/// settings key it is stored under; Format is the number format its Step calls for.
/// </summary>
public sealed record EngineSwitch(string Env, string Group, string Title, string Hint, SwitchKind Kind, string Default)
{
    public string On { get; init; } = "1";
    public string Off { get; init; } = "0";
    public double Min { get; init; }
    public double Max { get; init; }
    public double Step { get; init; } = 1;
    public string Unit { get; init; } = "";
    public Choice[] Options { get; init; } = Array.Empty<Choice>();
    public string Placeholder { get; init; } = "";
    public bool AlwaysPass { get; init; }

    /// <summary>
    /// For example, an Env of "X" is stored under "env:X".
    /// </summary>
    public string Key => "env:" + Env;

    /// <summary>
    /// Step 0.5 gives "0.0" and 0.05 gives "0.00". Anything finer, such as 0.001, still shows two
    /// places.
    /// </summary>
    public string Format => Step >= 1 ? "0" : Step >= 0.1 ? "0.0" : "0.00";
}
