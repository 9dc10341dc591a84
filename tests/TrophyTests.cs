/*
 * Checks TrophyTracker against a trophies.log in a temporary save folder and against lines of game
 * output. The log is read when the user folder is set, and later polls pick up appended lines.
 * Output and save lists add unlocks directly, and a reset keeps a backup copy and removes the log.
 * The probe that looks for the log name inside an executable is checked too.
 */
using System.Text;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class TrophyTests
{
    [Fact]
    public void LogGivesCountPointsProgressAndCompletion()
    {
        using var dir = new TempDir();
        // A repeated id keeps its first line; unknown ids and lines that are not "id time" are skipped.
        dir.File("saves/trophies.log", "0 100\n14 200\njunk\n34 300\n14 999\n99 5\n");
        var tracker = new TrophyTracker();
        tracker.SetUserDir(dir["saves"]);

        // Ids 0, 14 and 34 count; the junk line, the repeated 14 and the unknown 99 are dropped,
        // so 14 keeps time 200.
        Assert.Equal(3, tracker.Count);
        Assert.Equal(200, tracker.Unlocked[14]);
        Assert.Equal(180 + 15 + 30, tracker.EarnedPoints);
        Assert.Equal(TrophyTracker.All.Sum(t => t.Points), tracker.TotalPoints);
        // The two splits, 2 and 1, add up to the three unlocks.
        Assert.Equal((2, 34), tracker.Progress(false));
        Assert.Equal((1, 6), tracker.Progress(true));
        Assert.Equal(225.0 / tracker.TotalPoints, tracker.Completion, 6);
    }

    [Fact]
    public void OutputLinesCountEachUnlockOnce()
    {
        using var dir = new TempDir();
        var tracker = new TrophyTracker();
        tracker.SetUserDir(dir["saves"]);

        Assert.Equal([5], tracker.Observe("[bb] Trophy unlocked: 5"));
        // The same id a second time yields nothing, so each unlock is reported once.
        Assert.Empty(tracker.Observe("[bb] Trophy unlocked: 5"));
        Assert.Empty(tracker.Observe("loading map 5"));
        // A save's list gives only what is not known yet, the platinum included.
        Assert.Equal([0, 7], tracker.ObserveSave("trophies in save: 0, 5, 7"));
        Assert.Equal(3, tracker.Count);
    }

    [Fact]
    public void PollEarnsByTimeOnlyWhenAsked()
    {
        using var dir = new TempDir();
        var log = dir.File("saves/trophies.log", "4 10\n");
        var tracker = new TrophyTracker();
        tracker.SetUserDir(dir["saves"]);
        // The log's only line was read when the folder was set, so a first poll finds nothing new.
        Assert.Empty(tracker.Poll(earnByTime: true));

        // While the game runs its output announced them, so the log only brings their times.
        File.AppendAllText(log, "5 20\n");
        Assert.Empty(tracker.Poll(earnByTime: false));
        Assert.Equal(20, tracker.Unlocked[5]);

        tracker.Observe("trophy unlocked: 7");
        File.AppendAllText(log, "6 30\n7 40\n");
        // Id 7 was already seen in output, so only 6 is returned, yet 7 still takes its time from
        // the log.
        Assert.Equal([6], tracker.Poll(earnByTime: true));
        Assert.Equal(40, tracker.Unlocked[7]);
    }

    [Fact]
    public void ResetKeepsTheLogAsBackup()
    {
        using var dir = new TempDir();
        dir.File("saves/trophies.log", "4 10\n");
        var tracker = new TrophyTracker();
        tracker.SetUserDir(dir["saves"]);

        var backup = tracker.Reset();
        Assert.Equal("4 10\n", File.ReadAllText(backup!));
        Assert.Equal(dir["saves"], Path.GetDirectoryName(backup));
        Assert.False(File.Exists(tracker.LogPath));
        Assert.Equal(0, tracker.Count);
        Assert.Empty(tracker.Poll(earnByTime: true));
        // With the log gone there is nothing to back up, so null comes back.
        Assert.Null(tracker.Reset());
    }

    [Fact]
    public void ProbeWithTheLogNameReportsTrophies()
    {
        using var dir = new TempDir();
        var hooked = dir["hooked.exe"];
        // An MZ header followed by the log path in UTF-16, which the probe recognises.
        File.WriteAllBytes(hooked, [0x4D, 0x5A, 0, .. Encoding.Unicode.GetBytes("saves\\trophies.log"), 0]);
        var plain = dir.File("plain.exe", "MZ no hooks here");

        Assert.True(TrophyTracker.RuntimeReportsTrophies(hooked));
        Assert.False(TrophyTracker.RuntimeReportsTrophies(plain));
        // A missing file gives false instead of an exception.
        Assert.False(TrophyTracker.RuntimeReportsTrophies(dir["missing.exe"]));
    }
}
