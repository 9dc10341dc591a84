using System.IO;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Named player profiles, each with its own saves folder. Main is the original saves folder
/// (the saves root itself), so saves made before profiles existed stay where they are; it is
/// stored as player_profile = "" and is never in the player_profiles list.
/// </summary>
public static class PlayerProfiles
{
    private const string Main = "Main";

    // "|" cannot appear in a Windows folder name, so Validate keeps it out of every name.
    private const char Separator = '|';

    // Names Windows keeps for devices, with or without an extension.
    private static readonly Regex Reserved = new(@"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\..*)?$", RegexOptions.IgnoreCase);

    /// <summary>Without case, like SessionStats' playtime key and PlayPage's comparisons, since
    /// the folders live on a file system that ignores case too.</summary>
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

    public static bool IsMain(string name) => Names.Equals(name, Main);

    /// <summary>The current profile, Main when none is set.</summary>
    public static string Current(LauncherSettings s) =>
        s.Str("player_profile") is { Length: > 0 } name && !IsMain(name) ? name : Main;

    /// <summary>Main first, then the added profiles in the order they were made.</summary>
    public static IEnumerable<string> All(LauncherSettings s) => List(s).Prepend(Main);

    /// <summary>Main's folder is the saves root; the others sit under its "profiles" folder,
    /// apart from the backups and the engine's own files.</summary>
    public static string Folder(LauncherSettings s, string profile) => IsMain(profile)
        ? GameEnvironment.SavesRoot(s)
        : Path.Combine(GameEnvironment.SavesRoot(s), "profiles", profile);

    /// <summary>
    /// The trimmed name, or null with a reason the prompt can show. <paramref name="current"/> is
    /// the profile being renamed, which may keep its own name (or change only its case).
    /// </summary>
    public static string? Validate(LauncherSettings s, string name, out string? reason, string? current = null)
    {
        string clean = name.Trim();
        reason = null;
        if (clean.Length == 0)
            reason = "Enter a name.";
        // Windows drops a trailing dot, so "Alex." would share the folder of "Alex".
        else if (clean.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c)) || clean.EndsWith('.') || Reserved.IsMatch(clean))
            reason = $"\"{clean}\" can't be used as a folder name: leave out < > : \" / \\ | ? * and a dot at the end.";
        else if (All(s).Any(p => Names.Equals(p, clean)) && !(current != null && Names.Equals(current, clean)))
            reason = $"There is already a profile called {clean}.";
        return reason == null ? clean : null;
    }

    public static void Add(LauncherSettings s, string name) => Store(s, List(s).Append(name));

    /// <summary>
    /// Moves the profile's folder first, so a failure (the folder in use, the new name taken on
    /// disk) throws before the list changes. Its backups and play time follow it, so Restore
    /// still lists them and a new profile given the old name starts without them. The current
    /// profile follows the new name.
    /// </summary>
    public static void Rename(LauncherSettings s, string from, string to)
    {
        string old = Folder(s, from), now = Folder(s, to);
        if (Directory.Exists(old) && old != now) Directory.Move(old, now);
        (old, now) = (SaveBackups.Folder(s, from), SaveBackups.Folder(s, to));
        if (Directory.Exists(old) && old != now) Directory.Move(old, now);
        SessionStats.MovePlaytime(s, from, to);
        Store(s, List(s).Select(p => Names.Equals(p, from) ? to : p));
        if (Names.Equals(Current(s), from)) s.Set("player_profile", to);
    }

    /// <summary>Only off the list: the folder stays, so adding the name again brings its saves
    /// back.</summary>
    public static void Remove(LauncherSettings s, string name) =>
        Store(s, List(s).Where(p => !Names.Equals(p, name)));

    private static List<string> List(LauncherSettings s) =>
        s.Str("player_profiles").Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static void Store(LauncherSettings s, IEnumerable<string> names) =>
        s.Set("player_profiles", string.Join(Separator, names));
}
