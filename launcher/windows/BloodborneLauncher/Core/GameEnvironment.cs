using System.IO;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>
/// What the launcher hands the engine. Everything travels through the environment,
/// built afresh from the settings for every run.
/// </summary>
public static class GameEnvironment
{
    /// <summary>
    /// The configured game folder with Paths.Expand applied; empty when none is set, which FoundDlc
    /// treats as no game at all.
    /// </summary>
    public static string GameDir(LauncherSettings s) => Paths.Expand(s.Str("game_dir"));

    /// <summary>The top-level saves root: the folder set in the settings, or "user"
    /// under the data folder when none is set.</summary>
    public static string SavesRoot(LauncherSettings s)
    {
        string v = s.Str("user_dir");
        return v.Length > 0 ? Paths.Expand(v) : Path.Combine(Paths.DataDir, "user");
    }

    /// <summary>
    /// The saves folder of whichever player profile is current (Main's is the saves root itself).
    /// </summary>
    public static string UserDir(LauncherSettings s) =>
        PlayerProfiles.Folder(s, PlayerProfiles.Current(s));

    public static string DlcDir(LauncherSettings s)
    {
        // A folder chosen in the settings is used as it is; without one, the add-on is
        // looked for next to the game.
        string v = s.Str("dlc_dir");
        // Empty rather than null when nothing is set and nothing is found, so Build can test the
        // length alone.
        return v.Length > 0 ? Paths.Expand(v) : (FoundDlc(GameDir(s)) ?? "");
    }

    // Remembers the answer for the last game folder, so the walk below runs once per
    // folder rather than on every call. Held as one reference so that a reader never
    // sees a half-updated pair.
    private static Tuple<string, string?> _foundDlc = Tuple.Create("", (string?)null);

    public static string? FoundDlc(string game)
    {
        // Checked before the cache, so a folder that has since vanished yields null without
        // touching the remembered answer.
        if (game.Length == 0 || !Directory.Exists(game)) return null;

        var cached = _foundDlc;
        // A hit matches on the exact string, so the same folder spelled with a trailing slash or
        // other casing is searched again.
        if (cached.Item1 == game) return cached.Item2;

        string? result = null;
        try
        {
            // This is only a fallback. An add-on folder may sit next to the game under any
            // name at all, so it is recognised by its contents. The search is bounded.
            static IEnumerable<string> Children(string dir)
            {
                try { return Directory.EnumerateDirectories(dir); }
                catch (Exception) { return Array.Empty<string>(); }
            }

            // The trailing separator is trimmed first, because GetParent of "D:\Games\BB\" would
            // return the game folder itself.
            string? parent = Directory.GetParent(Path.GetFullPath(game).TrimEnd('\\', '/'))?.FullName;
            // The order of this list decides which add-on wins: children of the game first, then
            // each sibling followed by its own children.
            var dirs = Children(game).ToList();
            if (parent != null)
                foreach (string sibling in Children(parent).Take(200))
                {
                    dirs.Add(sibling);
                    // At most 200 siblings with 50 children each, so a crowded parent costs
                    // roughly 10,000 folders, plus the unbounded addcont titles.
                    dirs.AddRange(Children(sibling).Take(50));

                    // Under an "addcont" folder the add-ons sit one level further down.
                    if (string.Equals(Path.GetFileName(sibling), "addcont", StringComparison.OrdinalIgnoreCase))
                        foreach (string title in Children(sibling))
                            dirs.AddRange(Children(title));
                }

            // Only the first match is used; a second add-on elsewhere is never reported.
            var found = dirs.FirstOrDefault(IsAddon);
            if (found != null)
            {
                // An add-on directly beside the game is handed back as it is; one found
                // further down is handed back as the folder that holds it.
                string? folder = Path.GetDirectoryName(found);
                // Example: with the game in D:\Games\BB, a match at D:\Games\DLC1 comes back as
                // D:\Games\DLC1, while D:\Games\addcont\T\DLC1 comes back as D:\Games\addcont\T.
                result = parent != null && string.Equals(folder, parent, StringComparison.OrdinalIgnoreCase)
                    ? found
                    : folder;
            }
        }
        catch (Exception) { /* unreadable folders simply do not count */ }

        // Written only once the answer is complete.
        _foundDlc = Tuple.Create(game, result);
        return result;
    }

