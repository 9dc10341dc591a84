using System.IO;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>
/// The game's 40 trophies and how far the current profile has got: trophies.log in the profile's
/// saves folder (one line per unlock, the id and the Unix time, written by a game build with
/// trophy hooks), plus the unlocks the game reports in its output while it runs.
/// </summary>
public sealed class TrophyTracker
{
    /// <summary>Every trophy, numbered as PlayStation numbers them (the platinum is 0).</summary>
    public static Trophy[] All { get; } =
    [
        new(0, "Bloodborne", "All trophies attained. Congratulations!", Grade.Platinum, false),
        new(1, "Yharnam Sunrise", "Attained the Yharnam Sunrise ending.", Grade.Gold, false),
        new(2, "Honoring Wishes", "Attained the Honoring Wishes ending.", Grade.Gold, false),
        new(3, "Childhood's Beginning", "Attained the Childhood's Beginning ending.", Grade.Gold, false),
        new(4, "Cleric Beast", "Defeat the Cleric Beast.", Grade.Bronze, false),
        new(5, "Father Gascoigne", "Defeat Father Gascoigne.", Grade.Bronze, false),
        new(6, "Blood-starved Beast", "Defeat the Blood-starved Beast.", Grade.Bronze, false),
        new(7, "Vicar Amelia", "Defeat Vicar Amelia.", Grade.Bronze, false),
        new(8, "Witch of Hemwick", "Defeat the Witch of Hemwick.", Grade.Bronze, false),
        new(9, "Darkbeast Paarl", "Defeat Darkbeast Paarl.", Grade.Bronze, false),
        new(10, "Shadow of Yharnam", "Defeat the Shadow of Yharnam.", Grade.Bronze, false),
        new(11, "Rom, the Vacuous Spider", "Defeat Rom, the Vacuous Spider.", Grade.Bronze, false),
        new(12, "The One Reborn", "Defeat The One Reborn.", Grade.Bronze, false),
        new(13, "Martyr Logarius", "Defeat Martyr Logarius.", Grade.Bronze, false),
        new(14, "Amygdala", "Defeat Amygdala.", Grade.Bronze, false),
        new(15, "Celestial Emissary", "Defeat the Celestial Emissary.", Grade.Bronze, false),
        new(16, "Ebrietas, Daughter of the Cosmos", "Defeat Ebrietas, Daughter of the Cosmos.", Grade.Silver, false),
        new(17, "Micolash, Host of the Nightmare", "Defeat Micolash, Host of the Nightmare.", Grade.Bronze, false),
        new(18, "Mergo's Wet Nurse", "Defeat Mergo's Wet Nurse.", Grade.Silver, false),
        new(19, "Gehrman, the First Hunter", "Defeat Gehrman, the First Hunter.", Grade.Silver, false),
        new(20, "Moon Presence", "Defeat the Moon Presence.", Grade.Silver, false),
        new(21, "Yharnam, Pthumerian Queen", "Defeat Yharnam, Pthumerian Queen.", Grade.Silver, false),
        new(22, "Watchdog of the Old Lords", "Defeat the Watchdog of the Old Lords.", Grade.Bronze, false),
        new(23, "Bloodletting Beast", "Defeat the Bloodletting Beast.", Grade.Bronze, false),
        new(24, "Pthumerian Descendant", "Defeat the Pthumerian Descendant.", Grade.Bronze, false),
        new(25, "Keeper of the Old Lords", "Defeat the Keeper of the Old Lords.", Grade.Bronze, false),
        new(26, "Chalice Dungeon", "Complete a Chalice Dungeon.", Grade.Bronze, false),
        new(27, "Hunter's Craft", "Acquire all hunter tools.", Grade.Silver, false),
        new(28, "Hunter's Essence", "Acquire all hunter weapons.", Grade.Silver, false),
        new(29, "Special Weapons", "Acquire all special weapons.", Grade.Bronze, false),
        new(30, "Supreme Weapon", "Fully reinforce a weapon.", Grade.Silver, false),
        new(31, "Rune Workshop", "Acquire all Caryll Runes.", Grade.Bronze, false),
        new(32, "Eileen the Crow", "See Eileen the Crow's hunt through.", Grade.Bronze, false),
        new(33, "Vileblood", "Pledge yourself to Queen Annalise.", Grade.Bronze, false),
        new(34, "Ludwig, the Holy Blade", "Defeat Ludwig, the Holy Blade.", Grade.Silver, true),
        new(35, "Living Failures", "Defeat the Living Failures.", Grade.Bronze, true),
        new(36, "Lady Maria of the Astral Clocktower", "Defeat Lady Maria of the Astral Clocktower.", Grade.Silver, true),
        new(37, "Laurence, the First Vicar", "Defeat Laurence, the First Vicar.", Grade.Silver, true),
        new(38, "Orphan of Kos", "Defeat the Orphan of Kos.", Grade.Gold, true),
        new(39, "Old Hunters' Arms", "Acquire all weapons of the Hunter's Nightmare.", Grade.Silver, true),
    ];

    public static IReadOnlyDictionary<int, Trophy> ById { get; } = All.ToDictionary(t => t.Id);

