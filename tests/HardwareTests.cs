using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class HardwareTests
{
    /// <summary>An engine folder of the old layout with the DLSS DLL, and the settings and ini loaded.</summary>
    private static (LauncherSettings, IniFile) Setup(TempDir dir, string ini)
    {
        dir.File("port/run.py");
        dir.File("port/bin/bb-probe.exe");
        dir.File("port/bin/nvngx_dlss.dll");
        Paths.PortDir = dir["port"];
        dir.File("port/bbport.ini", ini);
        var s = Settings();
        var i = new IniFile();
        i.Load();
        return (s, i);
    }

    [Fact]
    public void RecommendedChangesApplyToTheSettings()
    {
        using var dir = new TempDir();
        var (s, ini) = Setup(dir, "upscaler=fsr4\npreset=0\noutput_res=1920x1080\n");
        s.Set("draw_pipe", "0");
        s.Set("exp_vram_budget", false);
        // 12 GB of RAM is enough at 1080p and short at the 4K screen's size: one run says both.
        var hw = new Hardware("NVIDIA GeForce RTX 3070", 8192, 16, 12288, 3840, 2160);

        var changes = hw.Recommend(s, ini);
        Assert.Equal(
            ["Upscaler: FSR 4 → DLSS (NVIDIA RTX)", "Two-stage GPU pipeline: Off → On",
             "Use more VRAM for textures: Off → On", "Output resolution: 1920 × 1080 → 3840 × 2160",
             "Live resolution: Off (faster) → On"],
            changes.Select(c => $"{c.Label}: {c.From} → {c.To}"));
        foreach (var c in changes) c.Apply();

        Assert.Equal(("dlss", "1", true, "3840x2160", "1"),
            (ini.Get("upscaler"), s.Str("draw_pipe"), s.Bool("exp_vram_budget"), ini.Get("output_res"), ini.Get("live_resolution")));
        Assert.Empty(hw.Recommend(s, ini));

        // A custom size, stored as WxH like any other, is the player's own.
        ini.Set("output_res", "2000x900");
        Assert.Empty(new Hardware("NVIDIA GeForce RTX 3070", 8192, 16, 32768, 2560, 1440).Recommend(s, ini));
    }

    [Fact]
    public void RulesFollowTheOtherHardware()
    {
        using var dir = new TempDir();
        // DLSS on a card that is no RTX, a 4K scene at native resolution with Live resolution off.
        var (s, ini) = Setup(dir, "upscaler=dlss\npreset=0\noutput_res=3840x2160\nlive_resolution=0\n");
        s.Set("draw_pipe", "1");
        s.Set("exp_vram_budget", false);
        // 12 GB of video memory, 4 threads, 8 GB of RAM, a screen size the list lacks.
        var hw = new Hardware("AMD Radeon RX 6700 XT", 12288, 4, 8192, 1366, 768);

        Assert.Equal(
            ["Upscaler: DLSS (NVIDIA RTX) → FSR 4", "Two-stage GPU pipeline: On → Off", "Live resolution: Off (faster) → On"],
            hw.Recommend(s, ini).Select(c => $"{c.Label}: {c.From} → {c.To}"));

        // Nothing measured: no rule guesses, and Auto already is the pipeline's rule.
        s.Set("draw_pipe", "");
        Assert.Empty(new Hardware("", 0, 4, 0, 0, 0).Recommend(s, ini));
    }

    [Fact]
    public void DetectMeasuresThisMachine()
    {
        var hw = Hardware.Detect();
        Assert.Contains("CPU threads", hw.Summary);
    }
}
