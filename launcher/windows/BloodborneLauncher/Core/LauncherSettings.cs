using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>
/// Launcher-specific settings, stored in settings.json (Paths.ConfigFile).
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>The server website.</summary>
    public const string OnlineCommunity = "https://community.example";
    public const string Discord = "https://discord.example/invite";
    /// <summary>The shadNet server address.</summary>
    public const string ShadnetServer = "srv.shadps4.net:31313";
    /// <summary>Default value of every launcher key. Key names and value types match the Python
    /// launcher so settings.json stays readable by it.</summary>
    internal static Dictionary<string, JsonNode?> Defaults() => new()
    {
        ["ui_language"] = "en",
        ["game_dir"] = "",
        ["user_dir"] = "",
        ["dlc_dir"] = "",
        ["player_profile"] = "",
        ["player_profiles"] = "",
        ["mods_dir"] = "",
        ["mods_enabled"] = true,
        ["patches_dir"] = "",
        ["language"] = "1",
        ["fullscreen"] = false,
        ["display_device"] = "",
        ["present_mode"] = "Mailbox",
        ["fps_mode"] = "60",
        ["draw_pipe"] = "",
        ["readbacks"] = "",
        ["frame_stats"] = false,
        ["gpu_profile"] = false,
        ["vk_validation"] = false,
        ["extra_env"] = "",
        ["dlc_enabled"] = true,
        ["online_password"] = "",
        ["port_dir"] = "",
        ["launch_method"] = "windows",
        ["custom_command"] = "",
        ["custom_args"] = "",
        ["switch_to_output"] = true,
        ["check_updates"] = true,
        ["save_backups"] = true,
        ["discord_status"] = "off",
        ["discord_timer"] = true,
        ["safe_mode_next"] = false,
        ["memory_check_off"] = false,
        ["discord_hidden"] = false,
        ["hardware_offered"] = false,
        ["cheat_vials_amount"] = 20,
        ["cheat_bullets_amount"] = 20,
        ["update_channel"] = "",
        ["ui_layout"] = "modern",
        ["ui_theme"] = "default",
        ["ui_theme_colour"] = "#C41E3A",
        ["ui_background"] = "game",
        ["ui_background_image"] = "",
        ["ui_background_blur"] = "strong",
        ["ui_window_buttons"] = "mac",
        ["ui_window_buttons_side"] = "usual",
        ["fsr4_balanced"] = false,
        ["exp_vram_cleanup"] = true,
        ["exp_frame_pacing"] = false,
        ["exp_thread_priority"] = false,
        ["exp_sleep_spin"] = false,
        ["exp_async_pipelines"] = true,
        ["exp_fast_loading"] = false,
        ["exp_hot_pages"] = false,
        ["exp_sfx_workaround"] = false,
        ["exp_camera_easing"] = false,
        ["borderless_fullscreen"] = false,
        ["exp_occlusion"] = Updater.CurrentBeta > 0,
        ["exp_fast_draws"] = Updater.CurrentBeta > 0,
        ["exp_compile_skip"] = Updater.CurrentBeta > 0,
        ["exp_vram_budget"] = Updater.CurrentBeta > 0,
        ["exp_sharp_ui"] = Updater.CurrentBeta > 0,
        ["audio_priority"] = false,
        ["sound_output"] = "",
        ["load_profile"] = false,
        ["occlusion_default_on"] = true,
        ["vram_budget_default_on"] = true,
        ["section_stats"] = false,
        ["shader_capture"] = false,
        ["overlay_keys"] = "both",
        ["dlss_preset"] = "k",
        ["legacy_shaders"] = false,
        ["trophy_notifications"] = true,
        ["trophy_sound"] = true,
        ["trophy_volume"] = 70,
        ["trophy_position"] = "top-right",
    };

    /// <summary>
    /// Holds the defaults merged with the stored file. Load must run before any read, or every
    /// getter sees an empty object and returns "", false or 0.
    /// </summary>
    private JsonObject _data = new();

    public void Load()
    {
        // Rebuilt from scratch so that a second Load drops values set since the previous one.
        _data = new JsonObject();
        // Defaults go in first and stored values then override them key by key. Keys the file
        // lacks keep their default, and stored keys unknown here are kept and written back by
        // Save.
        foreach (var (key, value) in Defaults()) _data[key] = value;
        try
        {
            if (File.Exists(Paths.ConfigFile)
                && JsonNode.Parse(File.ReadAllText(Paths.ConfigFile)) is JsonObject stored)
            {
                // DeepClone is needed because a JsonNode can have only one parent, and each node
                // still belongs to stored.
                foreach (var (key, node) in stored) _data[key] = node?.DeepClone();
                // On a beta, settings saved before these flags existed get occlusion and the
                // VRAM budget switched on once.
                if (Updater.CurrentBeta > 0 && !stored.ContainsKey("occlusion_default_on"))
                    _data["exp_occlusion"] = true;
                // The marker is written at the end of every beta Load, so once a file has been
                // saved on a beta this switch-on does not repeat.
                if (Updater.CurrentBeta > 0 && !stored.ContainsKey("vram_budget_beta_on"))
                    _data["exp_vram_budget"] = true;
                // Migration: an online password stored in plain text is protected and saved again.
                var plain = Str("online_password");
                // Saving inside Load replaces the plain text on disk right away. IsProtected keeps
                // an already protected value from being wrapped twice.
                if (plain != null && plain.Length > 0 && !Secret.IsProtected(plain))
                {
                    OnlinePassword = plain;
                    Save();
                }
            }
        }
        catch { /* corrupt config file falls back to defaults */ }
        // Set outside the try so it exists even when the file was missing or corrupt. It reaches
        // disk only with the next Save.
        if (Updater.CurrentBeta > 0) _data["vram_budget_beta_on"] = true;
    }

    /// <summary>
    /// Rewrites the whole file with every key in _data, defaults included.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Paths.ConfigDir);
        File.WriteAllText(Paths.ConfigFile, _data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The online password, stored under Windows protection where available.</summary>
    public string? OnlinePassword
    {
        get => Secret.Unprotect(Str("online_password"));
        // When protection yields nothing the plain value is stored, so the getter receives both
        // protected and plain text.
        set => Set("online_password", Secret.Protect(value) is { Length: > 0 } protectedText ? protectedText : value);
    }

    /// <summary>The server token. Stored protected like the password.</summary>
    public string HuntersDreamToken
    {
        get => Secret.Unprotect(Str("hd_token"));
        // Setting a token clears the refused pair.
        set { Set("hd_token", value.Length > 0 ? Secret.Protect(value) is { Length: > 0 } s ? s : value : ""); Set("hd_refused", ""); }
    }

    /// <summary>The exact pair the user refused ("pin|key").</summary>
    public string HuntersDreamRefused => Str("hd_refused");

    /// <summary>
    /// Non-string values come back as their JSON text, e.g. 20 gives "20" and true gives "true". A
    /// missing key, an object or an array gives "".
    /// </summary>
    public string Str(string key) => _data[key] is JsonValue v
        ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"'))
        : "";

    /// <summary>
    /// Accepts true, any non-zero integer, or the strings "1", "true" and "True". Everything else,
    /// including a missing key, is false.
    /// </summary>
    public bool Bool(string key) => _data[key] is JsonValue v
        ? v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<int>(out var i) ? i != 0 : v.TryGetValue<string>(out var s) && s is "1" or "true" or "True"
        : false;

    /// <summary>
    /// Doubles are truncated toward zero, e.g. 70.9 gives 70. Unparsable strings and missing keys
    /// give 0.
    /// </summary>
    public int Int(string key) => _data[key] is JsonValue v
        ? v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (int)d : v.TryGetValue<string>(out var s) && int.TryParse(s, out var x) ? x : 0
        : 0;

    /// <summary>A flat map stored as a JSON object (engine/game overrides), keys kept as written.</summary>
    public Dictionary<string, string> Map(string key)
    {
        // Ordinal, so keys that differ only in case stay separate entries.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Values inside the object that are not strings are skipped without error.
        if (_data[key] is JsonObject obj)
            foreach (var (k, v) in obj)
                if (v is JsonValue jv && jv.TryGetValue<string>(out var s)) map[k] = s;
        return map;
    }

    /// <summary>Stores a map as a JSON object, sorted like Python's json.dumps(sort_keys=True).</summary>
    public void SetMap(string key, IReadOnlyDictionary<string, string> map)
    {
        var obj = new JsonObject();
        // Ordinal order compares code units, so "B" sorts before "a", the same as Python's default
        // string order.
        foreach (var (k, v) in map.OrderBy(static p => p.Key, StringComparer.Ordinal)) obj[k] = v;
        _data[key] = obj;
    }

    public void Set(string key, string value) => _data[key] = value;

    /// <summary>Drops a key from settings.json so it falls back to its default (used for legacy keys).</summary>
    public void Remove(string key) => _data.Remove(key);

    public IEnumerable<KeyValuePair<string, JsonNode?>> All => _data;

    /// <summary>Writes one key as-is (strings stay strings, numbers stay numbers).</summary>
    public void SetNode(string key, JsonNode value) => _data[key] = value.DeepClone();

    public void Set(string key, bool value) => _data[key] = value;

    public void Set(string key, int value) => _data[key] = value;
}
