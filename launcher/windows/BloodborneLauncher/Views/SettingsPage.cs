/*
 * Builds the launcher's settings screen in the constructor as groups of rows and cards. Their
 * getters and setters read and write the settings store S. Sub-panels for the theme colour, the
 * picture, the custom command and the custom Discord fields are shown or collapsed by helper
 * methods, which re-read S whenever a related choice changes. Edits are saved through Ws.SaveSoon,
 * and Ws.SaveNow runs before the launcher restarts or shuts down for a layout switch, a settings
 * import or a rebuild. OnShown refreshes the engine-folder and build hints and starts the release
 * list loading, while Ws events keep the update and port hints current. The shader-cache and
 * settings-sharing actions wrap ShaderCacheShare and SharedSettings in file dialogs and prompts.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using BloodborneLauncher.Core;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;
using Release = BloodborneLauncher.Core.Updater.Release;

namespace BloodborneLauncher.Views;

/// <summary>
/// Launcher settings: appearance, the engine folder, how the game is started,
/// performance and diagnostics switches, files and the shader cache, sharing
/// settings, the Discord status, updates and the build from source.
/// </summary>
public sealed class SettingsPage : LauncherPage
{
    /// <summary>
    /// Assigned through the out parameter of Card further down; Refresh rewrites it from Paths when
    /// the page is shown and whenever Ws reports a port change.
    /// </summary>
    private readonly TextBlock _portHint;
    /// <summary>
    /// Also assigned through Card's out parameter, and always, because the build card is created
    /// whether or not it is added to the page; Refresh fills it with the text from BuildStatus.
    /// </summary>
    private readonly TextBlock _buildHint;
    /// <summary>
    /// Holds the command and arguments rows; ShowMethod collapses it unless GameRunner.Custom
    /// reports the custom launch method.
    /// </summary>
    private readonly StackPanel _customRows;

    public SettingsPage() : base("Settings", "The Lantern Engine, how the game is started, and keeping this launcher up to date.")
    {
        // Created before the rows are built, because TextRow takes this panel as the parent for
        // the two custom-command rows.
        _customRows = new StackPanel();

        // Hidden until UpdateUpdates sees an update in Ws.Update; the handler uses
        // MainWindow.Instance with the null-forgiving operator, so the main window must exist by
        // the time the button is clicked.
        _updateNow = SmallButton("Update now", SymbolRegular.ArrowDownload24, async (_, _) => await MainWindow.Instance!.InstallUpdateAsync(), ControlAppearance.Primary);

        // The release picker; LoadVersionsAsync fills it, and each item's Tag holds its Release,
        // which the Install button and InstallChosenVersionAsync read back.
        _versions = new ComboBox { Width = 300, VerticalAlignment = VerticalAlignment.Center };
        // These panels hold the theme colour card and the picture card; ShowAppearance makes each
        // visible only while its matching setting is custom.
        _themeColour = new StackPanel();
        _picture = new StackPanel();

        Group("Appearance");
        // layout is declared before the call so the onChange closure can reach the control
        // ComboRow returns; reverting stops the reset below, which changes the selection again,
        // from running this handler a second time.
        FrameworkElement? layout = null;
        var reverting = false;
        layout = ComboRow(SymbolRegular.TabInPrivateMode24, "Layout",
            "Modern: tabs and compact rows. Classic: the sidebar and one card per setting",
            new[] { new Choice("Modern", "modern"), new Choice("Classic", "classic") },
            () => S.Str("ui_layout") == "classic" ? "classic" : "modern",
            v => S.Set("ui_layout", v),
            onChange: () =>
            {
                // If the user accepts, RestartForLayout saves and shuts the launcher down, so
                // nothing needs undoing; if reverting is set, this call came from the reset below
                // and must not prompt again.
                if (reverting || RestartForLayout()) return;
                reverting = true;
                // Put the control back: the layout belongs to the next start.
                var current = SettingRow.Classic ? "classic" : "modern";
                // SettingRow.Classic reflects the layout this run was built with, so writing it
                // back and saving at once also removes the refused choice from the settings file.
                S.Set("ui_layout", current); Ws.SaveNow();
                // Index 1 is Classic and 0 is Modern, matching the order of the Choice array
                // above.
                var reset = current == "classic" ? 1 : 0;
                // ComboRow may hand back either a Segmented control or a ComboBox, so the reset
                // handles both forms.
                if (layout is Segmented seg) seg.Select(reset, false);
                else if (layout is ComboBox box) box.SelectedIndex = reset;
                // Cleared only after the selection is reset, so the change event raised by that
                // reset finds the flag still set.
                reverting = false;
            }, width: 240);

        // A theme change both shows or hides the custom-colour card and reapplies the window's
        // colours.
        SettingCombo(SymbolRegular.GlassesZoom24, "Theme", "The accent colour, and a faint tint of it in the launcher's surfaces",
            LauncherTheme.Themes, "ui_theme",
            onChange: () => { ShowAppearance(); MainWindow.Instance?.ApplyTheme(); });
        // A round preview of the typed colour; the border uses a resource reference so it follows
        // the active theme's card stroke.
        _swatch = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        _swatch.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // Starts from the saved colour; the placeholder shows the first preset when nothing is
        // stored.
        _colour = new TextBox { Text = S.Str("ui_theme_colour"), PlaceholderText = "#C41E3A", PlaceholderEnabled = true, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        // Called once here because the TextChanged handler is attached after Text was set, so it
        // has not run for the initial value.
        UpdateSwatch();
        // The swatch follows every keystroke, but the setting is stored and the theme applied only
        // once the text parses, so a half-typed value that ParseColour rejects never reaches the
        // settings.
        _colour.TextChanged += (_, _) =>
        {
            UpdateSwatch();
            if (LauncherTheme.ParseColour(_colour.Text) is null) return;   // not a colour yet
            // The trimmed text is stored, so a colour typed with surrounding spaces is saved
            // without them.
            S.Set("ui_theme_colour", _colour.Text.Trim());
            Ws.SaveSoon();
            MainWindow.Instance?.ApplyTheme();
        };
        var swatches = Row([_swatch, _colour]);
        // Preset dots; each string must parse, because the loop applies the null-forgiving
        // operator to ParseColour's result.
        string[] colours = { "#C41E3A", "#E0643A", "#D99A2B", "#3FA86B", "#2BB3B3", "#4C9DFF", "#8FB8E8", "#8E63D6", "#D65DA8", "#B8B8BE" };
        foreach (var preset in colours)
        {
            var dot = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Margin = new Thickness(6, 0, 0, 0), Background = new SolidColorBrush(LauncherTheme.ParseColour(preset)!.Value), Cursor = Cursors.Hand, ToolTip = preset, VerticalAlignment = VerticalAlignment.Center };
            // Clicking a dot only sets the text box; the TextChanged handler above then saves the
            // colour and applies it.
            dot.MouseLeftButtonUp += (_, _) => _colour.Text = preset;
            swatches.Children.Add(dot);
        }
        // The card goes into the _themeColour panel, which then joins Body, so ShowAppearance can
        // hide the card by collapsing the panel.
        Add(Card(SymbolRegular.ColorLine24, "Theme colour", "Pick a dot or type a colour as #RRGGBB", swatches, out _), _themeColour);
        Body.Children.Add(_themeColour);
        // The description is chosen once, at construction, from the layout this run was built
        // with.
        SettingCombo(SymbolRegular.ImageMultiple24, "Background", SettingRow.Classic ? "Shown in the Modern layout (Classic's panes are solid)" : "The picture behind the glass panes",
            new[] { new Choice("Game artwork", "game"), new Choice("Your picture", "custom"), new Choice("None", "none") },
            "ui_background",
            onChange: () => { ShowAppearance(); MainWindow.Instance?.ApplyBackdrop(); });
        // _pictureHint is assigned here through out, before ShowAppearance first uses it with the
        // null-forgiving operator at the end of this group.
        Add(Card(SymbolRegular.ImageMultiple24, "Picture", "A PNG, JPG or BMP; it fills the window",
            SmallButton("Choose", SymbolRegular.FolderOpen24, (_, _) => ChoosePicture()), out _pictureHint), _picture);
        Body.Children.Add(_picture);
        SettingCombo(SymbolRegular.BlurOn24, "Background blur", null,
            new[] { new Choice("Strong", "strong"), new Choice("Light", "light"), new Choice("Off", "off") },
            "ui_background_blur",
            onChange: () => MainWindow.Instance?.ApplyBackdrop());
        SettingCombo(SymbolRegular.Tabs24, "Window buttons", "macOS: the red, yellow and green dots. Windows: – □ ✕",
            new[] { new Choice("macOS", "mac"), new Choice("Windows", "windows") }, "ui_window_buttons",
            onChange: () => MainWindow.Instance?.ApplyWindowButtons());
        SettingCombo(SymbolRegular.PreviewLink24, "Window buttons side", null,
            new[] { new Choice("Usual", "usual", "macOS on the left, Windows on the right"), new Choice("Left", "left"), new Choice("Right", "right") },
            "ui_window_buttons_side",
            onChange: () => MainWindow.Instance?.ApplyWindowButtons());
        // Sets the first visibility of both custom panels and the first picture hint, now that
        // every control they touch exists.
        ShowAppearance();

        Group("Lantern Engine");
        // The empty description is left for Refresh, which writes the folder and its status into
        // _portHint.
        Add(Card(SymbolRegular.Folder24, "Engine folder", "",
            Row(SmallButton("Browse", SymbolRegular.FolderOpen24, (_, _) => ChoosePort()),
                IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(Paths.PortDir)),
                IconButton(SymbolRegular.ArrowReset24, "Detect automatically", (_, _) => { S.Set("port_dir", ""); Ws.ResolvePort(); Ws.SaveSoon(); Refresh(); })),
            out _portHint), null);

        Group("Launch");
        // Changing the method shows or hides the custom command rows and saves.
        SettingCombo(SymbolRegular.LayerArrowUp24, "Start the game with", null, Choices.LaunchMethods, "launch_method",
            onChange: () => { ShowMethod(); Ws.SaveSoon(); });
        TextRow(SymbolRegular.Code24, "Command", "A program to run instead of Bloodborne.exe --run, with the settings as environment variables",
            "C:\\path\\to\\game.exe", () => S.Str("custom_command"), v => S.Set("custom_command", v), _customRows, 380);
        TextRow(SymbolRegular.TextDescription24, "Arguments", null, "Optional",
            () => S.Str("custom_args"), v => S.Set("custom_args", v), _customRows, 380);
        // The panel joins the page after its two rows are built, so they appear under the launch
        // method choice.
        Body.Children.Add(_customRows);

        Group("Performance");
        SettingCombo(SymbolRegular.Cube24, "Two-stage GPU pipeline", "20–30% faster; turn off if the game is unstable",
            Choices.DrawPipe, "draw_pipe");
        SettingCombo(SymbolRegular.Speaker224, "Sound output", "If the sound jitters or crackles, try DirectSound. The larger buffer is steadier but the sound comes a little later",
            Choices.SoundOutput, "sound_output");

        // Advanced returns a container; passing it as the last argument puts a row inside it
        // instead of directly on the page.
        var advanced = Advanced("Advanced");
        SettingCombo(SymbolRegular.WindowConsole20, "CPU reads of GPU data", "Relaxed is the default",
            Choices.Readbacks, "readbacks", advanced);
        SettingToggle(SymbolRegular.Speaker224, "Sound threads first", "For CPUs with many slower cores (older Xeons and similar): the game's sound runs before its other threads, against late or stuttering sound. Off by default", "audio_priority", advanced);

        Group("Diagnostics");
        // Opens the main window's page registered under the key engine.
        Add(Card(SymbolRegular.Wrench24, "Engine switches",
            "The engine's other player-facing BB_ variables (GPU choice, texture filtering, memory, sound, fixes) as switches, sliders and lists at the engine's defaults: no typing needed",
            SmallButton("Open", SymbolRegular.Open24, (_, _) => MainWindow.Instance?.Show("engine")), out _), null);
        var diagnostics = Advanced("Log, capture and extra variables");
        SettingToggle(SymbolRegular.StatusCircleInfo24, "Frame statistics in the log", "BB_FRAME_STATS", "frame_stats", diagnostics);
        SettingToggle(SymbolRegular.Flash20, "FSR 4 profile in the log", "BB_FSR4_PROFILE", "fsr_profile", diagnostics);
        SettingToggle(SymbolRegular.Speaker224, "Audio statistics in the log", "BB_AUDIO_STATS", "audio_stats", diagnostics);
        SettingToggle(SymbolRegular.PulseRectangle24, "Loading profile in the log", "BB_SAMPLE_THREADS: where the game's main, render and file threads spend their time, every 5 seconds. For slow loading; costs a little speed", "load_profile", diagnostics);
        SettingToggle(SymbolRegular.Timer24, "Render stage timings in the log", "BB_SECTIONS: where each frame's CPU time goes (with frame statistics). It costs FPS, so it applies to the next game only", "section_stats", diagnostics);
        SettingToggle(SymbolRegular.ImageLink24, "Capture shaders", "BB_SHADER_CAPTURE: every shader the game uses is saved once to logs\\shaders (a few MB), for testing the new native shader compiler offline. Costs a little time the first time each shader is seen", "shader_capture", diagnostics);
        // The value is trimmed before it is stored, so leading or trailing spaces never reach the
        // saved pairs.
        TextRow(SymbolRegular.Code24, "Extra variables",
            "NAME=value pairs separated by spaces, passed to the game. For anything Engine switches doesn't list; a variable set here wins over its switch there",
            "BB_EXAMPLE=1", () => S.Str("extra_env"), v => S.Set("extra_env", v.Trim()), diagnostics, 300);

        Group("Files");
        Add(Card(SymbolRegular.DocumentText24, "Launcher settings", Paths.ConfigFile,
            IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(Paths.ConfigDir)), out _), null);
        // The ini path's directory is taken with the null-forgiving operator, so IniPath is
        // expected to contain a folder part.
        Add(Card(SymbolRegular.DocumentText24, "Port settings (bbport.ini)", Paths.IniPath, IconButton(SymbolRegular.Open24, "Open in Explorer",
            (_, _) => Paths.OpenFolder(Path.GetDirectoryName(Paths.IniPath)!)), out _), null);
        // Clearing runs ClearShaderCache, which refuses while the engine process is running.
        Add(Card(SymbolRegular.Archive24, "Shader cache",
            "The game's compiled shaders, kept between starts (a new engine version clears them itself). Clear them if something draws wrong in every save, such as missing skin or hair; the next start compiles them again and stutters for a while",
            SmallButton("Clear", SymbolRegular.Archive24, (_, _) => ClearShaderCache()), out _), null);
        // Saving works at any time; Use a file is refused while the engine process runs, and it
        // asks before replacing a cache that already holds pipelines.
        Add(Card(SymbolRegular.Share24, "Share shader cache",
            "Save your compiled shaders as a file, or use someone else's: areas they have played don't stutter for you. It works between the same launcher version and the same kind of graphics card; using one replaces yours (kept as a backup)",
            Row(SmallButton("Save as file", SymbolRegular.SaveMultiple24, (_, _) => ExportShaderCache()),
                SmallButton("Use a file", SymbolRegular.FolderOpen24, (_, _) => ImportShaderCache())), out _), null);

        Group("Share settings");
        Add(Card(SymbolRegular.Share24, "Share your settings",
            "Graphics, effects, camera, controls, cheats and engine options, as a code to paste in Discord or a file. Not included: display and HDR, the online account, folders and languages",
            Row(SmallButton("Copy code", SymbolRegular.Copy24, (_, _) => CopySettingsCode()),
                SmallButton("Save as file", SymbolRegular.SaveMultiple24, (_, _) => SaveSettingsFile())), out _), null);
        Add(Card(SymbolRegular.ArrowUpload24, "Import settings",
            "Someone's code or file. You see what changes before anything is applied",
            Row(SmallButton("Paste code", SymbolRegular.ClipboardPaste24, (_, _) => ImportSettingsCode()),
                SmallButton("Open file", SymbolRegular.FolderOpen24, (_, _) => ImportSettingsFile())), out _), null);

        Group("Community");
        // Created before the rows below reference them; _discordOwn and _discordLink are later
        // nested inside _discordCustom, so collapsing the custom panel also hides them.
        _discordPreview = new DiscordPreview();
        _discordCustom = new StackPanel();
        _discordLink = new StackPanel();
        _discordOwn = new StackPanel();
        // The change goes straight to RefreshDiscord, which saves and passes the new look to the
        // main window.
        SettingCombo(SymbolRegular.BroadcastActivity24, "Discord status", "Shows that you're playing on your Discord profile while the game runs. Custom: your own lines, picture and buttons",
            Choices.DiscordStatus, "discord_status", onChange: RefreshDiscord);
        Body.Children.Add(_discordPreview);

        // An empty discord_app is shown as lantern, so ComboRow always gets a value; the setter
        // only stores it, and onChange redraws the preview.
        ComboRow(SymbolRegular.Tag24, "Name", "The name in bold is the Discord app's. My own Discord app: make one on discord.com/developers with any name and paste its Application ID",
            DiscordPresence.Names, () => S.Str("discord_app") is { Length: > 0 } n ? n : "lantern", v =>
            { S.Set("discord_app", v); }, _discordCustom, width: 240, onChange: RefreshDiscord);
        // Text rows save and refresh through their setter on each change instead of taking an
        // onChange argument.
        TextRow(SymbolRegular.Key24, "Application ID", "From your app's General Information page", "e.g. 1234567890123456789",
            () => S.Str("discord_app_id"), v => { S.Set("discord_app_id", v); RefreshDiscord(); }, _discordOwn, 380);
        TextRow(SymbolRegular.Tag24, "Your app's name", "Only for the preview: Discord shows the name you gave the app", "Bloodborne",
            () => S.Str("discord_app_name"), v => { S.Set("discord_app_name", v); RefreshDiscord(); }, _discordOwn, 380);
        // Nested here so the own-app rows follow the custom panel's visibility as well as their
        // own.
        _discordCustom.Children.Add(_discordOwn);
        // Each Discord call adds a text row to _discordCustom that stores its key and refreshes
        // the preview as the user types.
        Discord("First line", "Hunting in Yharnam", "discord_details", "{version} shows the launcher's version");
        Discord("Second line", "Optional", "discord_state");
        // An empty discord_picture is shown as logo; choosing url makes RefreshDiscord reveal the
        // link row.
        ComboRow(SymbolRegular.Image24, "Picture", null, DiscordPresence.Pictures, () => S.Str("discord_picture") is { Length: > 0 } p ? p : "logo", v =>
        { S.Set("discord_picture", v); }, _discordCustom, width: 240, onChange: RefreshDiscord);
        TextRow(SymbolRegular.Link24, "Picture link", "An https link to a PNG, JPG or GIF: Discord downloads it, so a file on your PC can't be used",
            "https://…", () => S.Str("discord_image_url"), v => { S.Set("discord_image_url", v); RefreshDiscord(); }, _discordLink, 380);
        // Added after its row is built so the link row sits inside the custom panel, after the
        // picture choice.
        _discordCustom.Children.Add(_discordLink);
        Discord("Picture hover text", "Lantern Engine", "discord_image_text");
        Discord("Small badge link", "Optional https link", "discord_badge_url", "A small round picture on the corner of the big one");
        Discord("Badge hover text", "Optional", "discord_badge_text");
        // Unlike the text rows, this toggle refreshes through onChange rather than in its setter.
        ToggleRow(SymbolRegular.Timer24, "Show play time", null, () => S.Bool("discord_timer"),
            v => S.Set("discord_timer", v), _discordCustom, onChange: RefreshDiscord);
        Discord("Button 1 text", "Optional, e.g. Join my Discord", "discord_button1_label", "Other people see the buttons; Discord hides them on your own profile");
        Discord("Button 1 link", "https://…", "discord_button1_url");
        Discord("Button 2 text", "Optional", "discord_button2_label");
        Discord("Button 2 link", "https://…", "discord_button2_url");
        // Joins the page after every custom row is built, so they appear under the preview.
        Body.Children.Add(_discordCustom);
        // Run once so the three Discord panels start with the right visibility and the preview is
        // drawn; it also asks Ws to save and, if the main window exists yet, to update the status.
        RefreshDiscord();
        // UseShellExecute lets the system's default handler open LauncherSettings.Discord instead
        // of it being started as a program.
        Add(Card(SymbolRegular.BroadcastActivity24, "Discord", "Help, news, co-op partners and beta feedback",
            SmallButton("Join", SymbolRegular.Open24, (_, _) =>
                Process.Start(new ProcessStartInfo(LauncherSettings.Discord) { UseShellExecute = true })), out _), null);

        Group("Updates");
        // Check now asks Ws for a fresh check; the result reaches the hint through the
        // UpdateStateChanged subscription below.
        Add(Card(SymbolRegular.ArrowDownload24, "Launcher updates", "",
            Row(SmallButton("Check now", SymbolRegular.ArrowClockwise24, async (_, _) => await Ws.CheckForUpdatesAsync(false)),
                _updateNow, IconButton(SymbolRegular.Open24, "Open the releases page",
                    (_, _) => Process.Start(new ProcessStartInfo(Updater.ReleasesPage) { UseShellExecute = true }))), out _updateHint), null);
        ComboRow(SymbolRegular.Branch24, "Update channel", "Stable: releases that have been tested. Beta: every change as soon as it is done, before it is tested",
            new[] { new Choice("Stable", "stable"), new Choice("Beta", "beta") },
            () => Updater.BetaChannel(S) ? "beta" : "stable", v =>
            {
                // Choosing the channel already in force returns here, so it neither logs nor
                // starts another check.
                if (v == (Updater.BetaChannel(S) ? "beta" : "stable")) return;
                S.Set("update_channel", v);
                Ws.SaveSoon();
                Ws.Log(v == "beta" ? "Update channel: beta." : "Update channel: stable.", LogLevel.Step);
                // The check is started without being awaited; its outcome reaches the page through
                // UpdateStateChanged.
                _ = Ws.CheckForUpdatesAsync(false);
            }, width: 240);
        SettingToggle(SymbolRegular.ArrowSync24, "Check for updates at start", "Looks at github.com/Elnezo/LanternEngine/releases", "check_updates");
        // Install starts disabled; the SelectionChanged handler below enables it only for an item
        // tagged with a Release that is not the installed one, so neither the Loading item nor the
        // current version can be installed.
        _installVersion = SmallButton("Install", SymbolRegular.ArrowDownload24, async (_, _) => await InstallChosenVersionAsync());
        _installVersion.IsEnabled = false;
        ComboSearch.Attach(_versions);
        _versions.SelectionChanged += (_, _) => _installVersion.IsEnabled = _versions.SelectedItem is ComboBoxItem { Tag: Release r } && !r.IsCurrent;
        Add(Card(SymbolRegular.PackageSearch24, "Version",
            "Every published release, stable and beta, newest first. Install any of them, older ones too, to go back if a version gives you trouble. Your settings, saves, mods and profiles stay",
            Row(_versions, _installVersion, IconButton(SymbolRegular.ArrowClockwise24, "Reload the list", async (_, _) => await LoadVersionsAsync(force: true))),
            out _versionHint), null);
        // A first hint for before the list is loaded; LoadVersionsAsync replaces it.
        SetHint(_versionHint, $"You have {Updater.CurrentLabel}");
        // Subscribes first, then calls UpdateUpdates once so the hint and the Update now button
        // show the state Ws already held before this page was built.
        Ws.UpdateStateChanged += UpdateUpdates;
        UpdateUpdates();

        // Built in every case so _buildHint is assigned, but it is added to the page only when
        // Paths.SourceRoot finds the sources next to this copy.
        var buildCard = Card(SymbolRegular.ArrowRepeatAll24, "Build", "", Row(
            SmallButton("Rebuild", SymbolRegular.ArrowClockwise24, (_, _) => Rebuild()),
            SmallButton("Force rebuild", SymbolRegular.Wrench24, (_, _) => Rebuild(force: true))), out _buildHint);
        if (Paths.SourceRoot is not null)
        {
            Group("Build from source");
            Add(buildCard, null);
        }

        // Refresh redraws the engine-folder and build hints whenever Ws reports a new port.
        Ws.PortChanged += Refresh;
    }

    /// <summary>
    /// Refreshes the hints and the custom-command rows on each showing; the release list loads in
    /// the background, and only while none is held yet.
    /// </summary>
    public override void OnShown() { Refresh(); ShowMethod(); _ = LoadVersionsAsync(); }

    private readonly TextBlock _updateHint;
    private readonly Button _updateNow;

    // The version picker. Loaded once per launcher run; Reload refreshes it.
    private readonly ComboBox _versions;
    private readonly Button _installVersion;
    private readonly TextBlock _versionHint;
    private IReadOnlyList<Release>? _releases;
    private bool _versionsLoading;

    /// <summary>
    /// Fills the picker from Updater.AllAsync. It returns at once while a load runs, or once a list
    /// is held unless force comes from the reload button. During the load the picker is disabled
    /// and shows only a Loading item. On success each release becomes an item tagged with its
    /// Release, the installed one is selected (else the first), and the hint gives the count. On
    /// failure the items are cleared and _releases reset, so the next OnShown tries again.
    /// </summary>
    private async Task LoadVersionsAsync(bool force = false)
    {
        if (_versionsLoading || (_releases is not null && !force)) return;
        _versionsLoading = true;
        // Disabled for the whole load so the user cannot pick the placeholder; the success path
        // re-enables the picker only when it holds items.
        _versions.IsEnabled = false;
        _installVersion.IsEnabled = false;
        _versions.Items.Clear();
        // A single placeholder item with no Tag, selected so the closed picker shows it while the
        // request runs.
        _versions.Items.Add(new ComboBoxItem { Content = "Loading…" });
        _versions.SelectedIndex = 0;
        try
        {
            _releases = await Updater.AllAsync();
            _versions.Items.Clear();
            ComboBoxItem? current = null;
            foreach (var release in _releases)
            {
                // The label is Updater.Label's text, then a stable suffix when Beta is 0, then an
                // installed suffix; an installed stable release gets both, stable first.
                var label = Updater.Label(release.Version, release.Beta) + (release.Beta > 0 ? "" : "  · stable") + (release.IsCurrent ? "  (installed)" : "");
                var item = new ComboBoxItem { Content = label, Tag = release };
                _versions.Items.Add(item);
                if (release.IsCurrent) current = item;
            }
            // Selecting raises SelectionChanged, which sets Install's state, so with the installed
            // release selected Install stays disabled.
            _versions.SelectedItem =
                current ?? (_versions.Items.Count > 0 ? _versions.Items[0] : null);
            _versions.IsEnabled = _versions.Items.Count > 0;
            SetHint(_versionHint, _releases.Count == 0
                ? $"You have {Updater.CurrentLabel}; no release is published yet"
                : $"You have {Updater.CurrentLabel}. {_releases.Count} versions to choose from");
        }
        catch (Exception e)
        {
            // Reset so a later call loads again instead of treating the failed attempt as a held
            // list.
            _releases = null;
            _versions.Items.Clear();
            // GetBaseException gives the innermost exception, whose message usually names the
            // actual cause rather than a wrapper.
            SetHint(_versionHint, $"You have {Updater.CurrentLabel}. The list could not be loaded: {e.GetBaseException().Message}");
        }
        finally { _versionsLoading = false; }
    }

    private async Task InstallChosenVersionAsync()
    {
        // Does nothing unless the selection carries a Release, which also rules out the Loading
        // item.
        if (_versions.SelectedItem is not ComboBoxItem { Tag: Release release }) return;
        await MainWindow.Instance!.InstallVersionAsync(release);
    }

    private void Refresh()
    {
        // When the folder is valid, the hint shows its path, adds a note when DetectPortDir finds
        // the same folder, then explains its contents on a second line; otherwise it shows where
        // the folder is normally found.
        SetHint(_portHint, Paths.IsPortDir(Paths.PortDir)
            ? Paths.PortDir + (Paths.DetectPortDir() == Paths.PortDir ? "  ·  the package this launcher is in" : "") + "\nThe engine that runs your game: out\\bb-probe.exe, its scripts and Python. Your game files stay where they are"
            : "Not found. It is normally the folder this launcher is in (with bin\\bb-probe.exe and run.py)");
        SetHint(_buildHint, BuildStatus());
    }

    /// <summary>
    /// Shows Update now only when Ws.Update holds a release. The hint has four cases. With an
    /// update that IsNewerThan reports as not newer than the running build, it ends in back to
    /// stable. With no update and no check done yet, it gives only the current version. After a
    /// check with no Ws.Latest, it says nothing is published. Otherwise it names the latest tag.
    /// </summary>
    private void UpdateUpdates()
    {
        var available = Ws.Update;
        var latest = Ws.Latest;
        _updateNow.Visibility = available is not null ? Visibility.Visible : Visibility.Collapsed;
        SetHint(_updateHint, available is not null
            ? available.Name + " is available (you have " + Updater.CurrentLabel + ")" + (available.IsNewerThan(Updater.Current, Updater.CurrentBeta) ? "" : ": back to stable")
            : !Ws.CheckedAt.HasValue ? "You have " + Updater.CurrentLabel
            : latest is null ? "You have " + Updater.CurrentLabel + "; no release is published yet"
            : $"You have {Updater.CurrentLabel}, the latest ({latest.Tag})");
    }

    private readonly StackPanel _themeColour, _picture;
    private TextBlock? _pictureHint;

    private void ShowAppearance()
    {
        // Only the custom theme and the custom background reveal their extra cards; any other
        // value collapses them.
        _themeColour.Visibility = S.Str("ui_theme") == "custom" ? Visibility.Visible : Visibility.Collapsed;
        _picture.Visibility = S.Str("ui_background") == "custom" ? Visibility.Visible : Visibility.Collapsed;
        var image = S.Str("ui_background_image");
        // Three cases: no path stored, an existing file shown by its path, or a stored path whose
        // file is gone, in which case the hint says the game artwork shows instead.
        SetHint(_pictureHint!, image.Length == 0 ? "None chosen yet: the game artwork shows" : File.Exists(image) ? image : $"{image} is missing: the game artwork shows");
    }

    private void ChoosePicture()
    {
        var picker = new OpenFileDialog { Title = "Background picture", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*" };
        // A cancelled dialog returns before anything is stored.
        if (picker.ShowDialog() != true) return;
        // The full path is stored, so the picture stays where the user keeps it, and
        // ShowAppearance later reports it as missing if it is moved.
        S.Set("ui_background_image", picker.FileName);
        Ws.SaveSoon(); ShowAppearance(); MainWindow.Instance?.ApplyBackdrop();
    }

    // The layout is built when the launcher starts, so switching it afterwards
    // needs a fresh start.
    private static bool RestartForLayout()
    {
        // Returns false when the user declines, which makes the layout handler put the earlier
        // choice back.
        if (!Prompt.Confirm(
                "Switch layout", "The launcher restarts to change its layout.",
                "Restart now")) return false;
        Restart();
        return true;
    }

    // Starts a copy of the launcher (like after an update) and leaves this one.
    private static void Restart()
    {
        // Saved first so every setting written so far is on disk before the new copy starts and
        // this one shuts down.
        Ws.SaveNow();
        // ProcessPath can be null; then no new copy is started, but the shutdown below still runs.
        var exe = Environment.ProcessPath;
        if (exe is not null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
        System.Windows.Application.Current.Shutdown();
    }

    // user/cache: the compiled shaders and pipelines; engine.txt stays.
    // Clearing is for when something draws wrong in every save (missing skin
    // or hair); the next start compiles them again.
    private static async void ClearShaderCache()
    {
        // Any running process named bb-probe blocks the clear, since the game holds the cache
        // open.
        if (Process.GetProcessesByName("bb-probe").Length > 0)
        {
            Prompt.Tell("Shader cache", "Close the game first: it is using the cache.");
            return;
        }
        var cache = ShaderCacheShare.CacheDir;
        // Counted, not fatal: a file the game leaves open is just skipped, and
        // the others are still cleared.
        var left = await Task.Run(() =>
        {
            // Runs on a worker thread so deleting a large cache does not freeze the window; the
            // count of failures is handed back to the UI code.
            var failed = 0;
            if (Directory.Exists(cache))
                foreach (var entry in new DirectoryInfo(cache).EnumerateFileSystemInfos())
                {
                    // Only the top-level engine.txt is spared; a file of that name inside a
                    // subfolder goes with its folder.
                    if (entry.Name == "engine.txt") continue;
                    try { if (entry is DirectoryInfo dir) dir.Delete(recursive: true); else entry.Delete(); }
                    catch (Exception) { failed++; }
                }
            return failed;
        });
        // Logged as good when every entry went, otherwise as a warning giving the failure count
        // and the cache path.
        Ws.Log(left == 0
            ? "Shader cache cleared: the next start compiles the shaders again."
            : $"Shader cache: {left} entries could not be removed ({cache}).", left == 0 ? LogLevel.Good : LogLevel.Warn);
    }

    // Share the shader cache as a zip. Saving works any time; using one waits
    // for the game to be closed, because the game is using the cache.
    private static void ExportShaderCache()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save shader cache", Filter = "Shader cache|*.zip",
            FileName = "Lantern Engine shaders bbhost-0.4.0-fps77.zip",
        };
        // A cancelled dialog returns before any file is written.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Export returns the number of pipelines written, which goes into the log line.
            var pipelines = Core.ShaderCacheShare.Export(dialog.FileName);
            Ws.Log($"Shader cache saved: {pipelines} pipelines in {dialog.FileName}", LogLevel.Good);
        }
        catch (Exception e)
        {
            Ws.Log("Could not save the shader cache: " + e.Message, LogLevel.Bad);
        }
    }

    private static void ImportShaderCache()
    {
        // The same running-process guard as ClearShaderCache, checked before the file dialog
        // opens.
        if (Process.GetProcessesByName("bb-probe").Length > 0)
        {
            Prompt.Tell("Shader cache", "Close the game first: it is using the cache.");
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Use a shader cache", Filter = "Shader cache|*.zip|All files|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        // Counts the pipelines in the current cache's CUSA03173 folder; with none, there is
        // nothing to lose and the confirmation is skipped.
        var ours = Core.ShaderCacheShare.Pipelines(Path.Combine(Core.ShaderCacheShare.CacheDir, "CUSA03173"));
        if (ours > 0 && !Prompt.Confirm(
                "Replace your shader cache?", $"Yours has {ours} pipelines; it is kept as a backup (user\\cache\\CUSA03173.bak).", "Replace"))
            return;
        try
        {
            var pipelines = Core.ShaderCacheShare.Import(dialog.FileName);
            Ws.Log($"Shader cache: {pipelines} pipelines taken; the game loads them at the next start.", LogLevel.Good);
        }
        catch (Exception e)
        {
            // Any failure from Import is shown as the file not fitting, with the exception's
            // message appended.
            Prompt.Tell("Shader cache not used", "This file doesn't fit: " + e.Message + ".");
        }
    }

    // Settings sharing: a code (a BBPC1: line) or a JSON file.
    private void CopySettingsCode()
    {
        // Take gathers the current snapshot from Ini and S, and ToCode turns it into the single
        // text line placed on the clipboard.
        System.Windows.Clipboard.SetText(SharedSettings.ToCode(SharedSettings.Take(Ini, S)));
        Ws.Log("Settings code copied. Paste it in Discord; others import it in Settings › Share settings.", LogLevel.Good);
        Prompt.Tell("Settings code copied", "Paste it in Discord or anywhere else. Others use Import settings › Paste code.");
    }

    private void SaveSettingsFile()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save settings", FileName = "Lantern Engine settings.json",
            Filter = "Settings|*.json",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The same snapshot as the copied code, written as JSON; any write failure is logged
            // instead of shown in a dialog.
            File.WriteAllText(dialog.FileName, SharedSettings.ToJson(SharedSettings.Take(Ini, S), true));
            Ws.Log("Settings saved: " + dialog.FileName, LogLevel.Good);
        }
        catch (Exception e) { Ws.Log("Could not save the settings: " + e.Message, LogLevel.Bad); }
    }

    private void ImportSettingsCode()
    {
        // The field is pre-filled only when the clipboard text contains BBPC1:, ignoring case, so
        // unrelated clipboard text is not offered.
        var starting = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";
        var answer = Prompt.Ask("Import settings", "Paste the code someone shared (it starts with BBPC1:).",
            new Prompt.Field("Code", starting.Contains("BBPC1:", StringComparison.OrdinalIgnoreCase) ? starting.Trim() : "", "BBPC1:…", true));
        // A null answer means the prompt was closed; blank input stops here too.
        if (answer is null || answer[0].Trim().Length == 0) return;
        OfferSettings(answer[0]);
    }

    private void ImportSettingsFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import settings", Filter = "Settings|*.json;*.txt|All files|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The cap is 256 × 1024 = 262,144 bytes; a larger file raises a FormatException, which
            // the catch below shows like any parse error.
            if (new FileInfo(dialog.FileName).Length > 256 * 1024)   // a settings file is a few KB
                throw new FormatException("That file is far too large to be shared settings.");
            OfferSettings(File.ReadAllText(dialog.FileName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            Prompt.Tell("Could not import", e.Message);
        }
    }

    /// <summary>
    /// Parses the text, compares it with the current Ini and S for three parts, and lets the user
    /// choose what to apply. When graphics changes come with control or cheat changes, a three-way
    /// choice appears; otherwise it is a plain confirmation. The current settings are written to
    /// settings-before-import.json in the config folder before anything is applied, then the
    /// launcher restarts.
    /// </summary>
    private void OfferSettings(string text)
    {
        // Refused while the game runs, because the game writes these settings too and could
        // overwrite the import.
        if (Ws.Game.Running) { Prompt.Tell("Close the game first", "The game changes these settings too while it runs."); return; }
        SharedSettings.Snapshot shared;
        try { shared = SharedSettings.Parse(text); }
        catch (FormatException e) { Prompt.Tell("Could not import", e.Message); return; }
        // The three parts that can be imported; Changes and Apply get no others, so only settings,
        // controls and cheats are affected.
        HashSet<SharedSettings.Part> parts = new() { SharedSettings.Part.Settings, SharedSettings.Part.Controls, SharedSettings.Part.Cheats };
        var changes = SharedSettings.Changes(shared, Ini, S, parts);
        // With no differences there is nothing to confirm, so no backup is written and no restart
        // happens.
        if (changes.Count == 0) { Prompt.Tell("Nothing to change", "These settings are the same as yours."); return; }
        var settings = changes.Count(c => c.Part == SharedSettings.Part.Settings);
        var controls = changes.Count(c => c.Part == SharedSettings.Part.Controls);
        var cheats = changes.Count(c => c.Part == SharedSettings.Part.Cheats);
        // Null entries are filtered out, so with 3 settings, 0 controls and 2 cheats the text
        // reads 3 graphics and engine, 2 cheats.
        var byPart = string.Join(", ", new[]
        {
            settings > 0 ? $"{settings} graphics and engine" : null!,
            controls > 0 ? $"{controls} controls" : null!,
            cheats > 0 ? $"{cheats} cheats" : null!,
        }.Where(p => p is not null));
        // Lists at most 12 changes through Describe; with 20 changes the list ends with …and 8
        // more.
        var summary = $"From {shared.From}: {changes.Count} changes ({byPart}).\n\n" +
                      string.Join("\n", changes.Take(12).Select(SharedSettings.Describe)) + (changes.Count > 12 ? $"\n…and {changes.Count - 12} more" : "") +
                      "\n\nYour current settings are saved first. The launcher restarts to show the new ones.";
        HashSet<SharedSettings.Part> take;
        // The three-way choice is offered only when graphics changes and control or cheat changes
        // are both present; otherwise one yes or no covers everything.
        if (settings > 0 && controls + cheats > 0)
        {
            var choice = Prompt.Choose("Import settings", summary,
                "Cancel", "Keep my controls and cheats", "Import all");
            // Choice 0 is Cancel, and any lower value also returns; 1 keeps the user's controls
            // and cheats by taking only the settings part, and 2 takes all three parts.
            if (choice <= 0) return;
            take = choice == 2 ? parts : new() { SharedSettings.Part.Settings };
        }
        else
        {
            if (!Prompt.Confirm("Import settings", summary, "Import")) return;
            take = parts;
        }
        try
        {
            // The backup is written before Apply, so a failed write aborts the import with nothing
            // changed.
            var previous = Path.Combine(Paths.ConfigDir, "settings-before-import.json");
            File.WriteAllText(previous, SharedSettings.ToJson(SharedSettings.Take(Ini, S), true));
            SharedSettings.Apply(shared, Ini, S, take);
            Ws.Log($"Imported settings from {shared.From}. Your previous ones: {previous} (Import settings › Open file).", LogLevel.Good);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Prompt.Tell("Could not import", e.Message); return; }
        // Reached only when the backup and Apply both succeed; a caught IO error returns before
        // it.
        Restart();   // the launcher restarts to show the new settings
    }

    /// <summary>
    /// Re-reads the launch method from S, so it works both from OnShown and from the method combo.
    /// </summary>
    private void ShowMethod() => _customRows.Visibility = GameRunner.Custom(S) ? Visibility.Visible : Visibility.Collapsed;

    private void ChoosePort()
    {
        // The picker opens at the current engine folder; a null result means the user cancelled.
        var chosen = PickFolder("Engine folder (with run.py and bin\\bb-probe.exe)", Paths.PortDir);
        if (chosen is null) return;
        // A folder that fails IsPortDir is refused with a warning, and nothing is stored.
        if (!Paths.IsPortDir(chosen))
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow!,
                "That folder has no run.py with Bloodborne.exe or bin\\bb-probe.exe.", "Engine folder", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Stores the choice, lets Ws resolve the port from it, saves, and redraws the hints.
        S.Set("port_dir", chosen); Ws.ResolvePort(); Ws.SaveSoon(); Refresh();
    }

    // Build Launcher.exe, next to this launcher or in the app folder of the
    // sources. The rebuild runs it while this launcher closes.
    private static string? BuilderPath() =>
        Path.Combine(AppContext.BaseDirectory, "Build Launcher.exe") is var beside && File.Exists(beside) ? beside
        : Paths.SourceRoot is { } source && File.Exists(Path.Combine(Build.SourceStamp.AppDirOf(source), "Build Launcher.exe")) ? Path.Combine(Build.SourceStamp.AppDirOf(source), "Build Launcher.exe")
        : null;

    // What the user needs to know: which build is running, and whether the
    // launcher folder still matches the sources next to it (if not, Rebuild
    // picks the differences up).
    private static string BuildStatus()
    {
        var version = typeof(SettingsPage).Assembly.GetName().Version;
        var source = Paths.SourceRoot;
        if (source is null)
            return $"Version {version?.ToString(3)}" + ". The sources (launcher/windows) are not next to this copy, so it cannot rebuild itself.";
        // The stamp is read from the sources' app folder and its launcher value is compared with a
        // fresh hash of the launcher project, so any source change since the build shows up as a
        // mismatch.
        var stamp = Build.SourceStamp.Read(Build.SourceStamp.AppDirOf(source));
        var sourceState = Build.SourceStamp.Compute(source, Build.SourceStamp.LauncherProject) == stamp.Launcher
            ? "Up to date with the sources"
            : "The sources changed since this build: rebuild to pick the changes up";
        // A default Built means the stamp holds no build time, so the date part is left out;
        // otherwise it is shown in local time as yyyy-MM-dd HH:mm.
        var built = stamp.Built == default ? "" : $" · built {stamp.Built.ToLocalTime():yyyy-MM-dd HH:mm}";
        return $"Version {version?.ToString(3)}{built}. {sourceState}.";
    }

    /// <summary>
    /// Starts the builder found by BuilderPath and shuts this launcher down. It refuses, with a
    /// message, when no builder is found or the game is running. The builder gets this process's id
    /// after --wait-pid, plus --force for Force rebuild.
    /// </summary>
    private void Rebuild(bool force = false)
    {
        var exe = BuilderPath();
        if (exe is null)
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow!,
                "Build Launcher.exe was not found next to the launcher.", "Rebuild", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Ws.Game.Running)
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow!,
                "Stop the game before rebuilding the launcher.", "Rebuild", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Ws.SaveNow();   // settings changed on this page since they were last saved
        // For this process with id 4120 and force set, the arguments read --wait-pid 4120 --force.
        var arguments = $"--wait-pid {Environment.ProcessId}" + (force ? " --force" : "");
        Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exe)! });
        System.Windows.Application.Current.Shutdown();
    }

    // The Discord status: the preview, and the panels of the custom look.
    private readonly DiscordPreview _discordPreview;
    /// <summary>
    /// _discordLink and _discordOwn sit inside _discordCustom, so their own visibility only matters
    /// while the custom look is chosen.
    /// </summary>
    private readonly StackPanel _discordCustom, _discordLink, _discordOwn;

    // A Discord field of the custom look; it saves and redraws the preview as
    // the user types.
    private TextBox Discord(string title, string placeholder, string key, string? hint = null) => TextRow(
        SymbolRegular.TextDescription24, title, hint, placeholder, () => S.Str(key), v => { S.Set(key, v); RefreshDiscord(); }, _discordCustom, 380);

    /// <summary>
    /// Shows the custom panel only for the custom look, the link row only for the url picture, and
    /// the own-app rows only for the own app. It then redraws the preview from
    /// DiscordPresence.LookOf(S), saves, and asks the main window, if any, to update the running
    /// status.
    /// </summary>
    private void RefreshDiscord()
    {
        var look = S.Str("discord_status");
        _discordCustom.Visibility = look == "custom" ? Visibility.Visible : Visibility.Collapsed;
        _discordLink.Visibility = S.Str("discord_picture") == "url" ? Visibility.Visible : Visibility.Collapsed;
        _discordOwn.Visibility = S.Str("discord_app") == "own" ? Visibility.Visible : Visibility.Collapsed;
        _discordPreview.Show(DiscordPresence.LookOf(S));
        Ws.SaveSoon();
        MainWindow.Instance?.UpdateDiscord();
    }

    // A colour as the user can see how it will look.
    private readonly Border _swatch;
    private readonly TextBox _colour;

    /// <summary>
    /// Text that does not parse leaves the swatch transparent instead of keeping the last valid
    /// colour.
    /// </summary>
    private void UpdateSwatch() => _swatch.Background = new SolidColorBrush(LauncherTheme.ParseColour(_colour.Text) ?? Colors.Transparent);
}
