/*
 * The Play page of the launcher. The constructor builds every card once: a summary with stats and
 * a Play/Stop button, a problem bar, an engine-update card, an optional Discord card, the game and
 * DLC folders, Steam, player profiles, the saves folder, backups, save import and menu language.
 * Refresh then re-reads the settings in S into those cards. Slow disk work (inspecting the game,
 * checking for saves, listing backups) runs through Task.Run. Each async refresher bumps its own
 * counter and drops its result if a newer call started meanwhile. Profile and saves-folder actions
 * first make sure the game is not running, then point Ws.Trophies at the new user folder, call
 * Ws.SaveSoon and Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>Play: the game folder, the saves folder, and the game running.</summary>
public sealed class PlayPage : LauncherPage
{
    /// <summary>
    /// Opened by ShowGame whenever the game check is not Good; it stays closed until the first
    /// check finishes.
    /// </summary>
    private readonly Wpf.Ui.Controls.InfoBar _problem;
    /// <summary>
    /// Visible only while Updater.EngineOutdated is true; Refresh re-evaluates it each time the
    /// page is shown.
    /// </summary>
    private readonly SettingRow _engineCard;
    private readonly Wpf.Ui.Controls.Button _profileButton;
    private readonly System.Windows.Controls.TextBlock _profileHint;
    private readonly System.Windows.Controls.TextBlock _backupHint;
    private readonly Wpf.Ui.Controls.Button _restoreButton;
    /// <summary>
    /// Subtitle TextBlocks handed back by Card through its out parameter; Refresh, ShowGame and the
    /// other refreshers rewrite them with SetHint.
    /// </summary>
    private readonly TextBlock _gameHint, _dlcHint, _userHint;
    private readonly TextBlock _statGame, _statUpscaler, _statResolution, _statFps, _statTrophies;
    private readonly SymbolIcon _gameIcon;
    private readonly Wpf.Ui.Controls.Button _play, _resetUser, _resetDlc;
    private readonly TextBlock _playStatus;
    /// <summary>
    /// Ticks once a second only while the game runs, so the running time stays current;
    /// UpdateRunning starts and stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clock;
    /// <summary>
    /// Last result of CheckGameAsync, or null before the first check completes, in which case
    /// UpdateRunning treats the game as not Bad.
    /// </summary>
    private GameStatus? _status;
    /// <summary>
    /// Generation counter for CheckGameAsync: a result is shown only if no later call bumped it. If
    /// two folders are picked quickly, call 1 may finish after call 2, sees 2 ≠ 1 and is discarded.
    /// </summary>
    private int _refreshes;
    /// <summary>
    /// Same generation rule as _refreshes, for RefreshProfile.
    /// </summary>
    private int _profileReads;
    /// <summary>
    /// Same generation rule as _refreshes, for RefreshBackups.
    /// </summary>
    private int _backupReads;

    public PlayPage() : base("Play", "Check the game folder, choose where saves go, and start Bloodborne.")
    {
        // The summary card at the top of the page, with a smaller corner radius in the Classic
        // style.
        var card = new Border
        {
            Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(18, 16, 18, 16),
            CornerRadius = new CornerRadius(SettingRow.Classic ? 8 : 16), BorderThickness = new Thickness(1),
        };
        // Resource references rather than fixed brushes, so the card follows theme changes.
        card.SetResourceReference(Border.BackgroundProperty, "GlassPaneBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "GlassPaneStrokeBrush");
        var summary = new StackPanel();
        // One row, so the five stats share the width equally.
        var stats = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
        stats.Children.Add(Stat("Game", out _statGame));
        stats.Children.Add(Stat("Upscaler", out _statUpscaler));
        stats.Children.Add(Stat("Output", out _statResolution));
        stats.Children.Add(Stat("Frame rate", out _statFps));
        stats.Children.Add(Stat("Trophies", out _statTrophies));
        summary.Children.Add(stats);
        var bar = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        // The Play button takes an auto-width column and the status text fills the rest.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        _play = new Wpf.Ui.Controls.Button { Appearance = ControlAppearance.Primary, Content = "Play", Icon = Icon(SymbolRegular.Play24), Padding = new Thickness(26, 10, 26, 10), FontWeight = FontWeights.SemiBold };
        // One button serves both Play and Stop; MainWindow decides which from the game state, and
        // UpdateRunning swaps the label, icon and colour.
        _play.Click += async (_, _) => await MainWindow.Instance.PlayOrStopAsync();
        bar.Children.Add(_play);
        // Left empty here; UpdateRunning fills it.
        _playStatus = Text("", "Muted");
        _playStatus.Margin = new Thickness(16, 0, 0, 0);
        _playStatus.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_playStatus, 1);
        bar.Children.Add(_playStatus);
        summary.Children.Add(bar);
        card.Child = summary;
        Body.Children.Add(card);
        // Not closable, so it stays up for as long as the problem the check reported remains.
        _problem = new Wpf.Ui.Controls.InfoBar { IsClosable = false, IsOpen = false, Margin = new Thickness(0, 12, 0, 0) };
        Body.Children.Add(_problem);

        // Built hidden or shown later by Refresh; the Card subtitle TextBlock is not needed and is
        // discarded.
        _engineCard = Card(
            SymbolRegular.ArrowSync24, "Engine update available",
            "This package has an older engine than this launcher: the crash fixes since then are missing. Updating downloads the latest package and keeps your settings, saves and mods.",
            SmallButton("Update engine", SymbolRegular.ArrowSync24, async (_, _) => await MainWindow.Instance.UpdateEngineAsync(), ControlAppearance.Primary),
            out _);
        _engineCard.Margin = new Thickness(0, 12, 0, 0);
        Body.Children.Add(_engineCard);

        // Built only when the Discord card has not been hidden. Hiding it stores discord_hidden
        // and removes the card at once, so it never comes back.
        if (!S.Bool("discord_hidden"))
        {
            // Declared before assignment so the Hide lambda can capture the card it belongs to; by
            // the time it is clicked, the variable holds the card.
            SettingRow? discord = null;
            discord = Card(
                SymbolRegular.ChatBubblesQuestion24, "Join the Discord", "Help, news, co-op partners and beta feedback",
                Row(SmallButton("Join", SymbolRegular.Open24, (_, _) => OpenDiscord(), ControlAppearance.Primary),
                    IconButton(SymbolRegular.Dismiss24, "Hide", (_, _) => { S.Set("discord_hidden", true); Ws.SaveSoon(); Body.Children.Remove(discord); })),
                out _);
            discord.Margin = new Thickness(0, 12, 0, 0);
            Body.Children.Add(discord);
        }

        Group("Game");
        // Empty subtitle here; Refresh writes the chosen folder or "Not chosen" into _gameHint.
        var game = Card(SymbolRegular.Gamepad24, "Game folder", "",
            Row(SmallButton("Browse", SymbolRegular.Folder24, (_, _) => ChooseGame(), ControlAppearance.Secondary),
                IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(GameEnvironment.GameDir(S)))),
            out _gameHint);
        // Kept so ShowGame can swap it to a check or error symbol and recolour it by health.
        _gameIcon = game.Icon;
        game.ShowIcon = true;
        Add(game);
        // Clearing dlc_dir makes CheckGameAsync fall back to a DLC folder found beside the game.
        // Refresh enables this button only while dlc_dir is set.
        _resetDlc = IconButton(SymbolRegular.Dismiss24, "No DLC folder", (_, _) => { S.Set("dlc_dir", ""); Ws.SaveSoon(); Refresh(); });
        // The getter reads dlc_enabled, and the setter stores it and refreshes the page.
        ToggleRow(SymbolRegular.Stack24, "The Old Hunters (DLC)", "Off: the game starts without its DLC. The Game of the Year edition (CUSA03173) always has it",
            () => S.Bool("dlc_enabled"), v => { S.Set("dlc_enabled", v); Ws.SaveSoon(); Refresh(); });
        Add(Card(SymbolRegular.Folder24, "DLC folder", "",
            Row(SmallButton("Browse", SymbolRegular.Folder24, (_, _) => ChooseDlc(), ControlAppearance.Secondary),
                IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(GameEnvironment.DlcDir(S))), _resetDlc),
            out _dlcHint));
        Add(Card(SymbolRegular.ShareAndroid24, "Add to Steam", "Bloodborne as a non-Steam game in your Steam library: Steam Input, the overlay and Big Picture work with it",
            SmallButton("Add to Steam", SymbolRegular.GameControllerShortcut24, (_, _) => AddToSteam(), ControlAppearance.Secondary), out _));

        // "Main" is only the initial text; RefreshProfile replaces it with the current profile's
        // name.
        _profileButton = SmallButton("Main", SymbolRegular.People24, (_, _) => ShowProfileMenu(), ControlAppearance.Secondary);
        Add(Card(SymbolRegular.PersonSquare24, "Player profile", "Each profile has its own save files and trophies, so several people can play their own runs on this PC",
            Row(_profileButton, SmallButton("New…", SymbolRegular.Add24, (_, _) => NewProfile(), ControlAppearance.Secondary),
                IconButton(SymbolRegular.Rename24, "Rename this profile", (_, _) => RenameProfile()),
                IconButton(SymbolRegular.Person24, "Remove this profile from the list (its saves stay on disk)", (_, _) => RemoveProfile())), out _profileHint));
        // Blocked while the game runs. An empty user_dir means the default saves root, and the
        // trophy tracker is repointed before the setting is saved.
        _resetUser = IconButton(SymbolRegular.ArrowUndo24, "Back to the default folder", (_, _) => { if (GameBlocksProfiles()) return; S.Set("user_dir", ""); Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S)); Ws.SaveSoon(); Refresh(); });
        Add(Card(SymbolRegular.FolderOpen24, "Saves folder", "",
            Row(SmallButton("Browse", SymbolRegular.Folder24, (_, _) => ChooseUser(), ControlAppearance.Secondary),
                IconButton(SymbolRegular.Open24, "Open in Explorer", (_, _) => Paths.OpenFolder(GameEnvironment.SavesRoot(S))), _resetUser), out _userHint));
        _restoreButton = SmallButton("Restore…", SymbolRegular.History24, (_, _) => ShowBackupMenu(), ControlAppearance.Secondary);
        // Initialised from save_backups only here; after that, each click writes the new state
        // back and refreshes the backup hint.
        var backupToggle = new Wpf.Ui.Controls.ToggleSwitch { IsChecked = S.Bool("save_backups"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        backupToggle.Click += (_, _) => { S.Set("save_backups", backupToggle.IsChecked == true); Ws.SaveSoon(); RefreshBackups(); };
        // The open button creates the backups folder first, so Explorer has something to open even
        // before the first backup exists.
        Add(Card(SymbolRegular.History24, "Save backups", "Before every start, when this profile's saves changed. The newest 10 are kept",
            Row(_restoreButton,
                IconButton(SymbolRegular.Open24, "Open the backups folder", (_, _) => { System.IO.Directory.CreateDirectory(SaveBackups.Folder(S)); Paths.OpenFolder(SaveBackups.Folder(S)); }), backupToggle), out _backupHint));
        Add(Card(SymbolRegular.ArrowDownload24, "Import saves", "From shadPS4, another Bloodborne port, or a PS4 save exported decrypted (Apollo Save Tool, Save Wizard). This profile's saves are backed up first",
            SmallButton("Import…", SymbolRegular.FolderOpen24, (_, _) => ImportSaves(), ControlAppearance.Secondary), out _));
        // Stored in Ini rather than S, defaulting to "en" when unset.
        ComboRow(SymbolRegular.TextFont24, "In-game menu language", "The port's settings menu (Insert or L3 + R3)", Choices.MenuLanguages, () => Ini.Get("menu_language", "en"), v => Ini.Set("menu_language", v), null, 240);

        // A new DispatcherTimer starts disabled; only UpdateRunning starts it.
        _clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => UpdateRunning();
        // A port change redoes the whole page. A game start or stop can change saves and backups,
        // so both refresh. Saved settings or new trophies only touch the summary stats.
        Ws.PortChanged += Refresh;
        Ws.GameStateChanged += () => { RefreshProfile(); RefreshBackups(); };
        Ws.Saved += RefreshSummary;
        Ws.TrophiesChanged += RefreshSummary;
    }

    /// <summary>
    /// A label above a value that reads "—" until RefreshSummary fills it; the value TextBlock is
    /// returned through out so the constructor can keep it.
    /// </summary>
    private static System.Windows.Controls.StackPanel Stat(string label, out TextBlock value)
    {
        var box = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        box.Children.Add(Text(label, "StatLabel"));
        value = Text("—", "StatValue");
        box.Children.Add(value);
        return box;
    }

    /// <summary>
    /// Re-reads everything each time the page is shown, so changes made on other pages appear.
    /// </summary>
    public override void OnShown() => Refresh();

    /// <summary>
    /// The synchronous parts run first, so the page shows the current settings at once. The game
    /// inspection comes last and is not awaited; ShowGame applies its result later.
    /// </summary>
    private void Refresh()
    {
        var gameDir = GameEnvironment.GameDir(S);
        var dlcChosen = S.Str("dlc_dir");
        SetHint(_gameHint, string.IsNullOrEmpty(gameDir) ? "Not chosen" : gameDir);
        // An empty user_dir means the default root, which shows a "Default: " prefix and disables
        // the reset button.
        var userChosen = S.Str("user_dir").Length > 0;
        var userDir = GameEnvironment.SavesRoot(S);
        SetHint(_userHint, (userChosen ? userDir : "Default: " + userDir) + "  ·  every profile's saves live here");
        _resetUser.IsEnabled = userChosen;
        _resetDlc.IsEnabled = dlcChosen.Length > 0;
        RefreshProfile();
        RefreshBackups();
        _engineCard.Visibility = Updater.EngineOutdated ? Visibility.Visible : Visibility.Collapsed;
        RefreshSummary();
        UpdateRunning();
        CheckGameAsync(gameDir, dlcChosen);
    }

    private async System.Threading.Tasks.Task CheckGameAsync(string gameDir, string dlcChosen)
    {
        // Bumped before the await, so a call started later always carries a larger number.
        var refresh = ++_refreshes;
        GameStatus status;
        string dlc;
        // On a worker thread: inspect the folder, and resolve the DLC folder as the expanded
        // dlc_dir if one is set, otherwise one found beside the game, otherwise "". Any exception
        // becomes a Warning status with no DLC.
        try
        {
            (status, dlc) = await System.Threading.Tasks.Task.Run(() => (GameCheck.Inspect(gameDir), dlcChosen.Length > 0 ? Paths.Expand(dlcChosen) : GameEnvironment.FoundDlc(gameDir) ?? ""));
        }
        catch (System.Exception ex)
        {
            status = new GameStatus(Health.Warning, "The game folder could not be read: " + ex.Message, "", "");
            dlc = "";
        }
        // The await resumes on the UI thread it started from. A stale result is dropped here so an
        // older folder cannot overwrite a newer one.
        if (refresh != _refreshes) return;
        ShowGame(status, dlc, dlcChosen.Length > 0);
    }

    /// <summary>
    /// Good gives a check icon in the good brush and closes the bar. Warning gives an error icon,
    /// the warning brush and a "Check the game" bar. Bad gives the danger brush and an
    /// error-severity bar.
    /// </summary>
    private void ShowGame(GameStatus status, string dlc, bool chosen)
    {
        _status = status;
        _gameIcon.Symbol = status.Health == Health.Good ? SymbolRegular.CheckmarkCircle24 : SymbolRegular.ErrorCircle24;
        _gameIcon.SetResourceReference(ForegroundProperty, status.Health switch { Health.Good => "GoodTextBrush", Health.Warning => "WarningTextBrush", _ => "DangerTextBrush" });
        _gameIcon.ToolTip = status.Summary;
        _problem.IsOpen = status.Health != Health.Good;
        _problem.Severity = status.Health == Health.Bad ? Wpf.Ui.Controls.InfoBarSeverity.Error : Wpf.Ui.Controls.InfoBarSeverity.Warning;
        _problem.Title = status.Health == Health.Bad ? "The game folder needs attention" : "Check the game";
        _problem.Message = status.Summary;
        // Three cases: a chosen folder is shown as is, an auto-found one gets a "Found next to the
        // game" prefix, and none gets the explanation of when a DLC folder is needed.
        SetHint(_dlcHint, dlc.Length > 0
            ? (chosen ? dlc : "Found next to the game: " + dlc)
            : "Only with a base-game dump: the folder of your dumped add-ons, one folder each (The Old Hunters: SPEXPANSIONDLC03). Found on its own when it is beside the game folder. The Game of the Year edition (CUSA03173) has it already");
        // Trim drops the stray space when one part is empty: TitleId "CUSA03173" with Version ""
        // gives "CUSA03173".
        _statGame.Text = status.Health == Health.Bad ? "Not found" : (status.TitleId + " " + status.Version).Trim();
        // Run again because the idle status text depends on the _status just set.
        UpdateRunning();
    }

    /// <summary>
    /// Reads Ini and S on every call, so it reflects whatever was saved last; output_res defaults
    /// to "1920x1080" before Choices.OutputSize parses it.
    /// </summary>
    private void RefreshSummary()
    {
        _statUpscaler.Text = Label(Choices.Upscalers, Ini.Get("upscaler", ""));
        var (w, h) = Choices.OutputSize(Ini.Get("output_res", "1920x1080"));
        _statResolution.Text = $"{w} × {h}";
        _statFps.Text = Label(Choices.FpsModes, GameEnvironment.Fps(S));
        // With Count 10, All.Length 40 and Completion 0.25, this reads "10 / 40 · 25%".
        _statTrophies.Text = $"{Ws.Trophies.Count} / {TrophyTracker.All.Length} · {Ws.Trophies.Completion * 100:0}%";
    }

    /// <summary>
    /// Shows the matching choice's label up to the first " (", so "Name (details)" becomes "Name";
    /// a value with no matching choice is shown raw.
    /// </summary>
    private static string Label(System.Collections.Generic.IReadOnlyList<Choice> choices, string value) => choices.FirstOrDefault(c => c.Value == value)?.Label.Split(" (")[0] ?? value;

    /// <summary>
    /// Public and called from the timer tick, Refresh and ShowGame; it sets the Play/Stop look and
    /// the status line from Ws.Game.
    /// </summary>
    public void UpdateRunning()
    {
        var runner = Ws.Game;
        _play.Content = runner.Running ? "Stop" : "Play";
        _play.Icon = Icon(runner.Running ? SymbolRegular.Stop24 : SymbolRegular.Play24);
        _play.Appearance = runner.Running ? ControlAppearance.Danger : ControlAppearance.Primary;
        if (runner.Running)
        {
            var time = DateTime.Now - runner.StartedAt;
            // Whole minutes carry the hours, so 75 minutes and 5 seconds reads "75:05".
            _playStatus.Text = $"Running for {(int)time.TotalMinutes}:{time.Seconds:00}  ·  output on the Game output page";
            _clock.Start();
        }
        else
        {
            _clock.Stop();
            // Priority: a Bad game folder first, then a last session longer than 10 seconds, then
            // the default line.
            _playStatus.Text = _status?.Health == Health.Bad ? "Choose the game folder first" : Ws.Session is { Length.TotalSeconds: > 10 } last ? "Last session: " + last.Summary : "Settings are saved as you change them";
        }
    }

    private void OpenDiscord()
    {
        // Shell execute opens the link with its default handler; a failure is only logged as a
        // warning.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LauncherSettings.Discord) { UseShellExecute = true }); }
        catch (System.Exception ex) { Ws.Log("Could not open the Discord link: " + ex.Message, LogLevel.Warn); }
    }

    private void ChooseGame()
    {
        // A null result means the picker was cancelled, and nothing changes.
        var dir = PickFolder("Game folder (the one with eboot.bin)", GameEnvironment.GameDir(S));
        if (dir is null) return;
        S.Set("game_dir", dir);
        // After a game folder is set, the port is resolved again if Paths.PortDir is not a port
        // folder.
        if (!Paths.IsPortDir(Paths.PortDir)) Ws.ResolvePort();
        Ws.SaveSoon();
        Ws.Log("Game folder: " + dir, LogLevel.Step);
        Refresh();
    }

    /// <summary>Add Bloodborne to Steam as a non-Steam shortcut. Steam keeps its own copy of that list and rewrites it when it closes, so it has to be closed first.</summary>
    private void AddToSteam()
    {
        // The shortcut points at Bloodborne.exe in PortDir, so it must exist before anything is
        // written.
        var exe = System.IO.Path.Combine(Paths.PortDir, "Bloodborne.exe");
        if (!System.IO.File.Exists(exe)) { Prompt.Tell("Add to Steam", "Bloodborne.exe is missing from the Lantern Engine folder: reinstall the package."); return; }
        if (SteamShortcut.SteamDir() is null) { Prompt.Tell("Add to Steam", "Steam is not installed for this Windows user."); return; }
        // Re-checks after each "Try again". Cancel, or any result at or below zero, leaves without
        // adding.
        while (SteamShortcut.SteamRunning())
            if (Prompt.Choose("Close Steam first",
                "Steam rewrites its list of non-Steam games when it closes, so it has to be closed while Bloodborne is added. Exit Steam (Steam › Exit, or right-click its tray icon › Exit), then press Try again.",
                "Cancel", "Try again") <= 0) return;
        try
        {
            // Any failure from SteamShortcut.Add is shown to the user as its message.
            SteamShortcut.Add(exe);
            Ws.Log("Added Bloodborne to Steam as a non-Steam game", LogLevel.Good);
            Prompt.Tell("Added to Steam", "Bloodborne is in your Steam library after Steam starts again. It starts the game with this launcher's settings; Steam shows it as running until the game ends.");
        }
        catch (System.Exception ex) { Prompt.Tell("Add to Steam", ex.Message); }
    }

    private void ChooseDlc()
    {
        // A null result is a cancel. Setting dlc_dir lets Refresh enable the reset button and
        // makes the check use this folder.
        var dir = PickFolder("DLC folder (your dumped add-ons, like SPEXPANSIONDLC03)", GameEnvironment.DlcDir(S));
        if (dir is null) return;
        S.Set("dlc_dir", dir);
        Ws.SaveSoon();
        Ws.Log("DLC folder: " + dir, LogLevel.Step);
        Refresh();
    }

    /// <summary>The profile button, how many trophies its save has, and how long it has been played.</summary>
    private async void RefreshProfile()
    {
        // The name and playtime are set at once. The saves check runs off the UI thread and only
        // lands if no newer call started.
        var read = ++_profileReads;
        var profile = PlayerProfiles.Current(S);
        _profileButton.Content = profile;
        var dir = GameEnvironment.UserDir(S);
        var saves = System.IO.Path.Combine(dir, "savedata");
        var played = SessionStats.Playtime(S, profile);
        bool hasSaves;
        // True only if savedata exists and holds at least one entry; any I/O error counts as no
        // saves.
        try { hasSaves = await System.Threading.Tasks.Task.Run(() => System.IO.Directory.Exists(saves) && System.IO.Directory.EnumerateFileSystemEntries(saves).Any()); }
        catch { hasSaves = false; }
        if (read != _profileReads) return;
        // Playtime is appended only from one minute upward.
        SetHint(_profileHint, dir + (hasSaves ? "  ·  saves found" : "  ·  no saves yet; the game creates them here") + $"  ·  {Ws.Trophies.Count} / {TrophyTracker.All.Length} trophies" + (played.TotalMinutes >= 1 ? "  ·  " + SessionStats.Duration(played) + " played" : ""));
    }

    /// <summary>How many save backups this profile has, and from when the newest is.</summary>
    private async void RefreshBackups()
    {
        // The list is read off the UI thread. A failure yields an empty list, which disables
        // Restore.
        var read = ++_backupReads;
        var folder = SaveBackups.Folder(S);
        var profile = PlayerProfiles.Current(S);
        List<SaveBackups.Backup> backups;
        try { backups = await System.Threading.Tasks.Task.Run(() => SaveBackups.ListIn(folder)); }
        catch { backups = new(); }
        if (read != _backupReads) return;
        // The count drives the Restore button even while backups are off, so older backups can
        // still be restored.
        _restoreButton.IsEnabled = backups.Count > 0;
        // The hint reads the first entry as the newest backup.
        SetHint(_backupHint, S.Bool("save_backups")
            ? (backups.Count == 0 ? "None yet: the first is made when you next press Play" : $"{backups.Count} for {profile}  ·  newest {backups[0].When:d MMM, HH:mm}")
            : "Off: no backups are made");
    }

    private void ShowBackupMenu()
    {
        // The list is read fresh from SaveBackups.List each time the menu opens.
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = _restoreButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var b in SaveBackups.List(S))
        {
            // Size in MiB: 3145728 bytes shows "3.0 MB". Backups taken just before a restore are
            // marked so an undo is easy to find.
            var item = new System.Windows.Controls.MenuItem { Header = $"{b.When:d MMM yyyy, HH:mm}  ·  {b.Bytes / 1048576.0:0.0} MB" + (b.MadeBeforeRestore ? "  ·  before a restore" : "") };
            var chosen = b;
            item.Click += (_, _) => RestoreBackup(chosen);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>Copy another game's saves in over this profile's, backing this one's up first.</summary>
    private void ImportSaves()
    {
        // Flow: refuse while the game runs, offer the first auto-detected source, otherwise let
        // the user pick a folder or file, then check it against this profile's own folder,
        // confirm, and import.
        if (Ws.Game.Running) { Prompt.Tell("Import saves", "Close the game first: it has the saves open."); return; }
        string? fromDir = null;
        var auto = SaveImport.Known(S).FirstOrDefault();
        if (auto is not null)
        {
            // The choices are numbered 0 Cancel, 1 "Choose others…", 2 "Import these"; choice 1
            // leaves fromDir null and falls through to the manual pick.
            var choice = Prompt.Choose("Import saves", $"Bloodborne saves found ({auto.From}), last saved {auto.Saved:d MMM yyyy, HH:mm}:\n{auto.Dir}", "Cancel", "Choose others…", "Import these");
            if (choice <= 0) return;
            // Choice 2 is "Import these".
            if (choice == 2) fromDir = auto.Dir;
        }
        if (fromDir is null)
        {
            var source = Prompt.Choose("Import saves", "Choose the folder with your saves (another port's whole folder is fine), or a save file: a .zip of the save, or one of its files (userdata0000).", "Cancel", "A folder…", "A file or .zip…");
            if (source <= 0) return;
            string? dir;
            // Choice 1 is a folder; anything else here is choice 2, a file, which FolderOfFile
            // turns into the folder to search.
            if (source == 1) dir = PickFolder("The folder with your saves (another port's whole folder is fine)", "");
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Title = "A save file: a .zip of the save, or one of its files (userdata0000)", Filter = "Bloodborne saves (*.zip;userdata*)|*.zip;userdata*|All files|*.*" };
                // ShowDialog returns true only on OK. An error while opening the file is shown and
                // ends the import.
                try { dir = dialog.ShowDialog() == true ? SaveImport.FolderOfFile(dialog.FileName) : null; }
                catch (System.Exception ex) { Prompt.Tell("Import saves", "Could not open that file: " + ex.Message); return; }
            }
            if (dir is null) return;
            // Only the first saves folder found under the choice is used.
            var found = SaveImport.Find(dir, "chosen folder").FirstOrDefault();
            if (found is null)
            {
                // When nothing usable is found, an encrypted console copy gets its own
                // explanation, distinct from no saves at all.
                Prompt.Tell("Import saves", SaveImport.HasEncryptedPs4Save(dir)
                    ? "That is a PS4 save as the console copies it to USB: it is encrypted with that PS4's own keys, which only the console has, so no PC program can open it.\n\nExport it decrypted instead: on a jailbroken PS4 with Apollo Save Tool (Copy save game → decrypted, to USB), or with Save Wizard for PS4. Then import that folder here."
                    : "No Bloodborne saves in that folder or the folders under it (a SPRJ0005 folder with userdata files).");
                return;
            }
            fromDir = found.Dir;
        }
        var target = SaveImport.Target(S);
        // GetFullPath normalises both paths, and the case-insensitive compare stops copying a
        // profile's saves onto themselves.
        if (string.Equals(System.IO.Path.GetFullPath(fromDir), System.IO.Path.GetFullPath(target), System.StringComparison.OrdinalIgnoreCase)) { Prompt.Tell("Import saves", "Those are already this profile's saves."); return; }
        // The backup note appears only when the target already has saves to back up.
        var note = SaveImport.HasSaves(target) ? "\n\nThis profile's current saves are backed up first: Save backups › Restore… brings them back." : "";
        if (!Prompt.Confirm("Import saves", $"Copy the saves from\n{fromDir}\ninto {PlayerProfiles.Current(S)}'s saves?" + note, "Import")) return;
        try { SaveImport.Import(S, fromDir); Ws.Log("Saves imported from " + fromDir + ".", LogLevel.Good); Prompt.Tell("Saves imported", "Start the game and choose Continue or Load Game."); }
        catch (System.Exception ex) { Ws.Log("Could not import the saves: " + ex.Message, LogLevel.Bad); Prompt.Tell("Import saves", "Could not import: " + ex.Message); }
        // Runs after success or failure, so the hints show whatever is now on disk.
        Refresh();
    }

    private void RestoreBackup(SaveBackups.Backup backup)
    {
        // Refused while the game runs; after the confirm, SaveBackups.Restore does the work and
        // Refresh updates the hints.
        if (Ws.Game.Running) { Prompt.Tell("Restore saves", "Close the game first: it has the saves open."); return; }
        if (!Prompt.Confirm("Restore saves", $"{PlayerProfiles.Current(S)}'s saves go back to {backup.When:d MMM yyyy, HH:mm}. " +
                "What is there now is backed up first, so you can undo this from the same list.", "Restore")) return;
        try { SaveBackups.Restore(S, backup); Ws.Log($"Saves restored from {backup.When:d MMM yyyy, HH:mm}.", LogLevel.Good); }
        catch (System.Exception ex) { Ws.Log("Could not restore the saves: " + ex.Message, LogLevel.Bad); Prompt.Tell("Restore saves", "Could not restore: " + ex.Message); }
        Refresh();
    }

    /// <summary>The profile list: pick one to switch to it.</summary>
    private void ShowProfileMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = _profileButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var current = PlayerProfiles.Current(S);
        foreach (var name in PlayerProfiles.All(S))
        {
            // The current profile is ticked by a case-insensitive match. Clicking it again does
            // nothing, because SwitchProfile returns early.
            var item = new System.Windows.Controls.MenuItem { Header = name, IsCheckable = true, IsChecked = name.Equals(current, System.StringComparison.OrdinalIgnoreCase) };
            var chosen = name;
            item.Click += (_, _) => SwitchProfile(chosen);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>True when the game has this profile's saves open, so changing profiles has to wait.</summary>
    private bool GameBlocksProfiles()
    {
        if (!Ws.Game.Running) return false;
        // Callers return as soon as this is true, after the user has been told why.
        Prompt.Tell("Player profile", "Close the game before changing profiles: it is using this profile's saves.");
        return true;
    }

    private void SwitchProfile(string name)
    {
        // Nothing happens for the current profile (matched case-insensitively) or while the game
        // runs.
        if (name.Equals(PlayerProfiles.Current(S), System.StringComparison.OrdinalIgnoreCase) || GameBlocksProfiles()) return;
        // Main is stored as an empty player_profile; it must be set first, since UserDir(S) below
        // reads it.
        S.Set("player_profile", PlayerProfiles.IsMain(name) ? "" : name);
        // The profile's folder is created before the trophy tracker is pointed at it.
        System.IO.Directory.CreateDirectory(GameEnvironment.UserDir(S));
        Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S));
        Ws.SaveSoon();
        Ws.Log("Player profile: " + name + ".", LogLevel.Step);
        Refresh();
    }

    private void NewProfile()
    {
        if (GameBlocksProfiles()) return;
        var fields = Prompt.Ask("New player profile", "Its own save files and trophies. The game starts a new character the first time.",
            new Prompt.Field("Name", "", "e.g. Alex"));
        if (fields is null) return;
        // Validate returns the accepted name, or null with a reason that is shown only in that
        // case.
        var name = PlayerProfiles.Validate(S, fields[0], out var reason);
        if (name is null) { Prompt.Tell("New player profile", reason!); return; }
        PlayerProfiles.Add(S, name);
        // SwitchProfile repeats the running check, then moves to the new profile.
        SwitchProfile(name);
    }

    private void RenameProfile()
    {
        var current = PlayerProfiles.Current(S);
        // Main is refused before the running check, so its message comes first.
        if (PlayerProfiles.IsMain(current)) { Prompt.Tell("Rename profile", "Main is the original saves folder and keeps its name."); return; }
        if (GameBlocksProfiles()) return;
        var fields = Prompt.Ask("Rename profile", null, new Prompt.Field("Name", current, ""));
        if (fields is null) return;
        // The current name is passed along to Validate.
        var name = PlayerProfiles.Validate(S, fields[0], out var reason, current);
        if (name is null) { Prompt.Tell("Rename profile", reason!); return; }
        // If the folder rename fails, it stops before the trophy tracker or settings are touched.
        try { PlayerProfiles.Rename(S, current, name); }
        catch (System.Exception ex) { Prompt.Tell("Rename profile", "Could not rename its folder: " + ex.Message); return; }
        // UserDir(S) is re-read after the rename, so trophies follow whatever folder the settings
        // now give.
        Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S));
        Ws.SaveSoon();
        Refresh();
    }

    private void RemoveProfile()
    {
        var current = PlayerProfiles.Current(S);
        if (PlayerProfiles.IsMain(current)) { Prompt.Tell("Remove profile", "Main is the original saves folder and can't be removed."); return; }
        if (GameBlocksProfiles()) return;
        // The message is built before removal, so UserDir(S) still names the removed profile's
        // folder.
        if (!Prompt.Confirm("Remove profile", $"{current} is taken off the list and the launcher switches to Main. Its saves and trophies are not deleted: " +
            $"they stay in {GameEnvironment.UserDir(S)}, and adding a profile with the same name brings them back.", "Remove")) return;
        PlayerProfiles.Remove(S, current);
        // Clearing player_profile switches to Main, and the tracker is then repointed to Main's
        // folder.
        S.Set("player_profile", "");
        Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S));
        Ws.SaveSoon();
        Refresh();
    }

    private void ChooseUser()
    {
        // Refused while the game runs. The picker starts at the current saves root, which every
        // profile's folder lives under.
        if (GameBlocksProfiles()) return;
        var dir = PickFolder("Saves folder", GameEnvironment.SavesRoot(S));
        if (dir is null) return;
        S.Set("user_dir", dir);
        Ws.Trophies.SetUserDir(GameEnvironment.UserDir(S));
        Ws.SaveSoon();
        Refresh();
    }
}
