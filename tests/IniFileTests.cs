using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class IniFileTests
{
    [Fact]
    public void SaveChangesOneValueAndKeepsTheRestOfTheFile()
    {
        using var dir = new TempDir();
        dir.File(Path.GetRelativePath(dir.Root, Paths.IniPath), "# my notes\nupscaler = fsr3\n\nmy_key=x=y\npreset=2\n");
        var ini = new IniFile();
        ini.Load();
        ini.Set("upscaler", "dlss");
        ini.Save();

        var lines = File.ReadAllLines(Paths.IniPath);
        // The changed key in place, comment, blank line and the other keys as they were, and the
        // defaults never on disk at the end.
        Assert.Equal(["# my notes", "upscaler=dlss", "", "my_key=x=y", "preset=2"], lines[..5]);
        Assert.Contains("show_fps=1", lines[5..]);
    }

    [Fact]
    public void SaveTakesKeysItDidNotChangeFromDisk()
    {
        using var dir = new TempDir();
        var path = dir.File(Path.GetRelativePath(dir.Root, Paths.IniPath), "sharpen=1\nshow_fps=1\n");
        var ini = new IniFile();
        ini.Load();
        // Setting the value a key already holds is no change, so the menu's edit below survives.
        ini.Set("show_fps", "1");
        ini.Set("sharpen", "0");
        File.WriteAllText(path, "sharpen=1\nshow_fps=0\n");   // the in-game menu writes meanwhile
        ini.Save();

        Assert.Equal(["sharpen=0", "show_fps=0"], File.ReadAllLines(path)[..2]);
    }

    [Fact]
    public void AFileThatCannotBeReadIsNotRewrittenAndTheChangeWaits()
    {
        using var dir = new TempDir();
        var path = dir.File(Path.GetRelativePath(dir.Root, Paths.IniPath), "# mine\nsharpen=1\nmy_key=x\n");
        var ini = new IniFile();
        ini.Load();
        ini.Set("sharpen", "0");
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(ini.Save);
        Assert.Equal("# mine\nsharpen=1\nmy_key=x\n", File.ReadAllText(path));

        ini.Save();
        Assert.Equal(["# mine", "sharpen=0", "my_key=x"], File.ReadAllLines(path)[..3]);
    }
}
