/*
 * Converts WPF keys and mouse buttons to the SDL-style input names stored in bindings, and
 * normalizes, splits and formats those binding strings. A name is an optional chain of Ctrl+,
 * Shift+ and Alt+ prefixes on a base input. Base strips the prefixes, and Canonical, Display and
 * IsMouse all work from that split. Canonical checks typed text against the mouse tokens and a
 * key-name set built lazily from SdlKeyName, returning the stored spelling with modifiers rebuilt
 * in Ctrl, Shift, Alt order. Controls lists the bindable actions with their default bindings.
 */
using System.Windows.Input;

namespace BloodborneLauncher.Core;

// One action row on the Controls page.
public sealed record ControlDef(string Name, string Label, string Group, string Hint, string Default, string Pad);

// Input actions: names and their string form. A binding is a comma-separated list of
// input names — keys, modifier combos ("Ctrl+C"), or mouse tokens ("Mouse1"). `none`
// unbinds. Names match the game's SDL strings where one exists; Controls carries the
// labels and groups the settings page renders.
public static class InputMap
{
	/// <summary>
	/// Modifiers are stripped first, so "ctrl+mouse4" counts as a mouse input; matching ignores
	/// case.
	/// </summary>
	public static bool IsMouse(string name) => MouseTokens.Contains(Base(name), StringComparer.OrdinalIgnoreCase);

	// A name's base presses without its modifiers; Ctrl/Shift/Alt prefixes mark which.
	public static string Base(string name)
	{
		// Strips prefixes in any order and repeatedly until none matches, ignoring case and
		// trimming after each: "Shift+Ctrl+ C" becomes "C". A name no longer than the prefix is
		// left alone, so a bare "Ctrl+" comes back unchanged rather than empty.
		var trimmed = true;
		while (trimmed)
		{
			trimmed = false;
			foreach (var mod in ModifierPrefixes)
				if (name.Length > mod.Length && name.StartsWith(mod, StringComparison.OrdinalIgnoreCase))
				{
					name = name[mod.Length..].Trim();
					trimmed = true;
				}
		}
		return name;
	}

	/// <summary>Modifier flags folded onto a name (a modifier key stays itself).</summary>
	public static string WithModifiers(string name, bool ctrl, bool shift, bool alt)
		=> IsModifierName(name)
			? name
			: (ctrl ? "Ctrl+" : "") + (shift ? "Shift+" : "") + (alt ? "Alt+" : "") + name;

	/// <summary>
	/// Exact, case-sensitive matches against the names SdlKeyName gives the six modifier keys;
	/// WithModifiers uses this so "Left Shift" never becomes "Shift+Left Shift".
	/// </summary>
	public static bool IsModifierName(string name)
		=> name is "Left Shift" or "Right Shift" or "Left Ctrl" or "Right Ctrl" or "Left Alt" or "Right Alt";

	/// <summary>The key is itself a modifier (Shift/Ctrl/Alt) — pressed alone, it's a binding.</summary>
	public static bool IsModifierKey(Key key) => key is >= Key.LeftShift and <= Key.RightAlt;

	/// <summary>A binding for display: the modifier combo ("Ctrl + Mouse4"), and mouse buttons
	/// read by their names ("Right click", "Wheel up") rather than their token.</summary>
	public static string Display(string name)
	{
		// The modifier part is whatever precedes the base, e.g. "Ctrl+Shift+Mouse4" splits into
		// "Ctrl+Shift+" and "Mouse4" and displays as "Ctrl + Shift + " followed by the localized
		// "Mouse 4".
		var (mods, input) = (name[..^Base(name).Length], Base(name));
		return mods.Replace("+", " + ") + DisplayInput(input);
	}

