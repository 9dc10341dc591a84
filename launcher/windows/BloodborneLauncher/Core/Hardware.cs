using System.IO;
using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// What this PC has (graphics card, video memory, CPU threads, RAM, the primary screen) and
/// which settings suit it. A value that could not be measured is "" or 0, and the rules that
/// rest on it stay silent.
/// </summary>
public sealed class Hardware
{
    private readonly string _gpu;
    private readonly long _vramMiB, _ramMiB;
    private readonly int _threads;

    public int ScreenWidth { get; }
    public int ScreenHeight { get; }

    internal Hardware(string gpu, long vramMiB, int threads, long ramMiB, int screenWidth, int screenHeight)
    {
        (_gpu, _vramMiB, _threads, _ramMiB) = (gpu, vramMiB, threads, ramMiB);
        (ScreenWidth, ScreenHeight) = (screenWidth, screenHeight);
    }

    /// <summary>Measures now; nothing is cached, so a changed display mode shows at once.</summary>
    public static Hardware Detect()
    {
        var (gpu, vram) = Gpu();
        long ram = 0;
        if (OperatingSystem.IsWindows())
        {
            // The same reading MemoryCheck takes before a start.
            var status = new MemoryCheck.MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryCheck.MemoryStatus>() };
            if (MemoryCheck.GlobalMemoryStatusEx(ref status)) ram = (long)(status.TotalPhys >> 20);
        }
        var primary = WindowsMonitors.All().FirstOrDefault(m => m.Primary);
        return new Hardware(gpu, vram, Environment.ProcessorCount, ram, primary?.Width ?? 0, primary?.Height ?? 0);
    }

    /// <summary>One paragraph for the Graphics page and the prompt.</summary>
    public string Summary =>
        (_gpu.Length > 0 ? _gpu + (_vramMiB > 0 ? $" with {Gb(_vramMiB)} of video memory" : "") : "Graphics card not detected")
        + $", {_threads} CPU threads"
        + (_ramMiB > 0 ? $", {Gb(_ramMiB)} of RAM" : "")
        + (ScreenWidth > 0 && ScreenHeight > 0 ? $", a {ScreenWidth} × {ScreenHeight} screen." : ".");

    private static string Gb(long mib) => $"{mib / 1024.0:0.#} GB";

    /// <summary>One recommended setting: readable values as the prompt lists them, and the write.</summary>
    public sealed class Change
    {
        private readonly Action _apply;
        public string Label { get; }
        public string From { get; }
        public string To { get; }

        internal Change(string label, string from, string to, Action apply) =>
            (Label, From, To, _apply) = (label, from, to, apply);

        public void Apply() => _apply();
    }

    /// <summary>
    /// The settings whose recommended value differs from the current one. Each rule is one the
    /// setting's own hint states, so the advice never goes beyond what the launcher tells the
    /// player anyway.
    /// </summary>
    public IReadOnlyList<Change> Recommend(LauncherSettings s, IniFile ini)
    {
        var changes = new List<Change>();
        void IniChange(string label, IReadOnlyList<Choice> choices, string key, string to) =>
            changes.Add(new(label, Text(choices, ini.Get(key)), Text(choices, to), () => ini.Set(key, to)));

        // "DLSS (NVIDIA RTX)": it needs an RTX card and its DLL, and anything else falls back to
        // FSR 3.1, so another card gets the default upscaler instead.
        bool rtx = _gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) && _gpu.Contains("RTX", StringComparison.OrdinalIgnoreCase);
        string upscaler = ini.Get("upscaler");
        if (rtx && upscaler != "dlss" && File.Exists(Path.Combine(Paths.BinariesDir, "nvngx_dlss.dll")))
            IniChange("Upscaler", Choices.Upscalers, "upscaler", "dlss");
        else if (_gpu.Length > 0 && !rtx && upscaler == "dlss")
            IniChange("Upscaler", Choices.Upscalers, "upscaler", IniFile.Defaults.First(d => d.Key == "upscaler").Value);

        // The draw pipe's Auto is "on with 8 or more CPU threads"; an explicit choice against
        // that rule is turned to it.
        string pipe = s.Str("draw_pipe"), wanted = _threads >= 8 ? "1" : "0";
        if (pipe is "0" or "1" && pipe != wanted)
            changes.Add(new("Two-stage GPU pipeline", Text(Choices.DrawPipe, pipe), Text(Choices.DrawPipe, wanted),
                () => s.Set("draw_pipe", wanted)));

        // The larger texture budget is against "most stutters on 8 GB cards".
        if (_vramMiB > 0 && _vramMiB <= 8192 && !s.Bool("exp_vram_budget"))
            changes.Add(new("Use more VRAM for textures", "Off", "On", () => s.Set("exp_vram_budget", true)));

        // The output resolution matches the screen when the list has that size; "auto" already
        // follows the screen and a custom size (the Display page stores it as WxH, so any size
        // the list lacks) is the player's own.
        string output = ini.Get("output_res");
        string screen = $"{ScreenWidth}x{ScreenHeight}";
        if (output != "auto" && output != Choices.Custom && output != screen
            && Choices.OutputResolutions.Any(c => c.Value == output)
            && Choices.OutputResolutions.Any(c => c.Value == screen))
        {
            IniChange("Output resolution", Choices.OutputResolutions, "output_res", screen);
            output = screen;
        }

        // MemoryCheck's advice: Live resolution On makes a large scene need about 4 GB less, which
        // matters when RAM alone is short of what the engine takes at start. Judged at the output
        // size advised above, so one run gives the whole advice.
        if (_ramMiB > 0 && ini.Get("live_resolution") != "1" && _ramMiB < MemoryCheck.NeededMiB(ini, output))
            IniChange("Live resolution", Choices.LiveResolution, "live_resolution", "1");

        return changes;
    }

    private static string Text(IReadOnlyList<Choice> choices, string value) => choices[Choices.IndexOf(choices, value)].Label;

    /// <summary>The adapter with the most video memory, from DXGI; ("", 0) when none can be read.</summary>
    private static (string Name, long VramMiB) Gpu()
    {
        if (!OperatingSystem.IsWindows()) return ("", 0);
        (string Name, long VramMiB) best = ("", 0);
        try
        {
            if (CreateDXGIFactory1(typeof(IDXGIFactory1).GUID, out var factory) < 0) return best;
            try
            {
                // EnumAdapters1 answers DXGI_ERROR_NOT_FOUND (negative) after the last adapter.
                for (uint i = 0; factory.EnumAdapters1(i, out var adapter) >= 0; i++)
                {
                    try
                    {
                        // The software rasteriser (flag 2) has no video memory of its own to speak of.
                        if (adapter.GetDesc1(out var desc) >= 0 && (desc.Flags & 2) == 0
                            && (long)(desc.DedicatedVideoMemory >> 20) > best.VramMiB)
                            best = (desc.Description.Trim(), (long)(desc.DedicatedVideoMemory >> 20));
                    }
                    finally { Marshal.ReleaseComObject(adapter); }
                }
            }
            finally { Marshal.ReleaseComObject(factory); }
        }
        catch (Exception e) when (e is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException) { }
        return best;
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(in Guid riid, out IDXGIFactory1 factory);

    // Only the slots in use are typed; the others hold the vtable order of IDXGIObject and
    // IDXGIFactory / IDXGIAdapter in front of them.
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumAdapters(); void MakeWindowAssociation(); void GetWindowAssociation(); void CreateSwapChain(); void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumOutputs(); void GetDesc(); void CheckInterfaceSupport();
        [PreserveSig] int GetDesc1(out AdapterDesc desc);
    }

    /// <summary>DXGI_ADAPTER_DESC1; the LUID is two 32-bit halves so the layout holds on 32-bit too.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow; public int LuidHigh;
        public uint Flags;
    }
}
