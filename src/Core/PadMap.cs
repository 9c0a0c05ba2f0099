namespace BloodborneLauncher.Core;

/// <summary>
/// The controller bindings the launcher exposes to remapping. Each input is stored under its own key
/// (<c>"pad." + input</c>) as one comma-separated list of button names; inputs left at their defaults are not stored.
/// </summary>
public static class PadMap
{
    /// <summary>One physical (logical-name) button of the standard SDL layout plus a display name.</summary>
    public sealed record Button(string Sdl, string Label);

    /// <summary>SDL's standard controller layout: it holds for DualSense, DualShock 4, Xbox and clones, which is what makes a single UI possible.</summary>
    public static readonly Button[] Buttons =
    [
        new("a", Localization.T("Cross / A")),
        new("b", Localization.T("Circle / B")),
        new("x", Localization.T("Square / X")),
        new("y", Localization.T("Triangle / Y")),
        new("leftshoulder", Localization.T("L1 / LB")),
        new("rightshoulder", Localization.T("R1 / RB")),
        new("lefttrigger", Localization.T("L2 / LT")),
        new("righttrigger", Localization.T("R2 / RT")),
        new("leftstick", Localization.T("L3 (left stick click)")),
        new("rightstick", Localization.T("R3 (right stick click)")),
        new("dpup", Localization.T("D-pad up")),
        new("dpdown", Localization.T("D-pad down")),
        new("dpleft", Localization.T("D-pad left")),
        new("dpright", Localization.T("D-pad right")),
        new("start", Localization.T("Options / Start")),
        new("back", Localization.T("Share / Back")),
        new("touchpad", Localization.T("Touchpad click")),
        new("misc1", Localization.T("Mute / Share (Xbox Series)")),
        new("paddle1", Localization.T("Extra button 1 (Edge / Elite paddle, 8BitDo R4 or back button)")),
        new("paddle2", Localization.T("Extra button 2 (Edge / Elite paddle, 8BitDo L4 or back button)")),
        new("paddle3", Localization.T("Extra button 3 (Elite paddle, 8BitDo back button)")),
        new("paddle4", Localization.T("Extra button 4 (Elite paddle, 8BitDo back button)")),
        new("", Localization.T("Not bound")),
    ];

