using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// Windows HDR (advanced colour) per display, through the DisplayConfig API. The game can switch
/// it off when it takes the screen and not switch it back, so the launcher notes it before a
/// start and puts it back after the exit.
/// </summary>
public static class WindowsHdr
{
    /// <summary>One active display: the adapter and target DisplayConfig knows it by, and whether
    /// HDR was on.</summary>
    public sealed record Display(uint AdapterLow, int AdapterHigh, uint TargetId, bool HdrOn);

    /// <summary>Each active display's HDR state now; empty off Windows or when it cannot be read.</summary>
    public static List<Display> Displays()
    {
        var displays = new List<Display>();
        if (!OperatingSystem.IsWindows()) return displays;
        try
        {
            if (GetDisplayConfigBufferSizes(OnlyActivePaths, out uint pathCount, out uint modeCount) != 0) return displays;
            var paths = new PathInfo[pathCount];
            // The mode entries are not read, only given room: 64 bytes each.
            var modes = new byte[modeCount * 64];
            if (QueryDisplayConfig(OnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return displays;
            foreach (var path in paths.Take((int)pathCount))
            {
                var info = new ColorInfo
                {
                    Header = new Header { Type = GetAdvancedColorInfo, Size = (uint)Marshal.SizeOf<ColorInfo>(),
                        AdapterLow = path.TargetAdapterLow, AdapterHigh = path.TargetAdapterHigh, Id = path.TargetId },
                };
                // A display that does not answer is left out, so Restore never touches it.
                if (DisplayConfigGetDeviceInfo(ref info) == 0)
                    displays.Add(new Display(path.TargetAdapterLow, path.TargetAdapterHigh, path.TargetId, (info.Value & 2) != 0));
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        return displays;
    }

    /// <summary>Turns HDR back on where it was on before and is off now; returns how many
    /// displays it turned on.</summary>
    public static int Restore(List<Display> before)
    {
        int turnedOn = 0;
        var now = Displays();
        foreach (var was in before.Where(d => d.HdrOn))
        {
            // Only a display still there with HDR off is changed; one unplugged meanwhile is skipped.
            if (!now.Contains(was with { HdrOn = false })) continue;
            var state = new ColorState
            {
                Header = new Header { Type = SetAdvancedColorState, Size = (uint)Marshal.SizeOf<ColorState>(),
                    AdapterLow = was.AdapterLow, AdapterHigh = was.AdapterHigh, Id = was.TargetId },
                Value = 1,   // enableAdvancedColor
            };
            try { if (DisplayConfigSetDeviceInfo(ref state) == 0) turnedOn++; }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        }
        return turnedOn;
    }

    private const uint OnlyActivePaths = 2;             // QDC_ONLY_ACTIVE_PATHS
    private const uint GetAdvancedColorInfo = 9;        // DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO
    private const uint SetAdvancedColorState = 10;      // DISPLAYCONFIG_DEVICE_INFO_SET_ADVANCED_COLOR_STATE

    /// <summary>DISPLAYCONFIG_PATH_INFO, 72 bytes; the LUIDs are written as their two halves.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PathInfo
    {
        public uint SourceAdapterLow; public int SourceAdapterHigh;
        public uint SourceId, SourceModeIndex, SourceFlags;
        public uint TargetAdapterLow; public int TargetAdapterHigh;
        public uint TargetId, TargetModeIndex, OutputTechnology, Rotation, Scaling, RefreshNumerator, RefreshDenominator, ScanLineOrdering;
        public int TargetAvailable;
        public uint TargetFlags, Flags;
    }

    /// <summary>DISPLAYCONFIG_DEVICE_INFO_HEADER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Header
    {
        public uint Type, Size, AdapterLow;
        public int AdapterHigh;
        public uint Id;
    }

    /// <summary>DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO: bit 1 of Value is advancedColorEnabled.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ColorInfo
    {
        public Header Header;
        public uint Value, ColorEncoding, BitsPerColorChannel;
    }

    /// <summary>DISPLAYCONFIG_SET_ADVANCED_COLOR_STATE: bit 0 of Value is enableAdvancedColor.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ColorState
    {
        public Header Header;
        public uint Value;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] PathInfo[] paths,
        ref uint modeCount, [Out] byte[] modes, IntPtr topology);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref ColorInfo info);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigSetDeviceInfo(ref ColorState state);
}
