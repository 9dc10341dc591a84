/*
 * Tests the crash report and safe mode. The report must hold the exit code with its explanation,
 * settings changed from their defaults, the ini's entries and the end of the session log. Secret
 * settings are left out. Safe mode must drop or zero the optional features in the game's
 * environment, while the extra variables still apply.
 */
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class CrashTests
{
    [Fact]
    public void ReportHoldsTheCodeAChangedSettingAndTheLogsEnd()
    {
        using var dir = new TempDir();
        var s = Settings();
        s.Set("fps_mode", "120");
        s.Set("hd_token", "secret-token");
        var ini = new IniFile();
        ini.Load();
        ini.Set("preset", "1");
        var log = GameRunner.SessionLog;
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.WriteAllLines(log, Enumerable.Range(1, 200).Select(i => $"line {i}"));

        // 0xC0000005 exceeds int.MaxValue, so unchecked reinterprets it as the negative int
        // -1073741819, as an exit code arrives.
        string report = CrashReport.Build(s, ini, unchecked((int)0xC0000005), 150);

        Assert.Contains("0xC0000005", report);
        Assert.Contains(CrashReport.Explain(unchecked((int)0xC0000005)), report);
        Assert.Contains("fps_mode = 120", report);
        Assert.Contains("preset=1", report);
        // Only settings changed from their defaults appear.
        Assert.DoesNotContain("ui_layout", report);    // still its default
        // The token's key is left out entirely, not just its value.
        Assert.DoesNotContain("hd_token", report);
        // Line endings are made uniform first, and the trailing newline makes each match a whole
        // line.
        Assert.Contains("line 51\n", report.ReplaceLineEndings("\n"));
        Assert.DoesNotContain("line 50\n", report.ReplaceLineEndings("\n"));
        // Explain also gives the code as eight hex digits in parentheses.
        Assert.Contains("(0x00000007)", CrashReport.Explain(7));
    }

    [Fact]
    public void SafeModeTurnsTheOptionalFeaturesOff()
    {
        using var dir = new TempDir();
        var s = Settings();
        foreach (var key in new[] { "exp_fast_loading", "exp_hot_pages", "exp_camera_easing", "exp_occlusion",
                     "exp_async_pipelines", "exp_vram_budget", "audio_priority", "mods_enabled", "cheat_vials", "safe_mode_next" })
            s.Set(key, true);
        s.Set("sound_output", "directsound_large");
        // Extra variables are written as NAME=VALUE.
        s.Set("extra_env", "BB_OCCLUSION=1");

        var env = GameEnvironment.Build(s);

        // Some features vanish from the environment in safe mode, while others are kept but forced
        // to "0".
        Assert.DoesNotContain("BB_FAST_LOADING", env.Keys);
        Assert.DoesNotContain("BB_HOT_PAGES", env.Keys);
        Assert.DoesNotContain("BB_CAMERA_FIX", env.Keys);
        Assert.DoesNotContain("SDL_AUDIO_DRIVER", env.Keys);
        Assert.DoesNotContain("BB_CHEAT_VIALS", env.Keys);
        Assert.Equal(["0", "0", "0", "0"],
            new[] { "BB_ASYNC_PIPELINES", "BB_GC_PRESSURE_PERCENT", "BB_AUDIO_THREAD_PRIORITY", "BB_MODS_ENABLED" }.Select(k => env[k]));
        // The extra variables still win over safe mode.
        Assert.Equal("1", env["BB_OCCLUSION"]);
    }
}
