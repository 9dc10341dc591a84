/*
 * Tests player profiles, save backups, save import and the Steam shortcut, each on a TempDir whose
 * saves folder is the user_dir. The profile decides the folder GameEnvironment.UserDir returns,
 * and SaveBackups, SessionStats and SaveImport all work from it, so a rename has to carry backups
 * and play time along. SaveImport reads the game's ids through a param.sfo written by
 * GameTests.Sfo and makes a backup before it overwrites.
 */
using System.Text;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

/// <summary>Jobs 4 to 7: player profiles, save backups, importing saves, the Steam shortcut.</summary>
public class SavesTests
{
    static LauncherSettings Settings(TempDir t) => Fixtures.Settings(("user_dir", t["saves"]));

    [Fact]
    public void ProfilesHaveTheirOwnFoldersCheckedNamesAndMainStays()
    {
        using var t = new TempDir();
        var s = Settings(t);
        // The main profile uses user_dir itself.
        Assert.Equal(t["saves"], GameEnvironment.UserDir(s));

        // Names are trimmed before they are checked.
        Assert.Equal("Alex", PlayerProfiles.Validate(s, "  Alex ", out _));
        PlayerProfiles.Add(s, "Alex");
        // Each is refused with a reason: an existing name in another case, the reserved main,
        // blank, path separators, a question mark, a trailing dot and con.
        foreach (var bad in new[] { "alex", "main", " ", "a/b", "a?", "dots.", "con" })
            Assert.True(PlayerProfiles.Validate(s, bad, out var reason) is null && reason!.Length > 0, bad);
        // The last argument names the profile being renamed, so changing only the case of its own
        // name passes.
        Assert.Equal("ALEX", PlayerProfiles.Validate(s, "ALEX", out _, "Alex"));

        s.Set("player_profile", "Alex");
        string alex = GameEnvironment.UserDir(s);
        Assert.Equal(Path.Combine(t["saves"], "profiles", "Alex"), alex);
        t.File("saves/profiles/Alex/savedata/userdata0000", "mine");
        Assert.NotNull(SaveBackups.Create(s));
        // Play time given under the lower-case name lands on the same profile.
        SessionStats.AddPlaytime(s, "alex", TimeSpan.FromMinutes(5));

        // The backups and the play time follow the new name; the old name keeps neither.
        PlayerProfiles.Rename(s, "Alex", "Sam");
        Assert.Equal("Sam", PlayerProfiles.Current(s));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(GameEnvironment.UserDir(s), "savedata", "userdata0000")));
        Assert.False(Directory.Exists(alex));
        Assert.Single(SaveBackups.List(s));
        Assert.Empty(SaveBackups.ListIn(SaveBackups.Folder(s, "Alex")));
        Assert.Equal((5, 0), (SessionStats.Playtime(s, "Sam").TotalMinutes, SessionStats.Playtime(s, "Alex").TotalMinutes));
        Assert.Equal(new[] { "Main", "Sam" }, PlayerProfiles.All(s));

        // A folder already there under the new name stops the rename before the list changes.
        t.File("saves/profiles/Kim/x");
        Assert.ThrowsAny<IOException>(() => PlayerProfiles.Rename(s, "Sam", "Kim"));
        Assert.Equal(new[] { "Main", "Sam" }, PlayerProfiles.All(s));

        // Remove ignores case and takes the profile off the list, but leaves its saves on disk.
        PlayerProfiles.Remove(s, "sam");
        Assert.Equal(new[] { "Main" }, PlayerProfiles.All(s));
        Assert.True(Directory.Exists(Path.Combine(t["saves"], "profiles", "Sam", "savedata")));
    }

    [Fact]
    public void BackupsAreMadeOnlyForChangedSavesTheNewestTenKeptAndRestoreBringsThemBack()
    {
        using var t = new TempDir();
        var s = Settings(t);
        // Keep older backups, each named by its time stamp, fill the set before the first real one
        // is made.
        for (int i = 0; i < SaveBackups.Keep; i++) t.File($"saves/launcher-backups/Main/2020-01-{i + 1:00}_00-00-00/savedata/1/userdata0000", $"old {i + 1}");
        // A folder whose name is no time stamp is not taken for a backup.
        Directory.CreateDirectory(Path.Combine(SaveBackups.Folder(s), "not-a-backup"));
        var save = t.File("saves/savedata/1/userdata0000", "first");

        var made = SaveBackups.Create(s);
        Assert.NotNull(made);
        // Nothing changed since the last backup, so no new one is made.
        Assert.Null(SaveBackups.Create(s));
        var list = SaveBackups.List(s);
        Assert.Equal(SaveBackups.Keep, list.Count);
        Assert.Equal(made, list[0].Dir);
        Assert.DoesNotContain(list, b => b.When.Day == 1 && b.When.Year == 2020);

        // The oldest of a full set: the copy made before the restore prunes it, after it is taken.
        File.WriteAllText(save, "second");
        // The oldest backup holds "old 2", which the restore puts back.
        SaveBackups.Restore(s, list[^1]);
        Assert.Equal("old 2", File.ReadAllText(save));
        var before = SaveBackups.List(s).Single(b => b.MadeBeforeRestore);
        Assert.Equal("second", File.ReadAllText(Path.Combine(before.Dir, "savedata", "1", "userdata0000")));
    }

    [Fact]
    public void ImportedSavesLandInTheProfileUnderTheGamesIdAfterABackup()
    {
        using var t = new TempDir();
        var s = Settings(t);
        s.Set("game_dir", t["game"]);
        GameTests.Sfo(t["game/sce_sys/param.sfo"], ("INSTALL_DIR_SAVEDATA", "CUSA00900"), ("TITLE_ID", "CUSA00207"));
        var target = SaveImport.Target(s);
        // The path uses INSTALL_DIR_SAVEDATA, not TITLE_ID, under savedata/1.
        Assert.Equal(Path.Combine(t["saves"], "savedata", "1", "CUSA00900", "SPRJ0005"), target);
        t.File("saves/savedata/1/CUSA00900/SPRJ0005/userdata0000", "old");
        t.File("export/deep/SPRJ0005/userdata0000", "new");
        t.File("export/deep/SPRJ0005/notes.txt");
        t.File("partial/SPRJ0005/userdata0000", "half");

        // A folder holding only userdata0000 is refused with IOException.
        Assert.Throws<IOException>(() => SaveImport.Import(s, t["partial/SPRJ0005"]));
        t.File("export/deep/SPRJ0005/userdata0010", "slots");
        var found = Assert.Single(SaveImport.Find(t["export"], "test"));
        SaveImport.Import(s, found.Dir);

        // Only the userdata files are copied; notes.txt stays behind.
        Assert.Equal(new[] { "userdata0000", "userdata0010" }, Directory.GetFiles(target).Select(Path.GetFileName).Order());
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "userdata0000")));
        var backup = Assert.Single(SaveBackups.List(s));
        // The old save was backed up before the import wrote over it.
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup.Dir, "savedata", "1", "CUSA00900", "SPRJ0005", "userdata0000")));
    }

    [Fact]
    public void TheShortcutIsWrittenForTheSignedInAccountOnceAndKeptBesideOthers()
    {
        using var t = new TempDir();
        Directory.CreateDirectory(t["steam/userdata/12345"]);
        Directory.CreateDirectory(t["steam/userdata/999"]);
        // Only the folder of the most recent login, 12345, is chosen, so 999 gets no config.
        t.File("steam/config/loginusers.vdf", "\"users\"\n{\n\t\"76561197960278073\"\n\t{\n\t\t\"MostRecent\"\t\t\"1\"\n\t}\n}");
        string game = t["Lantern/Bloodborne.exe"], other = t["Other/game.exe"];

        Assert.Equal(new[] { "12345" }, SteamShortcut.Add(game, t["steam"]));
        SteamShortcut.Add(other, t["steam"]);
        // Adding the same exe again finds its entry and writes no second one.
        SteamShortcut.Add(game, t["steam"]);

        string vdf = t["steam/userdata/12345/config/shortcuts.vdf"];
        string text = Encoding.UTF8.GetString(File.ReadAllBytes(vdf));
        Assert.StartsWith("\0shortcuts\0\00\0", text);
        // Splitting on the game's Exe field leaves one piece after the first, so the game has
        // exactly one entry.
        Assert.Single(text.Split($"\u0001Exe\0\"{game}\"\0").Skip(1));
        Assert.Contains($"\u0001Exe\0\"{other}\"\0", text);
        Assert.Equal(2, text.Split("\u0001AppName\0Bloodborne\0").Length - 1);
        // The file as it was before the change is kept with a .bak suffix.
        Assert.True(File.Exists(vdf + ".bak"));
        Assert.False(Directory.Exists(t["steam/userdata/999/config"]));
    }
}
