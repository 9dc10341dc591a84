/*
 * Holds the fixed option lists the launcher offers, each a Choice pairing display text with a
 * stored value and sometimes a hint, plus the Effects toggles. IndexOf maps a saved value back to
 * a position in a list. It falls back to position 0, so the first entry of every list is what an
 * unknown or unparsable saved value shows as. OutputSize turns an output-resolution value into a
 * pixel size, and ValidCustomSize bounds a width and height typed by the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BloodborneLauncher.Core;

/// <summary>
/// The options the launcher offers.
/// </summary>
public static class Choices
{
    /// <summary>
    /// "fsr4" comes first, so any saved upscaler value that IndexOf cannot match shows as FSR 4.
    /// </summary>
    public static readonly Choice[] Upscalers =
    {
        new("FSR 4", "fsr4"),
        new("FSR 4.1.1", "fsr411"),
        new("FSR 3", "fsr3"),
        new("DLSS (NVIDIA RTX)", "dlss"),
        new("TAA (native anti-aliasing)", "taa"),
        new("Off", "off"),
    };

    /// <summary>
    /// The values are numeric strings, so IndexOf's numeric pass lets a saved "1.0" select Quality.
    /// The scale factors in the labels are text only; nothing here computes with them.
    /// </summary>
    public static readonly Choice[] Presets =
    {
        new("Native AA (no upscaling; DLAA with DLSS)", "0"),
        new("Quality (x1.5)", "1"),
        new("Balanced (x1.7)", "2"),
        new("Performance (x2)", "3"),
        new("Ultra Performance (x3)", "4"),
    };

    /// <summary>
    /// Every fixed entry's value is "WxH" text that OutputSize splits and parses. "custom" does not
    /// split into two parts, so OutputSize returns (1920, 1080) for it.
    /// </summary>
    public static readonly Choice[] OutputResolutions =
    {
        new("1280 × 720 (Steam Deck)", "1280x720"),
        new("1600 × 900", "1600x900"),
        new("1920 × 1080", "1920x1080"),
        new("2560 × 1440", "2560x1440"),
        new("3840 × 2160", "3840x2160"),
        new("2560 × 1080 (21:9)", "2560x1080"),
        new("3440 × 1440 (21:9)", "3440x1440"),
        new("3840 × 1600 (24:10)", "3840x1600"),
        new("5120 × 2160 (21:9)", "5120x2160"),
        new("3840 × 1080 (32:9)", "3840x1080"),
        new("5120 × 1440 (32:9)", "5120x1440"),
        new("7680 × 2160 (32:9)", "7680x2160"),
        new("1280 × 1024 (5:4)", "1280x1024"),
        new("1680 × 1050 (16:10)", "1680x1050"),
        new("1920 × 1200 (16:10)", "1920x1200"),
        new("2560 × 1600 (16:10)", "2560x1600"),
        new("Display (auto)", "auto", "Your display's own resolution, whatever its shape: the picture fills the screen"),
        new("Custom", Custom, "Any width and height: set them below"),
    };

    /// <summary>The custom resolution option's value in <see cref="OutputResolutions"/>.</summary>
    public const string Custom = "custom";

    /// <summary>Accepted custom resolution size.</summary>
    public static bool ValidCustomSize(int w, int h) =>
        w >= 640 && h >= 360 && w <= 16384 && h <= 8640;

    /// <summary>The (width, height) the upscaler should output to for an output-resolution choice value.</summary>
    public static (int W, int H) OutputSize(string value)
    {
        // "auto" runs a fresh Hardware.Detect on each call; nothing here caches the result.
        if (value == "auto")
        {
            Hardware hw = Hardware.Detect();
            // A detected screen below the 640 × 360 minimum that ValidCustomSize also uses falls
            // back to 1920 × 1080.
            if (hw.ScreenWidth < 640 || hw.ScreenHeight < 360) return (1920, 1080);
            // Clearing the lowest bit rounds an odd size down to even: 1366 × 767 becomes 1366 ×
            // 766.
            return (hw.ScreenWidth & ~1, hw.ScreenHeight & ~1);   // even dimensions
        }
        // "2560x1440" splits into two parts that parse to (2560, 1440). "custom", "" or
        // "1920x1080x2" give the wrong part count, and "abcx1080" fails to parse; each of these
        // returns (1920, 1080).
        var parts = value.Split('x');
        return parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h)
            ? (w, h)
            : (1920, 1080);
    }

    /// <summary>
    /// The index of a value in a choice list. Numbers also match an entry with the same numeric value;
    /// anything not found gives the first entry.
    /// </summary>
    public static int IndexOf(IReadOnlyList<Choice> choices, string value)
    {
        // The exact pass is an ordinal, case-sensitive comparison, so a saved "fifo" does not
        // match "Fifo" in PresentModes. It then falls through to index 0 (Mailbox).
        for (int i = 0; i < choices.Count; i++)
            if (choices[i].Value == value) return i;

        // The invariant culture fixes '.' as the decimal separator whatever the system locale. A
        // saved "0.50" therefore finds "0.5" in HdrBoost, and "1.0" finds "1" in HdrUiBrightness.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double wanted))
        {
            for (int i = 0; i < choices.Count; i++)
            {
                // Non-numeric entries such as "uncap" or "" fail to parse and are skipped. The
                // 1e-6 tolerance absorbs the rounding that parsing introduces.
                if (double.TryParse(choices[i].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    && Math.Abs(v - wanted) < 1e-6)
                    return i;
            }
        }
        // Reached when neither pass matches, and also for an empty list.
        return 0;
    }

    /// <summary>
    /// The first argument is the settings key. Only SSAO and dynamic shadows pass On: true. The
    /// SSR, free-camera and debug-menu entries pass false explicitly so they can add a hint as the
    /// fourth argument.
    /// </summary>
    public static readonly Effect[] Effects =
    {
        new("effect_chromatic_aberration", "Chromatic aberration"),
        new("effect_dof", "Depth of field"),
        new("effect_motion_blur", "Motion blur"),
        new("effect_ssao", "Ambient occlusion (SSAO)", On: true),
        new("effect_game_aa", "Game's own anti-aliasing"),
        new("effect_dynamic_shadows", "Shadows from dynamic lights", On: true),
        new("effect_ssr", "Screen-space reflections", false, "Not in the original game"),
        new("skip_intro", "Skip intro videos"),
        new("debug_camera", "Free camera", false, "Toggle with Cross + L3 / Space + Z"),
        new("debug_menu", "Debug menu", false, "Left touchpad / Tab. Needs the adhoc folder from Nexus mod #253 (adhoc/font) in the game's dvdroot_ps4 or as a mod; without it the patch is not applied"),
    };

    /// <summary>
    /// "original" is first, so unknown values show the game's own camera.
    /// </summary>
    public static readonly Choice[] CameraTuning =
    {
        new("Original (the game's camera)", "original", "As the game has it, at any frame rate"),
        new("FPS++ retune", "fps++", "Tamsin's 60 FPS++ camera: further back and slower to follow"),
    };

    /// <summary>
    /// The values are signed numbers, including "-2". A saved "-2.0" still matches through
    /// IndexOf's numeric pass.
    /// </summary>
    public static readonly Choice[] ModelLod =
    {
        new("As in the game", "0"),
        new("Highest (-2)", "-2"),
        new("Lower (1)", "1"),
        new("Lowest (2)", "2"),
    };

    /// <summary>
    /// The values are all numeric except "uncap", which can only match exactly. 60 FPS is first and
    /// is the fallback; 30 FPS is listed last, not in numeric order.
    /// </summary>
    public static readonly Choice[] FpsModes =
    {
        new("60 FPS", "60"),
        new("90 FPS", "90", "Includes the sprint fix for high frame rates"),
        new("120 FPS", "120", "The 90 FPS patch made for 120"),
        new("144 FPS", "144", "The 90 FPS patch made for 144"),
        new("Uncapped", "uncap", "The community uncapped patch, no limit. It can freeze at the end of a boss intro (Vicar Amelia's); 120 and 144 use another patch"),
        new("30 FPS (as on PS4)", "30"),
    };

    /// <summary>
    /// "k" is first, so an unrecognised saved model shows as the Transformer.
    /// </summary>
    public static readonly Choice[] DlssModels =
    {
        new("Transformer (preset K)", "k", "The newer model: steadier thin and moving objects (a weapon on the back, railings)"),
        new("CNN (preset E)", "e", "The older model: a little faster on RTX 20 and 30 cards, softer and more ghosting in motion"),
        new("The DLL's default", "default", "Whatever the included DLSS version picks for each quality mode"),
    };

    /// <summary>
    /// "both" is first and is the fallback, so an unknown value leaves both the Insert key and L3 +
    /// R3 selected.
    /// </summary>
    public static readonly Choice[] OverlayKeys =
    {
        new("Insert or L3 + R3", "both", "The keyboard's Insert key, or both sticks pressed on a controller"),
        new("Insert only", "insert", "Pressing both sticks in a fight no longer opens it"),
        new("Off", "off", "The menu never opens; settings stay in the launcher and the game's PC menus"),
    };

    /// <summary>
    /// The values are locale codes, and exact matching is case-sensitive: "pt_br" would not find
    /// "pt_BR" and would show English.
    /// </summary>
    public static readonly Choice[] MenuLanguages =
    {
        new("English", "en"),
        new("Español", "es"),
        new("Português (Brasil)", "pt_BR"),
        new("Français", "fr"),
        new("Deutsch", "de"),
        new("Italiano", "it"),
        new("Polski", "pl"),
        new("Türkçe", "tr"),
        new("Русский", "ru"),
    };

    /// <summary>
    /// The values use the casing the labels show, so a saved value must match that case exactly to
    /// be found.
    /// </summary>
    public static readonly Choice[] PresentModes =
    {
        new("Mailbox", "Mailbox", "Low latency without tearing"),
        new("FIFO (VSync)", "Fifo", "Classic vertical sync"),
        new("FIFO Relaxed", "FifoRelaxed", "VSync that tears instead of stuttering when a frame is late"),
        new("Immediate", "Immediate", "Lowest latency; may tear"),
    };

    /// <summary>
    /// Auto stores an empty string, which an empty saved value matches exactly at index 0. "1" and
    /// "0" also match numerically, for example "1.0".
    /// </summary>
    public static readonly Choice[] DrawPipe =
    {
        new("Auto", "", "On with 8 or more CPU threads"),
        new("On", "1"),
        new("Off", "0", "More stable, but slower"),
    };

    /// <summary>
    /// List order is display order, not code order. IndexOf returns a list position, so the saved
    /// code "0" gives index 2 (Japanese).
    /// </summary>
    public static readonly Choice[] GameLanguages =
    {
        new("English", "1"),
        new("Russian", "8"),
        new("Japanese", "0"),
        new("French", "2"),
        new("Spanish", "3"),
        new("German", "4"),
        new("Italian", "5"),
    };

    /// <summary>
    /// The labelled default, 200 nits, sits at index 2. A value IndexOf cannot match shows as 100
    /// nits, the first entry.
    /// </summary>
    public static readonly Choice[] HdrPaperWhite =
    {
        new("100 nits", "100"),
        new("150 nits", "150"),
        new("200 nits (default)", "200"),
        new("250 nits", "250"),
        new("300 nits", "300"),
        new("400 nits", "400"),
    };

    /// <summary>
    /// As with paper white, an unmatched value shows as 400 nits, not the labelled 1000-nit default
    /// at index 3.
    /// </summary>
    public static readonly Choice[] HdrPeak =
    {
        new("400 nits", "400"),
        new("600 nits", "600"),
        new("800 nits", "800"),
        new("1000 nits (default)", "1000"),
        new("1500 nits", "1500"),
        new("2000 nits", "2000"),
        new("4000 nits", "4000"),
    };

    /// <summary>
    /// "auto" is first, so it is both the labelled default and the fallback.
    /// </summary>
    public static readonly Choice[] ButtonPrompts =
    {
        new("Automatic (default)", "auto"),
        new("Keyboard", "keyboard"),
        new("Controller", "controller"),
    };

    // How it appears in Discord: our line, your own line, or hidden.
    public static readonly Choice[] DiscordStatus =
    {
        new("Off", "off"),
        new("Lantern Engine", "lantern"),
        new("Custom", "custom"),
    };

    public static readonly Choice[] PadIcons =
    {
        new("Automatic (default)", "auto"),
        new("PlayStation", "playstation"),
        new("Xbox", "xbox"),
    };

    public static readonly Choice[] HdrMode =
    {
        new("Native (default)", "native"),
        new("Expanded", "expand"),
    };

    // HDR boost strength: Off / Low / Medium / High.
    public static readonly Choice[] HdrBoost =
    {
        new("Off", "0"),
        new("Low (default)", "0.25"),
        new("Medium", "0.5"),
        new("High", "1"),
    };

    /// <summary>
    /// The labelled default "1" is at index 1. An unmatched value shows as Dimmer (0.75).
    /// </summary>
    public static readonly Choice[] HdrUiBrightness =
    {
        new("Dimmer", "0.75"),
        new("Paper white (default)", "1"),
        new("Brighter", "1.25"),
        new("Much brighter", "1.5"),
    };

    /// <summary>
    /// An unmatched value shows as Exact (sRGB), the first entry, not the labelled Vivid default.
    /// </summary>
    public static readonly Choice[] HdrUiColor =
    {
        new("Exact (sRGB)", "0"),
        new("In between", "0.5"),
        new("Vivid (default)", "1"),
    };

    // Where the online panel points the game.
    public static readonly Choice[] OnlineServers =
    {
        new("The Hunter's Dream", "huntersdream"),
    };

    /// <summary>
    /// "0" stands for the game's own 180-second timeout, not zero seconds.
    /// </summary>
    public static readonly Choice[] SignTimeout =
    {
        new("30 seconds (default)", "30"),
        new("60 seconds", "60"),
        new("The game's own (180 seconds)", "0"),
    };

    // Auto decides by the GPU; the dropdown overrides.
    public static readonly Choice[] LiveResolution =
    {
        new("Auto (by GPU)", "auto"),
        new("Off (faster)", "0"),
        new("On", "1"),
    };

    /// <summary>
    /// Relaxed stores an empty string. A saved "1" parses but equals neither 0 nor 2, so it also
    /// shows as Relaxed.
    /// </summary>
    public static readonly Choice[] Readbacks =
    {
        new("Relaxed", "", "Default"),
        new("Off", "0"),
        new("Precise", "2"),
    };

    /// <summary>
    /// WASAPI stores an empty string and is the first entry. Any unknown value, such as mismatched
    /// casing, therefore shows as WASAPI.
    /// </summary>
    public static readonly Choice[] SoundOutput =
    {
        new("WASAPI", "", "Default"),
        new("DirectSound", "directsound"),
        new("DirectSound, larger buffer", "directsound_large"),
    };

    // The launching strategies.
    public static readonly Choice[] LaunchMethods =
    {
        new("Lantern Engine", "windows", "Prepares mods and patches, then starts the engine (out\\bb-probe.exe)"),
        new("Custom command", "custom", "Runs a program of your choice with the settings as environment variables"),
    };
}
