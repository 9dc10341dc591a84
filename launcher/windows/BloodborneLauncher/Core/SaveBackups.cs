using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BloodborneLauncher.Core;

// Your Bloodborne saves, copied aside.
//
// Characters and world items — arrows, blood vials — live in the save
// folder. Losing one to a bad import, a corrupt card, or a player's
// durability problems is losing the hours they went to get it. Copies
// are cheap; losing a character isn't.
public static class SaveBackups
{
    // How many backups to keep; older ones are deleted after each new copy.
    public const int Keep = 10;

    /// <summary>
    /// The stamp is also the folder name, so it must stay sortable and free of path-invalid
    /// characters; ListIn parses names with exactly this pattern, so changing it hides every
    /// existing backup from listing and pruning.
    /// </summary>
    private const string Stamp = "yyyy-MM-dd_HH-mm-ss";
    private const string BeforeRestore = "_before-restore";
    private const string FingerprintFile = "fingerprint.txt";

    /// <summary>
    /// Bytes is 0 when the folder could not be read, not only when it is empty.
    /// </summary>
    public sealed record Backup(string Dir, DateTime When, long Bytes, bool MadeBeforeRestore);

    public static string SaveData(LauncherSettings s) =>
        Path.Combine(GameEnvironment.UserDir(s), "savedata");

    public static string Folder(LauncherSettings s, string? profile = null) =>
        Path.Combine(GameEnvironment.SavesRoot(s), "launcher-backups",
            profile ?? PlayerProfiles.Current(s));

    public static List<Backup> List(LauncherSettings s) => ListIn(Folder(s));

    /// <summary>
    /// Backups in a folder of OUR format, newest first. A folder counts only
    /// when its name is exactly the timestamp we write, optionally followed by
    /// the before-restore suffix; anything else is not offered for restore:
    /// restore deletes the live saves.
    /// Static so the format is testable without a settings file.
    ///
    /// The stamp is parsed with the invariant culture, so the install culture's
    /// calendar never decides which backups get pruned and restored-from.
    /// </summary>
    public static List<Backup> ListIn(string folder)
    {
        if (!Directory.Exists(folder)) return new();

        var all = new List<Backup>();
        foreach (var dir in Directory.GetDirectories(folder))
        {
            var name = Path.GetFileName(dir);
            // Ordinal and case-sensitive, so a suffix in other casing leaves the name unparseable
            // and the folder ignored.
            var before = name.EndsWith(BeforeRestore, StringComparison.Ordinal);
            if (before) name = name[..^BeforeRestore.Length];

            if (DateTime.TryParseExact(name, Stamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var when))
                all.Add(new Backup(dir, when, Size(dir), before));
        }
        // Order by parsed time, not by name: callers take the first entry as the newest and prune
        // everything past Keep.
        return all.OrderByDescending(b => b.When).ToList();
    }

    /// Copy the current saves aside. Returns the backup folder, or null when
    /// there is nothing to copy, or the newest backup already has the same
    /// fingerprint.
    public static string? Create(LauncherSettings s, bool beforeRestore = false)
    {
        var from = SaveData(s);
        if (!Directory.Exists(from) ||
            !Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Any())
            return null;

        var fingerprint = Fingerprint(from);
        // A before-restore copy skips the duplicate check, so the saves about to be replaced are
        // always kept even when they match the newest backup.
        if (!beforeRestore)
        {
            var last = List(s).FirstOrDefault();
            if (last is not null && ReadFingerprint(last.Dir) == fingerprint)
                return null;  // nothing changed since the last time
        }

        var dest = Path.Combine(Folder(s),
            DateTime.Now.ToString(Stamp, CultureInfo.InvariantCulture) +
            (beforeRestore ? BeforeRestore : ""));
        // Two calls within one second map to the same folder name; the second returns null rather
        // than mixing into the first copy.
        if (Directory.Exists(dest)) return null;  // two copies in the same second

        Copy(from, Path.Combine(dest, "savedata"));
        // Written after the copy, so a backup whose copy failed has no fingerprint and never
        // suppresses the next Create.
        File.WriteAllText(Path.Combine(dest, FingerprintFile), fingerprint);

        // Bound the number of backups, dropping the oldest first.
        foreach (var stale in List(s).Skip(Keep))
        {
            // Deletion failures are swallowed; an undeletable backup stays listed and is retried
            // after the next copy.
            try { Directory.Delete(stale.Dir, true); } catch { }
        }

        return dest;
    }

    /// <summary>
    /// Put a backup back. The current saves are backed up first — restoring is
    /// exactly when you least want the saves you had un-kept — and then
    /// replaced rather than merged.
    /// </summary>
    public static void Restore(LauncherSettings s, Backup backup)
    {
        var save = Path.Combine(backup.Dir, "savedata");
        if (!Directory.Exists(save))
            throw new DirectoryNotFoundException("This backup has no savedata folder.");

        // Stage BESIDE the target, so the real saves are only touched at the
        // very end, when the new saves are already complete.
        var dest = SaveData(s);
        var staging = dest + ".restoring";
        // A leftover from an interrupted restore is discarded so the copy starts from an empty
        // folder.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Copy(save, staging);

        // Runs before the live saves are touched; a null result here means there was nothing to
        // keep. It comes after the staging copy, because its pruning can delete the chosen backup.
        Create(s, beforeRestore: true);
        // The delete is the first step that changes live saves, and it happens only after the
        // staging copy finished.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.Move(staging, dest);
    }

    // A half-written import lives in a DIRECTORY ending ".importing" inside the
    // save tree; it must not be copied as though it were a character.
    static bool Staging(string from, string path) =>
        Path.GetRelativePath(from, path).Split(Path.DirectorySeparatorChar)
            .Any(part => part.EndsWith(".importing", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Directories are created first so empty folders survive; files overwrite anything already at
    /// the target.
    /// </summary>
    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)
                     .Where(d => !Staging(from, d)))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)
                     .Where(f => !Staging(from, f)))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
    }

    // Relative path, size and last write time of every file, hashed together.
    static string Fingerprint(string dir)
    {
        var text = new StringBuilder();
        // Ordinal sort makes the hash independent of enumeration order, so identical trees always
        // give the same text and hash.
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                     .Where(f => !Staging(dir, f)).OrderBy(f => f, StringComparer.Ordinal))
        {
            var info = new FileInfo(file);
            text.Append(Path.GetRelativePath(dir, file))
                .Append('|').Append(info.Length)
                .Append('|').Append(info.LastWriteTimeUtc.Ticks)
                .Append('\n');
        }
        // Edits that keep size and write time unchanged produce the same fingerprint; the hash is
        // for change detection only.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    static string? ReadFingerprint(string backup)
    {
        // A missing or unreadable file returns null, which never equals a real fingerprint, so a
        // new backup gets made.
        try { return File.ReadAllText(Path.Combine(backup, FingerprintFile)).Trim(); }
        catch { return null; }
    }

    static long Size(string dir)
    {
        try
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        catch { return 0; }
    }
}
