/*
 * Collects one play session's measurements from the engine's stdout, one line per Observe call,
 * and keeps each profile's playtime in the launcher settings. Observe checks a line's fixed prefix
 * before running that line's regex, and it returns after the first pattern that matches. Finish
 * fixes Length, which Summary then formats with the averages and the RAM range; before Finish is
 * called, Summary reads 0 s. The static playtime helpers store whole seconds under a lowercased
 * key for each profile.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// What one play session measured, read off the engine's stdout: frame statistics, memory and
/// stalls, plus a refused sign-in.
/// </summary>
public sealed class SessionStats
{
    const string RefusedText = "THD: the server refused this PC's sign-in as ";

    static readonly Regex FrameStats =
        new(@"^Frame stats: ([\d.]+) FPS, worst frame ([\d.]+) ms", RegexOptions.Compiled);
    static readonly Regex Stall =
        new(@"^Stall: ([\d.]+) ms frame", RegexOptions.Compiled);
    static readonly Regex Memory =
        new(@"^Memory: game (\d+) MiB in RAM", RegexOptions.Compiled);
    /// <summary>
    /// The name is matched lazily up to the first space and parenthesis, and the detail greedily up
    /// to the last one. For example, "as bob (token expired): sign in again" gives bob and token
    /// expired.
    /// </summary>
    static readonly Regex Refused =
        new(@"refused this PC's sign-in as (.*?) \((.*)\): sign in again", RegexOptions.Compiled);

    readonly List<double> _fps = new();

    public DateTime Started { get; } = DateTime.Now;
    public TimeSpan Length { get; private set; }
    public double WorstFrameMs { get; private set; }
    public int Stutters { get; private set; }
    public double AverageFps => _fps.Count > 0 ? _fps.Average() : 0;
    public double LowestFps => _fps.Count > 0 ? _fps.Min() : 0;
    public bool HasFrameStats => _fps.Count > 0;
    public long RamStartMiB { get; private set; }
    public long RamEndMiB { get; private set; }

    /// <summary>Set when the game's server refused the sign-in: the account name and the reason.</summary>
    public (string Name, string Detail)? SignInRefused { get; private set; }

    public void Observe(string line)
    {
        if (line.StartsWith("Frame stats: ", StringComparison.Ordinal))
        {
            Match m = FrameStats.Match(line);
            if (m.Success)
            {
                _fps.Add(Parse(m.Groups[1].Value));
                // The worst frame is the maximum over both frame-stat lines and stall lines.
                WorstFrameMs = Math.Max(WorstFrameMs, Parse(m.Groups[2].Value));
                return;
            }
        }
        if (line.StartsWith("Memory: game ", StringComparison.Ordinal))
        {
            Match m = Memory.Match(line);
            if (m.Success)
            {
                RamEndMiB = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // The first non-zero reading becomes the start value, and every later reading only
                // moves the end value.
                if (RamStartMiB == 0)
                {
                    RamStartMiB = RamEndMiB;
                }
                return;
            }
        }
        if (line.StartsWith("Stall: ", StringComparison.Ordinal))
        {
            Match m = Stall.Match(line);
            if (m.Success)
            {
                Stutters++;
                WorstFrameMs = Math.Max(WorstFrameMs, Parse(m.Groups[1].Value));
                return;
            }
        }
        if (line.Contains(RefusedText, StringComparison.Ordinal))
        {
            Match m = Refused.Match(line);
            string reason = m.Success ? m.Groups[2].Value.Trim() : "";
            // When the line does not fit the pattern, or the reason is blank, the detail defaults
            // to HTTP 401 and the name may be empty.
            SignInRefused = (m.Success ? m.Groups[1].Value : "", reason.Length > 0 ? reason : "HTTP 401");
        }
    }

    public void Finish() => Length = DateTime.Now - Started;

    public string Summary
    {
        get
        {
            string fps = HasFrameStats
                ? $" · {AverageFps:0} FPS average (lowest {LowestFps:0}) · worst frame {WorstFrameMs:0} ms · " +
                  (Stutters == 1 ? "1 stutter" : $"{Stutters} stutters")
                : " · turn on Frame statistics (Settings) for FPS and stutters";
            // MiB are shown as GB to one decimal place, so 3072 becomes 3.0.
            string ram = RamEndMiB > 0
                ? $" · RAM {RamStartMiB / 1024.0:0.0} → {RamEndMiB / 1024.0:0.0} GB"
                : "";
            return Duration(Length) + fps + ram;
        }
    }

    /// <summary>
    /// Examples: 65 minutes gives 1 h 5 min, 90 seconds gives 1 min, and a negative span gives 0 s.
    /// </summary>
    public static string Duration(TimeSpan time) =>
        time.TotalHours >= 1 ? $"{(int)time.TotalHours} h {time.Minutes} min"
        : time.TotalMinutes >= 1 ? $"{(int)time.TotalMinutes} min"
        : $"{Math.Max(0, (int)time.TotalSeconds)} s";

    /// <summary>The playtime a profile has accumulated in the settings.</summary>
    public static TimeSpan Playtime(LauncherSettings s, string profile) =>
        TimeSpan.FromSeconds(Math.Max(0, s.Int(Key(profile))));

    /// <summary>
    /// Fractional seconds are truncated, and the sum is capped at int.MaxValue before it is stored.
    /// </summary>
    public static void AddPlaytime(LauncherSettings s, string profile, TimeSpan time) =>
        s.Set(Key(profile), (int)Math.Min(int.MaxValue, Playtime(s, profile).TotalSeconds + time.TotalSeconds));

    /// <summary>A renamed profile's playtime moves to its new name; a change of case keeps the one
    /// key.</summary>
    public static void MovePlaytime(LauncherSettings s, string from, string to)
    {
        // Keys are lowercased, so a change of case alone does nothing. Otherwise the target key is
        // overwritten with the source's total, not added to.
        if (Key(from) == Key(to)) return;
        s.Set(Key(to), (int)Playtime(s, from).TotalSeconds);
        s.Remove(Key(from));
    }

    static string Key(string profile) => "playtime." + profile.ToLowerInvariant();

    static double Parse(string value) => double.Parse(value, CultureInfo.InvariantCulture);
}