    /// <summary>
    /// Maps a preset control's pad label to its input key, ignoring case. Both touchpad halves get
    /// their own input, and the combo labels map to the ping, gather and map inputs.
    /// </summary>
    private static readonly Dictionary<string, string> InputOfLabel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Cross"] = "cross", ["Circle"] = "circle", ["Square"] = "square", ["Triangle"] = "triangle",
        ["L1"] = "l1", ["R1"] = "r1", ["L2"] = "l2", ["R2"] = "r2", ["L3"] = "l3", ["R3"] = "r3",
        ["Options"] = "options", ["Touchpad (left)"] = "touchpad", ["Touchpad (right)"] = "touchpad_right",
        ["D-pad up"] = "up", ["D-pad down"] = "down", ["D-pad left"] = "left", ["D-pad right"] = "right",
        ["Touchpad + R3"] = "ping", ["Touchpad + L3"] = "gather", ["Hold Options"] = "map",
        ["Menu confirm"] = "menu_confirm", ["Menu back"] = "menu_back",
    };

    /// <summary>The default binding of every input; an empty value leaves the input unbound.</summary>
    public static readonly Dictionary<string, string> Defaults = new()
    {
        ["cross"] = "a", ["circle"] = "b", ["square"] = "x", ["triangle"] = "y",
        ["l1"] = "leftshoulder", ["r1"] = "rightshoulder", ["l2"] = "lefttrigger", ["r2"] = "righttrigger",
        ["l3"] = "leftstick", ["r3"] = "rightstick", ["options"] = "start", ["touchpad"] = "touchpad", ["touchpad_right"] = "",
        ["up"] = "dpup", ["down"] = "dpdown", ["left"] = "dpleft", ["right"] = "dpright",
        ["ping"] = "back", ["gather"] = "",
        ["menu_confirm"] = "", ["menu_back"] = "", ["map"] = "start",
    };

    public static IEnumerable<string> Inputs => Defaults.Keys;
    public static bool IsMenu(string input) => input.StartsWith("menu_", StringComparison.Ordinal);
    public static bool IsMap(string input) => input == "map";

    /// <summary>True when the map control shares a button with another regular control (menu, ping and gather inputs aside).</summary>
    public static bool MapButtonShared(IniFile ini)
    {
        // With the defaults this is true, since "options" and "map" are both bound to "start".
        var map = Get(ini, "map");
        return Inputs.Any(i => !IsMap(i) && !IsMenu(i) && i is not ("ping" or "gather")
            && Get(ini, i).Intersect(map).Any());
    }

    /// <summary>The bindings row each button label belongs to, so a remap editor can read the current map off a preset's controls. Null for labels with no input.</summary>
    public static string InputFor(ControlDef control)
        => control.Pad is not null && InputOfLabel.TryGetValue(control.Pad, out var input) ? input : null;

    private static string Key(string input) => "pad." + input;

    /// <summary>The input's buttons, in priority order.</summary>
    public static List<string> Get(IniFile ini, string input)
        => Split(ini.Raw(Key(input)) ?? Defaults[input]);

    /// <summary>The first button of the named input, or "" when it is unbound.</summary>
    public static string First(IniFile ini, string input) => Get(ini, input).FirstOrDefault() ?? "";

    /// <summary>
    /// Order counts: the default buttons in another order are not the default.
    /// </summary>
    public static bool IsDefault(IniFile ini, string input) => Get(ini, input).SequenceEqual(Split(Defaults[input]));

    /// <summary>
    /// Unknown names fall back to the raw SDL name. The empty name matches the "Not bound" entry.
    /// </summary>
    public static string Label(string sdl)
        => Buttons.FirstOrDefault(b => b.Sdl.Equals(sdl, StringComparison.OrdinalIgnoreCase))?.Label ?? sdl;

    /// <summary>Binds the button to the input as its only button. The other controls of the same layer (no map bindings) lose it and take over the input's previous button instead.</summary>
    public static void Assign(IniFile ini, string input, string button)
    {
        // This is read before any write, because the final write below replaces the input's
        // buttons.
        var displaced = First(ini, input);
        // An empty button only unbinds the input and takes the button from no other control.
        if (button.Length > 0)
        {
            // Menu inputs and regular inputs are separate layers and never trade buttons. The map
            // input neither takes nor gives buttons in a swap.
            foreach (var other in Inputs.Where(i => i != input && IsMenu(i) == IsMenu(input) && !IsMap(i) && !IsMap(input)))
            {
                var buttons = Get(ini, other);
                if (buttons.Remove(button))
                {
                    // The displaced button goes first, so it becomes that control's main button.
                    // Example: cross=a and circle=b; assigning b to cross leaves circle=[a] and
                    // cross=[b], a plain swap.
                    if (displaced.Length > 0 && !buttons.Contains(displaced)) buttons.Insert(0, displaced);
                    Write(ini, other, buttons);
                }
            }
        }
        // The input keeps only this one button, even if it had several.
        Write(ini, input, button.Length > 0 ? [button] : []);
    }

    public static void Reset(IniFile ini, string input) => Write(ini, input, Split(Defaults[input]));
    public static void ResetAll(IniFile ini) { foreach (var input in Inputs) Reset(ini, input); }

    private static void Write(IniFile ini, string input, List<string> buttons)
    {
        // Matching the default removes the key, so the file holds only overrides.
        if (buttons.SequenceEqual(Split(Defaults[input])))
        {
            ini.Set(Key(input), null);
            return;
        }
        // An empty list is stored as "". Get does not swap that for the default, since ?? only
        // replaces null, so the input stays unbound.
        ini.Set(Key(input), string.Join(", ", buttons));
    }

    /// <summary>The bindings that differ from the defaults, as a buttons-per-input dictionary.</summary>
    public static Dictionary<string, string> Current(IniFile ini)
        => Inputs.Where(i => !IsDefault(ini, i)).ToDictionary(i => i, i => string.Join(", ", Get(ini, i)));

    /// <summary>Applies a persisted bindings dictionary, resetting the inputs it is missing.</summary>
    public static void Apply(IniFile ini, IReadOnlyDictionary<string, string> map)
    {
        // Every input is rewritten, so inputs missing from the map, or a null map, go back to
        // their defaults.
        foreach (var input in Inputs)
            Write(ini, input, map is not null && map.TryGetValue(input, out var value) ? Split(value) : Split(Defaults[input]));
    }

    /// <summary>
    /// Names are trimmed and lower-cased, and empty entries and "none" are dropped, so "none" means
    /// unbound. Duplicates are kept.
    /// </summary>
    private static List<string> Split(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(v => v.ToLowerInvariant()).Where(v => v != "none").ToList();
}
