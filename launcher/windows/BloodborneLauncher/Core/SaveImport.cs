using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// Using your existing Bloodborne saves from a PS4.
public static class SaveImport
{
    /// The Bloodborne save folder name in SPRJ0005 — fixed.
    public const string SaveDir = "SPRJ0005";

    /// userdata0010 is the file Bloodborne opens FIRST to find its save slots.
    /// Import it without this file and the game reads data it doesn't
    /// recognise as valid, and CRASHES. A complete PS4 save always has it; its
    /// absence is how a half-copied or partial save announces itself before it
    /// does damage.
    public const string SlotFile = "userdata0010";

    // The save files, as named on a PS4: userdataNNNN is a character, and
    // backupNNNN the game's own automatic extra copy.
    private static readonly Regex SaveFile = new(
        @"^(userdata|backup)\d{4}$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The game's ID, read from the GAME rather than remembered. It differs
    /// between regions, so hardcoding one would make every other region's
    /// installed save invisible to us. Without a readable game the installed
    /// save's folder is used, and failing that CUSA00207.
    /// </summary>
    public static string GameId(LauncherSettings s)
    {
        // INSTALL_DIR_SAVEDATA wins over TITLE_ID; an empty value counts as absent and falls
        // through.
        var meta = GameCheck.ReadSfo(Path.Combine(GameEnvironment.GameDir(s), "sce_sys", "param.sfo"));
        if (meta.TryGetValue("INSTALL_DIR_SAVEDATA", out var id) && id.Length > 0) return id;
        if (meta.TryGetValue("TITLE_ID", out id) && id.Length > 0) return id;

        // Fall back to what is actually installed.
        var user = Path.Combine(SaveBackups.SaveData(s), "1");
        if (!Directory.Exists(user)) return "CUSA00207";
        // Takes the first game folder that holds SPRJ0005, in directory enumeration order, when
        // several exist.
        return Directory.GetDirectories(user).Select(Path.GetFileName)
            .FirstOrDefault(d => Directory.Exists(Path.Combine(user, d!, SaveDir)))
            ?? "CUSA00207";
    }

    public static string Target(LauncherSettings s) =>
        Path.Combine(SaveBackups.SaveData(s), "1", GameId(s), SaveDir);

    /// <summary>
    /// Only checks the folder's top level, so a tree that holds saves deeper down answers false.
    /// </summary>
    public static bool HasSaves(string dir) =>
        Directory.Exists(dir) && Directory.EnumerateFiles(dir, "userdata*").Any();

    public static bool IsComplete(string dir) => File.Exists(Path.Combine(dir, SlotFile));

    /// <summary>Only real save files, never leftovers from an export.</summary>
    public static bool IsSaveFile(string path)
    {
        var name = Path.GetFileName(path);
        // The regex is anchored and wants exactly four digits, so names like userdata10 or
        // userdata0010.bak are skipped.
        return SaveFile.IsMatch(name) ||
               name.Equals("icon0.png", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("param.bin", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("sce_param.bin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the import button takes: a folder, or a ZIP holding one. Extracted
    /// to a temp folder the caller must NOT delete — the import still needs it.
    /// </summary>
    public static string FolderOfFile(string file)
    {
        // For a non-ZIP the parent folder of the chosen file is the source, so any file inside an
        // export folder selects it.
        if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return Path.GetDirectoryName(file)!;

        var dir = Path.Combine(Path.GetTempPath(),
            "bbport-save-import-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        ZipFile.ExtractToDirectory(file, dir);
        return dir;
    }

    // Save folders worth offering, found under shadPS4's data folders.
    public static List<Source> Known(LauncherSettings s)
    {
        // Both the roaming application data folder and Documents are searched for a shadPS4
        // folder.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var roots = new[]
        {
            (Path.Combine(appData, "shadPS4"), "shadPS4"),
            (Path.Combine(docs, "shadPS4"),  "shadPS4"),
        };

        // Our own save tree is not an import source.
        var ours = Path.GetFullPath(Target(s));

        return roots
            .Where(r => Directory.Exists(r.Item1))
            .SelectMany(r => Find(r.Item1, r.Item2, 5))
            .Where(f => !string.Equals(Path.GetFullPath(f.Dir), ours,
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.Saved).ToList();
    }

    /// <summary>True if anything under root looks like the save KEYSTONE — the
    /// thing a PS4 export always carries and a shadPS4 folder never does. The
    /// search is depth-limited on purpose. Best-effort: an unreadable folder
    /// answers "no".</summary>
    public static bool HasEncryptedPs4Save(string root, int depth = 7) =>
        KeystoneBelow(root, depth);

    /// <summary>
    /// Every folder under root that holds saves, newest first: one named like
    /// SaveImport.SaveDir or one holding the slot file, with userdata inside.
    /// </summary>
    public static List<Source> Find(string root, string from, int depth = 7)
    {
        var found = new List<Source>();

        void Walk(string dir, int left)
        {
            // A matching folder is recorded and not descended into, so nested save folders below
            // it are never reported.
            if ((Path.GetFileName(dir).EndsWith(SaveDir, StringComparison.OrdinalIgnoreCase) ||
                 File.Exists(Path.Combine(dir, SlotFile))) && HasSaves(dir))
            {
                found.Add(new Source(dir,
                    Directory.GetFiles(dir, "userdata*").Max(File.GetLastWriteTime), from));
                return;
            }
            // With depth 7 the walk inspects the root plus seven levels below; at 0 only the
            // folder itself is checked.
            if (left == 0) return;

            string[] children;
            try { children = Directory.GetDirectories(dir); }
            catch { return; }  // no permission, not an export.

            foreach (var child in children)
            {
                var name = Path.GetFileName(child);
                // Encrypted exports and our own backups are not sources.
                if (name.Equals("dvdroot_ps4", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("launcher-backups", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("save-backups", StringComparison.OrdinalIgnoreCase))
                    continue;
                Walk(child, left - 1);
            }
        }

        Walk(root, depth);
        return found.OrderByDescending(f => f.Saved).ToList();
    }

    /// <summary>
    /// Copy a save folder into the launcher's own save tree, where games will
    /// read it from. <paramref name="from"/> must hold the save files directly.
    /// </summary>
    public static void Import(LauncherSettings s, string from)
    {
        if (!HasSaves(from))
            throw new IOException("That folder has no Bloodborne save files (userdata).");
        if (!IsComplete(from))
            throw new IOException(
                "That save is incomplete: it has no userdata0010, the file the game needs to find the save " +
                "slots (importing it would make the game crash). Import the whole SPRJ0005 folder.");

        // The live saves are copied aside before any change, using the before-restore form so the
        // copy is never skipped as a duplicate.
        SaveBackups.Create(s, beforeRestore: true);

        var dest = Target(s);

        // Stage BESIDE the target, never into it — staging into dest left a
        // half-copied save behind when anything failed, and so could overwrite
        // saves that were already THERE with whatever arrived first.
        var staging = dest + ".importing";
        // Staging is a sibling ending in ".importing", which SaveBackups excludes from backups and
        // fingerprints.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        try
        {
            foreach (var file in Directory.GetFiles(from).Where(IsSaveFile))
                File.Copy(file, Path.Combine(staging, Path.GetFileName(file)));

            // Up to here a failure leaves existing saves intact; after the delete, a failed move
            // leaves staging as the only copy.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.Move(staging, dest);
        }
        finally
        {
            // Normally the move already consumed staging. The staging copy is
            // only dropped while the target still exists; once the target has
            // been deleted, staging holds the only copy of the saves.
            try
            {
                // Staging is removed only while dest exists, so a failure between delete and move
                // keeps the saves in staging.
                if (Directory.Exists(staging) && Directory.Exists(dest))
                    Directory.Delete(staging, true);
            }
            catch (Exception) { }
        }
    }

    internal static bool KeystoneBelow(string dir, int left)
    {
        try
        {
            if (Directory.EnumerateFiles(dir, "sdimg_*").Any()) return true;
            // The top-level check runs before the depth check, so depth 0 still inspects the given
            // folder itself.
            return left > 0 && Directory.GetDirectories(dir).Any(child => KeystoneBelow(child, left - 1));
        }
        catch { return false; }
    }

    /// <summary>One folder that held saves, and where it was seen.</summary>
    /// <param name="Dir">The folder to import from.</param>
    /// <param name="Saved">When its saves were last written.</param>
    /// <param name="From">Which program it came from, for the list.</param>
    public sealed record Source(string Dir, DateTime Saved, string From);
}
