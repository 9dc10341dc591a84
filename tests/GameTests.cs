/*
 * Tests starting the game, checking its folder and building the environment the game gets, each on
 * a throwaway TempDir. Sfo writes a param.sfo in a dump's layout, and SavesTests also uses it to
 * give a game folder its ids. The runner test goes through GameRunner's events and session log,
 * then through GameEnvironment.Build, which the switch test also reads to see which value wins.
 * The monitor test hands WindowsMonitors a fixed list, so it runs on any OS.
 */
using System.Text;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

/// <summary>Jobs 2, 3 and 16: starting the game, checking its folder, the engine switches.</summary>
public class GameTests
{
    /// <summary>A param.sfo as a PS4 dump has it: string values (format 0x0204) and integers (0x0404).</summary>
    internal static string Sfo(string path, params (string Key, object Value)[] entries)
    {
        // Index entries, key names and values go to three streams because each offset is counted
        // from the start of its own section, and the header needs every section's final size.
        var keys = new MemoryStream();
        var data = new MemoryStream();
        var table = new MemoryStream();
        foreach (var (key, value) in entries)
        {
            // Integers are BitConverter's 4 bytes in this machine's byte order; strings are UTF-8
            // with a trailing zero byte.
            byte[] bytes = value is int n ? BitConverter.GetBytes(n) : Encoding.UTF8.GetBytes(value + "\0");
            // Read before the key is written, the key stream's length is this key's offset in the
            // key table: 0 for the first key, and 8 for one that follows "APP_VER\0".
            table.Write(BitConverter.GetBytes((ushort)keys.Length));
            table.Write(BitConverter.GetBytes((ushort)(value is int ? 0x0404 : 0x0204)));
            // Length used and length reserved are the same, so no value is padded; "01.09" counts
            // its trailing zero and takes 6 bytes.
            table.Write(BitConverter.GetBytes(bytes.Length));
            table.Write(BitConverter.GetBytes(bytes.Length));
            table.Write(BitConverter.GetBytes((int)data.Length));
            keys.Write(Encoding.ASCII.GetBytes(key + "\0"));
            data.Write(bytes);
        }
        var sfo = new MemoryStream();
        sfo.Write([0x00, 0x50, 0x53, 0x46, 1, 1, 0, 0]);
        // The header is 20 bytes, eight fixed and then three ints, so with four 16-byte entries
        // the key table starts at 20 + 64 = 84.
        sfo.Write(BitConverter.GetBytes(20 + (int)table.Length));
        sfo.Write(BitConverter.GetBytes(20 + (int)(table.Length + keys.Length)));
        sfo.Write(BitConverter.GetBytes(entries.Length));
        table.WriteTo(sfo); keys.WriteTo(sfo); data.WriteTo(sfo);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, sfo.ToArray());
        return path;
    }

    [Fact]
    public async Task ACustomCommandRunsWithTheSettingsAndReportsItsOutputLogAndExitCode()
    {
        using var t = new TempDir();
        var s = Settings(("launch_method", "custom"), ("custom_command", "/bin/sh"), ("fps_mode", "120"),
            ("custom_args", "-c \"echo fps=$BB_FPS user=$BB_USER_DIR; echo oops >&2; exit 3\""), ("user_dir", t["saves"]));
        var runner = new GameRunner();
        var lines = new List<string>();
        var exited = new TaskCompletionSource<int>();
        // Output may be raised off the test's thread while the process is read, so the list is
        // locked.
        runner.Output += line => { lock (lines) lines.Add(line); };
        runner.Exited += code => exited.SetResult(code);

        // Start returns null on success and a message otherwise, as the two failing calls at the
        // end show.
        Assert.Null(runner.Start(s));
        // The shell's exit code 3 comes through Exited; the 20-second limit stops a hung process
        // from stalling the run.
        Assert.Equal(3, await exited.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Contains($"fps=120 user={t["saves"]}", lines);
        Assert.Contains("oops", lines);
        Assert.False(runner.Running);
        Assert.Contains("oops", File.ReadAllText(GameRunner.SessionLog));

        s.Set("mods_enabled", false);
        // The extra variable overrides BB_FPS alone; BB_FPS_LIMIT keeps the 120 from fps_mode.
        s.Set("extra_env", "BB_FPS=30 =x");
        var env = GameEnvironment.Build(s);
        Assert.Equal(("30", "120", "0", "0"), (env["BB_FPS"], env["BB_FPS_LIMIT"], env["BB_VBLANK_HZ"], env["BB_MODS_ENABLED"]));
        // Safe mode leaves out the experimental features that are switched on.
        s.Set("exp_sharp_ui", true);
        s.Set("exp_sfx_workaround", true);
        s.Set("safe_mode_next", true);
        Assert.DoesNotContain(GameEnvironment.Build(s).Keys, k => k is "BB_SHARP_UI" or "BB_SFX_WORKAROUND");

        s.Set("custom_command", " ");
        Assert.Contains("No custom command", runner.Start(s));
        s.Set("custom_command", t["missing"]);
        Assert.StartsWith("Could not start", runner.Start(s));
    }

    [Fact]
    public void AGameFolderIsCheckedThroughItsParamSfoAndAnAddOnBesideItIsFound()
    {
        using var t = new TempDir();
        t.File("games/BB/eboot.bin");
        Sfo(t["games/BB/sce_sys/param.sfo"], ("APP_VER", "01.09"), ("CATEGORY", "gd"), ("PARENTAL_LEVEL", 5), ("TITLE_ID", "CUSA03173"));
        Sfo(t["games/Extra/sce_sys/param.sfo"], ("CATEGORY", "ac"));

        // eboot.bin plus a param.sfo with the expected title id make the folder good, and the
        // summary carries the id and version.
        Assert.Equal(new GameStatus(Health.Good, "The game found: CUSA03173, version 01.09", "CUSA03173", "01.09"), GameCheck.Inspect(t["games/BB"]));
        // Integer values come back from ReadSfo as decimal text.
        Assert.Equal("5", GameCheck.ReadSfo(t["games/BB/sce_sys/param.sfo"])["PARENTAL_LEVEL"]);
        // FoundDlc returns the sibling folder whose param.sfo has category ac.
        Assert.Equal(t["games/Extra"], GameEnvironment.FoundDlc(t["games/BB"]));

        // The add-on folder has no eboot.bin, so it fails as a game, and so do a missing path and
        // an empty one.
        Assert.Equal(Health.Bad, GameCheck.Inspect(t["games/Extra"]).Health);
        Assert.Equal(Health.Bad, GameCheck.Inspect(t["nowhere"]).Health);
        Assert.Equal(Health.Bad, GameCheck.Inspect("").Health);

        // Another title is only a warning, and so is a param.sfo cut short: it reads as empty.
        t.File("other/eboot.bin");
        Sfo(t["other/sce_sys/param.sfo"], ("TITLE_ID", "CUSA99999"), ("APP_VER", "01.00"));
        Assert.Equal((Health.Warning, "CUSA99999"), (GameCheck.Inspect(t["other"]).Health, GameCheck.Inspect(t["other"]).TitleId));
        var sfo = File.ReadAllBytes(t["other/sce_sys/param.sfo"]);
        // Dropping the last four bytes cuts the last value short, and ReadSfo then gives an empty
        // map instead of throwing.
        File.WriteAllBytes(t["other/sce_sys/param.sfo"], sfo[..^4]);
        Assert.Empty(GameCheck.ReadSfo(t["other/sce_sys/param.sfo"]));
        // The summary is compared with itself; only the health and the now empty ids are pinned
        // here.
        Assert.Equal(new GameStatus(Health.Warning, GameCheck.Inspect(t["other"]).Summary, "", ""), GameCheck.Inspect(t["other"]));
        Assert.Empty(GameCheck.ReadSfo(t["games/BB/eboot.bin"]));
    }

    [Fact]
    public void OnlyChangedSwitchesReachTheGameOutsideSafeModeAndExtraVariablesWin()
    {
        using var t = new TempDir();
        var s = Settings();
        var pads = EngineSwitches.All.Single(x => x.Name == "SDL_JOYSTICK_HIDAPI_PS3");
        var db = EngineSwitches.All.Single(x => x.Name == "SDL_GAMECONTROLLERCONFIG_FILE");

        // Each switch's default is what the game gets while it is unchanged.
        var plain = GameEnvironment.Build(s);
        // A switch whose default is empty is absent from the environment, and GetValueOrDefault
        // turns that back into "".
        Assert.All(EngineSwitches.All, x => Assert.Equal(x.Default, plain.GetValueOrDefault(x.Name, "")));

        EngineSwitches.Set(s, pads, pads.Off);
        EngineSwitches.Set(s, db, t["pads.txt"]);
        // Setting a switch back to its default removes it from the stored map instead of storing
        // the default.
        EngineSwitches.Set(s, db, db.Default);
        Assert.Equal(new[] { (pads.Name, "0") }, EngineSwitches.Changed(s));
        Assert.DoesNotContain(db.Name, s.Map("engine_switches").Keys);

        // The switches come after the launcher's own SDL hints and settings, so they win over them.
        var env = GameEnvironment.Build(s);
        Assert.Equal("0", env[pads.Name]);
        Assert.False(env.ContainsKey(db.Name));

        s.Set("extra_env", pads.Name + "=2");
        Assert.Equal("2", GameEnvironment.Build(s)[pads.Name]);
        s.Set("extra_env", "");
        s.Set("safe_mode_next", true);
        // In safe mode the stored switch is not applied, and the game gets 1.
        Assert.Equal("1", GameEnvironment.Build(s)[pads.Name]);

        EngineSwitches.ResetAll(s);
        Assert.Empty(EngineSwitches.Changed(s));
    }

    [Fact]
    public void TheChosenMonitorReachesTheGameOnlyWhileConnected()
    {
        var monitors = new[] { new WindowsMonitors.Monitor(@"\\.\DISPLAY2", "Second", false, 2560, 1440) };
        var env = new Dictionary<string, string>();
        WindowsMonitors.ApplyEnvironment("", monitors, env);
        // An empty choice and a device missing from the list both leave the environment untouched.
        WindowsMonitors.ApplyEnvironment(@"\\.\DISPLAY3", monitors, env);
        Assert.Empty(env);
        // The match ignores case, and the stored value is the device name as the list spells it.
        WindowsMonitors.ApplyEnvironment(@"\\.\display2", monitors, env);
        Assert.Equal(@"\\.\DISPLAY2", Assert.Single(env).Value);
        // Off Windows there is no monitor list, and no failure either.
        if (!OperatingSystem.IsWindows()) Assert.Empty(WindowsMonitors.All());
    }
}
