/*
 * Loads SDL3 from the binaries folder at runtime, binds its gamepad functions to delegates and
 * reads controllers by polling. Load binds the exports once and remembers whether that failed.
 * Start applies hints and initialises the gamepad subsystem on first use. Devices and Held each
 * refresh SDL with SDL_UpdateGamepads. Held keeps the Open map of pad handles by ID, opening new
 * pads and closing vanished ones on each poll, and State calls Held before reading axes from that
 * map. Stop closes pads and quits the subsystem, and Unload also calls SDL_Quit and frees the
 * library so Load can bind again.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// SDL3's gamepad layer, loaded from SDL3.dll in the binaries folder and bound through
/// delegates. Polled; nothing subscribes.
/// </summary>
public static class SdlPad
{
    /// <summary>
    /// The same flag goes to SDL_InitSubSystem in Start and SDL_QuitSubSystem in Stop, so both act
    /// on one subsystem.
    /// </summary>
    private const uint InitGamepad = 0x00002000;
    /// <summary>
    /// Held checks button indexes 0 through 25 against this count.
    /// </summary>
    private const int ButtonCount = 26; // SDL_GAMEPAD_BUTTON_COUNT
    private const int AxisLeftTrigger = 4;
    private const int AxisRightTrigger = 5;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void VoidFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void QuitFn(uint flags);
    /// <summary>
    /// The returned bool is marshalled as one byte rather than the default four-byte Win32 BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool InitFn(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool SetHintFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    /// <summary>
    /// Returns an SDL-allocated array of IDs with its length in count; Ids copies the IDs and then
    /// frees the array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ListFn(out int count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FreeFn(nint p);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ById(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool IsById(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ButtonNameFn(int button);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool ButtonFn(nint pad, int button);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate short AxisFn(nint pad, int axis);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CloseFn(nint pad);

    /// <summary>
    /// _loaded and _failed record Load's outcome so the DLL is tried only once, until Unload clears
    /// both.
    /// </summary>
    private static bool _loaded, _failed, _initialised;
    private static nint _lib;
    private static VoidFn _quitAll = null!;       // SDL_Quit
    private static SetHintFn _setHint = null!;
    private static InitFn _init = null!;
    private static QuitFn _quit = null!;
    private static ListFn _gamepads = null!, _joysticks = null!;
    private static FreeFn _free = null!;
    private static ById _open = null!, _nameForId = null!, _joystickNameForId = null!;
    private static IsById _isGamepad = null!;
    private static VoidFn _update = null!;
    private static ButtonFn _button = null!;
    private static AxisFn _axis = null!;
    private static ButtonNameFn _buttonName = null!;
    private static CloseFn _close = null!;

    /// <summary>What Devices() returns: the pad's name, and whether SDL treats it as a
    /// gamepad.</summary>
    public sealed record Device(string Name, bool Supported);

    public static bool Available => Load();

    private static bool Load()
    {
        // Once either flag is set, the stored result is returned without touching the disk.
        if (_loaded || _failed) return _loaded;
        try
        {
            var path = Path.Combine(Paths.BinariesDir, "SDL3.dll");
            // A missing DLL sets _failed, so later calls return false without checking the folder
            // again.
            if (!File.Exists(path)) { _failed = true; return false; }
            _lib = NativeLibrary.Load(path);
            _quitAll = Bind<VoidFn>("SDL_Quit");
            _setHint = Bind<SetHintFn>("SDL_SetHint");
            _init = Bind<InitFn>("SDL_InitSubSystem");
            _quit = Bind<QuitFn>("SDL_QuitSubSystem");
            _gamepads = Bind<ListFn>("SDL_GetGamepads");
            _joysticks = Bind<ListFn>("SDL_GetJoysticks");
            _free = Bind<FreeFn>("SDL_free");
            _open = Bind<ById>("SDL_OpenGamepad");
            // An export that is missing makes Bind throw, which lands in the catch below with
            // _loaded still false.
            _nameForId = Bind<ById>("SDL_GetGamepadNameForID");
            _joystickNameForId = Bind<ById>("SDL_GetJoystickNameForID");
            _isGamepad = Bind<IsById>("SDL_IsGamepad");
            _update = Bind<VoidFn>("SDL_UpdateGamepads");
            _button = Bind<ButtonFn>("SDL_GetGamepadButton");
            _axis = Bind<AxisFn>("SDL_GetGamepadAxis");
            _buttonName = Bind<ButtonNameFn>("SDL_GetGamepadStringForButton");
            _close = Bind<CloseFn>("SDL_CloseGamepad");
            _loaded = true;
        }
        catch { _failed = true; }
        return _loaded;
    }

    private static bool Start()
    {
        if (_initialised) return true;
        if (!Load()) return false;

        // Hints are applied before SDL_InitSubSystem so they are in place when the subsystem
        // starts.
        foreach (var (name, value) in GameEnvironment.SdlHints())
            _setHint(name, value);
        // Lets the pad be read while another window has focus.
        _setHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");

        // If init fails, _initialised stays false and the next Start reapplies the hints and tries
        // again.
        _initialised = _init(InitGamepad);
        return _initialised;
    }

    /// <summary>Closes every open pad and shuts the gamepad subsystem down.</summary>
    public static void Stop()
    {
        if (!_initialised) return;
        // Only pads held in Open are closed; after a later Start, Held reopens whichever are still
        // connected.
        foreach (var pad in Open.Values) _close(pad);
        Open.Clear();
        _quit(InitGamepad);
        _initialised = false;
    }

    // Gamepads held open, by ID, so they are not reopened on every poll.
    private static readonly Dictionary<uint, nint> Open = [];

    /// <summary>Every joystick in the order SDL lists them, named by the gamepad layer
    /// where SDL treats it as a gamepad and by the joystick layer otherwise.</summary>
    public static List<Device>? Devices()
    {
        if (!Start()) return null;
        _update();
        var list = new List<Device>();
        // Joysticks are listed rather than gamepads so that devices without a gamepad mapping
        // still show, with Supported false.
        foreach (var id in Ids(_joysticks))
        {
            var gamepad = _isGamepad(id);
            var raw = Marshal.PtrToStringUTF8(gamepad ? _nameForId(id) : _joystickNameForId(id));
            // A null or blank name falls back to a localized generic label.
            list.Add(new Device(string.IsNullOrWhiteSpace(raw) ? Localization.T("Game controller") : raw!, gamepad));
        }
        return list;
    }

    /// <summary>Everything Held() reports plus the first four axes of each open pad, in
    /// steps of 8192.</summary>
    public static string State()
    {
        var held = Held();
        // Sorting the names makes the string identical between two polls when the same buttons are
        // held.
        var sb = new System.Text.StringBuilder(string.Join(",", held.OrderBy(h => h)));
        // Integer division buckets each axis, e.g. 12000 / 8192 gives 1 and -32768 / 8192 gives
        // -4, so drift under 8192 reads as 0.
        foreach (var pad in Open.Values)
            for (var axis = 0; axis < 4; axis++)
                sb.Append('|').Append(_axis(pad, axis) / 8192);
        return sb.ToString();
    }

    public static HashSet<string> Held()
    {
        var held = new HashSet<string>();
        // If SDL can't start, an empty set is returned.
        if (!Start()) return held;
        _update();

        // Only devices SDL treats as gamepads are listed here.
        var detected = Ids(_gamepads);

        // Pads gone from today's list are closed.
        foreach (var id in Open.Keys.Except(detected).ToList()) { _close(Open[id]); Open.Remove(id); }
        foreach (var id in detected)
        {
            if (!Open.TryGetValue(id, out var pad))
            {
                pad = _open(id);
                // A null handle skips this pad for this poll only; the next poll tries to open it
                // again.
                if (pad == 0) continue;
                Open[id] = pad;
            }
            for (var b = 0; b < ButtonCount; b++)
                if (_button(pad, b))
                {
                    // A button with no name string from SDL is not reported.
                    var name = Marshal.PtrToStringUTF8(_buttonName(b));
                    if (!string.IsNullOrEmpty(name)) held.Add(name!);
                }
            // Analogue triggers count as held past 16000.
            if (_axis(pad, AxisLeftTrigger) > 16000) held.Add("lefttrigger");
            // SDL trigger axes run from 0 to 32767, so 16000 is about half travel.
            if (_axis(pad, AxisRightTrigger) > 16000) held.Add("righttrigger");
        }
        return held;
    }

    private static T Bind<T>(string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));

    /// <summary>Stops the pads, quits SDL and frees the library handle.</summary>
    public static void Unload()
    {
        // With no library handle, there is nothing to stop or free.
        if (_lib == 0) return;
        Stop();
        // SDL_Quit is called only when every export bound; otherwise _quitAll may be unset.
        if (_loaded) _quitAll();
        NativeLibrary.Free(_lib);
        _lib = 0;
        _loaded = _failed = false;
    }

    private static List<uint> Ids(ListFn list)
    {
        var ids = new List<uint>();
        // Each ID is read as a 4-byte integer at offset i * 4.
        var p = list(out var count);
        // A null pointer yields an empty list and leaves nothing to free.
        if (p == 0) return ids;
        for (var i = 0; i < count; i++) ids.Add((uint)Marshal.ReadInt32(p, i * 4));
        _free(p);
        return ids;
    }
}
