using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// A controls profile is the whole layout the Change layout panel edits: the keyboard and mouse
/// bindings plus, optionally, the controller mapping. The *.json files in the config's profiles
/// folder are the player's own profiles; the built-in ones are part of the program.
/// </summary>
public static class ControlProfiles
{
    public const string Format = "bbport-controls";
    public const int Version = 2;

    /// <summary>Bigger than any real layout by far; refusing the rest avoids downloading a web page by mistake.</summary>
    private const int MaxBytes = 65536;

    public static string Folder => Path.Combine(Paths.ConfigDir, "profiles");

    /// <summary>The default binding for every input name.</summary>
    public static Dictionary<string, string> DefaultBindings() =>
        InputMap.Controls.ToDictionary(c => c.Name, c => c.Default);

    public static List<Profile> All()
    {
        // Built-ins always come first, then the player's files in name order, ignoring case.
        var list = new List<Profile>(BuiltIns);
        try
        {
            if (Directory.Exists(Folder))
            {
                foreach (string file in Directory.GetFiles(Folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var parsed = Parse(File.ReadAllText(file));
                        // The path is recorded so Delete can remove this exact file.
                        list.Add(parsed.Profile with { File = file });
                    }
                    catch { }
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Put a profile on disk under its name and return the file's path.</summary>
    public static string Save(Profile profile)
    {
        Directory.CreateDirectory(Folder);
        // Names that clean to the same text share one file, and saving overwrites it without
        // asking. "a/b" and "a_b" both become a_b.json.
        string path = Path.Combine(Folder, SafeFileName(profile.Name) + ".json");
        // No BOM.
        File.WriteAllText(path, ToJson(profile), new UTF8Encoding(false));
        return path;
    }

    /// <summary>Only profiles of your own — the defaults are part of the program, not of your files.</summary>
    public static void Delete(Profile profile)
    {
        // Built-ins carry an empty File, so they are skipped either way. A file already gone is
        // not an error.
        if (!profile.BuiltIn && File.Exists(profile.File)) File.Delete(profile.File);
    }

    private static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // Invalid characters become '_', then spaces and trailing dots are cut. " x. " becomes
        // "x". An empty result becomes "profile", and anything longer is cut to 60 characters.
        return clean.Length == 0 ? "profile" : clean[..Math.Min(clean.Length, 60)];
    }

    /// <summary>The launcher's own notion of where the bindings stand right now: the bindings read back out of the live file.</summary>
    public static Dictionary<string, string> Current(IniFile ini) => Core.Bindings.Current(ini);

    /// <summary>Write a profile into the package's files and remember it as the chosen one. Config edit; start the game for it to show.</summary>
    public static void Apply(LauncherSettings s, IniFile ini, Profile profile)
    {
        foreach (ControlDef c in InputMap.Controls)
        {
            // Inputs the profile does not name are reset to their default, so applying a profile
            // never leaves earlier keys in place.
            string spec = profile.Bindings.TryGetValue(c.Name, out string? have) ? have : c.Default;
            Core.Bindings.Set(ini, c, InputMap.Split(spec));
        }
        // A profile with no controller part leaves the controller mapping untouched.
        if (profile.Pad is not null) PadMap.Apply(ini, profile.Pad);
        // Only the name is remembered, so two profiles with the same name cannot be told apart
        // here.
        s.Set("controls_profile", profile.Name);
    }

    /// <summary>The file format: one binding per input name, plus the optional controller part.</summary>
    public static string ToJson(Profile profile)
    {
        var bindings = new JsonObject();
        foreach (ControlDef c in InputMap.Controls)
            bindings[c.Name] = profile.Bindings.TryGetValue(c.Name, out string? have) ? have : c.Default;

        var root = new JsonObject
        {
            ["format"] = Format,
            ["version"] = Version,
            ["name"] = profile.Name,
            ["author"] = profile.Author,
            ["description"] = profile.Description,
            ["bindings"] = bindings,
        };
        if (profile.Pad is not null)
        {
            var pad = new JsonObject();
            foreach (var (input, sdl) in profile.Pad) pad[input] = sdl;
            root["pad"] = pad;
        }
        // Output is indented and ends with a newline.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n";
    }

    /// <summary>
    /// Read a profile, checking every name and every key with the launcher's own tables rather than
    /// trusting the file. An unknown input is skipped and said so; an unknown key is skipped the
    /// same way. A binding is text or a list of texts; anything else is skipped. Each input keeps
    /// at most one key and one mouse input.
    /// </summary>
    public static Parsed Parse(string text)
    {
        // The limit counts UTF-8 bytes, not characters. 30,000 characters of three-byte text is
        // 90,000 bytes and is refused.
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
            throw new FormatException("The file is too large to be a control profile.");
        JsonObject root;
        try
        {
            // A leading byte-order mark is stripped only after whitespace is trimmed, since text
            // read from a file or a download may still carry it.
            string trimmed = text.Trim().TrimStart('\uFEFF');
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            root = JsonNode.Parse(trimmed, null, options) as JsonObject
                ?? throw new FormatException("This is not a control profile (expected a JSON object).");
        }
        catch (JsonException e) { throw new FormatException("This is not valid JSON: " + e.Message); }

        string? format = Str(root, "format");
        // A file with no "format" field is accepted. Only a different value is refused. "version"
        // is never checked.
        if (format is not null && format != Format)
            throw new FormatException("This is a \"" + format + "\" file, not a control profile.");
        if (root["bindings"] is not JsonObject bindingsIn)
            throw new FormatException("This file has no \"bindings\" section.");

        var notes = new List<string>();
        // Names in the file match without regard to case, but the result is stored under the
        // table's own spelling. "ATTACK" lands in "attack".
        var known = InputMap.Controls.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var bindings = new Dictionary<string, string>();
        foreach (var (name, node) in bindingsIn)
        {
            if (!known.TryGetValue(name, out ControlDef? c))
            {
                notes.Add("Skipped unknown input \"" + Clip(name, 30) + "\".");
                continue;
            }
            // Written as plain text, but a file cannot be trusted: each key is checked against
            // the keys the engine reads, on the launcher's own table.
            string? spec = node is JsonValue v && v.TryGetValue(out string? str) ? str
                         : node is JsonArray a ? string.Join(", ", a.Select(n => n?.ToString() ?? "")) : null;
            if (spec is null) { notes.Add("Skipped " + c.Label + ": its binding is not text."); continue; }
            var kept = new List<string>();
            foreach (string part in InputMap.Split(spec))
            {
                string? canon = InputMap.Canonical(part);
                if (canon is null) notes.Add(c.Label + ": skipped unknown key \"" + Clip(part, 30) + "\".");
                else if (!kept.Contains(canon, StringComparer.OrdinalIgnoreCase)) kept.Add(canon);
            }
            // One input, one device: keep the first key and the first mouse input, drop the
            // rest, and say so.
            string? key = kept.FirstOrDefault(n => !InputMap.IsMouse(n));
            string? mouse = kept.FirstOrDefault(InputMap.IsMouse);
            // The number of distinct recognised entries is compared with how many survive, at most
            // one key and one mouse input. Example: "Q, E, Mouse2" keeps Q and Mouse2, drops E,
            // and adds the note.
            if (kept.Count > (key is null ? 0 : 1) + (mouse is null ? 0 : 1))
                notes.Add(c.Label + ": kept one key and one mouse input.");
            // The key always comes before the mouse input, whatever order the file used. "Mouse2,
            // Q" is stored as "Q, Mouse2".
            kept = new[] { key, mouse }.Where(n => n is not null).Select(n => n!).ToList();
            bindings[c.Name] = InputMap.Join(kept);
        }

        // The profile is the whole keyboard layout: anything it leaves unsaid stands at the default.
        if (bindings.Count == 0) throw new FormatException("This profile binds nothing the launcher knows.");

        // The optional controller part: SDL button names. Anything outside the launcher's own
        // device lists is skipped; an unknown input is said so, exactly like a wrong key name.
        Dictionary<string, string>? pad = null;
        if (root["pad"] is JsonObject padIn)
        {
            pad = new Dictionary<string, string>();
            var padInputs = PadMap.Inputs.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Buttons with an empty SDL name are left out so they can never match.
            var buttons = PadMap.Buttons.Where(b => b.Sdl.Length > 0).Select(b => b.Sdl).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (input, node) in padIn)
            {
                if (!padInputs.Contains(input)) { notes.Add("Controller: skipped unknown input \"" + Clip(input, 30) + "\"."); continue; }
                // A value that is not text becomes an empty string, which stores an empty mapping
                // for that input. Unknown button names are dropped silently, with no note. At most
                // four distinct names are kept, in file order.
                string? spec = node is JsonValue v && v.TryGetValue(out string? str) ? str : "";
                var kept = spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(buttons.Contains).Select(n => n.ToLowerInvariant()).Distinct().Take(PadMap.MaxButtons).ToList();
                // Input names are stored in lower case whatever case the file used.
                pad[input.ToLowerInvariant()] = string.Join(", ", kept);
            }
        }

        // Clip may add an ellipsis, so a name can reach 61 characters. A name that is empty after
        // trimming becomes "Imported profile".
        string title = Clip(Str(root, "name") ?? "", 60).Trim();
        var profile = new Profile(
            title.Length > 0 ? title : "Imported profile",
            Clip(Str(root, "author") ?? "", 60).Trim(),
            Clip(Str(root, "description") ?? "", 400).Trim(),
            bindings,
            Pad: pad);
        return new Parsed(profile, notes);
    }

    private static string? Str(JsonObject root, string key) =>
        root[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static string Clip(string text, int n)
    {
        // Control characters are removed before measuring, so line breaks and tabs in a note or
        // name never count toward the limit.
        string clean = new string(text.Where(c => !char.IsControl(c)).ToArray());
        return clean.Length <= n ? clean : clean[..n] + "…";
    }

    /// <summary>
    /// A shareable page turned into something downloadable: a Pastebin page becomes its raw version,
    /// a GitHub file becomes its raw file. Anything else is taken as it is; a page that answers with
    /// a web page instead of text is refused when downloaded.
    /// </summary>
    public static Uri RawUrl(string link)
    {
        link = link.Trim();
        if (!link.Contains("://")) link = "https://" + link;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
            throw new FormatException("That is not a web link.");
        string host = uri.Host.ToLowerInvariant();
        // A trailing slash is removed so "/raw" and ".txt" are appended cleanly and the patterns
        // still match.
        string path = uri.AbsolutePath.TrimEnd('/');
        Match m;
        string? raw = null;
        if (host == "pastebin.com" && (m = Regex.Match(path, @"^/(?:raw/)?([A-Za-z0-9]+)$")).Success)
            raw = "https://pastebin.com/raw/" + m.Groups[1].Value;
        else if (host == "gist.github.com" && !path.Contains("/raw"))
            raw = "https://gist.github.com" + path + "/raw";
        else if (host == "github.com" && (m = Regex.Match(path, @"^/([^/]+)/([^/]+)/blob/(.+)$")).Success)
            raw = $"https://raw.githubusercontent.com/{m.Groups[1].Value}/{m.Groups[2].Value}/{m.Groups[3].Value}";
        else if ((host == "rentry.co" || host == "rentry.org") && !path.EndsWith("/raw"))
            raw = "https://" + host + path + "/raw";
        else if ((host == "hastebin.com" || host == "hastebin.skyra.pw" || host == "toptal.com")
                 && (m = Regex.Match(path, @"/(?:raw/)?([A-Za-z0-9]+)(?:\.\w+)?$")).Success)
            raw = host == "toptal.com"
                ? "https://www.toptal.com/developers/hastebin/raw/" + m.Groups[1].Value
                : "https://" + host + "/raw/" + m.Groups[1].Value;
        else if (host == "pastes.dev" && (m = Regex.Match(path, @"^/([A-Za-z0-9]+)$")).Success)
            raw = "https://api.pastes.dev/" + m.Groups[1].Value;
        else if (host == "dpaste.org" && !path.EndsWith("/raw"))
            raw = "https://dpaste.org" + path + "/raw";
        else if (host == "dpaste.com" && !path.EndsWith(".txt"))
            raw = "https://dpaste.com" + path + ".txt";
        // Hosts not listed, and listed hosts whose path does not match, are fetched exactly as
        // given.
        return raw is not null ? new Uri(raw) : uri;
    }

    public static async Task<Parsed> DownloadAsync(string link)
    {
        var url = RawUrl(link);
        // Each download uses its own client, which is disposed afterwards. Twelve seconds covers
        // the whole request: the client's timeout ends with the headers, so the body is read under
        // the same limit.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        using var limit = new CancellationTokenSource(http.Timeout);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BloodborneLauncher/1.0");
        // Only headers are awaited here, so the size checks can run before the body is read.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, limit.Token);
        if (!response.IsSuccessStatusCode)
            throw new FormatException($"The link answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        // A missing Content-Length is null, and a null compared with > is false. Such a response
        // is not refused here; the bounded read below catches it instead.
        if (response.Content.Headers.ContentLength > MaxBytes)
            throw new FormatException("That link is too large to be a control profile.");
        using var stream = await response.Content.ReadAsStreamAsync(limit.Token);
        var buffer = new byte[MaxBytes + 1];
        int read = 0;
        // Read up to MaxBytes + 1 bytes so an oversized body shows up even when no Content-Length
        // was sent. Read ends only when the buffer is full or the stream ends. A 70,000-byte body
        // stops at 65,537 bytes and is refused below.
        for (int n; read < buffer.Length && (n = await stream.ReadAsync(buffer.AsMemory(read), limit.Token)) > 0; read += n) { }
        if (read > MaxBytes) throw new FormatException("That link is too large to be a control profile.");
        string text = Encoding.UTF8.GetString(buffer, 0, read);
        // Paste sites answer a non-raw page with HTML. A leading '<' after whitespace is treated
        // as a web page, so a profile can never start with '<'.
        if (text.TrimStart().StartsWith('<'))
            throw new FormatException("That link shows a web page, not the raw profile. Use the paste's \"raw\" link.");
        return Parse(text);
    }

    public sealed record Profile(
        string Name,
        string Author,
        string Description,
        /// <summary>One entry per <see cref="InputMap.Controls"/> name; kept <c>,</c>-separated exactly as written.</summary>
        Dictionary<string, string> Bindings,
        bool BuiltIn = false,
        string File = "",
        /// <summary>
        /// The optional controller part, SDL button names per <see cref="PadMap.Inputs"/> input —
        /// at most four per input. Null when the profile says nothing about the controller, which
        /// is then left exactly as the player set it.
        /// </summary>
        Dictionary<string, string>? Pad = null);

    public sealed record Parsed(Profile Profile, List<string> Notes);

    /// <summary>
    /// The starting layouts. Each one starts from the full default set and writes the whole layout,
    /// so activating one puts a complete, known set of keys in place rather than whatever the last
    /// person's settings left there.
    /// </summary>
    public static readonly Profile[] BuiltIns =
    {
        // The engine's own layout.
        new("PC default", "Lantern Engine",
            "The engine's own layout: attack on left click, firearm and transform on the mouse too.",
            DefaultBindings(), BuiltIn: true),

        // Elden Ring's PC layout.
        new("EldenRingStyle", "Lantern Engine",
            "Elden Ring's PC layout (the package default): left click attacks, Shift + left click strong attack, right click left hand (firearm / parry), Q or middle click lock on, R Blood Vial, E interact, arrows switch.",
            new Dictionary<string, string>(DefaultBindings())
            {
                ["attack"] = "Mouse1",
                ["strong_modifier"] = "Left Shift",
                ["strong_attack"] = "Mouse4",
                ["firearm"] = "X, Mouse3",
                ["transform"] = "C, Mouse5",
                ["lock_on"] = "Q, Mouse2",
                ["roll"] = "Space",
                ["blood_vial"] = "R",
                ["use_item"] = "F",
                ["interact"] = "E",
                ["switch_item"] = "Down",
                ["switch_right"] = "Right",
                ["switch_left"] = "Left",
                ["dpad_up"] = "Up",
                ["walk"] = "Left Alt",
            }, BuiltIn: true),

        // Everything a mouse-first player wants in one hand: attacks and lock on on the mouse.
        new("Mouse focus", "Lantern Engine",
            "Both attacks and lock on on the mouse: left click attack, right click strong attack, middle click lock on; firearm F, quick item V.",
            new Dictionary<string, string>(DefaultBindings())
            {
                ["attack"] = "Mouse1",
                ["strong_attack"] = "Mouse3",
                ["lock_on"] = "Mouse2",
                ["firearm"] = "F",
                ["use_item"] = "V",
                ["transform"] = "C",
            }, BuiltIn: true),
    };
}
