/*
 * Checks the launcher's start-up work against real files in a throwaway folder. Settings are
 * loaded from JSON and saved back. Leftovers of the old install layout are listed. Engine folders
 * of both layouts are recognised and found beside or near a game. Every test opens a TempDir
 * first, so the static settings and port paths point inside it.
 */
using System.Text.Json.Nodes;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

/// <summary>Job 1: the start's own work (settings, layout clean-up, the engine folder).</summary>
public class StartTests
{
    [Fact]
    public void SettingsLoadDefaultsKeepStoredAndUnknownKeysAndSaveThemBack()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(Paths.ConfigDir);
        // One key the launcher uses and one it does not know, so the test can show that both
        // survive a load and a save.
        File.WriteAllText(Paths.ConfigFile, """{ "ui_layout": "classic", "from_python": "kept" }""");

        var s = new LauncherSettings();
        s.Load();
        Assert.Equal("classic", s.Str("ui_layout"));
        Assert.Equal("kept", s.Str("from_python"));
        // Neither key is in the file, so these values come from the defaults.
        Assert.Equal("Mailbox", s.Str("present_mode"));
        Assert.True(s.Bool("save_backups"));

        s.Set("fps_mode", "120");
        s.Save();
        // The file is parsed again from disk, so the unknown key and the loaded value must have
        // been written back beside the new one.
        var stored = JsonNode.Parse(File.ReadAllText(Paths.ConfigFile))!.AsObject();
        Assert.Equal("kept", (string?)stored["from_python"]);
        Assert.Equal("120", (string?)stored["fps_mode"]);
        Assert.Equal("classic", (string?)stored["ui_layout"]);
    }

    [Fact]
    public void CorruptSettingsFallBackToDefaults()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(Paths.ConfigDir);
        // Unparseable JSON must not make Load throw; the defaults stand in, as the "modern" layout
        // shows.
        File.WriteAllText(Paths.ConfigFile, "{ not json");
        var s = new LauncherSettings();
        s.Load();
        Assert.Equal("modern", s.Str("ui_layout"));
    }

    [Fact]
    public void LeftoversOfTheOldLayoutAreListedOnlyInANewPackage()
    {
        using var t = new TempDir();
        // package.json marks a new-layout package; the old folder below has none, and nothing is
        // listed for it.
        t.File("pkg/package.json", "{}");
        t.File("pkg/engine/out/bb-probe.exe");
        t.File("pkg/engine/out/bb-start.exe");
        t.File("pkg/out/old.dll");
        t.File("pkg/gamecontrollerdb.txt");
        t.File("pkg/patches/Bloodborne.xml");
        t.File("pkg/patches/mine.xml");
        t.File("pkg/engine/scripts/run_windows.py");

        var found = LayoutCleanup.Leftovers(t["pkg"]).Select(p => Path.GetRelativePath(t["pkg"], p)).Order().ToList();
        // engine/out and patches/mine.xml are kept, while engine/scripts is reported as a whole
        // folder rather than as the file inside it.
        Assert.Equal(new[] { "engine/scripts", "gamecontrollerdb.txt", "out", "patches/Bloodborne.xml" }, found);

        // An old-layout folder is not a package: nothing at its root is a leftover.
        t.File("old/run.py");
        t.File("old/bin/bb-probe.exe");
        t.File("old/out/x.dll");
        Assert.Empty(LayoutCleanup.Leftovers(t["old"]));
    }

    [Fact]
    public void EngineFoldersOfBothLayoutsAreRecognised()
    {
        using var t = new TempDir();
        t.File("old/run.py");
        t.File("old/bin/bb-probe.exe");
        t.File("new/package.json", "{}");
        t.File("new/engine/out/bb-probe.exe");
        t.File("wrong/run.py");

        Assert.True(Paths.IsPortDir(t["old"]));
        Assert.True(Paths.IsPortDir(t["new"]));
        Assert.False(Paths.IsPortDir(t["wrong"]));
        Assert.False(Paths.IsPortDir(""));

        // Paths is static, so moving PortDir changes every derived path; the new layout puts
        // binaries under engine/out, the old one under bin.
        Paths.PortDir = t["new"];
        Assert.Equal(Path.Combine(t["new"], "engine"), Paths.EngineDir);
        Assert.Equal(Path.Combine(t["new"], "engine", "out"), Paths.BinariesDir);
        Assert.Equal(Path.Combine(t["new"], "bbport.ini"), Paths.IniPath);
        Paths.PortDir = t["old"];
        Assert.Equal(Path.Combine(t["old"], "bin"), Paths.BinariesDir);
    }

    [Fact]
    public void AnEngineBesideOrNearTheGameIsFound()
    {
        using var t = new TempDir();
        t.File("games/engine/run.py");
        t.File("games/engine/bin/bb-probe.exe");
        Directory.CreateDirectory(t["games/CUSA03173"]);
        Directory.CreateDirectory(t["games/dumps/CUSA03173"]);

        Assert.Equal(t["games/engine"], Paths.PortBesideGame(t["games/CUSA03173"]));
        // The engine sits beside this game's parent folder, not beside the game itself, so only
        // the wider search below finds it.
        Assert.Null(Paths.PortBesideGame(t["games/dumps/CUSA03173"]));
        Assert.Equal(t["games/engine"], Paths.PortNearGame(t["games/dumps/CUSA03173"]));
    }
}
