/*
 * Lists the controllers connected now by enumerating present HID device interfaces through
 * SetupAPI, pulling vendor and product IDs out of each interface path, and naming each device from
 * the Known table or, failing that, from its HID capabilities and product string. Detect drives
 * the pass: HidPaths supplies the paths, VidPid parses them, and GenericGamepadName opens a device
 * only when the table has no entry for it. A set of keys folds several interfaces of one pad into
 * a single entry. XInput interfaces are skipped in the HID pass and added afterwards, one per slot
 * XInput.Connected reports.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// The controllers connected now: HID devices read by the USB IDs in their
/// device path, named from a table or, when their usage is a joystick or
/// gamepad, from their product string, plus the slots XInput reports.
/// </summary>
public static class Gamepads
{
    /// <summary>
    /// Name comes from the table, the product string or a fallback; Bluetooth is read only from the
    /// interface path, and XInput entries always carry false.
    /// </summary>
    public sealed record Pad(string Name, bool Bluetooth);

    /// <summary>
    /// Combined in HidPaths so the set holds only devices present now, enumerated by interface
    /// rather than by device.
    /// </summary>
    private const int DIGCF_PRESENT = 2;
    private const int DIGCF_DEVICEINTERFACE = 16;

    /// <summary>
    /// Used only to query a device, never to read reports; the handle is disposed when
    /// GenericGamepadName leaves its using scope.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("hid.dll")] private static extern bool HidD_GetPreparsedData(Microsoft.Win32.SafeHandles.SafeFileHandle device, out nint data);
    [DllImport("hid.dll")] private static extern bool HidD_FreePreparsedData(nint data);
    [DllImport("hid.dll")] private static extern int HidP_GetCaps(nint data, out HidCaps caps);
    [DllImport("hid.dll", CharSet = CharSet.Unicode)] private static extern bool HidD_GetProductString(Microsoft.Win32.SafeHandles.SafeFileHandle device, char[] buffer, int length);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid guid, nint enumerator, nint parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint set, nint info, ref Guid guid, int index, ref InterfaceData data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(nint set, ref InterfaceData data, nint detail, int size, out int required, nint info);

    [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    // Pads named by their USB vendor and product IDs.
    private static readonly Dictionary<(int Vendor, int Product), string> Known = new()
    {
        [(0x054C, 0x05C4)] = "DualShock 4",
        [(0x054C, 0x09CC)] = "DualShock 4",
        [(0x054C, 0x0BA0)] = "DualShock 4 (wireless adapter)",
        [(0x054C, 0x0CE6)] = "DualSense",
        [(0x054C, 0x0DF2)] = "DualSense Edge",
        [(0x054C, 0x0268)] = "DualShock 3",
        [(0x057E, 0x2009)] = "Switch Pro Controller",
        [(0x20BC, 0x5500)] = "Betop BFM",
    };

    // A generic gamepad reports its own name through the product string,
    // which is how anything the table above does not carry gets named.
    public static List<Pad> Detect()
    {
        List<Pad> pads = [];
        // Keys already added, compared ignoring case; a second interface or collection of the same
        // pad yields the same key and is dropped.
        HashSet<string> named = new(StringComparer.OrdinalIgnoreCase);
        foreach (string path in HidPaths())
        {
            // Paths without both IDs are skipped; a match always has four hex digits per group, so
            // the hex conversions below cannot fail.
            Match ids = VidPid.Match(path);
            if (!ids.Success)
                continue;
            (int vid, int pid) = (Convert.ToInt32(ids.Groups[1].Value, 16), Convert.ToInt32(ids.Groups[2].Value, 16));
            if (path.Contains("ig_", StringComparison.OrdinalIgnoreCase))
                continue;                               // XInput's interfaces, counted below
            // The table is checked first, so a known pad is named without being opened; an unknown
            // device is kept only if GenericGamepadName returns a name.
            if (!Known.TryGetValue((vid, pid), out string? name) && (name = GenericGamepadName(path)) == null)
                continue;
            // A path containing this interface-class prefix is counted as Bluetooth; every other
            // path is reported as wired.
            bool bluetooth = path.Contains("{00001124-", StringComparison.OrdinalIgnoreCase);
            // The third '#'-separated segment is taken; a path with fewer segments falls back to
            // the whole path.
            string serial = path.Split('#', StringSplitOptions.None).ElementAtOrDefault(2) ?? path;
            // For these two vendors the key is the name plus the first two '&'-parts of that
            // segment, so a segment 7&abc&0&0000 under DualSense gives DualSense7abc and two
            // identical pads stay separate; for other vendors the key is vid:pid, such as
            // 20bc:5500, so identical pads of those vendors appear once.
            string key = vid is 0x054C or 0x057E
                ? serial.Split('&', StringSplitOptions.None).Take(2).Aggregate(name, (a, b) => a + b)
                : $"{vid:x4}:{pid:x4}";
            if (named.Add(key))
                pads.Add(new Pad(name, bluetooth));
        }
        // One pad for each slot XInput reports connected.
        foreach (int _ in XInput.Connected())
            pads.Add(new Pad("Xbox controller", false));
        return pads;
    }

    // The product string of a device whose top-level usage is a joystick or
    // gamepad, or null for anything else.
    private static string? GenericGamepadName(string path)
    {
        // Any exception while opening or querying is treated as not a gamepad, giving null.
        try
        {
            using Microsoft.Win32.SafeHandles.SafeFileHandle device = CreateFileW(
                path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            // Both failure cases return before preparsed data exists, so nothing needs freeing on
            // those paths.
            if (device.IsInvalid || !HidD_GetPreparsedData(device, out nint data))
                return null;
            try
            {
                // A status other than this success value is not a gamepad; with it, only usage
                // page 1 with usage 4 or 5 counts, the joystick and gamepad usages of the HID
                // usage tables.
                bool generic = HidP_GetCaps(data, out HidCaps caps) == 0x110000
                    && caps.UsagePage == 0x01 && caps.Usage is 0x05 or 0x04;
                if (!generic)
                    return null;
            }
            finally
            {
                // Freed before the product string is read, since that call needs only the handle.
                HidD_FreePreparsedData(data);
            }
            char[] text = new char[127];
            // The length passed is in bytes, 127 chars giving 254; unused trailing chars stay '\0'
            // and are trimmed off.
            string product = HidD_GetProductString(device, text, text.Length * 2)
                ? new string(text).TrimEnd('\0').Trim() : "";
            // An empty or unreadable product string still counts the device, under a fallback
            // name.
            return product.Length > 0 ? product : "Game controller";
        }
        catch
        {
            return null;
        }
    }

    private static List<string> HidPaths()
    {
        List<string> paths = [];
        Guid hid = HidInterface;
        // A null or INVALID_HANDLE_VALUE (-1) set means enumeration could not start, and an empty
        // list is returned.
        nint set = SetupDiGetClassDevsW(ref hid, 0, 0, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
        if (set == 0 || set == new IntPtr(-1))
            return paths;
        try
        {
            // Size must be set before the first enumeration call; the same struct is then reused
            // for every index.
            InterfaceData data = new() { Size = Marshal.SizeOf<InterfaceData>() };
            // Enumeration stops at the first index the call rejects, which includes running past
            // the last interface.
            for (int i = 0; SetupDiEnumDeviceInterfaces(set, 0, ref hid, i, ref data); i++)
            {
                // This first call passes no buffer, only to learn the required size; its false
                // return is expected and ignored.
                SetupDiGetDeviceInterfaceDetailW(set, ref data, 0, 0, out int size, 0);
                if (size <= 0)
                    continue;
                nint detail = Marshal.AllocHGlobal(size);
                try
                {
                    // cbSize is 8 on 64-bit and 6 on 32-bit for this struct.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    // The device path string starts right after the four-byte cbSize field, hence
                    // detail + 4.
                    if (SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, size, out _, 0))
                        paths.Add(Marshal.PtrToStringUni(detail + 4) ?? "");
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
        }
        catch
        {
            // The paths read so far are kept.
        }
        finally
        {
            // Runs after success and after a caught exception alike, so the device list is always
            // released.
            SetupDiDestroyDeviceInfoList(set);
        }
        return paths;
    }

    /// <summary>
    /// The optional 0002 lets a prefixed form such as vid&amp;0002xxxx match on its last four
    /// digits; the lazy .*? takes the first pid after the vid.
    /// </summary>
    private static readonly Regex VidPid =
        new(@"vid[_&](?:0002)?([0-9a-f]{4}).*?pid[_&]([0-9a-f]{4})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Not readonly because it is passed by ref; HidPaths copies it into a local before doing so.
    /// </summary>
    private static Guid HidInterface = new("4D1E55B2-F16F-11CF-88CB-001111000030");

    /// <summary>
    /// Sequential layout that must match the native capabilities struct field for field, since
    /// HidP_GetCaps fills it in place; only Usage and UsagePage are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HidCaps
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes;
        public ushort NumberInputButtonCaps;
        public ushort NumberInputValueCaps;
        public ushort NumberInputDataIndices;
        public ushort NumberOutputButtonCaps;
        public ushort NumberOutputValueCaps;
        public ushort NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps;
        public ushort NumberFeatureValueCaps;
        public ushort NumberFeatureDataIndices;
    }

    /// <summary>
    /// Matches the native interface-data struct; Reserved is pointer-sized, so the marshalled size
    /// written into Size differs between 32- and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InterfaceData
    {
        public int Size;
        public Guid Class;
        public int Flags;
        public nint Reserved;
    }
}

/// <summary>
/// The XInput slots, 1 to 4, that have a controller connected.
/// </summary>
public static class XInput
{
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint GetState(uint user, out State state);

    /// <summary>
    /// Filled by GetState but discarded; only the return code matters.
    /// </summary>
    private struct State
    {
        public uint PacketNumber;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    public static List<int> Connected()
    {
        List<int> slots = [];
        // A failure to load xinput1_4.dll or call into it leaves the slots found so far, possibly
        // none.
        try
        {
            // Slots 0 to 3 are probed; a return of 0 means a controller is there, reported
            // 1-based, so slot 0 becomes 1.
            for (uint i = 0; i < 4; i++)
                if (GetState(i, out _) == 0)
                    slots.Add((int)i + 1);
        }
        catch
        {
        }
        return slots;
    }
}
