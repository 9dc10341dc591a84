using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BloodborneLauncher.Build;

/// <summary>
/// Whether the launcher on disk still matches the source tree. Each app folder holds a build-stamp.json that records the
/// source hash of the launcher, the source hash of the builder, where the sources were, and when the build ran.
/// </summary>
public static class SourceStamp {
    public const string LauncherProject = "BloodborneLauncher";
    public const string BuilderProject  = "LauncherBuilder";
    public const string SharedFolder    = "Shared";
    public const string AppFolder       = "LauncherApp";       // the fallback when install.txt names none
    public const string StampName       = "build-stamp.json";
    public const string LauncherExe     = "Lantern Engine.exe";        // Updater.ExeName
    public const string BuilderExe      = "Build Launcher.exe";

    public sealed class Stamp {
        public string   Launcher { get; set; } = "";
        public string   Builder  { get; set; } = "";
        public string   Source   { get; set; } = "";
        public DateTime Built    { get; set; }
    }

    /// The app folder is whatever install.txt in the source root names (environment variables expanded); without it,
    /// LauncherApp in the repo folder.
    public static string AppDirOf(string sourceRoot) {
        string pointer = Path.Combine(sourceRoot, "install.txt");
        if (File.Exists(pointer)) {
            string target = File.ReadAllText(pointer).Trim();
            // An empty or blank install.txt counts as absent and falls back to the repo's
            // LauncherApp.
            if (target.Length > 0) return Environment.ExpandEnvironmentVariables(target);
        }
        return Path.Combine(RepoOf(sourceRoot), AppFolder);
    }

    /// Climb from a folder until launcher\windows\ with the launcher's project file shows up.
    public static string? FindSourceRoot(string start) {
        // Stops at the drive root, where Parent is null.
        for (DirectoryInfo? d = new(start); d is not null; d = d.Parent) {
            string sourceRoot = Path.Combine(d.FullName, "launcher", "windows");
            if (File.Exists(Path.Combine(sourceRoot, LauncherProject, "BloodborneLauncher.csproj"))) return sourceRoot;
        }
        return null;
    }

    /// The repo folder is the parent of launcher\, which is the parent of windows\, which holds the source tree.
    public static string RepoOf(string sourceRoot) => Directory.GetParent(Directory.GetParent(sourceRoot)!.FullName)!.FullName;

    /// Where the real source is: walk up from here first, then ask the stamp in this folder for the source it was built from.
    /// Null means neither leads to the launcher's project.
    public static string? LocateSources(string start) {
        string? found = FindSourceRoot(start);
        if (found is not null) return found;

        // Here start is read as an app folder, where the stamp lives; a missing or unreadable
        // stamp gives an empty Source and so null.
        string remembered = Read(start).Source;
        return remembered.Length > 0 && File.Exists(Path.Combine(remembered, LauncherProject, "BloodborneLauncher.csproj"))
            ? remembered
            : null;
    }

    /// SHA-256 over one project tree and Shared: files in ordinal order, each preceded by its label "<Folder>/<relative path>",
    /// line endings normalised to LF, build and editor folders and files skipped.
    public static string Compute(string sourceRoot, string project) {
        using var sha = SHA256.Create();
        // Shared goes into both the launcher's and the builder's hash, so a change there stales
        // both stamps.
        foreach (string folder in new[] { project, SharedFolder }) {
            string root = Path.Combine(sourceRoot, folder);
            // A missing folder adds nothing rather than failing, so a tree without Shared still
            // hashes.
            if (!Directory.Exists(root)) continue;
            // Ordinal order makes the hash the same on every machine and culture; the full path
            // sorts, so a subfolder's files sit among its siblings by name.
            foreach (string path in Files(root).OrderBy(f => f, StringComparer.Ordinal)) {
                // The label puts a file's place into the hash, so renaming or moving a file
                // changes it even when its bytes don't. Backslashes become slashes for a label
                // that doesn't depend on the separator.
                string label = folder + "/" + Path.GetRelativePath(root, path).Replace('\\', '/');
                // The newline ends the label, so a label and the file's first bytes can't run
                // together into the same stream as another pair.
                byte[] labelBytes = Encoding.UTF8.GetBytes(label + "\n");
                sha.TransformBlock(labelBytes, 0, labelBytes.Length, null, 0);
                byte[] content = Normalise(File.ReadAllBytes(path));
                sha.TransformBlock(content, 0, content.Length, null, 0);
            }
        }
        // Finishes the hash with no further data; Hash is only set after this call.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // Lowercase hex, 64 characters, the form the stamp stores and compares.
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    static readonly HashSet<string> SkippedFolders    = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bin", "obj", ".vs", ".idea" };
    static readonly HashSet<string> SkippedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".user", ".suo", ".swp", ".tmp" };

    static IEnumerable<string> Files(string root) {
        foreach (string file in Directory.EnumerateFiles(root))
            if (!SkippedExtensions.Contains(Path.GetExtension(file))) yield return file;
        // Skipped folders are matched by name at any depth, so a nested bin or obj is left out
        // too.
        foreach (string dir in Directory.EnumerateDirectories(root))
            if (!SkippedFolders.Contains(Path.GetFileName(dir)))
                foreach (string file in Files(dir)) yield return file;
    }

    /// Checkouts differ in line endings, so normalise CRLF to LF before hashing.
    static byte[] Normalise(byte[] bytes) {
        var output = new List<byte>(bytes.Length);
        for (int i = 0; i < bytes.Length; i++)
            if (!(bytes[i] == 13 && i + 1 < bytes.Length && bytes[i + 1] == 10)) output.Add(bytes[i]);
        return output.ToArray();
    }

    /// What the app folder last reported having built, or an empty stamp if it never has (or the file is unreadable).
    public static Stamp Read(string appDir) {
        try {
            string file = Path.Combine(appDir, StampName);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<Stamp>(File.ReadAllText(file)) ?? new Stamp()
                : new Stamp();
        } catch { return new Stamp(); }
    }

    /// <summary>
    /// Overwrites any earlier stamp; fails if the app folder doesn't exist.
    /// </summary>
    public static void Write(string appDir, Stamp stamp) {
        File.WriteAllText(Path.Combine(appDir, StampName), JsonSerializer.Serialize(stamp, new JsonSerializerOptions { WriteIndented = true }));
    }
}
