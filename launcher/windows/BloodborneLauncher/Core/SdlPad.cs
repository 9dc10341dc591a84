/*
 * Loads SDL3.dll on first use and polls game controllers through it. Load turns each SDL export
 * into a delegate once, and Start applies hints and starts the gamepad subsystem. Devices, Held
 * and State all go through Start, so callers never start SDL themselves. Open gamepad handles live
 * in the shared Open map, keyed by SDL instance id. Held opens newly listed pads and closes
 * vanished ones on each poll, and State reads the stick axes of whatever Held left open. Stop
 * closes every handle and shuts the subsystem down, and a later poll starts it again.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>
/// Game controllers, read through SDL3: which devices are plugged in and which buttons and
/// triggers are being held.
/// </summary>
public static class SdlPad
{
    /// <summary>
    /// SDL's gamepad subsystem flag, passed to both init and quit so the same subsystem is started
    /// and stopped.
    /// </summary>
    private const uint InitGamepad = 0x00002000;
    /// <summary>
    /// Held polls button indices 0 to 25 and drops any index SDL gives no name for.
    /// </summary>
    private const int ButtonCount = 26;
    /// <summary>
    /// Axes below index 4 are the stick axes that State reports, and 4 and 5 are the triggers that
    /// Held turns into held buttons.
    /// </summary>
    private const int AxisLeftTrigger = 4;
    private const int AxisRightTrigger = 5;

    /// <summary>
    /// _loaded and _failed latch: once either is set, Load returns at once, so a missing or broken
    /// DLL is not retried while the process runs. Stop clears _initialised again.
    /// </summary>
    static bool _loaded, _failed, _initialised;

    /// <summary>
    /// Delegate types matching the SDL exports: cdecl, UTF-8 strings, and bools marshalled as one
    /// byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool SetHintFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool InitFn(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void QuitFn(uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ListFn(out int count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FreeFn(nint p);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ById(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool IsById(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void VoidFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.U1)] private delegate bool ButtonFn(nint pad, int button);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate short AxisFn(nint pad, int axis);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ButtonNameFn(int button);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CloseFn(nint pad);

    static SetHintFn _setHint;
    static InitFn _init;
    static QuitFn _quit;
    static ListFn _gamepads, _joysticks;
    static FreeFn _free;
    static ById _open, _nameForId, _joystickNameForId;
    static IsById _isGamepad;
    static VoidFn _update;
    static ButtonFn _button;
    static AxisFn _axis;
    static ButtonNameFn _buttonName;
    static CloseFn _close;
    /// <summary>
    /// Open gamepad handles by SDL instance id, shared by Held, State and Stop; each entry is
    /// closed with _close before it is removed.
    /// </summary>
    static readonly Dictionary<uint, nint> Open = new();

    /// <summary>True once SDL3.dll has loaded; it is loaded on first use.</summary>
    public static bool Available => Load();

    [StructLayout(LayoutKind.Auto)]
    private struct Library
    {
        public nint lib;
    }

    static T Export<T>(string name, ref Library library) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library.lib, name));

    static bool Load()
    {
        // Returns the latched result: true after a successful first load, and false for good after
        // a failure.
        if (_loaded || _failed)
        {
            return _loaded;
        }
        try
        {
            Library library;
            // The DLL is looked for only in Paths.BinariesDir; a missing file marks the load as
            // failed without throwing.
            string path = Path.Combine(Paths.BinariesDir, "SDL3.dll");
            if (!File.Exists(path))
            {
                _failed = true;
                return false;
            }
            library.lib = NativeLibrary.Load(path);
            _setHint = Export<SetHintFn>("SDL_SetHint", ref library);
            _init = Export<InitFn>("SDL_InitSubSystem", ref library);
            _quit = Export<QuitFn>("SDL_QuitSubSystem", ref library);
            _gamepads = Export<ListFn>("SDL_GetGamepads", ref library);
            _joysticks = Export<ListFn>("SDL_GetJoysticks", ref library);
            _free = Export<FreeFn>("SDL_free", ref library);
            _open = Export<ById>("SDL_OpenGamepad", ref library);
            _nameForId = Export<ById>("SDL_GetGamepadNameForID", ref library);
            _joystickNameForId = Export<ById>("SDL_GetJoystickNameForID", ref library);
            _isGamepad = Export<IsById>("SDL_IsGamepad", ref library);
            _update = Export<VoidFn>("SDL_UpdateGamepads", ref library);
            _button = Export<ButtonFn>("SDL_GetGamepadButton", ref library);
            _axis = Export<AxisFn>("SDL_GetGamepadAxis", ref library);
            _buttonName = Export<ButtonNameFn>("SDL_GetGamepadStringForButton", ref library);
            _close = Export<CloseFn>("SDL_CloseGamepad", ref library);
            // Set only after every export resolves, so a DLL lacking any one entry point ends in
            // the catch and counts as failed.
            _loaded = true;
        }
        catch
        {
            _failed = true;
        }
        return _loaded;
    }

    /// <summary>Initialises the gamepad subsystem with the engine's hints and background events.</summary>
    static bool Start()
    {
        if (_initialised)
        {
            return true;
        }
        if (!Load())
        {
            return false;
        }
        // Hints are set before the subsystem starts so that they apply to it.
        foreach ((string name, string value) in GameEnvironment.SdlHints())
        {
            _setHint(name, value);
        }
        // Lets pad input still arrive while the launcher window is not focused.
        _setHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
        // A failed init leaves _initialised false, so the next poll sets the hints again and
        // retries.
        _initialised = _init(InitGamepad);
        return _initialised;
    }

    /// <summary>
    /// Closes every open handle before quitting the subsystem, then clears the flag so the next
    /// poll restarts SDL and reopens the pads.
    /// </summary>
    public static void Stop()
    {
        if (!_initialised)
        {
            return;
        }
        foreach (nint pad in Open.Values)
        {
            _close(pad);
        }
        Open.Clear();
        _quit(InitGamepad);
        _initialised = false;
    }

    /// <summary>
    /// Copies SDL's array of 32-bit instance ids into a list and frees the array with SDL_free. A
    /// null result gives an empty list, and nothing is freed then. Id i is read at byte offset i *
    /// 4, so the third id is at byte 8.
    /// </summary>
    static List<uint> Ids(ListFn list)
    {
        var result = new List<uint>();
        nint p = list(out int count);
        if (p == nint.Zero)
        {
            return result;
        }
        for (int i = 0; i < count; i++)
        {
            result.Add((uint)Marshal.ReadInt32(p + i * 4));
        }
        _free(p);
        return result;
    }

    /// <summary>What is plugged in right now, whether or not it is a supported gamepad.</summary>
    public static List<Device>? Devices()
    {
        if (!Start())
        {
            return null;
        }
        // Refreshes SDL's controller state before listing.
        _update();
        var devices = new List<Device>();
        // Joysticks are listed rather than gamepads so that devices SDL cannot map as gamepads
        // still appear, with Supported false.
        foreach (uint id in Ids(_joysticks))
        {
            bool gamepad = _isGamepad(id);
            string? name = Marshal.PtrToStringUTF8(gamepad ? _nameForId(id) : _joystickNameForId(id));
            // A null or blank name falls back to a generic label.
            devices.Add(new Device(string.IsNullOrWhiteSpace(name) ? "Game controller" : name!, gamepad));
        }
        return devices;
    }

    public sealed record Device(string Name, bool Supported);

    /// <summary>The held buttons, sorted, followed by the coarse position of each open pad's stick axes.</summary>
    public static string State()
    {
        var held = Held();
        // Held also starts SDL and refreshes Open, so the axis loop below sees the pads it has
        // just opened.
        var sb = new StringBuilder(string.Join(",", held.OrderBy(h => h)));
        foreach (nint pad in Open.Values)
        {
            for (int i = 0; i < AxisLeftTrigger; i++)
            {
                // Integer division by 8192 buckets each axis coarsely: 20000 gives 2, -20000 gives
                // -2, and the full short range maps to -4 through 3. Small drift therefore leaves
                // the string unchanged.
                sb.Append('|').Append(_axis(pad, i) / 0x2000);
            }
        }
        return sb.ToString();
    }

    /// <summary>The buttons being held, by SDL's button names. Buttons SDL has no name for
    /// are not reported.</summary>
    public static HashSet<string> Held()
    {
        var held = new HashSet<string>();
        if (!Start())
        {
            return held;
        }
        _update();
        var ids = Ids(_gamepads);
        // Pads no longer listed are closed and dropped. ToList copies the ids first because Open
        // is modified inside the loop.
        foreach (uint id in Open.Keys.Except(ids).ToList())
        {
            _close(Open[id]);
            Open.Remove(id);
        }
        foreach (uint id in ids)
        {
            if (!Open.TryGetValue(id, out nint pad))
            {
                pad = _open(id);
                // A pad that fails to open is skipped for this poll and tried again on the next
                // one.
                if (pad == nint.Zero)
                {
                    continue;
                }
                Open[id] = pad;
            }
            for (int i = 0; i < ButtonCount; i++)
            {
                if (_button(pad, i))
                {
                    string? name = Marshal.PtrToStringUTF8(_buttonName(i));
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Names from all pads go into one set, so the same button held on two pads
                        // is reported once.
                        held.Add(name);
                    }
                }
            }
            // Triggers have no digital button in SDL's model, so they stay axes.
            if (_axis(pad, AxisLeftTrigger) > 16000)
            {
                // A trigger counts as held once it passes 16000, about half of a short's positive
                // range.
                held.Add("lefttrigger");
            }
            if (_axis(pad, AxisRightTrigger) > 16000)
            {
                held.Add("righttrigger");
            }
        }
        return held;
    }
}
