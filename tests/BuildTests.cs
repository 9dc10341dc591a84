/*
 * Tests SourceStamp in two ways. The first checks that its hash of the launcher project follows
 * the text of its sources, while ignoring bin and obj output and CRLF versus LF line endings. The
 * second checks how it finds the source tree (from a path inside the tree, or through a stamp
 * written into an app folder) and how the app folder is chosen, by default or from install.txt.
 */
using BloodborneLauncher.Build;

namespace BloodborneLauncher.Tests;

/// <summary>Job 18, build from source: the stamp's hashes and where the sources and the app folder are.</summary>
public class BuildTests
{
    [Fact]
    public void TheHashFollowsTheProjectsFilesButNotItsBuildOutputOrLineEndings()
    {
        using var t = new TempDir();
        string sources = t["repo/launcher/windows"];
        t.File("repo/launcher/windows/BloodborneLauncher/App.cs", "a\r\nb\r\n");
        string hash = SourceStamp.Compute(sources, SourceStamp.LauncherProject);

        // Build output and a change of line endings alone must leave the hash as it was computed
        // from the CRLF text.
        t.File("repo/launcher/windows/BloodborneLauncher/bin/Release/App.dll", "built");
        t.File("repo/launcher/windows/BloodborneLauncher/obj/App.cache", "built");
        t.File("repo/launcher/windows/BloodborneLauncher/App.cs", "a\nb\n");
        Assert.Equal(hash, SourceStamp.Compute(sources, SourceStamp.LauncherProject));

        // A real change of content, b to c, must change the hash.
        t.File("repo/launcher/windows/BloodborneLauncher/App.cs", "a\nc\n");
        Assert.NotEqual(hash, SourceStamp.Compute(sources, SourceStamp.LauncherProject));
    }

    [Fact]
    public void SourcesAreFoundFromInsideTheTreeOrThroughAStampAndTheAppFolderFollowsInstallTxt()
    {
        using var t = new TempDir();
        t.File("repo/launcher/windows/BloodborneLauncher/BloodborneLauncher.csproj");
        string sources = t["repo/launcher/windows"];
        // The start path is never created; it resolves to the ancestor that holds
        // BloodborneLauncher/BloodborneLauncher.csproj.
        Assert.Equal(sources, SourceStamp.LocateSources(t["repo/launcher/windows/LauncherBuilder/bin"]));
        // With no install.txt, the app folder is LauncherApp beside the launcher folder, two
        // levels up from the sources.
        Assert.Equal(t["repo/LauncherApp"], SourceStamp.AppDirOf(sources));
        // An install.txt holding only whitespace counts as absent.
        t.File("repo/launcher/windows/install.txt", " \n");
        Assert.Equal(t["repo/LauncherApp"], SourceStamp.AppDirOf(sources));
        // The trailing newline is dropped, so the line names the app folder.
        t.File("repo/launcher/windows/install.txt", t["apps/launcher"] + "\n");
        Assert.Equal(t["apps/launcher"], SourceStamp.AppDirOf(sources));

        // An app folder outside the tree knows its sources only by its stamp.
        string app = t["apps/launcher"];
        Directory.CreateDirectory(app);
        // With no stamp yet, a folder outside the tree leads nowhere.
        Assert.Null(SourceStamp.LocateSources(app));
        SourceStamp.Write(app, new SourceStamp.Stamp { Source = sources });
        Assert.Equal(sources, SourceStamp.LocateSources(app));
        // A stamp naming a folder that does not exist counts as no stamp.
        SourceStamp.Write(app, new SourceStamp.Stamp { Source = t["gone"] });
        Assert.Null(SourceStamp.LocateSources(app));
    }
}
