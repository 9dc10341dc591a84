using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BloodborneLauncher.Core;

/// <summary>
/// Checks before launch whether the memory the engine needs at start fits in RAM plus page file,
/// and explains how to fix it when it does not.
/// </summary>
public static class MemoryCheck
{
    // Render-scale divisors of the upscaler presets, in preset index order.
    private static readonly double[] PresetScales = [1.0, 1.5, 1.7, 2.0, 3.0];

    /// <summary>Memory pool the engine reserves for these settings: 5056 MiB, or 9152 MiB when the
    /// render resolution exceeds 1920x1080 and Live resolution is off, plus 1024 MiB.</summary>
    public static long PoolMiB(IniFile ini, string? outputRes = null) =>
        ((ini.Get("live_resolution", "") != "1" && LargeScene(ini, outputRes)
            ? 9152 : 5056) + 1024);

    /// <summary>RAM (physical memory plus page file) the engine needs at start: the pool plus 3 GiB.
    /// <paramref name="outputRes"/> judges another output size than the ini's.</summary>
    public static long NeededMiB(IniFile ini, string? outputRes = null) => PoolMiB(ini, outputRes) + 3072L;

    /// <summary>True when the estimated render resolution exceeds 1920x1080.</summary>
    private static bool LargeScene(IniFile ini, string? outputRes)
    {
        // Example: 3840x2160 with fsr3 and preset 1 (scale 1.5) renders 2560x1440. That is above
        // 1920x1080, so the pool is 9152 + 1024.
        var (w, h) = Choices.OutputSize(outputRes ?? ini.Get("output_res", "1920x1080"));
        var upscaler = ini.Get("upscaler", "fsr3");
        // Output of exactly 1920x1080, or TAA, counts as small whatever the preset.
        if ((w == 1920 && h == 1080) || upscaler == "taa") return false;
        var scale = 1.0;
        if (upscaler != "off")
        {
            // A failed parse leaves 0. Out-of-range values are clamped, e.g. 9 picks 3.0.
            int.TryParse(ini.Get("preset", "0"), out var preset);
            scale = PresetScales[Math.Clamp(preset, 0, PresetScales.Length - 1)];
        }
        // Rounded to a multiple of 4: 3840 / 1.7 / 4 = 564.7, which rounds to 565, giving 2260.
        var renderWidth = (long)Math.Round(w / scale / 4) * 4;
        var renderHeight = (long)Math.Round(h / scale / 4) * 4;
        return renderWidth * renderHeight > 1920L * 1080;
    }

    /// <summary>Null when the settings fit in the available RAM; otherwise a message (launch aborted).</summary>
    public static string? Problem(IniFile ini)
    {
        // Length must hold the struct size before the call, or the call fails.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        // When the query fails, the check is skipped and launch is allowed.
        if (!GlobalMemoryStatusEx(ref status)) return null;
        var (systemManaged, configuredMiB) = PageFile();
        if (systemManaged)
        {
            // System managed (or unreadable) page file: compare the commit still available with the pool.
            var availableMiB = (long)status.AvailPageFile >>> 20;
            // Only the pool is compared here, not the extra 3 GiB of NeededMiB.
            var neededMiB = PoolMiB(ini);
            if (availableMiB >= neededMiB) return null;
            return $"The game takes about {neededMiB / 1024.0:0.#} GB of memory (RAM plus page file) at start, and Windows can give " +
                $"about {availableMiB / 1024.0:0.#} GB right now: the game would not start (Windows error 1450).\n\n" +
                "Close other programs (browsers, recorders), or turn Live resolution On (Display) or choose a lower upscaler preset or output resolution: a scene up to 1080p needs about 4 GB less.";
        }
        // Shifting by 20 converts bytes to MiB.
        var ramMiB = (long)status.TotalPhys >>> 20;
        var pageNowMiB = (long)status.TotalPageFile >>> 20;
        // TotalPageFile is the commit limit, RAM plus page file, so this is the commit already in
        // use.
        var pageTakenMiB = pageNowMiB - ((long)status.AvailPageFile >>> 20);
        // The page file's limit: the configured size, or what Windows reports beyond RAM if larger.
        var pageLimitMiB = Math.Max(configuredMiB, pageNowMiB - ramMiB);
        // Example: RAM 16384, commit limit 20480, available 8192, configured 4096. Taken is 12288
        // and the limit is 4096, so 8192 is left. Against 5056 + 1024 + 3072 = 9152 this returns a
        // message.
        var availableTotalMiB = ramMiB + pageLimitMiB - pageTakenMiB;
        var neededTotalMiB = NeededMiB(ini);
        if (availableTotalMiB >= neededTotalMiB) return null;
        // A limit under 256 MiB is reported as no page file.
        var paging = pageLimitMiB < 256
            ? "the page file is off"
            : $"the page file is fixed at {pageLimitMiB / 1024.0:0.#} GB";
        return $"The game needs about {neededTotalMiB / 1024.0:0.#} GB of memory (RAM plus page file). With the programs open now, " +
            $"about {Math.Max(0, availableTotalMiB) / 1024.0:0.#} GB is left, because {paging}. Windows can run out during play, and the game then crashes.\n\n" +
            "To fix it, set the page file to System managed size: Windows Settings › System › About › Advanced system settings › " +
            "Performance Settings › Advanced › Virtual memory › Change. Closing other programs also helps.";
    }

    /// <summary>System managed flag and the configured size in MiB from the Memory Management registry value;
    /// "unknown" (true) when the value cannot be read.</summary>
    private static (bool SystemManaged, long MiB) PageFile()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            // A missing key or a value that is not a multi-string counts as system managed.
            if (key?.GetValue("PagingFiles") is not string[] files) return (true, 0);
            long total = 0;
            // Blank entries are skipped, and the maximums of all page files are summed.
            foreach (var file in files.Where(static f => !string.IsNullOrWhiteSpace(f)))
            {
                // "path initialMB maximumMB"; a "?:" drive letter, a missing or unparsable maximum,
                // or a maximum of 0 means "could not tell".
                var fields = file.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields[0].StartsWith("?:", StringComparison.Ordinal)) return (true, 0);
                if (fields.Length < 3) return (true, 0);
                if (!long.TryParse(fields[2], out var maximumMB)) return (true, 0);
                if (maximumMB == 0) return (true, 0);
                total += maximumMB;
            }
            // When no entry is left after skipping blanks, the result is (false, 0), which the
            // caller reports as the page file being off.
            return (false, total);
        }
        catch { return (true, 0); }
    }

    /// <summary>
    /// Sequential layout keeps the field order the native call writes into.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtended;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
}