    /// <summary>Whether the folder holds an add-on: its sce_sys/param.sfo carries the
    /// CATEGORY value "ac".</summary>
    private static bool IsAddon(string dir)
    {
        try
        {
            string file = Path.Combine(dir, "sce_sys", "param.sfo");
            if (!File.Exists(file)) return false;

            var info = new FileInfo(file);
            // Larger files are rejected before reading, which keeps ReadAllBytes to 64 KiB at
            // most.
            if (info.Length > 65536) return false;

            byte[] sfo = File.ReadAllBytes(file);
            // Reads little-endian on the usual hosts; an offset past the end throws and falls to
            // the catch, which counts as not an add-on.
            int U32(int at) => BitConverter.ToInt32(sfo, at);

            if (sfo.Length < 20 || sfo[0] != 0x00 || sfo[1] != 0x50 || sfo[2] != 0x53 || sfo[3] != 0x46)
                return false;

            // Header words at 8, 12 and 16 give the key table offset, data offset and entry count;
            // entries are 16 bytes each, starting at offset 20.
            int table = U32(8), data = U32(12), count = U32(16);
            // Stops at whichever comes first, the stated count or the end of the file, so a count
            // larger than the file cannot run past it.
            for (int i = 0; i < count && 20 + 16 * (i + 1) <= sfo.Length; i++)
            {
                int e = 20 + 16 * i;
                // The key offset is a 16-bit little-endian value relative to the key table.
                int key = table + (sfo[e] | (sfo[e + 1] << 8));
                int val = data + U32(e + 12);

                // The trailing NUL is part of the comparison, so a longer key starting with
                // CATEGORY does not match.
                if (key + 9 <= sfo.Length && val + 2 <= sfo.Length &&
                    Encoding.ASCII.GetString(sfo, key, 9) == "CATEGORY\0")
                    return sfo[val] == 0x61 && sfo[val + 1] == 0x63;
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>Mods live inside the launcher's own data folder unless another one is
    /// set.</summary>
    public static string ModsDir(LauncherSettings s)
    {
        string v = s.Str("mods_dir");
        return v.Length > 0 ? Paths.Expand(v) : Path.Combine(Paths.DataDir, "mods");
    }

    /// <summary>Patches are kept apart from mods, in a folder of their own.</summary>
    public static string PatchesDir(LauncherSettings s)
    {
        string v = s.Str("patches_dir");
        return v.Length > 0 ? Paths.Expand(v) : Path.Combine(Paths.DataDir, "patches");
    }

    public static string Fps(LauncherSettings s)
    {
        string v = s.Str("fps_mode");
        // Anything outside the listed values, including an empty setting, falls back to 60.
        return v is "30" or "90" or "120" or "144" or "uncap" ? v : "60";
    }

    /// <summary>Region patch for online play; passed on only when set.</summary>
    public static string? RegionPatchOnline { get; set; }

    /// <summary>Resolution patch chosen in the settings; passed on only when set.</summary>
    public static string? ResolutionPatchChoice { get; set; }

    /// <summary>
    /// A new dictionary on every call; later writes overwrite earlier ones, so the order of the
    /// steps below sets precedence.
    /// </summary>
    public static Dictionary<string, string> Build(LauncherSettings s)
    {
        string fps = Fps(s);
        var env = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["BB_PREBUILT"] = "1",
            ["BB_DATA_DIR"] = Paths.DataDir,
            ["BB_CONFIG"] = Paths.IniPath,
            ["BB_GAME_DIR"] = GameDir(s),
            ["BB_USER_DIR"] = UserDir(s),
            ["BB_MODS_DIR"] = ModsDir(s),
            ["BB_MODS_CONFIG"] = Path.Combine(Paths.DataDir, "mods.json"),
            ["BB_MODS_ENABLED"] = s.Bool("mods_enabled") ? "1" : "0",
            ["BB_PATCHES_DIR"] = PatchesDir(s),
            ["BB_PATCHES_CONFIG"] = Path.Combine(Paths.DataDir, "patches.json"),
            ["BB_LANGUAGE"] = s.Str("language"),
            ["BB_FPS"] = fps,
            ["BB_FPS_LIMIT"] = fps == "uncap" ? "0" : fps,
            ["BB_VBLANK_HZ"] = fps switch { "90" => "90", "30" or "60" => "60", _ => "0" },

            // Python never sees a pipe, so without this the log stays empty until exit.
            ["PYTHONUNBUFFERED"] = "1",
        };

        env["BB_DLC"] = s.Bool("dlc_enabled") ? "1" : "0";
        if (s.Bool("dlc_enabled"))
        {
            string dlc = DlcDir(s);
            // No BB_DLC_DIR is set when nothing is found, but BB_DLC stays "1".
            if (dlc.Length > 0) env["BB_DLC_DIR"] = dlc;
        }

        if (RegionPatchOnline != null) env["BB_REGION_PATCH_ONLINE"] = RegionPatchOnline;
        if (ResolutionPatchChoice != null) env["BB_RESOLUTION_PATCH"] = ResolutionPatchChoice;

        if (s.Str("present_mode").Length > 0) env["BB_PRESENT_MODE"] = s.Str("present_mode");
        if (s.Str("draw_pipe") is "0" or "1") env["BB_DRAW_PIPE"] = s.Str("draw_pipe");
        if (s.Str("readbacks") is "0" or "2") env["BB_READBACKS"] = s.Str("readbacks");
        if (s.Bool("frame_stats")) env["BB_FRAME_STATS"] = "1";
        if (s.Bool("fsr_profile")) env["BB_FSR4_PROFILE"] = "1";
        if (s.Bool("audio_stats")) env["BB_AUDIO_STATS"] = "1";
        if (s.Bool("load_profile")) env["BB_SAMPLE_THREADS"] = "load";
        if (s.Bool("fsr4_balanced")) env["BB_FSR4_BALANCED"] = "1";

        env["BB_PRECISE_PACING"] = s.Bool("exp_frame_pacing") ? "1" : "0";

        env["BB_IMAGE_WRITEBACK_GC"] = s.Bool("exp_vram_cleanup") ? "1" : "0";
        // Set before the safe-mode and extra-variable blocks, so those can still override the SDL
        // hints.
        foreach (var (key, value) in SdlHints()) env[key] = value;

        if (!s.Bool("exp_vram_budget"))
        {
            env["BB_GC_PRESSURE_PERCENT"] = "0";
            env["BB_GC_PRESSURE_SECONDS"] = "0";
        }

        if (!s.Bool("exp_thread_priority")) env["BB_GPU_THREAD_PRIORITY"] = "0";
        if (!s.Bool("exp_sleep_spin")) env["BB_SLEEP_SPIN_US"] = "600";

        if (!s.Bool("exp_async_pipelines")) env["BB_ASYNC_PIPELINES"] = "0";
        if (!s.Bool("exp_occlusion"))       env["BB_OCCLUSION"] = "0";
        if (s.Bool("exp_sharp_ui"))         env["BB_SHARP_UI"] = "1";
        if (!s.Bool("exp_fast_draws"))
        {
            env["BB_SUBMIT_END_TASKS"] = "0";
            env["BB_MEMO_REVALIDATE"] = "0";
            env["BB_SAMPLER_MEMO"] = "0";
            env["BB_DRAIN_SLEEP"] = "0";
            env["BB_FAULT_SKIP_TEXTURES"] = "0";
        }

        // Time-critical priority is only requested while the feature is switched on,
        // and never in safe mode, where everything optional is off.
        if (!s.Bool("audio_priority") || s.Bool("safe_mode_next"))
            env["BB_AUDIO_THREAD_PRIORITY"] = "0";

        // DirectSound on request, with a larger device buffer for "directsound_large".
        // Safe mode leaves the audio driver alone.
        string output = s.Bool("safe_mode_next") ? "" : s.Str("sound_output");
        if (output.StartsWith("directsound")) env["SDL_AUDIO_DRIVER"] = "directsound";
        if (output == "directsound_large") env["SDL_AUDIO_DEVICE_SAMPLE_FRAMES"] = "2048";

        if (s.Bool("exp_fast_loading")) env["BB_FAST_LOADING"] = "1";
        if (s.Bool("exp_hot_pages"))    env["BB_HOT_PAGES"] = "2";

        if (s.Bool("exp_sfx_workaround")) env["BB_SFX_WORKAROUND"] = "1";

        if (s.Bool("legacy_shaders")) env["BB_NATIVE_SHADERS"] = "0";

        if (s.Bool("exp_camera_easing")) env["BB_CAMERA_FIX"] = "1";

        if (s.Bool("borderless_fullscreen")) env["BB_EXCLUSIVE_FULLSCREEN"] = "0";
        if (!s.Bool("exp_compile_skip"))
        {
            env["BB_SKIP_UNCOMPILED"] = "0";
            env["BB_LATE_PIPELINE_BIND"] = "0";
            env["BB_PIPELINE_TAKE"] = "0";
        }
        if (s.Bool("section_stats")) env["BB_SECTIONS"] = "1";
        if (s.Str("overlay_keys") is "insert" or "off") env["BB_OVERLAY_KEYS"] = s.Str("overlay_keys");

        // "k" and unset leave the engine's own preset in place.
        string preset = s.Str("dlss_preset");
        if (preset.Length > 0 && preset != "k") env["BB_DLSS_PRESET"] = preset;

        if (s.Bool("shader_capture"))
        {
            env["BB_SHADER_CAPTURE"] = "1";
            env["BB_SHADER_CAPTURE_DIR"] = Path.Combine(Path.GetDirectoryName(GameRunner.SessionLog)!, "shaders");
        }

        // Runs after every individual switch above, so its values win over them; later loops can
        // still override.
        if (s.Bool("safe_mode_next"))
        {
            // Safe mode puts every optional feature off, whatever the settings say.
            env.Remove("BB_FAST_LOADING");
            env.Remove("BB_HOT_PAGES");
            env.Remove("BB_CAMERA_FIX");
            env.Remove("BB_SHARP_UI");
            env.Remove("BB_SFX_WORKAROUND");
            env["BB_PRECISE_PACING"] = "0";
            env["BB_IMAGE_WRITEBACK_GC"] = "0";
            env["BB_GC_PRESSURE_PERCENT"] = "0";
            env["BB_GC_PRESSURE_SECONDS"] = "0";
            env["BB_GPU_THREAD_PRIORITY"] = "0";
            env["BB_NATIVE_SHADERS"] = "0";
            env["BB_SLEEP_SPIN_US"] = "600";

            env["BB_ASYNC_PIPELINES"] = "0";
            env["BB_OCCLUSION"] = "0";
            env["BB_SUBMIT_END_TASKS"] = "0";
            env["BB_MEMO_REVALIDATE"] = "0";
            env["BB_SAMPLER_MEMO"] = "0";
            env["BB_DRAIN_SLEEP"] = "0";
            env["BB_FAULT_SKIP_TEXTURES"] = "0";
            env["BB_SKIP_UNCOMPILED"] = "0";
            env["BB_LATE_PIPELINE_BIND"] = "0";
            env["BB_PIPELINE_TAKE"] = "0";

            // Overrides the value set from mods_enabled at the top.
            env["BB_MODS_ENABLED"] = "0";
        }

        string? token = s.HuntersDreamToken;
        if (token is { Length: > 0 })
        {
            string name = s.Str("hd_name");
            // The token is passed only together with a non-empty name; either one alone sends
            // neither.
            if (name.Length > 0)
            {
                env["BB_THD_TOKEN"] = token;
                env["BB_THD_ONLINE_ID"] = name;
            }
        }

        env["BB_CLIENT_VERSION"] = "shadPS4 Elnezo/v0.20.0";

        // Engine switches that differ from their defaults, only outside safe mode,
        // which exists precisely to put the switches back.
        if (!s.Bool("safe_mode_next"))
        {
            foreach (var (key, value) in EngineSwitches.Changed(s)) env[key] = value;
            // The chosen cheats, with their amounts; safe mode leaves them out like the switches.
            foreach (var (key, variable) in CheatVariables)
                if (s.Bool(key)) env[variable] = s.Int(key + "_amount").ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Applied after safe mode, so user-typed variables override even the safe-mode values.
        foreach (var (key, value) in ExtraVariables(s)) env[key] = value;

        // Last step, so the monitor choice can overwrite anything set above.
        WindowsMonitors.ApplyEnvironment(s.Str("display_device"), WindowsMonitors.All(), env);

        return env;
    }

    /// <summary>
    /// Each cheat's launcher setting and the variable that hands its amount to the engine. The
    /// engine is an outside program: these names are what its cheat hooks read, so a bb-probe.exe
    /// that has the hooks holds them (CheatsPage.Supported looks for them).
    /// </summary>
    public static readonly (string Key, string Variable)[] CheatVariables =
        [("cheat_vials", "BB_CHEAT_VIALS"), ("cheat_bullets", "BB_CHEAT_BULLETS")];

    /// <summary>
    /// Extra variables from the advanced tab, for testing build switches without a
    /// rebuild. One name=value per entry, split on spaces; an entry without a name is
    /// ignored.
    /// </summary>
    public static IEnumerable<(string Name, string Value)> ExtraVariables(LauncherSettings s)
    {
        foreach (string p in s.Str("extra_env").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = p.IndexOf('=');
            // eq > 0 drops entries that start with "=" or contain none; the value may be empty,
            // and a value containing spaces cannot be expressed.
            if (eq > 0) yield return (p[..eq], p[(eq + 1)..]);
        }
    }

    /// <summary>SDL hints for the controller. A controller database is only pointed at
    /// when the player has placed one in the engine folder.</summary>
    public static IEnumerable<(string key, string value)> SdlHints()
    {
        yield return ("SDL_JOYSTICK_HIDAPI_PS3", "1");
        yield return ("SDL_JOYSTICK_HIDAPI_PS3_SIXAXIS_DRIVER", "1");

        string db = Path.Combine(Paths.EngineDir, "gamecontrollerdb.txt");
        if (File.Exists(db)) yield return ("SDL_GAMECONTROLLERCONFIG_FILE", db);
    }
}
