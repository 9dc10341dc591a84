using BloodborneLauncher.Core;
using Part = BloodborneLauncher.Core.SharedSettings.Part;

namespace BloodborneLauncher.Tests;

/// <summary>Job 18: sharing settings and shader caches, versions, and the Discord status.</summary>
public class SettingsTests
{
    [Fact]
    public void ASettingsCodeGivesTheSameValuesElsewhereAndDropsKeysOffTheAllowlist()
    {
        using var t = new TempDir();
        var ini = new IniFile();
        ini.Load();
        var s = Settings();
        ini.Set("upscaler", "dlss");
        PadMap.Assign(ini, "d-pad up", "a");
        s.Set("fps_mode", "120");
        s.Set("cheat_vials", true);
        s.Set("game_dir", "C:\\Games\\Mine");
        string code = SharedSettings.ToCode(SharedSettings.Take(ini, s));

        var otherIni = new IniFile();
        var other = Settings();
        SharedSettings.Apply(SharedSettings.Parse("My settings: " + code), otherIni, other,
            new HashSet<Part> { Part.Settings, Part.Controls, Part.Cheats });
        Assert.Equal(("dlss", "a"), (otherIni.Get("upscaler"), PadMap.Main(otherIni, "d-pad up")));
        Assert.Equal(("120", true, ""), (other.Str("fps_mode"), other.Bool("cheat_vials"), other.Str("game_dir")));

        var parsed = SharedSettings.Parse("""{ "bbpc_settings": 1, "ini": { "upscaler": "fsr3", "output_res": "1x1" }, "launcher": { "port_dir": "C:\\x" } }""");
        Assert.Equal(["upscaler"], parsed.Ini.Keys);
        Assert.Empty(parsed.Launcher);
        Assert.Throws<FormatException>(() => SharedSettings.Parse("""{ "bbpc_settings": 1, "ini": { "output_res": "1x1" } }"""));
    }

    [Fact]
    public void AShaderCacheGoesToAnInstallOfTheSameEngineAndNotToAnother()
    {
        using var t = new TempDir();
        t.File("a/engine/out/gpu-cache.id", "gpu1");
        foreach (var name in new[] { "1.key", "1.spv", "profile.bin", "notes.txt" }) t.File("a/user/cache/CUSA03173/" + name, name);
        Paths.PortDir = t["a"];
        Assert.Equal(1, ShaderCacheShare.Export(t["cache.zip"]));

        t.File("b/engine/out/gpu-cache.id", "gpu1");
        t.File("b/user/cache/CUSA03173/old.key");
        Paths.PortDir = t["b"];
        Assert.Equal(1, ShaderCacheShare.Import(t["cache.zip"]));
        Assert.Equal("1.spv", File.ReadAllText(t["b/user/cache/CUSA03173/1.spv"]));
        Assert.False(File.Exists(t["b/user/cache/CUSA03173/notes.txt"]));
        Assert.True(File.Exists(t["b/user/cache/CUSA03173.bak/old.key"]));

        File.WriteAllText(t["b/user/cache/engine.txt"], "gpu other");
        Assert.Throws<InvalidOperationException>(() => ShaderCacheShare.Import(t["cache.zip"]));
    }

    [Fact]
    public void VersionsAreLabelledAndABetaComesBeforeItsRelease()
    {
        var v = new Version(1, 2, 0);
        Assert.Equal(("v1.2.0", "v1.2.0 beta 3.2", "v1.2.0 beta 3"), (Updater.Label(v, 0), Updater.Label(v, 302), Updater.Label(v, 300)));
        Assert.True(Updater.Compare(v, 302, v, 0) < 0);
        Assert.True(Updater.Compare(v, 302, v, 301) > 0);
        Assert.True(Updater.Compare(new Version(1, 3, 0), 100, v, 0) > 0);
        Assert.True(Updater.TryVersion("v1.2.0-beta.3.2", out var parsed, out int beta));
        Assert.Equal((v, 302), (parsed, beta));
    }

    [Fact]
    public void TheDiscordLookIsOffThePresetOrWhatWasTyped()
    {
        using var t = new TempDir();
        var s = Settings();
        Assert.Null(DiscordPresence.LookOf(s));

        s.Set("discord_status", "lantern");
        var preset = DiscordPresence.LookOf(s)!;
        Assert.Equal(("logo", true), (preset.Image, preset.Timer));

        s.Set("discord_status", "custom");
        s.Set("discord_details", "Build {version}");
        s.Set("discord_picture", "url");
        s.Set("discord_image_url", "http://not.secure/p.png");
        s.Set("discord_button1_label", new string('b', 40));
        s.Set("discord_button1_url", "https://example.org");
        s.Set("discord_button2_label", "No link");
        s.Set("discord_timer", false);
        var custom = DiscordPresence.LookOf(s)!;
        Assert.Equal("Build " + Updater.CurrentLabel, custom.Details);
        Assert.Equal("logo", custom.Image);
        Assert.Equal((new string('b', 32), "https://example.org"), Assert.Single(custom.Buttons));
        Assert.False(custom.Timer);
    }
}