	/// <summary>
	/// Mouse2 reads as middle and Mouse3 as right, matching MouseToken; any other name, including
	/// every key name, is returned unchanged and untranslated.
	/// </summary>
	private static string DisplayInput(string name) => name.ToLowerInvariant() switch
	{
		"mouse1" => Localization.T("Left click"),
		"mouse2" => Localization.T("Middle click"),
		"mouse3" => Localization.T("Right click"),
		"mouse4" => Localization.T("Mouse 4"),
		"mouse5" => Localization.T("Mouse 5"),
		"wheelup" => Localization.T("Wheel up"),
		"wheeldown" => Localization.T("Wheel down"),
		_ => name,
	};

	/// <summary>
	/// Drops empty entries and every "none" in any case, so "none" or "" yields an empty list and
	/// "C, Mouse2" yields C and Mouse2.
	/// </summary>
	public static List<string> Split(string value)
		=> value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
			.Where(n => !n.Equals("none", StringComparison.OrdinalIgnoreCase)).ToList();

	/// <summary>
	/// Joins with ", ", which Split undoes; an empty list gives an empty string, not "none".
	/// </summary>
	public static string Join(IEnumerable<string> names) => string.Join(", ", names);

	/// <summary>The SDL scan-code name for a WPF key — matches the game's E_KEYBOARD_ID.</summary>
	public static string? SdlKeyName(Key key)
	{
		// The enum name of a letter key is already the single uppercase letter.
		if (key is >= Key.A and <= Key.Z) return key.ToString();		// A..Z
		// The digit, number-pad and function-key branches rely on each range being contiguous in
		// the Key enum: Key.D5 gives '0' + 5 = "5", NumPad3 gives "Keypad 3", F10 gives "F" + 10 =
		// "F10".
		if (key is >= Key.D0 and <= Key.D9) return ((char)('0' + key - Key.D0)).ToString();
		if (key is >= Key.NumPad0 and <= Key.NumPad9) return "Keypad " + (char)('0' + key - Key.NumPad0);
		if (key is >= Key.F1 and <= Key.F24) return "F" + (key - Key.F1 + 1);
		// Keys with no entry here return null, so KeyNames leaves them out and Canonical rejects
		// their names.
		return key switch
		{
			Key.Space => "Space", Key.Enter => "Return", Key.Escape => "Escape", Key.Back => "Backspace",
			Key.Tab => "Tab", Key.CapsLock => "CapsLock",
			Key.LeftShift => "Left Shift", Key.RightShift => "Right Shift", Key.LeftCtrl => "Left Ctrl",
			Key.RightCtrl => "Right Ctrl", Key.LeftAlt => "Left Alt", Key.RightAlt => "Right Alt",
			Key.LWin => "Left GUI", Key.RWin => "Right GUI", Key.Apps => "Application",
			Key.Up => "Up", Key.Down => "Down", Key.Left => "Left", Key.Right => "Right",
			Key.Insert => "Insert", Key.Delete => "Delete", Key.Home => "Home", Key.End => "End",
			Key.PageUp => "PageUp", Key.PageDown => "PageDown", Key.PrintScreen => "PrintScreen",
			Key.Scroll => "ScrollLock", Key.Pause => "Pause", Key.NumLock => "Numlock",
			Key.Divide => "Keypad /", Key.Multiply => "Keypad *", Key.Subtract => "Keypad -",
			Key.Add => "Keypad +", Key.Decimal => "Keypad .",
			Key.OemMinus => "-", Key.OemPlus => "=", Key.OemOpenBrackets => "[", Key.Oem6 => "]",
			Key.Oem5 => "\\", Key.OemSemicolon => ";", Key.OemQuotes => "'", Key.Oem3 => "`",
			Key.OemComma => ",", Key.OemPeriod => ".", Key.Oem2 => "/", Key.OemBackslash => "NonUSBackslash",
			_ => null,
		};
	}

