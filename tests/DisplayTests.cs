/*
 * Tests that choices on the Display and Cheats pages reach the game's environment variables,
 * including the fallbacks for unlisted rates and for malformed output sizes. It also checks that
 * cheats carry their amounts and are dropped in safe mode.
 */
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

/// <summary>Jobs 10 and 15: what the Display and Cheats pages choose reaches the game.</summary>
public class DisplayTests
{
    [Fact]
    public void DisplaySettingsReachTheGamesEnvironment()
    {
        using var t = new TempDir();
        var s = Settings();
        s.Set("fps_mode", "uncap");
        s.Set("present_mode", "Immediate");
        s.Set("borderless_fullscreen", true);
        s.Set("language", "4");
        s.Set("overlay_keys", "insert");

        var env = GameEnvironment.Build(s);
        // Uncapped sends "uncap" with a limit and blanking rate of 0.
        Assert.Equal(("uncap", "0", "0"), (env["BB_FPS"], env["BB_FPS_LIMIT"], env["BB_VBLANK_HZ"]));
        // Borderless fullscreen turns exclusive fullscreen off.
        Assert.Equal(("Immediate", "0", "4", "insert"),
            (env["BB_PRESENT_MODE"], env["BB_EXCLUSIVE_FULLSCREEN"], env["BB_LANGUAGE"], env["BB_OVERLAY_KEYS"]));

        // Both menu keys are the engine's own default; a rate not offered falls back to 60.
        s.Set("overlay_keys", "both");
        s.Set("fps_mode", "75");
        env = GameEnvironment.Build(s);
        Assert.False(env.ContainsKey("BB_OVERLAY_KEYS"));
        Assert.Equal(("60", "60", "60"), (env["BB_FPS"], env["BB_FPS_LIMIT"], env["BB_VBLANK_HZ"]));
    }

    [Fact]
    public void OutputSizeReadsListedAndCustomSizesAndFallsBackOnMalformedOnes()
    {
        Assert.Equal((2560, 1440), Choices.OutputSize("2560x1440"));
        Assert.Equal((1000, 700), Choices.OutputSize("1000x700"));
        // A size missing its height falls back to 1920x1080, as does the Custom choice itself.
        Assert.Equal((1920, 1080), Choices.OutputSize("1000x"));
        Assert.Equal((1920, 1080), Choices.OutputSize(Choices.Custom));
        // 639 by 360 is refused as a custom size.
        Assert.False(Choices.ValidCustomSize(639, 360));
    }

    [Fact]
    public void ChosenCheatsReachTheGameWithTheirAmountsButNotInSafeMode()
    {
        using var t = new TempDir();
        var s = Settings();
        s.Set("cheat_vials", true);
        s.Set("cheat_bullets_amount", 7);
        var env = GameEnvironment.Build(s);
        // With no amount set, vials go out at 20.
        Assert.Equal("20", env["BB_CHEAT_VIALS"]);
        // An amount alone does not turn a cheat on.
        Assert.False(env.ContainsKey("BB_CHEAT_BULLETS"));

        s.Set("cheat_bullets", true);
        Assert.Equal("7", GameEnvironment.Build(s)["BB_CHEAT_BULLETS"]);
        s.Set("safe_mode_next", true);
        // Safe mode removes every BB_CHEAT_ variable.
        Assert.DoesNotContain(GameEnvironment.Build(s).Keys, k => k.StartsWith("BB_CHEAT_"));
    }
}