    // The game's output lines that carry trophies. The engine is an outside program, so these two
    // are the one place its wording lives: "trophy unlocked: 14" when one unlocks, and
    // "trophies in save: 0, 4, 5" when a loaded save already holds some. Matched without case,
    // anywhere in the line, since the engine may put its own prefix before them.
    private const string UnlockLine = "trophy unlocked:";
    private const string SaveLine = "trophies in save:";

    // The log is only read here: the game build with trophy hooks writes it. Reset is the one
    // change, and it moves the file rather than editing it.
    internal const string LogName = "trophies.log";

    private readonly Dictionary<int, long> _unlocked = new();

    /// <summary>Unlocked trophy id → unlock time in Unix seconds.</summary>
    public IReadOnlyDictionary<int, long> Unlocked => _unlocked;

    /// <summary>The trophies.log watched now; "" until a profile folder is set.</summary>
    public string LogPath { get; private set; } = "";

    public int Count => _unlocked.Count;
    public int EarnedPoints => All.Where(t => _unlocked.ContainsKey(t.Id)).Sum(t => t.Points);
    public int TotalPoints => All.Sum(t => t.Points);

    /// <summary>Earned points over all points, as PlayStation weighs its completion rate by grade.</summary>
    public double Completion => (double)EarnedPoints / TotalPoints;

    /// <summary>How many of the base game's (or the add-on's) trophies are unlocked, of how many.</summary>
    public (int Had, int Of) Progress(bool dlc)
    {
        var part = All.Where(t => t.Dlc == dlc).ToList();
        return (part.Count(t => _unlocked.ContainsKey(t.Id)), part.Count);
    }

    /// <summary>Points at another profile's saves folder and reads its log; nothing is announced.</summary>
    public void SetUserDir(string userDir)
    {
        LogPath = Path.Combine(userDir, LogName);
        _unlocked.Clear();
        foreach (var (id, time) in ReadLog()) _unlocked[id] = time;
    }

    /// <summary>
    /// Reads the log again. Trophies new to it are new unlocks only when <paramref name="earnByTime"/>
    /// is set (the game is not running); while it runs, its output lines have announced them
    /// already, so they only join <see cref="Unlocked"/>, with the log's time.
    /// </summary>
    public List<int> Poll(bool earnByTime)
    {
        var fresh = new List<int>();
        foreach (var (id, time) in ReadLog())
        {
            if (!_unlocked.ContainsKey(id)) fresh.Add(id);
            _unlocked[id] = time;
        }
        return earnByTime ? fresh : [];
    }

    /// <summary>The trophies an output line reports unlocked, each only the first time; they count
    /// at once, until the log brings their own time.</summary>
    public List<int> Observe(string outputLine) => Take(outputLine, UnlockLine);

    /// <summary>The trophies a line lists as already earned in the loaded save, those not known yet.</summary>
    public List<int> ObserveSave(string outputLine) => Take(outputLine, SaveLine);

    private List<int> Take(string line, string marker)
    {
        int at = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return [];
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var ids = new List<int>();
        foreach (string part in line[(at + marker.Length)..].Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // TryAdd leaves a known trophy alone, so a repeated line is not counted twice.
            if (int.TryParse(part, out int id) && ById.ContainsKey(id) && _unlocked.TryAdd(id, now))
                ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Starts over from nothing. The log is kept as a backup beside it, whose path is returned;
    /// null when there was no log.
    /// </summary>
    public string? Reset()
    {
        string? backup = null;
        if (LogPath.Length > 0 && File.Exists(LogPath))
        {
            backup = Path.Combine(Path.GetDirectoryName(LogPath)!, $"trophies-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.Move(LogPath, backup);
        }
        _unlocked.Clear();
        return backup;
    }

    /// <summary>Whether this bb-probe.exe can report trophies: a build with the hooks writes
    /// trophies.log, so it carries that file name.</summary>
    public static bool RuntimeReportsTrophies(string probeExePath) => BinaryHolds(probeExePath, LogName);

    /// <summary>
    /// Whether a program file holds a text, as ASCII or as UTF-16 (the two ways a Windows program
    /// keeps its strings); how the launcher tells which hooks an engine build has. A missing or
    /// unreadable file gives false.
    /// </summary>
    public static bool BinaryHolds(string path, string text)
    {
        try
        {
            var bytes = File.ReadAllBytes(path).AsSpan();
            return bytes.IndexOf(Encoding.ASCII.GetBytes(text)) >= 0 || bytes.IndexOf(Encoding.Unicode.GetBytes(text)) >= 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The log's unlocks of known trophies, the first line of each; lines that are not an
    /// id and a time are skipped. A missing or locked log reads as empty.</summary>
    private List<(int Id, long Time)> ReadLog()
    {
        var found = new List<(int, long)>();
        if (LogPath.Length == 0) return found;
        try
        {
            if (!File.Exists(LogPath)) return found;
            // The game may be writing the log right now, so it is opened sharing every access.
            using var reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var seen = new HashSet<int>();
            while (reader.ReadLine() is { } line)
            {
                var parts = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && int.TryParse(parts[0], out int id) && long.TryParse(parts[1], out long time)
                    && ById.ContainsKey(id) && seen.Add(id))
                    found.Add((id, time));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found;
    }
}
