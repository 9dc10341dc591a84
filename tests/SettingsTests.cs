/*
 * Tests sharing settings and shader caches, version labels and the release server, and the Discord
 * status. SharedSettings.Take gathers IniFile and LauncherSettings values, and ToCode turns them
 * into a code. Parse and Apply then write it to another pair, only for the parts chosen. The
 * update test runs Updater against a local Releases server and then calls its private install
 * steps one by one through Step. The Discord tests check DiscordPresence.LookOf, then what reaches
 * a local Presence pipe.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using BloodborneLauncher.Core;
using DiscordClient;
using ReleaseServer;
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
        // Parse finds the code inside surrounding text; only the listed parts are applied.
        SharedSettings.Apply(SharedSettings.Parse("My settings: " + code), otherIni, other,
            new HashSet<Part> { Part.Settings, Part.Controls, Part.Cheats });
        Assert.Equal(("dlss", "a"), (otherIni.Get("upscaler"), PadMap.Main(otherIni, "d-pad up")));
        // game_dir is not carried over, so the other side keeps its own, here empty.
        Assert.Equal(("120", true, ""), (other.Str("fps_mode"), other.Bool("cheat_vials"), other.Str("game_dir")));

        var parsed = SharedSettings.Parse("""{ "bbpc_settings": 1, "ini": { "upscaler": "fsr3", "output_res": "1x1" }, "launcher": { "port_dir": "C:\\x" } }""");
        // output_res with this value and port_dir are dropped, leaving only upscaler.
        Assert.Equal(["upscaler"], parsed.Ini.Keys);
        Assert.Empty(parsed.Launcher);
        // A code with nothing left after the drop throws FormatException.
        Assert.Throws<FormatException>(() => SharedSettings.Parse("""{ "bbpc_settings": 1, "ini": { "output_res": "1x1" } }"""));
    }

    [Fact]
    public void AShaderCacheGoesToAnInstallOfTheSameEngineAndNotToAnother()
    {
        using var t = new TempDir();
        t.File("a/engine/out/gpu-cache.id", "gpu1");
        foreach (var name in new[] { "1.key", "1.spv", "profile.bin", "notes.txt" }) t.File("a/user/cache/CUSA03173/" + name, name);
        Paths.PortDir = t["a"];
        // The count is of cache folders, here the one title folder; notes.txt is not exported.
        Assert.Equal(1, ShaderCacheShare.Export(t["cache.zip"]));

        t.File("b/engine/out/gpu-cache.id", "gpu1");
        t.File("b/user/cache/CUSA03173/old.key");
        Paths.PortDir = t["b"];
        // Both installs have the same gpu-cache.id; the folder already there is kept as
        // CUSA03173.bak.
        Assert.Equal(1, ShaderCacheShare.Import(t["cache.zip"]));
        Assert.Equal("1.spv", File.ReadAllText(t["b/user/cache/CUSA03173/1.spv"]));
        Assert.False(File.Exists(t["b/user/cache/CUSA03173/notes.txt"]));
        Assert.True(File.Exists(t["b/user/cache/CUSA03173.bak/old.key"]));

        File.WriteAllText(t["b/user/cache/engine.txt"], "gpu other");
        // An engine.txt naming another engine makes the import throw.
        Assert.Throws<InvalidOperationException>(() => ShaderCacheShare.Import(t["cache.zip"]));
    }

    [Fact]
    public void VersionsAreLabelledAndABetaComesBeforeItsRelease()
    {
        var v = new Version(1, 2, 0);
        // Beta number 302 reads as beta 3.2 and 300 as beta 3; 0 is the release itself.
        Assert.Equal(("v1.2.0", "v1.2.0 beta 3.2", "v1.2.0 beta 3"), (Updater.Label(v, 0), Updater.Label(v, 302), Updater.Label(v, 300)));
        // A beta sorts before its release, a later beta after an earlier one, and a higher version
        // after a lower one whatever the beta.
        Assert.True(Updater.Compare(v, 302, v, 0) < 0);
        Assert.True(Updater.Compare(v, 302, v, 301) > 0);
        Assert.True(Updater.Compare(new Version(1, 3, 0), 100, v, 0) > 0);
        // The tag's beta 3.2 parses back to 302.
        Assert.True(Updater.TryVersion("v1.2.0-beta.3.2", out var parsed, out int beta));
        Assert.Equal((v, 302), (parsed, beta));
    }

    [Fact]
    public void TheDiscordLookIsOffThePresetOrWhatWasTyped()
    {
        using var t = new TempDir();
        var s = Settings();
        // With no status chosen there is no look at all.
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
        // {version} becomes the running label, and the http image URL gives way to the logo.
        Assert.Equal("Build " + Updater.CurrentLabel, custom.Details);
        Assert.Equal("logo", custom.Image);
        // The label is cut to 32 characters, and a button without a URL is dropped.
        Assert.Equal((new string('b', 32), "https://example.org"), Assert.Single(custom.Buttons));
        Assert.False(custom.Timer);
    }

    [Fact]
    public async Task TheReleaseServerListsAndFindsReleasesAndAPackageKeepsWhatThePersonSet()
    {
        using var t = new TempDir();
        t.File("pkg/Lantern Engine.exe", "new launcher");
        t.File("pkg/engine/host.bin", "new engine");
        t.File("pkg/bbport.ini", "defaults");
        t.File("pkg/user/profile.txt", "blank");
        // package.json names the engine the release is built for.
        t.File("releases/v1.1.0/package.json", $$"""{ "engine": "{{Updater.EngineId}}" }""");
        t.File("releases/v1.1.0/notes.md", "Fixes");
        ZipFile.CreateFromDirectory(t["pkg"], t["releases/v1.1.0/package.zip"]);
        t.File("releases/v1.0.0/Lantern.Engine.exe", "old");
        t.File("releases/v1.2.0-beta.1/Lantern.Engine.exe", "beta");
        // The stand-in orders releases by the folder's time.
        foreach (var (tag, day) in new[] { ("v1.0.0", 1), ("v1.1.0", 2), ("v1.2.0-beta.1", 3) })
            Directory.SetLastWriteTimeUtc(t["releases/" + tag], new DateTime(2025, 1, day, 0, 0, 0, DateTimeKind.Utc));

        var port = FreePort();
        using var server = Releases.Start(port, t["releases"]);
        // The previous value is restored in finally, whatever the asserts do.
        var before = Environment.GetEnvironmentVariable("BB_RELEASES_API");
        Environment.SetEnvironmentVariable("BB_RELEASES_API", $"http://127.0.0.1:{port}");
        try
        {
            // Releases are listed newest first, the beta included.
            Assert.Equal(["v1.2.0-beta.1", "v1.1.0", "v1.0.0"], (await Updater.AllAsync()).Select(r => r.Tag));
            var stable = (await Updater.LatestAsync())!;
            Assert.Equal(("v1.1.0", "Fixes"), (stable.Tag, stable.Notes));
            // LatestAsync skips betas unless asked for them.
            Assert.Equal("v1.2.0-beta.1", (await Updater.LatestAsync(beta: true))!.Tag);
            Assert.Equal(Updater.EngineId, await Updater.RemoteEngineAsync(stable));

            // InstallAsync replaces the folder of the running exe (here the test host's) and starts
            // it again, so its steps run here, in its order, on a made launcher folder.
            t.File("launcher/Lantern Engine.exe", "old launcher");
            t.File("launcher/engine/host.bin", "old engine");
            t.File("launcher/bbport.ini", "mine");
            t.File("launcher/user/profile.txt", "mine");
            var skipped = new List<string>();
            // Step looks up the private static method by name, so renaming a step fails here;
            // DownloadAsync returns a Task, awaited after the cast.
            await (Task)Step("DownloadAsync", stable.ZipUrl, t["package.zip"], stable.ZipSize, null)!;
            Step("Extract", t["package.zip"], t["unpacked"], skipped);
            // CopyPackage replaces the exe and the engine, keeps bbport.ini and the user folder,
            // and leaves skipped empty.
            Step("CopyPackage", t["unpacked"], t["launcher"], t["launcher/Lantern Engine.exe"], skipped);
            Assert.Equal(["new launcher", "new engine", "mine", "mine"],
                new[] { "Lantern Engine.exe", "engine/host.bin", "bbport.ini", "user/profile.txt" }.Select(f => File.ReadAllText(t["launcher/" + f])));
            Assert.Empty(skipped);
        }
        finally { Environment.SetEnvironmentVariable("BB_RELEASES_API", before); }
    }

    /// <summary>One of Updater's private install steps.</summary>
    private static object? Step(string name, params object?[] args) =>
        typeof(Updater).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Fact]
    public async Task TheDiscordStatusShowsInTheClientAndClearsWhenTurnedOff()
    {
        using var t = new TempDir();
        // The pipe is a socket in the temp folder on this OS; the test's own keeps it apart from a
        // stand-in already running.
        var before = Environment.GetEnvironmentVariable("TMPDIR");
        // Pointing TMPDIR at the test folder puts the pipe's socket there.
        Environment.SetEnvironmentVariable("TMPDIR", t.Root);
        using var stop = new CancellationTokenSource();
        var shown = new BlockingCollection<JsonObject?>();
        var serving = Presence.ServeAsync("discord-ipc-0", (_, activity) => shown.Add(activity), stop.Token);
        try
        {
            var s = Settings(("discord_status", "lantern"));
            DiscordPresence.Update(s, true, DateTime.UtcNow);
            // TryTake waits up to five seconds for the activity to arrive.
            Assert.True(shown.TryTake(out var status, 5000));
            Assert.Equal((Updater.CurrentLabel, "logo"), ((string?)status!["state"], (string?)status["assets"]!["large_image"]));

            s.Set("discord_status", "off");
            DiscordPresence.Update(s, true, null);
            Assert.True(shown.TryTake(out var cleared, 5000));
            // Turning the status off sends a null activity, which clears it.
            Assert.Null(cleared);
        }
        finally
        {
            stop.Cancel();
            // The stand-in ends before the temp folder is put back, so it opens no pipe elsewhere.
            await serving.ContinueWith(_ => { });
            Environment.SetEnvironmentVariable("TMPDIR", before);
        }
    }
}