	/// <summary>
	/// Middle is Mouse2 and right is Mouse3, following SDL's button numbering; other buttons return
	/// null, and no button yields the wheel tokens.
	/// </summary>
	public static string? MouseToken(MouseButton button) => button switch
	{
		MouseButton.Left => "Mouse1",
		MouseButton.Middle => "Mouse2",
		MouseButton.Right => "Mouse3",
		MouseButton.XButton1 => "Mouse4",
		MouseButton.XButton2 => "Mouse5",
		_ => null,
	};

	// Canonical form of one typed action: known key or mouse name in the right case,
	// modifiers normalized. Returns null for an unknown name. ("none" is the caller's concern.)
	public static string? Canonical(string name)
	{
		// Example: " shift+ctrl+keypad 3" is trimmed and split into "shift+ctrl+" and "keypad 3",
		// then returned as "Ctrl+Shift+Keypad 3".
		name = name.Trim();
		var input = Base(name);
		var mods = name[..^input.Length];
		// Flags come from substrings of the stripped prefix, so the order or repetition of typed
		// modifiers does not matter.
		var (ctrl, shift, alt) = (mods.Contains("ctrl", StringComparison.OrdinalIgnoreCase),
			mods.Contains("shift", StringComparison.OrdinalIgnoreCase), mods.Contains("alt", StringComparison.OrdinalIgnoreCase));
		// Mouse tokens are tried before key names, and the returned spelling comes from the stored
		// list or set, not from the typed text.
		var mouse = MouseTokens.FirstOrDefault(t => t.Equals(input, StringComparison.OrdinalIgnoreCase));
		if (mouse is not null) return WithModifiers(mouse, ctrl, shift, alt);
		// "none" and unknown names fall through to null; a modifier key typed with prefixes, such
		// as "ctrl+left shift", comes back as just "Left Shift".
		var key = KeyNames.Value.FirstOrDefault(k => k.Equals(input, StringComparison.OrdinalIgnoreCase));
		return key is null ? null : WithModifiers(key, ctrl, shift, alt);
	}

	// Names reserved from game bindings, with the reason.
	public static readonly Dictionary<string, string> Reserved = new(StringComparer.OrdinalIgnoreCase)
	{
		["Insert"] = "Insert opens the port's settings menu",
	};

	/// <summary>
	/// Canonical spellings that Canonical returns and that IsMouse and DisplayInput match against.
	/// </summary>
	public static readonly string[] MouseTokens = ["Mouse1", "Mouse2", "Mouse3", "Mouse4", "Mouse5", "WheelUp", "WheelDown"];
	/// <summary>
	/// Prefix spellings Base strips, compared ignoring case; WithModifiers writes the same three
	/// forms.
	/// </summary>
	private static readonly string[] ModifierPrefixes = ["Ctrl+", "Shift+", "Alt+"];
	// Every scan-code name Key maps to — the vocabulary the binding editor accepts.
	private static readonly Lazy<HashSet<string>> KeyNames = new(() =>
	{
		// Built on first use of KeyNames.Value by passing every Key value through SdlKeyName; the
		// case-insensitive set stores a name produced by several values once.
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (Key key in Enum.GetValues(typeof(Key)))
		{
			var name = SdlKeyName(key);
			if (name is not null) names.Add(name);
		}
		return names;
	});

