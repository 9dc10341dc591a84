using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>Local mods: folders under mods/ laid out exactly like the game tree.
/// The launcher manages an order + enabled profile (mods.json).</summary>
public static class Mods
{
    public sealed record Entry(string Name, bool Enabled);

    public static string ProfilePath => Path.Combine(Paths.DataDir, "mods.json");

    /// <summary>Discovered mod folders = immediate subdirs of mods/ holding game content.</summary>
    public static List<string> Discover(string root) =>
        !Directory.Exists(root)
            ? []
            : Directory.GetDirectories(root).Where(HasContent).Select(Path.GetFileName).OfType<string>()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    private static bool HasContent(string folder)
    {
        // Unreadable folders count as non-mods rather than aborting discovery.
        try { return ContentRoot(folder); }
        catch { return false; }
    }

    /// <summary>Case-insensitive child path (the game matches roots/folders that way).</summary>
    private static string Child(string folder, string name)
    {
        // A missing parent yields the literal path, so callers' Exists checks simply fail instead
        // of throwing.
        if (!Directory.Exists(folder)) return Path.Combine(folder, name);
        string? actual = Directory.EnumerateFileSystemEntries(folder)
            .FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        return actual ?? Path.Combine(folder, name);
    }

    /// <summary>User mod packages often wrap the game tree in container folders
    /// — "<mod>/mod/dvdroot_ps4/chr/..." or "<mod>/<serial>/app0/..." — so follow a
    /// single wrapper folder (with only loose readme/image files beside it) down to a
    /// recognized layout.</summary>
    private static bool ContentRoot(string folder)
    {
        if (!Directory.Exists(folder)) return false;
        // The empty entry tests the folder itself before the "app0" and serial wrappers.
        foreach (string d in new[] { "", "app0" }.Concat(Serials))
            if (Directory.Exists(Child(d.Length > 0 ? Child(folder, d) : folder, "dvdroot_ps4"))) return true;
        var entries = Directory.EnumerateFileSystemEntries(folder).Where(e => !Path.GetFileName(e).StartsWith('.')).ToList();
        var dirs = entries.Where(Directory.Exists).ToList();
        // Every subfolder must be a known game folder, so one unrelated folder beside "chr"
        // rejects this level.
        if (dirs.Count > 0 && dirs.All(f => GameFolders.Contains(Path.GetFileName(f)))) return true;
        // Only a lone wrapper may be descended into, and any loose file outside the readme/image
        // types stops the search; each level still checks every layout above, so
        // "<mod>/mod/<serial>/app0/dvdroot_ps4" resolves.
        return dirs.Count == 1 &&
               !entries.Any(e => File.Exists(e) && !LooseFileTypes.Contains(Path.GetExtension(e), StringComparer.OrdinalIgnoreCase)) &&
               ContentRoot(dirs[0]);
    }

    /// <summary>Ordered + enabled list: saved order first (missing folders dropped,
    /// new folders appended enabled), else discovery order, all enabled.</summary>
    public static List<Entry> Load(string root)
    {
        var discovered = Discover(root);
        List<string> order = [];
        HashSet<string> disabled = [];
        try
        {
            if (File.Exists(ProfilePath) && JsonNode.Parse(File.ReadAllText(ProfilePath)) is JsonObject o)
            {
                // A non-string item throws here and lands in the catch, so the whole profile falls
                // back to discovery order.
                order = o["order"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToList() ?? order;
                disabled = o["disabled"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToHashSet() ?? disabled;
            }
        }
        catch { /* bad profile → discovery default */ }
        // Saved order comes first and discovery fills in the rest; Distinct keeps the first
        // position, and filtering on discovered drops names whose folders are gone. A name in
        // neither list, such as a blank from a null array item, never survives.
        return order.Concat(discovered).Distinct().Where(discovered.Contains)
            .Select(n => new Entry(n, !disabled.Contains(n))).ToList();
    }

    public static void Save(IEnumerable<Entry> mods)
    {
        // Materialized once because the sequence is read twice, for order and for disabled.
        List<Entry> list = mods.ToList();
        var o = new JsonObject
        {
            ["order"] = new JsonArray(list.Select(m => (JsonNode)m.Name).ToArray()),
            ["disabled"] = new JsonArray(list.Where(m => !m.Enabled).Select(m => (JsonNode)m.Name).ToArray()),
        };
        // The data folder may not exist yet on first save.
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllText(ProfilePath, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
    }

    /// <summary>Folders that identify a game content root (dvdroot_ps4 analog).</summary>
    private static readonly HashSet<string> GameFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "adhoc", "chr", "event", "facegen", "font", "map", "menu", "movie",
        "msg", "mtd", "obj", "other", "param", "paramdef", "parts", "remo", "script",
        "sfx", "shader", "sound",
    };
    internal static readonly string[] Serials = { "CUSA03173", "CUSA00900", "CUSA00207", "CUSA00208", "CUSA00299", "CUSA01363", "CUSA03179", "CUSA03014", "CUSA03023" };
    private static readonly string[] LooseFileTypes = { ".txt", ".md", ".jpg", ".png", ".ini" };
}
