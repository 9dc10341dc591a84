/*
 * Finds engine patches in the engine's built-in XML patch file and in a user directory, and
 * decides which of them are on. Discover reads each file, filters by title IDs, app version and
 * executable, and skips built-in patches that the launcher handles itself. It marks each patch
 * when one of its lines writes into a fixed address region or overlaps what the built-in
 * resolution patch writes. LoadProfile reads the enabled and disabled key sets from JSON, IsOn
 * combines them with each patch's default, and Save writes back only the choices that differ from
 * a default. ResolutionSetting and RegionChanging rediscover the files and reload the profile on
 * every call.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace BloodborneLauncher.Core;

/// <summary>
/// Engine patches: the engine's built-in patch file plus user-dropped XML patch files.
/// Each patch is on by its own default unless the profile file says otherwise.
/// </summary>
public static class Patches
{
    /// <summary>
    /// ChangesRegion and SetsResolution are worked out by Discover from the patch's Line elements.
    /// The profile stores Key, so renaming a file or a patch makes earlier choices no longer apply.
    /// </summary>
    public sealed record Patch(
        string Key,             // "<file name>/<patch name>"
        string Name,            // display name from the metadata, or the key when it has none
        string File,            // patch file name
        string Author,
        string Note,
        bool DefaultOn,
        bool ChangesRegion = false,
        bool SetsResolution = false);

    /// <summary>
    /// The bounds are half-open: WritesRegion treats RegionEnd as exclusive, matching the exclusive
    /// end that Range returns.
    /// </summary>
    private const long RegionStart = 37458320L;
    private const long RegionEnd = 37458403L;
    private const string ResolutionTemplate = "Resolution Patch 1280x720 (16:9)";

    public static string ProfilePath => Path.Combine(Paths.DataDir, "patches.json");

    /// <summary>Built-in patches the launcher manages itself; they are left out of the
    /// built-in file's list.</summary>
    private static readonly HashSet<string> ManagedNames = new(StringComparer.Ordinal)
    {
        "Sprint Fix (High FPS)", "60FPS (no deltatime)",
        "Intel Black Tonemap Fix", "Intel 12th Gen+ SFX workaround",
        "Disable Chromatic Aberration", "Disable DoF",
        "Disable Motion Blur (perf increase)", "Disable SSAO", "Disable AA",
        "Disable Dynamic Light Shadows (perf increase)",
        "Enable Screen Space Reflections (READ NOTE)",
        "Skip Intro", "Restore Debug Camera",
        "Restore Debug Menu (READ NOTES)", "Increased Graphics Heap Sizes",
    };

    /// <summary>
    /// Matching is ordinal and case-sensitive, and any name containing "FPS++" or starting with
    /// "Resolution Patch" or "Model LOD" also counts, not only the exact names in the set. Discover
    /// applies this only to the built-in file.
    /// </summary>
    public static bool ManagedBuiltIn(string name) =>
        name.Contains("FPS++", StringComparison.Ordinal) ||
        name.StartsWith("Resolution Patch", StringComparison.Ordinal) ||
        name.StartsWith("Model LOD", StringComparison.Ordinal) || ManagedNames.Contains(name);

    /// <summary>Address range a patch line writes to, or null when its address can't be read.</summary>
    private static (long Start, long End)? Range(XElement line)
    {
        // The address is read as hex with an optional 0x prefix, and the returned end is
        // exclusive. For a plain bytes line with Value "90 90 90", the spaces are removed to give
        // six digits, which is 3 bytes, so address 0x100 gives (256, 259). An odd digit count
        // rounds down, and the length is never below 1.
        var address = ((string?)line.Attribute("Address") ?? "").Trim();
        if (address.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            address = address[2..];
        if (!long.TryParse(address, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var start))
            return null;

        var value = ((string?)line.Attribute("Value") ?? "").Trim();
        int length = ((string?)line.Attribute("Type") ?? "bytes") switch
        {
            "bytes16" => 2,
            "bytes32" or "float32" => 4,
            "bytes64" or "float64" => 8,
            _ => Math.Max(1, value.Replace(" ", "").Length / 2),
        };
        return (start, start + length);
    }

    /// <summary>
    /// Two half-open ranges overlap when each starts before the other ends, so a line ending
    /// exactly at RegionStart does not count.
    /// </summary>
    private static bool WritesRegion(XElement line) =>
        Range(line) is { } range && range.Start < RegionEnd && RegionStart < range.End;

    /// <summary>Address ranges written by the built-in resolution patch.</summary>
    private static List<(long Start, long End)> ResolutionFootprint()
    {
        // If the built-in file is missing or malformed, or has no resolution template, the
        // footprint is empty and no patch is marked SetsResolution.
        try
        {
            var template = XDocument.Load(Path.Combine(Paths.EngineDir, "patches", "Bloodborne.xml"))
                .Descendants("Metadata")
                .FirstOrDefault(m => (string?)m.Attribute("Name") == ResolutionTemplate);
            return template?.Descendants("Line")
                       .Select(Range)
                       .Where(r => r.HasValue)
                       .Select(r => r!.Value)
                       .ToList()
                   ?? new List<(long Start, long End)>();
        }
        catch
        {
            return new List<(long Start, long End)>();
        }
    }

    public static List<Patch> ResolutionSetting(string directory)
    {
        var profile = LoadProfile();
        return Discover(directory).Where(p => p.SetsResolution && IsOn(p, profile)).ToList();
    }

    public static List<Patch> RegionChanging(string directory)
    {
        var profile = LoadProfile();
        return Discover(directory).Where(p => p.ChangesRegion && IsOn(p, profile)).ToList();
    }

    /// <summary>
    /// Only a two-part value equal to 1.9 after trimming passes. "1.09" also passes, because "09"
    /// parses as 9. "1.9.0" and a missing attribute fail.
    /// </summary>
    private static bool IsSupportedVersion(string? value)
    {
        var parts = (value ?? "").Trim().Split('.');
        return parts.Length == 2
               && int.TryParse(parts[0], out var major)
               && int.TryParse(parts[1], out var minor)
               && major == 1 && minor == 9;
    }

    public static List<Patch> Discover(string directory)
    {
        var patches = new List<Patch>();
        try
        {
            // A failed create is ignored, and Directory.Exists below then gives no user files.
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }

        var builtIn = Path.GetFullPath(Path.Combine(Paths.EngineDir, "patches", "Bloodborne.xml"));
        var footprint = ResolutionFootprint();

        // A user file with the built-in file's name, in any case, is excluded so that two files
        // cannot produce the same keys. Prepend puts the built-in patches first in the result.
        IEnumerable<string> files = (Directory.Exists(directory) ? Directory.GetFiles(directory, "*.xml") : Array.Empty<string>())
            .Where(p => !string.Equals(Path.GetFileName(p), Path.GetFileName(builtIn), StringComparison.OrdinalIgnoreCase));
        if (File.Exists(builtIn))
            files = files.Prepend(builtIn);

        foreach (var path in files.Distinct().ToList())
        {
            bool isBuiltIn = string.Equals(Path.GetFullPath(path), builtIn, StringComparison.OrdinalIgnoreCase);
            XElement root;
            try
            {
                root = XDocument.Load(path).Root!;
            }
            catch
            {
                continue;
            }

            // A file with no ID elements is accepted. Otherwise at least one of its IDs must
            // appear in GameCheck.SupportedTitles.
            var ids = root.Descendants("ID")
                .Select(e => e.Value.Trim())
                .Where(v => v.Length > 0)
                .ToHashSet();
            if (ids.Count > 0 && !ids.Overlaps(GameCheck.SupportedTitles))
                continue;

            foreach (var meta in root.Descendants("Metadata"))
            {
                // Each Metadata block is checked on its own, so one file can contribute only some
                // of its patches.
                if (!IsSupportedVersion((string?)meta.Attribute("AppVer")))
                    continue;
                // A missing AppElf counts as eboot.bin, and the comparison is case-sensitive.
                if (((string?)meta.Attribute("AppElf") ?? "eboot.bin") != "eboot.bin")
                    continue;

                var name = (string?)meta.Attribute("Name") ?? "";
                if (isBuiltIn && ManagedBuiltIn(name))
                    continue;

                var fileName = Path.GetFileName(path);
                var key = fileName + "/" + name;
                var lines = meta.Descendants("Line");
                // Built-in patches always default to off. User patches default to on only when
                // isEnabled is "true", in any case. A literal backslash-n in the note becomes a
                // real line break.
                patches.Add(new Patch(
                    key,
                    name.Length > 0 ? name : key,
                    fileName,
                    (string?)meta.Attribute("Author") ?? "",
                    ((string?)meta.Attribute("Note") ?? "").Replace("\\n", "\n"),
                    !isBuiltIn && string.Equals((string?)meta.Attribute("isEnabled"), "true", StringComparison.OrdinalIgnoreCase),
                    lines.Any(WritesRegion),
                    lines.Select(Range).Any(r => r is { } w && footprint.Any(f => f.Start < w.End && w.Start < f.End))));
            }
        }
        return patches;
    }

    public static (HashSet<string> Enabled, HashSet<string> Disabled) LoadProfile()
    {
        try
        {
            // A missing file, bad JSON, a non-object root or a malformed array all give empty
            // sets. A missing "enabled" or "disabled" key gives an empty set for that key.
            if (File.Exists(ProfilePath) && JsonNode.Parse(File.ReadAllText(ProfilePath)) is JsonObject obj)
                return (StringSet(obj["enabled"]), StringSet(obj["disabled"]));
        }
        catch
        {
        }
        return (new HashSet<string>(), new HashSet<string>());
    }

    /// <summary>
    /// Enabled wins when a key sits in both sets. A patch that is off by default and not listed
    /// anywhere stays off.
    /// </summary>
    public static bool IsOn(Patch patch, (HashSet<string> Enabled, HashSet<string> Disabled) profile) =>
        profile.Enabled.Contains(patch.Key) || (patch.DefaultOn && !profile.Disabled.Contains(patch.Key));

    /// <summary>
    /// Only the keys of the shown patches are rewritten, so entries for patches not shown are kept.
    /// A patch set back to its default leaves no entry. For example, a default-on patch that is
    /// switched off is added to disabled, and switching it on again just removes it.
    /// </summary>
    public static void Save(IEnumerable<(Patch Patch, bool On)> shown)
    {
        var list = shown.ToList();
        var keys = list.Select(p => p.Patch.Key).ToHashSet();
        var (enabled, disabled) = LoadProfile();
        enabled.RemoveWhere(keys.Contains);
        disabled.RemoveWhere(keys.Contains);

        foreach (var (patch, on) in list)
        {
            if (on != patch.DefaultOn)
                (on ? enabled : disabled).Add(patch.Key);
        }

        // Ordinal sorting keeps the written file stable between saves with the same choices.
        var json = new JsonObject
        {
            ["enabled"] = new JsonArray(enabled.OrderBy(k => k, StringComparer.Ordinal).Select(k => (JsonNode)k).ToArray()),
            ["disabled"] = new JsonArray(disabled.OrderBy(k => k, StringComparer.Ordinal).Select(k => (JsonNode)k).ToArray()),
        };
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllText(ProfilePath, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
    }

    /// <summary>
    /// Null array items become empty strings. A non-array node or a non-string item throws, and
    /// LoadProfile catches that and falls back to empty sets.
    /// </summary>
    internal static HashSet<string> StringSet(JsonNode? node) =>
        node?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToHashSet() ?? new HashSet<string>();
}