	/// <summary>
	/// Each Default uses the binding syntax Split reads, so "C, Mouse2" gives two bindings. Group,
	/// not position, decides the section, so "map" lands under Menus. Labels, groups and hints go
	/// through Localization.T once, when the static fields initialize, and two rows pass a null
	/// Pad.
	/// </summary>
	public static readonly ControlDef[] Controls =
	[
		// Movement
		new("move_forward", Localization.T("Move forward"), Localization.T("Movement"), "", "W", "Left stick"),
		new("move_back", Localization.T("Move back"), Localization.T("Movement"), "", "S", "Left stick"),
		new("move_left", Localization.T("Move left"), Localization.T("Movement"), "", "A", "Left stick"),
		new("move_right", Localization.T("Move right"), Localization.T("Movement"), "", "D", "Left stick"),
		new("walk", Localization.T("Walk"), Localization.T("Movement"), Localization.T("Hold with the movement keys"), "Left Alt", null),
		new("roll", Localization.T("Dodge / sprint"), Localization.T("Movement"), Localization.T("Tap to dodge, hold to sprint"), "Space", "Circle"),
		new("l3", Localization.T("Left stick click"), Localization.T("Movement"), "", "Left Ctrl", "L3"),
		// Combat
		new("attack", Localization.T("Attack"), Localization.T("Combat"), Localization.T("With the strong modifier held: strong attack"), "Mouse1", "R1"),
		new("strong_attack", Localization.T("Strong attack"), Localization.T("Combat"), Localization.T("Hold to charge"), "V", "R2"),
		new("strong_modifier", Localization.T("Strong attack modifier"), Localization.T("Combat"), Localization.T("Held with Attack"), "Left Shift", null),
		new("transform", Localization.T("Transform weapon"), Localization.T("Combat"), "", "C, Mouse2", "L1"),
		new("firearm", Localization.T("Firearm / parry"), Localization.T("Combat"), "", "X, Mouse3", "L2"),
		new("lock_on", Localization.T("Lock on"), Localization.T("Combat"), Localization.T("Or reset the camera"), "Q", "R3"),
		// Items & weapons
		new("blood_vial", Localization.T("Blood Vial"), Localization.T("Items"), "", "R", "Triangle"),
		new("use_item", Localization.T("Use item"), Localization.T("Items"), Localization.T("The selected quick item"), "F", "Square"),
		new("interact", Localization.T("Interact"), Localization.T("Items"), Localization.T("Talk, examine, pick up, open"), "E", "Cross"),
		new("switch_item", Localization.T("Switch item"), Localization.T("Items"), Localization.T("Cycle the quick items"), "Down", "D-pad down"),
		new("switch_right", Localization.T("Switch right weapon"), Localization.T("Items"), "", "Right", "D-pad right"),
		new("switch_left", Localization.T("Switch left weapon"), Localization.T("Items"), "", "Left", "D-pad left"),
		new("dpad_up", Localization.T("D-pad up"), Localization.T("Items"), "", "Up", "D-pad up"),
		// Menus
		new("gestures", Localization.T("Gestures"), Localization.T("Menus"), "", "G", "Touchpad (left)"),
		new("personal_effects", Localization.T("Personal effects"), Localization.T("Menus"), "", "T", "Touchpad (right)"),
		new("menu", Localization.T("Menu"), Localization.T("Menus"), "", "Escape", "Options"),
		new("confirm", Localization.T("Confirm in menus"), Localization.T("Menus"), "", "Return", "Menu confirm"),
		new("back", Localization.T("Back in menus"), Localization.T("Menus"), "", "Backspace", "Menu back"),
		// Camera keys
		new("look_up", Localization.T("Look up"), Localization.T("Camera keys"), Localization.T("The camera without the mouse"), "I", "Right stick"),
		new("look_down", Localization.T("Look down"), Localization.T("Camera keys"), "", "K", "Right stick"),
		new("look_left", Localization.T("Look left"), Localization.T("Camera keys"), "", "J", "Right stick"),
		new("look_right", Localization.T("Look right"), Localization.T("Camera keys"), "", "L", "Right stick"),
		// Party
		new("ping", Localization.T("Ping"), Localization.T("Co-op"), Localization.T("Mark the spot you look at for the party"), "B", "Touchpad + R3"),
		new("gather", Localization.T("Gather the party"), Localization.T("Co-op"), Localization.T("Host: bring every guest to you (each is asked first)"), "H", "Touchpad + L3"),
		new("map", Localization.T("Map"), Localization.T("Menus"), Localization.T("Open and close the map"), "M", "Hold Options"),
	];
}
