namespace BloodborneLauncher.Core;

/// <summary>
/// The keyboard and mouse bindings, in bbport.ini under <c>"bind." + control name</c> as one
/// comma-separated list of input names; a control left at its default is not stored, and "none"
/// stores an unbound one.
/// </summary>
public static class Bindings
{
    private static string Key(ControlDef control) => "bind." + control.Name;

    /// <summary>The control's inputs, in the order the file gives.</summary>
    public static List<string> Get(IniFile ini, ControlDef control) => InputMap.Split(ini.Raw(Key(control)) ?? control.Default);

    /// <summary>Case is ignored; order counts.</summary>
    public static bool IsDefault(IniFile ini, ControlDef control) =>
        Get(ini, control).SequenceEqual(InputMap.Split(control.Default), StringComparer.OrdinalIgnoreCase);

    public static void Set(IniFile ini, ControlDef control, IEnumerable<string> names)
    {
        var list = names.ToList();
        // Matching the default removes the key, so the file holds only what was changed.
        ini.Set(Key(control), list.SequenceEqual(InputMap.Split(control.Default), StringComparer.OrdinalIgnoreCase) ? null!
            : list.Count == 0 ? "none" : InputMap.Join(list));
    }

    /// <summary>One more input for the control; one it already has is not added twice.</summary>
    public static void Add(IniFile ini, ControlDef control, string name)
    {
        var names = Get(ini, control);
        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) Set(ini, control, [.. names, name]);
    }

    /// <summary>
    /// The input takes the place of the control's inputs of its kind: a key replaces the keys, a
    /// mouse input the mouse ones. The key comes first, as profiles keep it.
    /// </summary>
    public static void Assign(IniFile ini, ControlDef control, string name)
    {
        var other = Get(ini, control).Where(n => InputMap.IsMouse(n) != InputMap.IsMouse(name));
        Set(ini, control, InputMap.IsMouse(name) ? [.. other, name] : [name, .. other]);
    }

    public static void ResetAll(IniFile ini)
    {
        foreach (var control in InputMap.Controls) ini.Set(Key(control), null!);
    }

    /// <summary>Every control's inputs, joined as a profile holds them; "" for an unbound one.</summary>
    public static Dictionary<string, string> Current(IniFile ini) =>
        InputMap.Controls.ToDictionary(c => c.Name, c => InputMap.Join(Get(ini, c)));
}
