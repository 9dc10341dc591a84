/*
 * Packs an allowlisted subset of the INI store and the launcher's JSON settings into a portable
 * text code, reads such codes back, and merges them into a local install. Take filters both stores
 * into a sorted Snapshot. ToJson and ToCode turn it into versioned JSON, then deflate it and
 * encode it as URL-safe base64 behind a prefix. Parse reverses that and re-checks size, version,
 * key shape and value types. Changes diffs a snapshot against the local stores for the chosen
 * parts, and Apply writes exactly those differences.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Portable settings: everything ships as one version-stamped code. Paste it
/// into another launcher and the settings arrive merged — nothing is replaced
/// wholesale.
///
/// Scope is deliberately explicit (allowlist): gameplay options, renderer
/// preferences (upscaler, motion, jitter), display behaviour (show FPS,
/// frame-time line, widescreen) and input bindings ride along when asked.
/// </summary>
public static class SharedSettings
{
    public const string CodePrefix = "BBPC1:";
    /// <summary>
    /// Cap on decompressed bytes (65536); Unpack reads at most one byte past it to detect oversize
    /// codes.
    /// </summary>
    private const int MaxChars = 64 * 1024;

    /// <summary>
    /// Groups of keys a user can opt into separately when importing.
    /// </summary>
    public enum Part { Settings, Controls, Cheats }

    /// <summary>
    /// The cheat_ test runs first, so a cheat_ key is always Cheats. Examples: "bind.jump" and
    /// "pc_controls" give Controls, "upscaler" gives Settings, and launcher keys such as "exp_x"
    /// fall through to Settings.
    /// </summary>
    public static Part PartOf(string key) =>
        key.StartsWith("cheat_", StringComparison.Ordinal) ? Part.Cheats :
        key.StartsWith("bind.", StringComparison.Ordinal) || key.StartsWith("mouse_", StringComparison.Ordinal)
            || key.StartsWith("pad_", StringComparison.Ordinal) || key == "pc_controls" ? Part.Controls :
        Part.Settings;

    /// <summary>Allowlists per store. Keys that are not listed are dropped
    /// when a code is read.</summary>
    static readonly string[] IniKeys =
    [
        "upscaler", "preset", "sharpen", "sharpness", "show_fps", "show_fps_rate", "show_fps_frame_time", "show_fps_upscaler",
        "live_resolution", "model_lod", "object_motion", "jitter", "reactive", "widescreen",
        "pc_controls", "camera_controls", "graphics_controls", "change_appearance", "rebirth", "skip_intro",
    ];
    /// <summary>
    /// A key is shared if it is listed exactly or begins with one of these prefixes; "cheat_" is
    /// allowed in both stores.
    /// </summary>
    static readonly string[] IniPrefixes = ["graphics_", "camera_", "effect_", "reactive_", "fsr4_", "cheat_", "bind.", "mouse_", "pad_"];
    static readonly string[] LauncherKeys = ["present_mode", "fps_mode", "draw_pipe", "readbacks", "fsr4_balanced"];
    static readonly string[] LauncherPrefixes = ["exp_", "cheat_"];

    /// <summary>
    /// Ordinal match, so "graphics_fov" passes through its prefix while "Graphics_fov" does not.
    /// </summary>
    static bool Shared(string key, string[] keys, string[] prefixes) =>
        keys.Contains(key) || prefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Ordinal sorted maps keep the serialized key order stable; From labels the launcher that
    /// produced the snapshot.
    /// </summary>
    public sealed record Snapshot(SortedDictionary<string, string> Ini, SortedDictionary<string, JsonNode> Launcher, string From);

    /// <summary>
    /// A null Old or New means the key is absent on that side; Launcher marks a value bound for
    /// LauncherSettings rather than the INI.
    /// </summary>
    public sealed record Change(string Key, string? Old, string? New, Part Part, bool Launcher = false);

    public static Snapshot Take(IniFile ini, LauncherSettings s)
    {
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in ini.Values)
            if (Shared(key, IniKeys, IniPrefixes))
                values[key] = value;
        var config = new SortedDictionary<string, JsonNode>(StringComparer.Ordinal);
        foreach (var (key, node) in s.All)
            if (node is JsonValue && Shared(key, LauncherKeys, LauncherPrefixes))
                config[key] = node.DeepClone();
        return new Snapshot(values, config, Updater.CurrentLabel);
    }

    public static string ToJson(Snapshot snapshot, bool indented = true)
    {
        var ini = new JsonObject();
        foreach (var (key, value) in snapshot.Ini) ini[key] = value;
        var launcher = new JsonObject();
        foreach (var (key, node) in snapshot.Launcher) launcher[key] = node.DeepClone();
        // Parse accepts only a version field equal to the integer 1.
        var root = new JsonObject { ["bbpc_settings"] = 1, ["from"] = snapshot.From, ["ini"] = ini, ["launcher"] = launcher };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = indented });
    }

    public static string ToCode(Snapshot snapshot)
    {
        using var output = new MemoryStream();
        // The deflate stream is closed before ToArray so its final block is flushed into output.
        using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize))
            deflate.Write(Encoding.UTF8.GetBytes(ToJson(snapshot, indented: false)));
        // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        // dropped; Unpack restores all three.
        return CodePrefix + Convert.ToBase64String(output.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static Snapshot Parse(string text)
    {
        // Rejects input over 131072 chars before any regex or decoding work.
        if (text.Length > 128 * 1024)
            throw new FormatException("That is far too long to be shared settings.");
        // Accept a pasted code with surrounding words: pull out the code proper.
        var match = Regex.Match(text, Regex.Escape(CodePrefix) + @"\s*([A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase);
        // With no prefixed code found, the text itself is taken as raw JSON, such as pasted ToJson
        // output.
        var json = match.Success ? Unpack(match.Groups[1].Value) : text.Trim();
        if (!json.StartsWith('{'))
            throw new FormatException("That is not a settings code. Codes start with BBPC1:");
        JsonObject root;
        // A root that is an array or scalar also becomes the same damaged-settings error.
        try { root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException(); }
        catch (Exception ex) when (ex is JsonException or FormatException)
        { throw new FormatException("The settings are damaged (copy the whole code)."); }
        // A missing, non-integer or other version (for example 2) is rejected.
        if (root["bbpc_settings"] is not JsonValue v || !v.TryGetValue<int>(out var version) || version != 1)
            throw new FormatException("These are not Lantern Engine settings, or they come from a newer launcher.");

        var ini = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // An entry survives only if it has a valid, allowlisted key and a string value of at most
        // 256 chars with no control characters; numbers and bools are dropped. Values are stored
        // trimmed.
        if (root["ini"] is JsonObject i)
            foreach (var (key, node) in i)
                if (ValidKey(key) && Shared(key, IniKeys, IniPrefixes) && node is JsonValue jv && jv.TryGetValue<string>(out var value) && value.Length <= 256 && !value.Any(char.IsControl))
                    ini[key] = value.Trim();
        var launcher = new SortedDictionary<string, JsonNode>(StringComparer.Ordinal);
        // Launcher entries may be bools, numbers or short control-free strings; anything else is
        // dropped.
        if (root["launcher"] is JsonObject l)
            foreach (var (key, node) in l)
                if (ValidKey(key) && Shared(key, LauncherKeys, LauncherPrefixes) && node is JsonValue jv
                    && (jv.TryGetValue<bool>(out _) || jv.TryGetValue<double>(out _)
                        || (jv.TryGetValue<string>(out var ts) && ts.Length <= 256 && !ts.Any(char.IsControl))))
                    launcher[key] = jv.DeepClone();
        // A code whose keys were all filtered out counts as empty.
        if (ini.Count == 0 && launcher.Count == 0) throw new FormatException("These settings are empty.");
        // Falls back to a generic label when the source is missing, not a string or over 40 chars.
        var from = root["from"] is JsonValue fv && fv.TryGetValue<string>(out var f) && f.Length <= 40 ? f : "another launcher";
        return new Snapshot(ini, launcher, from);
    }

    /// <summary>
    /// Keys are 1 to 64 chars of lowercase ASCII letters, digits, '_' or '.', so "Bind.Jump" fails.
    /// </summary>
    static bool ValidKey(string key) => key.Length is > 0 and <= 64 && key.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.');

    static string Unpack(string code)
    {
        byte[] packed;
        try
        {
            var b64 = code.Replace('-', '+').Replace('_', '/');
            // Restores padding: a length of 10 gives (4-2)%4 = 2 '=' for 12 chars, while a length
            // of 12 adds none.
            packed = Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
        }
        catch (FormatException) { throw new FormatException("The code is damaged (copy the whole code)."); }
        try
        {
            using var input = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress);
            // One byte beyond MaxChars, so filling the buffer proves the code is too large without
            // inflating the rest.
            var buffer = new byte[MaxChars + 1];
            var total = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends.
            while (total < buffer.Length)
            {
                var read = input.Read(buffer, total, buffer.Length - total);
                if (read <= 0) break;
                total += read;
            }
            if (total > MaxChars) throw new FormatException("That code is far too large to be shared settings.");
            return Encoding.UTF8.GetString(buffer, 0, total);
        }
        catch (InvalidDataException) { throw new FormatException("The code is damaged (copy the whole code)."); }
    }

    /// <summary>What a shared snapshot would change in this install, per key.</summary>
    public static List<Change> Changes(Snapshot shared, IniFile ini, LauncherSettings s, IReadOnlySet<Part> parts)
    {
        var changes = new List<Change>();
        foreach (var (key, value) in shared.Ini)
        {
            if (!parts.Contains(PartOf(key))) continue;
            // Keys whose local raw value already matches are skipped; a key missing locally yields
            // Old as null.
            if (ini.Raw(key) == value) continue;
            changes.Add(new Change(key, ini.Raw(key), value, PartOf(key)));
        }
        // With controls sharing on, a local binding the snapshot does not carry
        // is reported too (New = null).
        if (parts.Contains(Part.Controls))
            foreach (var (key, value) in ini.Values)
                if (key.StartsWith("bind.", StringComparison.Ordinal) && !shared.Ini.ContainsKey(key))
                    changes.Add(new Change(key, value, null, Part.Controls));
        // Copies the launcher settings into a dictionary for lookup by key.
        var localConfig = s.All.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var (key, node) in shared.Launcher)
        {
            if (!parts.Contains(PartOf(key))) continue;
            // A key missing locally gives null, which never DeepEquals a shared value, so it is
            // reported with Old null.
            var current = localConfig.GetValueOrDefault(key);
            if (JsonNode.DeepEquals(current, node)) continue;
            changes.Add(new Change(key, Plain(current), Plain(node), PartOf(key), Launcher: true));
        }
        return changes;
    }

    /// <summary>Merge the chosen parts in.</summary>
    public static void Apply(Snapshot shared, IniFile ini, LauncherSettings s, IReadOnlySet<Part> parts)
    {
        // Recomputes the diff so only differing keys in the chosen parts are written. For a local
        // binding the snapshot lacks, New is null.
        var changes = Changes(shared, ini, s, parts);
        foreach (var change in changes)
        {
            // Writes the snapshot's node rather than the Plain text so the JSON type (bool,
            // number, string) is kept.
            if (change.Launcher) s.SetNode(change.Key, shared.Launcher[change.Key]);
            else ini.Set(change.Key, change.New);
        }
    }

    /// <summary>
    /// Strings come out unquoted and other nodes as JSON text, so true gives "true"; a null node
    /// stays null.
    /// </summary>
    static string? Plain(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

    /// <summary>
    /// Null sides read as "default", for example "bind.jump: space → default".
    /// </summary>
    public static string Describe(Change change) => $"{change.Key}: {change.Old ?? "default"} → {change.New ?? "default"}";
}
