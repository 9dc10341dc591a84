using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// The connected monitors, through the Windows display API, and the chosen one (the
/// display_device setting) handed to the game. TrophyToast places itself with the same
/// GetMonitorInfo.
/// </summary>
public static class WindowsMonitors
{
    /// <summary>
    /// The engine's variable for the monitor to open on, named only here. Its value is the
    /// Windows device name (\\.\DISPLAY2), as display_device stores it.
    /// </summary>
    private const string Variable = "BB_DISPLAY_DEVICE";

    private const uint MONITORINFOF_PRIMARY = 1;

    /// <param name="Device">The Windows device name, e.g. \\.\DISPLAY1.</param>
    /// <param name="Name">The monitor's own name, or the device name when Windows gives none.</param>
    /// <param name="Width">In pixels, as the desktop is laid out.</param>
    public sealed record Monitor(string Device, string Name, bool Primary, int Width, int Height);

    /// <summary>Empty on another OS or when Windows refuses, so the launcher carries on without
    /// a monitor list.</summary>
    public static IReadOnlyList<Monitor> All()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var found = new List<Monitor>();
        try
        {
            bool Each(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr data)
            {
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (GetMonitorInfo(monitor, ref info))
                    found.Add(new Monitor(info.Device, FriendlyName(info.Device), (info.Flags & MONITORINFOF_PRIMARY) != 0,
                        info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top));
                return true;
            }
            if (!EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, Each, IntPtr.Zero)) return [];
        }
        catch (Exception) { return []; }
        return found;
    }

    /// <summary>
    /// The last step of GameEnvironment.Build, so the chosen monitor wins. An empty setting, or a
    /// monitor that is no longer connected, adds nothing and the engine picks its own.
    /// </summary>
    public static void ApplyEnvironment(string displayDevice, IReadOnlyList<Monitor> monitors, Dictionary<string, string> env)
    {
        // Windows device names ignore case.
        var chosen = monitors.FirstOrDefault(m => string.Equals(m.Device, displayDevice, StringComparison.OrdinalIgnoreCase));
        if (chosen != null) env[Variable] = chosen.Device;
    }

    /// <summary>Device 0 under a display is the monitor attached to it; its DeviceString is the
    /// name the monitor reports.</summary>
    private static string FriendlyName(string device)
    {
        var d = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        return EnumDisplayDevices(device, 0, ref d, 0) && d.String.Length > 0 ? d.String : device;
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string device, uint index, ref DisplayDevice info, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect32
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>MONITORINFOEX: the monitor's bounds, work area, flags and device name.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MonitorInfo
    {
        /// <summary>
        /// Must be set to the struct size before calling GetMonitorInfo, or the call fails.
        /// </summary>
        public int Size;
        public Rect32 Monitor, Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string String;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
    }
}
