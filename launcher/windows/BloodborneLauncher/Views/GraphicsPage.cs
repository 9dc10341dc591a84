/*
 * Builds the graphics settings page from rows that read and write keys in the ini store, grouped
 * under headings with some nested in sub-panels. The constructor adds each row through the base
 * page's helpers, and several rows are captured right after they are made by taking the last child
 * of Body, so the order of those calls matters. UpdateUpscaler is the one refresh path. It reads
 * the stored upscaler, checks its files on disk, writes text into two hint blocks and enables or
 * disables the preset and sharpening rows. It runs when the page is shown, when the upscaler or
 * preset combo changes, and when PortChanged fires.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

// The Graphics page: upscaling, the picture and camera controls, experimental features and game effects
public sealed class GraphicsPage : LauncherPage
{
    /// <summary>
    /// The two hint blocks that UpdateUpscaler rewrites: _upscalerHint belongs to the upscaler
    /// combo's row, and _dlssHint to the separate DLSS card.
    /// </summary>
    private readonly TextBlock _upscalerHint, _dlssHint;
    /// <summary>
    /// Rows whose IsEnabled follows the chosen upscaler.
    /// </summary>
    private readonly SettingRow _presetCard, _sharpenCard, _sharpnessCard;

    public GraphicsPage()
        : base("Graphics", "Stored in bbport.ini; the upscaler can also be changed in game (Insert or L3 + R3).")
    {
        // The card text is the detected hardware summary, worked out once when the page is built;
        // the button hands off to the main window's recommendation flow with firstRun false.
        Add(Card(SymbolRegular.Target24, "Best settings for this PC", Hardware.Detect().Summary,
            SmallButton("Recommend…", SymbolRegular.DesktopPulse24,
                (_, _) => MainWindow.Instance.OfferBestSettings(firstRun: false), ControlAppearance.Secondary), out _, false));

        Group("Upscaler");
        // Migrate off fsr411 if its files aren't there
        bool fsr411Available = Fsr4VkFound() || Directory.Exists(Fsr411Dir());
        // Runs before the combo is built, so the stored value never names a choice the filtered
        // list below leaves out: a stored "fsr411" without its files becomes "fsr4".
        if (!fsr411Available && Ini.Get("upscaler", "") == "fsr411") Ini.Set("upscaler", "fsr4");
        IniCombo(SymbolRegular.DesktopPulse24, "Upscaler", null,
            fsr411Available ? Choices.Upscalers
                   : Choices.Upscalers.Where(c => c.Value != "fsr411").ToArray(), "upscaler",
            onChange: UpdateUpscaler);
        // Takes the row the combo just appended; the cast expects that row to keep its hint block
        // in Tag. Each Children[^1] capture here must come straight after its own helper call, or
        // it picks up the wrong row.
        _upscalerHint = (TextBlock)((SettingRow)Body.Children[^1]).Tag;
        IniCombo(SymbolRegular.Diversity24, "Quality preset",
            "How far below the output resolution the game renders", Choices.Presets, "preset", onChange: UpdateUpscaler);
        _presetCard  = (SettingRow)Body.Children[^1];
        IniToggle(SymbolRegular.TargetArrow24, "Sharpening (RCAS)",
            "Works with every option above, TAA included: turn it up if the picture looks soft", "sharpen");
        _sharpenCard = (SettingRow)Body.Children[^1];
        SliderRow(SymbolRegular.NumberSymbol24, "Sharpening strength",
            "Up to 1: the upscaler's own sharpening. Above 1: an extra pass", 0, 2, 0.05,
            () => ParseDouble(Ini.Get("sharpness", ""), 0.5), v => Ini.Set("sharpness", Fmt(v)), "0.00");
        _sharpnessCard = (SettingRow)Body.Children[^1];
        SettingCombo(SymbolRegular.BrainCircuit24, "DLSS model",
            "Which NVIDIA model DLSS runs. Applied on the next launch", Choices.DlssModels, "dlss_preset");
        IniToggle(SymbolRegular.MotionBlur24, "Object motion vectors",
            "Less ghosting on characters; costs about 10% FPS", "object_motion");
        IniToggle(SymbolRegular.Gauge24, "Show FPS", null, "show_fps");
        // fps is the collapsible panel that the five counter toggles go into instead of Body.
        var fps = Advanced("What the FPS counter shows");
        var counterRows = new (SymbolRegular icon, string key, string title)[]
        {
            (SymbolRegular.TopSpeed24, "show_fps_rate", "Frame rate"),
            (SymbolRegular.Timer24, "show_fps_frame_time", "Frame time"),
            (SymbolRegular.ScaleFill24, "show_fps_upscaler", "Upscaler"),
            (SymbolRegular.DeveloperBoard24, "show_fps_cpu", "CPU usage"),
            (SymbolRegular.Target24, "show_fps_gpu", "GPU usage"),
        };
        foreach (var (icon, key, title) in counterRows)
        {
            // key is a fresh variable on each foreach pass, so each pair of lambdas reads and
            // writes its own key. When the key is absent, CPU and GPU usage read as off ("0") and
            // the other three as on ("1").
            ToggleRow(icon, title, "Shown in the FPS counter",
                () => Ini.Get(key, key is "show_fps_cpu" or "show_fps_gpu" ? "0" : "1") == "1",
                v => Ini.Set(key, v ? "1" : "0"), fps);
            ((FrameworkElement)fps.Children[^1]).Margin = new Thickness(24, 0, 0, 0);     // suboptions are visibly nested
        }
        // Starts with an empty hint; UpdateUpscaler fills _dlssHint with the DLL version or a
        // missing-file note.
        Add(Card(SymbolRegular.DeveloperBoard24, "DLSS", "", null, out _dlssHint, false));
        Group("Picture");
        // The picture sliders go in their own panel
        var picture = new StackPanel();
        IniToggle(SymbolRegular.ClipboardTextLtr16, "Picture tuning",
            "Turns the settings below on, live. Also in the game's System menu (PC Graphics, PC Effects, PC Colour) and the Insert menu", "graphics_controls",
            null, null);
        IniToggle(SymbolRegular.ImageCircle24, "Vignette", null, "graphics_vignette", into: picture);
        IniSlider(SymbolRegular.Image28, "Ambient occlusion strength", 0, 3, "graphics_ao_strength", picture);
        IniSlider(SymbolRegular.TwoSquaresHorizontalDifferent32, "Shadow distance", 0.5, 4, "graphics_shadow_scale", picture);
        IniSlider(SymbolRegular.SlideTextSparkle24, "Bloom", 0, 3, "graphics_bloom", picture);
        IniSlider(SymbolRegular.ClipboardTextLtr16, "Saturation", 0, 3, "graphics_saturation", picture);
        IniSlider(SymbolRegular.WeatherSunny20, "Brightness", 0, 3, "graphics_brightness", picture);
        IniSlider(SymbolRegular.Image28, "Contrast", 0.8, 1.2, "graphics_contrast", picture, 0.01);
        IniSlider(SymbolRegular.ClipboardTextLtr16, "Hue", -180, 180, "graphics_hue", picture, 1, 0);
        IniSlider(SymbolRegular.TwoSquaresHorizontalCenter24, "Fog", 0, 3, "graphics_fog", picture);
        Body.Children.Add(picture);
        Group("Camera");
        IniToggle(SymbolRegular.Eye24, "Camera tuning",
            "Turns the three settings below on", "camera_controls",
            null, null);
        // Camera sliders go straight into Body; with the default fallback, an absent key reads as
        // 1.
        IniSlider(SymbolRegular.Eye20, "Field of view", 1.0, 1.5, "camera_fov_scale");
        IniSlider(SymbolRegular.DrawerArrowDownload20, "Distance", 0.5, 1.5, "camera_distance_scale");
        IniSlider(SymbolRegular.BoxArrowUp24, "Height", 0.5, 1.5, "camera_height_scale");
        Group("Experimental");
        // Every toggle in this group goes into the collapsible experimental panel rather than
        // Body.
        var experimental = Advanced("Experimental engine features");
        SettingToggle(SymbolRegular.Person16, "Legacy shader compiler",
            "Compiles the game's shaders the way earlier versions did. The native compiler (the default) reads constant data through the GPU's constant cache; turn this on only if a scene looks wrong and tell Marek where. Switching recompiles every shader once", "legacy_shaders", experimental);
        SettingToggle(SymbolRegular.KeyboardShiftUppercase24, "VRAM cleanup",
            "Frees video memory held by textures the GPU drew, so long sessions don't fill up VRAM and slow down. Recommended: on", "exp_vram_cleanup", experimental);
        SettingToggle(SymbolRegular.Timer24, "Precise frame pacing",
            "A high-resolution timer and even spacing between frames: steadier frame times and less VRR flicker. Uses a little CPU. Off by default", "exp_frame_pacing", experimental);
        SettingToggle(SymbolRegular.DataUsageEdit28, "Use more VRAM for textures",
            "Keeps textures in video memory up to 80% of the card instead of about 40%, so they aren't thrown out and loaded again (the cause of most stutters on 8 GB cards). On by default in betas while it is tested", "exp_vram_budget", experimental);
        SettingToggle(SymbolRegular.TopSpeed24, "Graphics threads first",
            "Runs the engine's graphics threads at a higher CPU priority than the game's other threads, so a frame isn't held up behind them. Off by default", "exp_thread_priority", experimental);
        SettingToggle(SymbolRegular.OpenLockerInPerson24, "Shorter sleep spin",
            "The game's many short sleeps busy-wait only as long as the timer needs (about 0.2–0.4 ms instead of 0.6 ms), leaving that CPU time to the graphics threads. Off by default", "exp_sleep_spin", experimental);
        SettingToggle(SymbolRegular.ShareScreenStop24, "Background shader compiling",
            "New shaders compile on helper threads instead of freezing the frame: much shorter hitches when you reach a new area. On by default", "exp_async_pipelines", experimental);
        SettingToggle(SymbolRegular.EyeOff24, "Occlusion culling",
            "The game skips objects hidden behind walls instead of drawing them all: much higher FPS in dense areas. Turn it off if lamps or glare flicker", "exp_occlusion", experimental);
        SettingToggle(SymbolRegular.FastForward24, "Faster draw thread",
            "Remembers texture and sampler lookups and hands the end of each frame to the draw thread: higher FPS in busy areas. New: turn it off if the game hangs or crashes", "exp_fast_draws", experimental);
        SettingToggle(SymbolRegular.RainbowCircle28, "No shader freezes",
            "While a new shader compiles, the objects that need it appear a moment later instead of the game freezing. New: turn it off if something stays missing", "exp_compile_skip", experimental);
        SettingToggle(SymbolRegular.AppFolder24, "Fast loading",
            "Loading screens run at 30 FPS: fewer frames leave the CPU to the loading work itself. Not before cutscenes. New: off by default while it is tested", "exp_fast_loading", experimental);
        SettingToggle(SymbolRegular.DataArea20, "Fewer memory write checks",
            "Memory the game rewrites before almost every use is no longer watched for changes, saving up to about 2 ms a frame in busy areas. New: off by default while it is tested", "exp_hot_pages", experimental);
        SettingToggle(SymbolRegular.ScanRepeatSparkle24, "Effect trail crash fix",
            "For crashes while drawing effect trails on newer Intel CPUs (Witch of Hemwick, for example): stops the crash, and that kind of trail is not drawn. Off by default", "exp_sfx_workaround", experimental);
        SettingToggle(SymbolRegular.Eye24, "Camera easing for high FPS",
            "With the FPS++ follow camera only: its eases converted for 60 FPS and above. Off by default", "exp_camera_easing", experimental);
        SettingToggle(SymbolRegular.VideoClipMultiple24, "Sharper motion (FSR 4)",
            "Uses FSR 4's balanced model at Performance and Ultra Performance: fewer trails behind moving characters, a little more GPU time", "fsr4_balanced", experimental);
        Group("Game effects");
        Body.Children.Add(Text("Patches to the game, applied when it starts.", "Faint"));
        IniCombo(SymbolRegular.NavigationUnderline24, "Model detail", null, Choices.ModelLod, "model_lod");
        IniCombo(SymbolRegular.Eye24, "Follow camera", "Original keeps the game's camera distance, angle and follow speed at 60 FPS and above",
            Choices.CameraTuning, "camera_tuning");
        // Adds one toggle per effect entry, using the entry's key, title and hint; EffectIcon
        // picks its symbol.
        foreach (var effect in Choices.Effects)
            IniToggle(EffectIcon(effect.Key), effect.Title, effect.Hint, effect.Key);
        // Besides OnShown and the two combos, PortChanged also re-runs UpdateUpscaler, so the file
        // checks are repeated whenever it fires.
        Ws.PortChanged += UpdateUpscaler;
    }

    // A slider bound to an ini value
    private void IniSlider(SymbolRegular icon, string title, double min, double max, string key,
                           Panel? into = null, double step = 0.05, double fallback = 1) =>
        SliderRow(icon, title, null, min, max, step, () => ParseDouble(Ini.Get(key, Fmt(fallback)), fallback),
                  v => Ini.Set(key, Fmt(v)), "0.00", into);

    /// <summary>
    /// Gives three effect keys their own symbols; every other key gets the clipboard symbol.
    /// </summary>
    private static SymbolRegular EffectIcon(string key) => key switch
    {
        "skip_intro" => SymbolRegular.FastForward24,
        "debug_camera" => SymbolRegular.Eye24,
        "debug_menu" => SymbolRegular.EyeTracking24,
        _ => SymbolRegular.ClipboardTextLtr16,
    };

    /// <summary>
    /// The hints and enabled states are recomputed each time the page is shown, so files added or
    /// removed in the meantime are picked up.
    /// </summary>
    public override void OnShown() => UpdateUpscaler();

    /// <summary>
    /// DLSS counts as present when its DLL is in the binaries folder; the version is not checked.
    /// </summary>
    private static bool DlssFound() =>
        File.Exists(Path.Combine(Paths.BinariesDir, "nvngx_dlss.dll"));

    private void UpdateUpscaler()
    {
        // An absent key reads as "", which matches no arm below and so gives no warning.
        var up = Ini.Get("upscaler", "");
        // Arms are tried in order, and the two fsr411 arms split on whether fsr4vk is installed.
        // Example: "fsr411" without fsr4vk and with every asset present gives the assets-found
        // text; with one .spv missing, it names that file and adds the fallback note. "dlss" with
        // preset "0" adds the DLAA sentence. Any other value, "off" included, gives null.
        string? warning = up switch
        {
            "fsr4" => !Directory.Exists(Path.Combine(Paths.EngineDir, "fsr4_shaders"))
                ? "fsr4_shaders is missing from the port folder: the game falls back to FSR 3.1"
                : "Assets found. GPUs without the needed shader features fall back to FSR 3.1",
            "fsr411" when Fsr4VkFound() => "Through fsr4vk (included, experimental): runs on any GPU with the needed Vulkan features. Prefer FSR 4 if it looks wrong",
            "fsr411" when !Fsr4VkFound() => Fsr411Problem() is string problem
                ? problem + ": the game falls back to FSR 4"
                : "Assets for the chosen resolution and preset found",
            "dlss" => DlssFound()
                ? "Needs an NVIDIA GeForce RTX GPU; others fall back to FSR 3.1"
                    + (Ini.Get("preset", "0") == "0"
                        ? ". With Native AA this is DLAA: DLSS as anti-aliasing at full resolution"
                        : "")
                : "DLSS files are missing: the game falls back to FSR 3.1",
            "taa" => "Anti-aliasing at the output resolution, without an FSR model. "
                + "Softer than DLAA or FSR Native AA: add sharpening below",
            _ => null,
        };
        SetHint(_upscalerHint, warning);
        // Example: "taa" disables the preset row but leaves sharpening usable, "off" disables all
        // three rows, and anything else enables all three.
        _presetCard.IsEnabled = up is not ("taa" or "off");
        _sharpenCard.IsEnabled = up != "off";
        _sharpnessCard.IsEnabled = up != "off";

        string dlss = Path.Combine(Paths.BinariesDir, "nvngx_dlss.dll");
        // The file version is read from the DLL only in the branch where the file exists.
        SetHint(_dlssHint, DlssFound()
            ? $"NVIDIA DLSS {FileVersionInfo.GetVersionInfo(dlss).FileVersion} is included (out\\nvngx_dlss.dll). Choose it as the upscaler above"
            : "out\\nvngx_dlss.dll is missing from the engine folder");
    }

    // The files in fsr4vk\ (in the port's engine folder)
    private static bool Fsr4VkFound() => File.Exists(Path.Combine(Paths.EngineDir, "fsr4vk",
        "amd_fidelityfx_upscaler_vk.dll"));

    private static string Fsr411Dir()
    {
        // When this environment variable is set and non-empty, it overrides both folder lookups.
        string? env = Environment.GetEnvironmentVariable("BB_FSR411_DIR");
        if (!string.IsNullOrEmpty(env)) return env;
        string beside = Path.Combine(Paths.EngineDir, "fsr4_411");
        // Prefers fsr4_411 beside the engine. Otherwise it returns the data-folder path whether or
        // not that folder exists, so callers make their own existence check.
        return Directory.Exists(beside) ? beside : Path.Combine(Paths.DataDir, "fsr4_411");
    }

    // Null if the assets for the chosen resolution and preset are all there
    private static string? Fsr411Problem()
    {
        // The output resolution, defaulting to 1920x1080, picks which asset set is checked.
        var (width, height) = Choices.OutputSize(Ini.Get("output_res", "1920x1080"));
        // Example: output 2560x1440 with preset "4" gives set "t2160_m1", and 1920x1080 with
        // preset "2" gives "t1080_m0". Either dimension above 1920x1080 picks t2160. Here an
        // absent preset reads as "4".
        string dir = Fsr411Dir(), set = (width > 1920 || height > 1080 ? "t2160" : "t1080")
            + (Ini.Get("preset", "4") == "4" ? "_m1" : "_m0");
        // Every pass and its post dispatch must be there
        var names = new List<string> { "spd", "prepass", "pass0_post" };
        // 3 fixed names, plus 24 for passes 1 to 12, plus the 2 added below, make 29 shader files.
        for (int pass = 1; pass <= 12; pass++) { names.Add($"pass{pass}"); names.Add($"pass{pass}_post"); }
        names.AddRange(new[] { "postpass", "rcas" });
        string full = Path.Combine(dir, set);
        foreach (string name in names)
        {
            var file = new FileInfo(Path.Combine(full, name + ".spv"));
            // A .spv file fails if it is absent, shorter than 20 bytes, or not a whole number of
            // 4-byte words; only the first failing file is reported.
            if (!file.Exists || file.Length < 20 || file.Length % 4 != 0)
                return $"Missing or damaged fsr4_411\\{set}\\{name}.spv";
        }
        var init = new FileInfo(Path.Combine(full, "initializer.bin"));
        // The initializer must be exactly 0x20000 bytes long; null means every file passed.
        return init.Exists && init.Length == 0x20000 ? null
            : $"Missing or damaged fsr4_411\\{set}\\initializer.bin";
    }
}
