using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// The bbport ini (# starts a comment).
/// Writing keeps comments and other lines as they are and puts each key back on its own line, so the documented
/// template and anything hand-edited by the user survive a save.
/// </summary>
public sealed class IniFile
{
    /// <summary>Defaults that exist while the file doesn't, so the effect grid always has something to show.</summary>
    public static readonly (string Key, string Value)[] Defaults =
    [
        ("upscaler", "fsr4"),
        ("preset", "4"),
        ("sharpen", "1"),
        ("sharpness", "0.50"),
        ("object_motion", "1"),
        ("show_fps", "1"),
        ("output_res", "1920x1080"),
        ("model_lod", "0"),
        ("camera_tuning", "original"),
        ("live_resolution", "0"),
    ];

    /// <summary>
    /// Keys are compared ordinally, so "Preset" and "preset" are different keys.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private List<string> _lines = [];
    /// <summary>
    /// Only keys whose value actually changed through Set land here. Save writes these over the
    /// file and takes everything else from disk.
    /// </summary>
    private readonly HashSet<string> _changed = new(StringComparer.Ordinal);
    /// <summary>Why the last Load could not read a file that exists; Save then leaves the file alone.</summary>
    private Exception? _readError;

    /// <summary>Each key's value while the file does not set it: the built-in defaults, then the
    /// effects' own. The crash report measures changes against the same map.</summary>
    public static Dictionary<string, string> DefaultValues()
    {
        var values = Defaults.ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal);
        foreach (var e in Choices.Effects) values[e.Key] = e.On ? "1" : "0";
        return values;
    }

    public void Load()
    {
        // The order is built-in defaults, then effect defaults, then the file, so any line on disk
        // overrides both kinds of default.
        _changed.Clear();
        _values.Clear();
        foreach (var (k, v) in DefaultValues()) _values[k] = v;
        _lines = [];
        _readError = null;
        try
        {
            if (File.Exists(Paths.IniPath)) _lines = File.ReadAllLines(Paths.IniPath).ToList();
        }
        catch (Exception e) { _readError = e; }
        var read = new HashSet<string>(StringComparer.Ordinal);
        foreach (string raw in _lines)
        {
            // The value is everything after the first '=', so a value may itself contain '='. If a
            // key appears twice, the first line wins, as it does in bbport.
            if (!raw.Contains('=') || raw.TrimStart().StartsWith('#')) continue;
            int i = raw.IndexOf('=');
            string key = raw[..i].Trim();
            if (read.Add(key)) _values[key] = raw[(i + 1)..].Trim();
        }
    }

    public void Save()
    {
        // Whatever was changed here wins, and every other key takes what the file says right now.
        // The menu and the installer can both hold this file open at the same time, but they always touch disjoint
        // keys, so taking only our own keys and editing the file in place loses nothing.
        var take = _changed.ToDictionary(k => k, k => _values.GetValueOrDefault(k), StringComparer.Ordinal);
        // This rereads the file so that edits made elsewhere since the last Load are picked up
        // before our own changes go back on top.
        Load();
        foreach (var (key, value) in take) _values[key] = value!;
        // A file that exists but could not be read would be rewritten with defaults only; it is
        // left alone, and our changes wait for the next Save.
        if (_readError is { } unread)
        {
            _changed.UnionWith(take.Keys);
            throw new IOException($"{Paths.IniPath} could not be read, so it was not rewritten: {unread.Message}", unread);
        }
        var written = new HashSet<string>(StringComparer.Ordinal);
        var lines = new List<string>();
        foreach (string raw in _lines)
        {
            if (raw.Contains('=') && !raw.TrimStart().StartsWith('#'))
            {
                string key = raw[..raw.IndexOf('=')].Trim();
                if (_values.TryGetValue(key, out string? live))
                {
                    // bbport reads only the first line of a key, so a later line for the same key is dropped
                    if (live != null && written.Add(key)) lines.Add(key + "=" + live);
                    written.Add(key);
                    continue;
                }
            }
            lines.Add(raw);
        }
        // A missing or empty file starts with a header comment.
        if (_lines.Count == 0) lines.Add("# bbport settings (in-game menu: Insert / L3+R3)");
        // A key that was never on disk goes at the end, as the same `key=value` lines a hand edit uses.
        foreach (var kv in _values)
        {
            if (!written.Contains(kv.Key) && kv.Value != null) lines.Add(kv.Key + "=" + kv.Value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Paths.IniPath)!);
        // Lines are always joined with "\n" and the file ends with a newline, whatever line
        // endings the file had before.
        File.WriteAllText(Paths.IniPath, string.Join("\n", lines) + "\n");
        _lines = lines;
    }

    public string? Raw(string key) => _values.TryGetValue(key, out var v) ? v : null;
    public string Get(string key, string fallback = "") => Raw(key) ?? fallback;
    /// <summary>
    /// Only the exact text "1" counts as on, so "true" or " 1" read as off.
    /// </summary>
    public bool Flag(string key) => Get(key) == "1";

    public void Set(string key, string value)
    {
        // Setting a key to the value it already holds doesn't mark it changed, so Save keeps
        // taking that key from disk.
        if (_values.TryGetValue(key, out string? current) && current == value) return;
        _values[key] = value;
        _changed.Add(key);
    }

    /// <summary>Every key the file defines, for features below the curated surface that just need their knob written down.</summary>
    public IEnumerable<KeyValuePair<string, string>> Values => _values.Where(kv => kv.Value != null).Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value!));
}
