using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BloodborneLauncher.Core;
using BloodborneLauncher.Views;

namespace BloodborneLauncher;

public partial class MainWindow
{
    public static MainWindow? Instance => System.Windows.Application.Current?.MainWindow as MainWindow;

    private const int MaxLogItems = 500;

    private readonly ObservableCollection<LogItem> _log = new();
    private readonly Dictionary<Type, LauncherPage> _pages = new();
    private bool _logExpanded;
    private bool _closing;
    private bool _directPlay;       // the launcher's in --play mode: play, then close
    private bool _directKeepOpen;   // ...but if the game went bad, show the launcher again
    private int _backdropLoad;      // which background image load is current

    public MainWindow()
    {
        InitializeComponent();
        LogList.ItemsSource = _log;

        var ws = Workspace.Current;
        ws.Logged += OnLogged;
        ws.Saved += () => SavedText.Text = $"Saved {DateTime.Now:HH:mm:ss}";
        ws.GameStateChanged += UpdatePlayButton;
        ws.GameStateChanged += UpdateDiscord;
        ws.GameCrashed += OnGameCrashed;
        ws.SignInRefused += OnSignInRefused;
        ws.Initialise();

        KeyDown += Window_KeyDown;
        PreviewMouseDown += Window_PreviewMouseDown;
        Deactivated += (_, _) => SearchResults.Visibility = Visibility.Collapsed;

        // The layout comes from the "ui_layout" setting (changing it restarts); --layout
        // overrides it for this run only.
        var args = System.Environment.GetCommandLineArgs();
        int at = Array.IndexOf(args, "--layout");
        string? layoutArg = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        SettingRow.Classic = (layoutArg ?? ws.Settings.Str("ui_layout")) == "classic";
        int snap = Array.IndexOf(args, "--test-prompt");
        if (snap >= 0 && snap + 1 < args.Length)
        {
            // Render-on-demand for dialog screenshots; never shown on screen.
            Views.Prompt.SnapshotPath = args[snap + 1];
            ShowActivated = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Top = -32000;
        }

        // --play (a shortcut) opens the launcher and starts the game, as if Play had been
        // clicked: every check, patch prompt and sign-in refusal the launcher has applies.
        // When the game has closed, the launcher closes too, unless the game crashed or the
        // sign-in was refused; when it never started, the launcher shows itself.
        _directPlay = args.Contains("--play");
        if (_directPlay) WindowState = WindowState.Minimized;

        // Classic keeps the sidebar and drops the tab strip; the other layout the reverse.
        Sidebar.Visibility = SettingRow.Classic ? Visibility.Visible : Visibility.Collapsed;
        TabStrip.Visibility = SettingRow.Classic ? Visibility.Collapsed : Visibility.Visible;
        // Cheats sits in the sidebar only where the engine has its hooks, and drops out as on the
        // More page, so settings search does not offer it either.
        if (!CheatsPage.Supported) ((Panel)ClassicCheats.Parent).Children.Remove(ClassicCheats);
        if (!SettingRow.Classic) ApplyGlass();
        LauncherTheme.Apply(ws.Settings, !SettingRow.Classic);
        ApplyWindowButtons();

        var version = typeof(MainWindow).Assembly.GetName().Version;
        VersionText.Text = version is null ? "" : Updater.CurrentLabel;

        // Any check (startup or the one in Play's title bar) reaches the badge here.
        ws.UpdateStateChanged += () =>
        {
            TitleUpdate.Visibility = ws.Update is null ? Visibility.Collapsed : Visibility.Visible;
            if (ws.Update is not null) TitleUpdateText.Text = "Update " + ws.Update.Tag;
        };

        // Everything below runs once the window is on screen: cleaning up after an update,
        // the first page and the welcome. It can take a moment, so the window opens first.
        Loaded += async (_, _) =>
        {
            Updater.CleanUp();
            if (Updater.CurrentBeta > 0 && ws.Settings.Str("update_channel").Length == 0)
            {
                // A beta build's first launch: it checks for betas.
                ws.Settings.Set("update_channel", "beta");
                ws.SaveSoon();
            }
            if (ws.Settings.Bool("check_updates")) ws.CheckForUpdatesAsync(quiet: true);

            await Task.Yield(); // let the window appear before the filesystem work

            (SettingRow.Classic ? ClassicPlay : PlayItem).IsChecked = true;
            UpdatePlayButton();

            // Trophies: a test trigger for screenshots.
            if (Environment.GetCommandLineArgs().Contains("--test-trophy"))
                TrophyToast.Announce(TrophyTracker.ById[14]);

            // --test-import: open the Import settings dialog, for the screenshot script.
            if (Views.Prompt.SnapshotPath != null
                && Environment.GetCommandLineArgs().Contains("--test-import"))
                Dispatcher.BeginInvoke(new Func<string[]?>(() => Views.Prompt.Ask("Import settings",
                    "Paste the code someone shared (it starts with BBPC1:).",
                    new Views.Prompt.Field("Code",
                        SharedSettings.ToCode(SharedSettings.Take(ws.Ini, ws.Settings)), "", true))),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            else if (Views.Prompt.SnapshotPath != null)
                Dispatcher.BeginInvoke(new Func<bool>(() => Views.Prompt.Confirm("Switch layout",
                    "The launcher restarts to change its layout.", "Restart now")),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            ws.Log(Paths.IsPortDir(Paths.PortDir)
                ? "Lantern Engine ready. Engine: " + Paths.PortDir
                : "Lantern Engine ready. Choose the engine folder in Settings.",
                Paths.IsPortDir(Paths.PortDir) ? LogLevel.Good : LogLevel.Warn);

            if (_directPlay)
                Dispatcher.BeginInvoke(PlayDirectAsync, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            else if (!ws.Settings.Bool("hardware_offered")
                && Views.Prompt.SnapshotPath == null && Paths.IsPortDir(Paths.PortDir))
                // Once, on the first PC start: a detection nobody decides on by surprise.
                Dispatcher.BeginInvoke(new Action(() => OfferBestSettings(firstRun: true)),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };
        Closing += OnClosing;
    }

    /// <summary>
    /// The launch-shortcut flow: play, then close. The launcher comes back only when the
    /// game did not start, crashed, or had its sign-in refused.
    /// </summary>
    private async Task PlayDirectAsync()
    {
        var ws = Workspace.Current;
        Hide();
        await PlayOrStopAsync();
        if (!ws.Game.Running) { _directPlay = false; ShowLauncher(); return; }

        ws.GameCrashed += (_, _) => _directKeepOpen = true;
        ws.SignInRefused += (_, _) => _directKeepOpen = true;
        ws.GameStateChanged += () =>
        {
            if (!_directPlay || ws.Game.Running) return;
            _directPlay = false;
            if (_directKeepOpen) ShowLauncher();
            else Close();
        };
    }

    private void ShowLauncher()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Offers settings for this PC: measures the hardware, shows the changes, asks.
    /// Offered once on the first start; may be run again by hand.
    /// </summary>
    public void OfferBestSettings(bool firstRun)
    {
        var ws = Workspace.Current;
        ws.Settings.Set("hardware_offered", true);
        ws.SaveSoon();

        var hw = Hardware.Detect();
        var changes = hw.Recommend(ws.Settings, ws.Ini);
        if (changes.Count == 0)
        {
            // Manual runs only say so; the first run stays quiet about a measurement.
            if (!firstRun)
                Views.Prompt.Tell("Best settings for this PC", hw.Summary + "\n\nYour settings already suit this PC.");
            return;
        }

        string listed = string.Join("\n", changes.Select(c => $"{c.Label}: {c.From} → {c.To}"));
        if (!Views.Prompt.Confirm(firstRun ? "Settings for this PC" : "Best settings for this PC",
            hw.Summary + "\n\n" + listed + "\n\nYou can change any of them later.", "Apply"))
            return;

        foreach (var c in changes) c.Apply();
        ws.SaveSoon();
        ws.Log("Settings for this PC applied: "
            + string.Join(", ", changes.Select(c => c.Label.ToLowerInvariant() + " " + c.To)) + ".", LogLevel.Good);
        ReloadPages();
    }

    /// <summary>Rebuilds the visible page so it shows current values.</summary>
    public void ReloadPages()
    {
        var page = PageFrame.Content as LauncherPage;
        _pages.Clear();              // other (hidden) pages rebuild themselves on next visit
        _searchPagesReady = null;
        if (page is null) return;
        var fresh = (LauncherPage)Activator.CreateInstance(page.GetType())!;
        _pages[page.GetType()] = fresh;
        PageFrame.Navigate(fresh);
        fresh.OnShown();
    }

    private void OnGameCrashed(int code, SessionStats session)
    {
        var ws = Workspace.Current;
        int pick = Views.Prompt.Choose("The game crashed",
            CrashReport.Explain(code) + " It ran for " + SessionStats.Duration(session.Length) + ".\n\n"
            + "Safe mode starts the next run with the experimental engine options and mods off. "
            + "Copy report puts the details and the end of the log on the clipboard, for a bug report.",
            "Close", "Copy report", "Use safe mode");
        if (pick == 1)
        {
            try
            {
                Clipboard.SetText(CrashReport.Build(ws.Settings, ws.Ini, code, 150));
                ws.Log("Crash report copied to the clipboard.", LogLevel.Good);
            }
            catch (Exception ex)
            {
                ws.Log("Could not copy the report: " + ex.Message, LogLevel.Warn);
            }
        }
        else if (pick == 2)
        {
            ws.Settings.Set("safe_mode_next", true);
            ws.SaveSoon();
            ws.Log("The next start uses safe mode (once).", LogLevel.Step);
        }
    }

    /// <summary>
    /// The sign-in was refused while the game ran: the launcher tells the user and offers
    /// the Online page.
    /// </summary>
    private void OnSignInRefused(string name, string reason)
    {
        int pick = Views.Prompt.Choose("The Hunter's Dream refused the sign-in",
            $"During the game, The Hunter's Dream refused this PC's sign-in as {name} ({reason}). "
            + "Until you sign in again, nobody can summon or invite you.\n\n"
            + "Sign in again on the Online page: Hunter's Dream account › Sign in again.",
            "Later", "Open the Online page");
        if (pick == 1) Show("online");
    }

    // ------------------------------------------------------------------ background

    /// <summary>
    /// Loads the glass theme and puts the background image behind a translucent shade.
    /// </summary>
    private void ApplyGlass()
    {
        System.Windows.Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/Themes/Glass.xaml", UriKind.Absolute),
        });
        ApplyBackdrop();
    }

    /// <summary>The background image and shade (again, when they change in Settings).</summary>
    public void ApplyBackdrop()
    {
        if (SettingRow.Classic) return;
        var s = Workspace.Current.Settings;

        // The shade colour comes from the theme.
        var shadeBase = LauncherTheme.ShadeColour(s);
        var shade = new GradientStopCollection
        {
            new GradientStop(LauncherTheme.WithAlpha(shadeBase, 89), 0),
            new GradientStop(LauncherTheme.WithAlpha(shadeBase, 128), 0.5),
            new GradientStop(LauncherTheme.WithAlpha(shadeBase, 179), 1),
        };
        var gradient = new LinearGradientBrush(shade, 90);
        gradient.Freeze();
        BackdropShade.Fill = gradient;

        string mode = s.Str("ui_background");
        if (mode == "none")
        {
            _backdropLoad++;
            BackdropImage.Visibility = Visibility.Collapsed;
            BackdropShade.Visibility = Visibility.Collapsed;
            return;
        }

        string blurMode = s.Str("ui_background_blur");
        int blur = blurMode == "off" ? 0 : blurMode == "light" ? 14 : 48;
        int width = blurMode == "off" ? 2560 : blurMode == "light" ? 1600 : 960;
        BackdropImage.Effect = blur == 0 ? null : new System.Windows.Media.Effects.BlurEffect { Radius = blur };
        BackdropImage.Margin = new Thickness(blur == 0 ? 0 : -60); // no blurred edges over the bars
        RenderOptions.SetBitmapScalingMode(BackdropImage,
            blur == 0 ? BitmapScalingMode.HighQuality : BitmapScalingMode.LowQuality);
        BackdropShade.Visibility = Visibility.Visible;
        LoadBackdropAsync(mode, s.Str("ui_background_image"), GameEnvironment.GameDir(s), width);
    }

    /// <summary>
    /// Reads, decodes and resizes the image off the UI thread (BitmapImage + Freeze are
    /// thread-agnostic); only the assignment happens here, so the window never freezes
    /// on a large image. Starting a newer load invalidates the older ones.
    /// </summary>
    private async Task LoadBackdropAsync(string mode, string own, string? game, int width)
    {
        int load = ++_backdropLoad;
        System.Windows.Media.Imaging.BitmapImage? image;
        try
        {
            image = await Task.Run(() =>
            {
                string? file = mode == "custom" && File.Exists(own) ? own
                    : new[] { "pic1.png", "pic0.png" }
                        .Select(n => Path.Combine(game ?? "", "sce_sys", n))
                        .FirstOrDefault(File.Exists);

                // Decoded at the width the blur needs; a blurred image can be small.
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; // file isn't locked
                img.DecodePixelWidth = width;
                img.UriSource = file != null ? new Uri(file, UriKind.Absolute)
                    : new Uri("pack://application:,,,/Assets/backdrop.jpg", UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                return img;
            });
        }
        catch
        {
            image = null;
        }

        if (load != _backdropLoad) return; // a newer setting has been chosen since
        BackdropImage.Source = image;
        BackdropImage.Visibility = image != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Rebuilds the colours from the chooser (Settings › Appearance).</summary>
    public void ApplyTheme()
    {
        LauncherTheme.Apply(Workspace.Current.Settings, !SettingRow.Classic);
        ApplyBackdrop();
    }

    /// <summary>
    /// Mac-style or Windows-style window buttons, on the chosen side; the search box and
    /// the title tools move out of their way.
    /// </summary>
    public void ApplyWindowButtons()
    {
        var s = Workspace.Current.Settings;
        bool windows = s.Str("ui_window_buttons") == "windows";
        string side = s.Str("ui_window_buttons_side");
        bool right = side == "right" || (side != "left" && windows);
        MacButtons.Visibility = windows ? Visibility.Collapsed : Visibility.Visible;
        WinButtons.Visibility = windows ? Visibility.Visible : Visibility.Collapsed;

        // The close button sits at the outer edge on either side.
        var macButtons = MacButtons.Children.OfType<Button>().ToList();
        var mac = new[]
        {
            macButtons.First(b => (string)b.ToolTip == "Close"),
            macButtons.First(b => (string)b.ToolTip == "Minimize"),
            macButtons.First(b => (string)b.ToolTip == "Maximize"),
        };
        if (right)
        {
            Order(MacButtons, mac[1], mac[2], mac[0]);
            Order(WinButtons, WinMinimize, WinMaximize, WinClose);
        }
        else
        {
            Order(MacButtons, mac[0], mac[1], mac[2]);
            Order(WinButtons, WinClose, WinMaximize, WinMinimize);
        }

        // The spacing between the buttons and the panels' places follow the side.
        foreach (var b in MacButtons.Children.OfType<FrameworkElement>())
            b.Margin = right ? new Thickness(8, 0, 0, 0) : new Thickness(0, 0, 8, 0);
        MacButtons.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        MacButtons.Margin = right ? new Thickness(0, 0, 14, 0) : new Thickness(14, 0, 0, 0);
        WinButtons.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        // The title tools keep clear of the window buttons when those sit on the right.
        int rightButtonsWidth = right ? (windows ? 138 : 74) : 0;
        TitleTools.Margin = new Thickness(0, 0, 10 + rightButtonsWidth, 0);

        int searchLeft = right ? 12 : (windows ? 148 : 78);
        SearchArea.Margin = new Thickness(searchLeft, 0, 0, 0);
        SearchArea.Width = !right && windows ? 168 : 200;     // clear of the button panel
        SearchResults.Margin = new Thickness(searchLeft, 2, 0, 0);
    }

    /// <summary>Puts a panel's children in the given order.</summary>
    internal static void Order(Panel panel, params UIElement[] order)
    {
        panel.Children.Clear();
        foreach (var child in order) panel.Children.Add(child);
    }

    // ------------------------------------------------------------------ window chrome

    /// <summary>
    /// WPF-UI's SetWindowChrome left the resize border at 1 px, which makes the corners
    /// hard to grab: bigger hit areas, a taller caption.
    /// </summary>
    protected override void SetWindowChrome()
    {
        base.SetWindowChrome();
        if (System.Windows.Shell.WindowChrome.GetWindowChrome(this) is { } c)
        {
            if (ResizeMode != ResizeMode.NoResize) c.ResizeBorderThickness = new Thickness(8);
            c.CaptionHeight = 34; // the title-bar height
        }
    }

    // ------------------------------------------------------------------ Discord activity

    private DateTime? _gameStartedUtc;

    /// <summary>Reports the current state to Discord Rich Presence if it is running.</summary>
    public void UpdateDiscord()
    {
        bool running = Workspace.Current.Game.Running;
        if (running && _gameStartedUtc is null) _gameStartedUtc = DateTime.UtcNow;
        if (!running) _gameStartedUtc = null;
        DiscordPresence.Update(Workspace.Current.Settings, running, _gameStartedUtc);
    }

    // ------------------------------------------------------------------ closing

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        Workspace.Current.SaveNow();
        DiscordPresence.Stop();

        if (_closing || !Workspace.Current.Game.Running) return;

        var answer = System.Windows.MessageBox.Show(this,
            "The game is still running. Stop it and close the launcher?",
            "Lantern Engine", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        if (answer == MessageBoxResult.Yes)
        {
            e.Cancel = true;
            _closing = true;
            await Workspace.Current.StopGameAsync();
            Close();
        }
    }

    // ------------------------------------------------------------------ window buttons

    private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void MaximizeWindow_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    // ------------------------------------------------------------------ sidebar / pages

    private void SidebarItem_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.RadioButton item || item.Tag is not Type type) return;

        var page = PageOf(type);
        PageFrame.Navigate(page);
        page.OnShown();

        string name = ItemName(item);
        TitlePage.Text = string.IsNullOrEmpty(name) ? "" : " — " + name;
    }

    private LauncherPage PageOf(Type type)
    {
        if (!_pages.TryGetValue(type, out var page)) _pages[type] = page = (LauncherPage)Activator.CreateInstance(type)!;
        return page;
    }

    /// <summary>A nav item's readable name (its icon sits above the text).</summary>
    private static string? ItemName(System.Windows.Controls.RadioButton item)
    {
        if (item.Content is string s) return s;
        if (item.Content is not Panel p) return null;
        return p.Children.OfType<TextBlock>().FirstOrDefault()?.Text;
    }

    /// <summary>
    /// Switches to a page by key: "output", "online", "advanced", "mods", "engine",
    /// "controls", anything else Play.
    /// </summary>
    public void Show(string page)
    {
        var item = SettingRow.Classic
            ? page switch
            {
                "output" => ClassicOutput, "online" => ClassicOnline, "advanced" => ClassicSettings,
                "mods" => ClassicMods, "engine" => ClassicEngine, "controls" => ClassicControls,
                _ => ClassicPlay,
            }
            : page switch
            {
                // Grouped pages live under "More"; their keys open the right menu entry.
                "online" => OnlineItem,
                "advanced" => SettingsItem,
                "output" or "mods" or "engine" => MoreItem,
                "controls" => ControlsItem,
                _ => PlayItem,
            };

        if (item.IsChecked == true) SidebarItem_Checked(item, new()); // already there - reassert
        item.IsChecked = true;
        if (item == MoreItem && _pages.TryGetValue(typeof(MorePage), out var more))
            ((MorePage)more).ShowSection(page);
    }

    // Clearing the back stack keeps the page-level back buttons from building up history.
    private void PageFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
    {
        while (PageFrame.CanGoBack) PageFrame.RemoveBackEntry();
    }

    // ------------------------------------------------------------------ settings search

    /// <summary>
    /// Every searchable place: each page built so far, and for the grouped "More" page
    /// each of its built sections, with what to do to show it.
    /// </summary>
    private IEnumerable<SettingSearch.Place> SearchPlaces()
    {
        var items = new List<System.Windows.Controls.RadioButton>();
        foreach (var navItem in SettingSearch.Descendants(SettingRow.Classic ? Sidebar : TabStrip)
            .OfType<System.Windows.Controls.RadioButton>()
            .Where(i => i.Tag is Type))
        {
            items.RemoveAll(o => Equals(o.Tag, navItem.Tag));  // a later instance wins
            items.Add(navItem);
        }
        foreach (var item in items)
        {
            string name = ItemName(item) ?? "";
            if (!_pages.TryGetValue((Type)item.Tag!, out var page)) continue;
            if (page is MorePage more)
                foreach (var (key, sub, subPage) in more.MadeSectionPages())
                    yield return new SettingSearch.Place(name + " › " + sub, subPage, () =>
                    {
                        if (item.IsChecked != true) item.IsChecked = true;
                        more.ShowSection(key);
                    });
            else
                yield return new SettingSearch.Place(name, page, () =>
                {
                    if (item.IsChecked != true) item.IsChecked = true;
                });
        }
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>Clicks outside the search area close the results.</summary>
    private void Window_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!SearchResults.IsVisible) return;
        var hit = e.OriginalSource as System.Windows.Media.Visual;
        if (hit != null && !SearchResults.IsAncestorOf(hit) && !SearchArea.IsAncestorOf(hit))
            SearchResults.Visibility = Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        SearchClear.Visibility = SearchBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SearchBox.Text.Trim().Length == 0)
        {
            _searchDelay?.Stop();
            ShowHits();                     // an immediate close
            return;
        }
        if (_searchDelay == null)
        {
            _searchDelay = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150),   // effectively typing has stopped
            };
            _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); ShowHits(); };
        }
        _searchDelay.Stop();                // restart the wait on every keystroke
        _searchDelay.Start();
    }

    private void SearchBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // The pages are built in small steps between yielded dispatcher turns (the UI
        // stays live), then the open query is re-answered against them.
        _searchPagesReady ??= MakeSearchPagesAsync();
        ShowHits();
    }

    private async Task MakeSearchPagesAsync()
    {
        var keys = SettingSearch.Descendants(SettingRow.Classic ? Sidebar : TabStrip)
            .OfType<System.Windows.Controls.RadioButton>()
            .Select(i => i.Tag).OfType<Type>().Distinct().ToList();
        foreach (var key in keys)
        {
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            if (PageOf(key) is MorePage more)
                foreach (string sectionKey in more.SectionKeys)
                {
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                    more.MakeSection(sectionKey);
                }
        }
        if (SearchBox.IsKeyboardFocused && SearchBox.Text.Trim().Length > 0
            && _searchDelay?.IsEnabled != true)
            ShowHits();
    }

    private void SearchBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        SearchResults.Visibility = Visibility.Collapsed;
    }

    private void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        _searchDelay?.Stop();
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void SearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Escape in the box clears the query, else leaves the box.
            case System.Windows.Input.Key.Escape:
                if (SearchBox.Text.Length > 0) SearchBox.Clear();
                else System.Windows.Input.Keyboard.Focus(this);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Enter:
                if (_searchDelay?.IsEnabled == true) { _searchDelay.Stop(); ShowHits(); }
                if (_hits.Count > 0 && SearchResults.IsVisible) PickHit(_hit);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Up:
            case System.Windows.Input.Key.Down:
                if (_hits.Count > 0)
                {
                    _hit = (_hit + (e.Key == System.Windows.Input.Key.Down ? 1 : _hits.Count - 1)) % _hits.Count;
                    MarkHit();
                    e.Handled = true;
                }
                break;
        }
    }

    private int _hit = 0;
    private List<SettingSearch.Hit> _hits = new();
    private System.Windows.Threading.DispatcherTimer? _searchDelay;
    private Task? _searchPagesReady;

    private void ShowHits()
    {
        string query = SearchBox.Text;
        if (query.Trim().Length == 0 || !SearchBox.IsKeyboardFocused)
        {
            _hits.Clear();
            SearchResults.Visibility = Visibility.Collapsed;
            return;
        }
        _hits = SettingSearch.Find(SearchPlaces(), query);
        _hit = 0;
        SearchList.Children.Clear();
        if (_hits.Count == 0) SearchList.Children.Add(SettingSearch.Nothing(query));

        for (int i = 0; i < _hits.Count; i++)
        {
            int index = i;
            var row = SettingSearch.View(_hits[i]);
            row.MouseEnter += (_, _) => { _hit = index; MarkHit(); };
            row.MouseLeftButtonUp += (_, _) => PickHit(index);
            SearchList.Children.Add(row);
        }
        MarkHit();
        SearchResults.Visibility = Visibility.Visible;
    }

    private void MarkHit()
    {
        for (int i = 0; i < SearchList.Children.Count; i++)
        {
            if (SearchList.Children[i] is not Border row || row.Tag is not SettingSearch.Hit) continue;
            if (i == _hit) row.SetResourceReference(Border.BackgroundProperty, "SidebarItemSelectedBrush");
            else row.Background = System.Windows.Media.Brushes.Transparent;
        }
    }

    private void PickHit(int index)
    {
        if (index < 0 || index >= _hits.Count) return;
        var hit = _hits[index];
        SearchBox.Clear();
        SearchResults.Visibility = Visibility.Collapsed;
        hit.Place.Show();
        Dispatcher.BeginInvoke(() =>
        {
            if (!hit.Place.Page.Reveal(hit.Row)) System.Windows.Input.Keyboard.Focus(this);    // nothing to return to: let go
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // ------------------------------------------------------------------ play

    private async void TitlePlay_Click(object sender, RoutedEventArgs e) => await PlayOrStopAsync();

    private async void TitleUpdate_Click(object sender, RoutedEventArgs e) => await InstallUpdateAsync();

    /// <summary>The update the last check found: the launcher alone, or the whole package when the engine changed.</summary>
    public async Task InstallUpdateAsync()
    {
        var release = Workspace.Current.Update;
        if (release is null) return;
        await InstallAsync(release, await Updater.NeedsPackageAsync(release));
    }

    /// <summary>
    /// Installs the whole package of the latest release, engine included. The latest
    /// release is fetched when nothing has been checked yet.
    /// </summary>
    public async Task UpdateEngineAsync()
    {
        var ws = Workspace.Current;
        var release = ws.Latest ?? await Updater.LatestAsync(Updater.BetaChannel(ws.Settings));
        if (release?.ZipUrl == null)
        {
            Views.Prompt.Tell("Update engine", "No package is published yet. See " + Updater.ReleasesPage);
            return;
        }
        await InstallAsync(release, package: true);
    }

    /// <summary>
    /// Switches to another version (an older one included); whether the whole package
    /// is needed is decided by the updater.
    /// </summary>
    public async Task InstallVersionAsync(Updater.Release release)
    {
        if (release.IsCurrent)
        {
            Views.Prompt.Tell("Already installed", "You already have " + Updater.CurrentLabel + ".");
            return;
        }
        await InstallAsync(release, await Updater.SwitchNeedsPackageAsync(release), chosen: true);
    }

    private async Task InstallAsync(Updater.Release release, bool package, bool chosen = false)
    {
        var ws = Workspace.Current;
        if (package && ws.Game.Running)
        {
            Views.Prompt.Tell("Close the game first",
                "This update replaces the engine, so the game has to be closed.");
            return;
        }

        // The version being taken - its notes, the download size and what gets
        // replaced - before anything is downloaded.
        string notes = release.Notes.Trim();
        if (notes.Length > 1200) notes = notes[..1200] + "…";
        long size = package ? release.ZipSize : release.ExeSize;
        bool older = !release.IsNewerThan(Updater.Current, Updater.CurrentBeta);
        string question = "You have " + Updater.CurrentLabel + ". "
            + (package
                ? (chosen ? "This version has a different engine" : "This update includes a new engine")
                  + ", so the whole package is downloaded (" + size / 1048576 + " MB) and replaced in place."
                : "The launcher downloads " + release.Tag + " (" + size / 1048576 + " MB), replaces itself and restarts.")
            + " Your settings, saves, mods and profiles stay."
            + (chosen && older
                ? "\n\nThis is an older version: settings it doesn't know are kept but not used, and the "
                    + "launcher may offer the newest version again at start."
                : "")
            + (notes.Length > 0 ? "\n\n" + (chosen && older ? "This version's notes" : "What's new") + ":\n" + notes : "");
        string verb = chosen ? "Switch" : "Update";
        if (!Views.Prompt.Confirm(verb + " to " + release.Name + "?", question, verb + " now")) return;

        TitleUpdate.Visibility = Visibility.Visible;
        TitleUpdate.IsEnabled = false;
        var progress = new Progress<double>(p => TitleUpdateText.Text = $"Downloading {p:P0}");
        try
        {
            ws.SaveNow();
            var skipped = await Updater.InstallAsync(release, package, progress);
            if (skipped.Count > 0)
                Views.Prompt.Tell("Updated, with files left out",
                    "Windows or an antivirus would not let these through, so the old ones were kept:\n"
                    + string.Join("\n", skipped.Take(5))
                    + "\n\nThe game runs without them; online play may need them. Allow the Lantern Engine "
                    + "folder in the antivirus and update again, or take them from " + Updater.ReleasesPage);
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            TitleUpdate.IsEnabled = true;
            TitleUpdateText.Text = "Update " + release.Tag;
            ws.Log("Update failed: " + ex.GetBaseException().Message, LogLevel.Bad);
            Views.Prompt.Tell("Update failed",
                ex.GetBaseException().Message + "\n\nYou can download it by hand from " + Updater.ReleasesPage);
        }
    }

    public async Task PlayOrStopAsync()
    {
        var ws = Workspace.Current;
        if (ws.Game.Running) { await ws.StopGameAsync(); return; }

        // An engine older than the launcher build lacks the crash fixes since then.
        if (Updater.EngineOutdated)
        {
            int pick = Views.Prompt.Choose("Engine update needed",
                $"This launcher is {Updater.CurrentLabel}, but the engine in this folder is older "
                + $"({Updater.LocalEngine() ?? "unknown"}): the crash fixes since then are missing. "
                + "Updating downloads the latest package and keeps your settings, saves and mods.",
                "Cancel", "Play anyway", "Update engine");
            if (pick <= 0) return;
            if (pick == 2) { await UpdateEngineAsync(); return; }
        }

        var s = ws.Settings;
        var ini = ws.Ini;

        // Online play goes through the Hunter's Dream account: without one, there is no pool.
        ini.Set("online_pool", s.HuntersDreamToken.Length > 0 && s.Str("hd_name").Length > 0
            ? "huntersdream" : "");
        if (!HuntersDream.OnlinePaused && ini.Get("online_enabled", "") == "1"
            && ini.Get("online_pool", "") != "huntersdream")
        {
            Views.Prompt.Tell("Online",
                "Connect your Hunter's Dream account on the Online page first (with Discord, or without it).\n\n"
                + "Or turn \"Play online\" off to play offline.");
            Show("online");
            return;
        }

        // Nothing runs without the engine folder, so the first start asks for it instead of failing.
        if (!GameRunner.Custom(s) && !Paths.IsPortDir(Paths.PortDir))
        {
            ws.ResolvePort(); // a second copy may sit next to this one
            if (!Paths.IsPortDir(Paths.PortDir))
            {
                if (!Views.Prompt.Confirm("Where is the engine?",
                    "The launcher needs the Lantern Engine (the folder with run.py and "
                    + "bin\\bb-probe.exe). It is normally the folder the launcher came in.", "Choose folder")) return;
                var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Port folder (with Bloodborne.exe and run.py)" };
                if (dialog.ShowDialog(this) != true) return;
                if (!Paths.IsPortDir(dialog.FolderName))
                {
                    Views.Prompt.Tell("Not the port folder", "That folder has no run.py with Bloodborne.exe or bin\\bb-probe.exe.");
                    return;
                }
                s.Set("port_dir", dialog.FolderName);
                ws.ResolvePort();
                ws.SaveNow();
            }
        }

        // A patch that moves the game to another region breaks online play: while "Play
        // online" is on and connected, ask whether to keep it for this session.
        GameEnvironment.RegionPatchOnline = null;
        if (!HuntersDream.OnlinePaused && ini.Get("online_enabled", "") == "1"
            && ini.Get("online_connected", "1") == "1")
        {
            var regionPatches = Core.Patches.RegionChanging(GameEnvironment.PatchesDir(s));
            if (regionPatches is { Count: > 0 })
            {
                string names = string.Join(", ", regionPatches.Select(p => "\"" + p.Name + "\""));
                int pick = Views.Prompt.Choose(
                    "Play online with " + names + "?",
                    names + " moves the game to a region that has no Bloodborne server, so "
                    + "Play online fails with \"Failure to acquire information from the "
                    + "Bloodborne server\".\n\n"
                    + "Leave it out for this session? It stays on for offline play.", "Cancel", "Keep it on", "Leave it out");
                if (pick <= 0) return;
                GameEnvironment.RegionPatchOnline = pick == 1 ? "keep" : "skip";
                ws.Log(pick == 1
                    ? names + ": kept on while online; Play online will not reach the server."
                    : names + ": left out while online; it applies again with online off.", LogLevel.Step);
            }
        }

        // Online trust is prepared before the game starts.
        if (!HuntersDream.OnlinePaused && ini.Get("online_enabled", "") == "1")
            if (await Online.PrepareTrustAsync(ini) is { } trust) ws.Log(trust, LogLevel.Warn);

        // Resolution patches and the output resolution both set the game's resolution:
        // a patch that names one gets a choice, unless it agrees with the output.
        GameEnvironment.ResolutionPatchChoice = null;
        var (outW, outH) = Choices.OutputSize(ini.Get("output_res", "1920x1080"));
        if (outW == 1920 && outH == 1080)
        {
            var patches = Core.Patches.ResolutionSetting(GameEnvironment.PatchesDir(s));
            if (patches is { Count: > 0 })
            {
                // A patch for another resolution than 1920 × 1080 draws at that size by
                // itself; using it as the output resolution instead keeps the upscaler
                // presets working. Asked once per set of patches, remembered.
                var odd = patches.Select(p =>
                    System.Text.RegularExpressions.Regex.Match(p.Name, @"(\d{3,5})x(\d{3,5})"))
                    .FirstOrDefault(m => m.Success);
                if (odd != null)
                {
                    int pw = int.Parse(odd.Groups[1].Value), ph = int.Parse(odd.Groups[2].Value);
                    if (pw != 1920 || ph != 1080)
                    {
                        string names = string.Join(", ", patches.Select(p => "\"" + p.Name + "\""));
                        if (s.Str("resolution_patch_native") != names)
                        {
                            int pick = Views.Prompt.Choose($"Use {pw} × {ph} as the output resolution?",
                                names + $" makes the game draw at {pw} × {ph} by itself, so the upscaler preset can't "
                                + "lower the render resolution (the upscaler runs as DLAA / native AA).\n\n"
                                + $"Setting the output resolution to {pw} × {ph} instead gives the same picture and shape, "
                                + "and the presets (Quality, Balanced, Performance) work. The patch is then left out while "
                                + "that output is set.",
                                "Cancel", $"Use {pw} × {ph}", "Keep the patch");
                            if (pick <= 0) return;
                            if (pick == 1)
                            {
                                ini.Set("output_res", $"{pw}x{ph}");
                                ini.Save();
                                (outW, outH) = (pw, ph);
                                GameEnvironment.ResolutionPatchChoice = "skip";
                                ws.Log($"Output resolution {pw} × {ph}; {names} left out (presets work).", LogLevel.Step);
                            }
                            else { s.Set("resolution_patch_native", names); ws.SaveNow(); }
                        }
                    }
                }
            }
        }
        if (outW != 1920 || outH != 1080)
        {
            var patches = Core.Patches.ResolutionSetting(GameEnvironment.PatchesDir(s));
            if (GameEnvironment.ResolutionPatchChoice == null && patches is { Count: > 0 })
            {
                string names = string.Join(", ", patches.Select(p => "\"" + p.Name + "\""));
                int pick = s.Str("resolution_patch_always") == names ? 1 : Views.Prompt.Choose("Play with " + names + "?",
                    $"The output resolution ({outW} × {outH}) already sets the game's resolution and widens the "
                    + "picture and UI to fill the screen. " + names + " sets its own on top: the picture keeps the "
                    + "patch's shape, with black bars.\n\n"
                    + "Leave it out? It still applies with a 1920 × 1080 output. \"Always on\" keeps it and does not "
                    + "ask again until the resolution patches switched on in Mods change.",
                    "Cancel", "Keep on", "Leave out", "Always on");
                if (pick <= 0) return;
                if (pick == 3) { s.Set("resolution_patch_always", names); ws.SaveNow(); pick = 1; }
                GameEnvironment.ResolutionPatchChoice = pick == 1 ? "keep" : "skip";
                ws.Log(pick == 1 ? $"{names}: kept on with the {outW} × {outH} output."
                    : names + ": left out; the output resolution sets the picture.", LogLevel.Step);
            }
        }

        // A bb-probe left over from an earlier start holds the game's memory, so a new
        // start fails: offer to close it first.
        var leftover = System.Diagnostics.Process.GetProcessesByName("bb-probe");
        if (leftover.Length > 0)
        {
            if (Views.Prompt.Choose("The game is still running in the background",
                "bb-probe.exe from an earlier start is still running and holds the "
                + "game's memory, so a new start would fail. Close it and start?", "Cancel", "Close it and start") <= 0) return;
            foreach (var p in leftover)
            {
                try
                {
                    p.Kill(entireProcessTree: true);
                    using var wait = new System.Threading.CancellationTokenSource(5000);
                    await p.WaitForExitAsync(wait.Token);
                }
                catch { /* already gone, or not ours */ }
                p.Dispose();
            }
            ws.Log("Closed the game left running in the background.", LogLevel.Step);
        }

        // Low memory makes the game die without a trace; the check can be turned off.
        if (!s.Bool("memory_check_off") && MemoryCheck.Problem(ws.Ini) is string memProblem)
        {
            int pick = Views.Prompt.Choose("Windows may run out of memory", memProblem,
                "Cancel", "Don't ask again", "Start anyway");
            if (pick <= 0) return;
            if (pick == 1) s.Set("memory_check_off", true);
        }

        string? error = ws.StartGame();
        if (error != null)
        {
            System.Windows.MessageBox.Show(this, error, "Could not start the game",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (s.Bool("switch_to_output")) Show("output");
    }

    private void UpdatePlayButton()
    {
        bool running = Workspace.Current.Game.Running;
        TitlePlayText.Text = running ? "Stop" : "Play";
        TitlePlayIcon.Symbol = running
            ? Wpf.Ui.Controls.SymbolRegular.Stop24
            : Wpf.Ui.Controls.SymbolRegular.PlayCircle24;
        // Accent while ready, red while running.
        TitlePlayIcon.Foreground = (System.Windows.Media.Brush)FindResource(
            running ? "DangerTextBrush" : "AccentTextFillColorPrimaryBrush");
        TitlePlay.ToolTip = running ? "Stop the game" : "Start the game";

        foreach (var page in _pages.Values)
            if (page is PlayPage play) play.UpdateRunning();
    }

    // ------------------------------------------------------------------ log

    private ScrollViewer? LogScroller =>
        LogList.Template?.FindName("LogScroller", LogList) as ScrollViewer;

    private void OnLogged(string message, LogLevel level)
    {
        _log.Add(new LogItem { Time = DateTime.Now.ToString("HH:mm:ss"), Message = message, Color = BrushFor(level) });
        while (_log.Count > MaxLogItems) _log.RemoveAt(0);
        LogCount.Text = $"{_log.Count} events";
        if (_logExpanded) LogScroller?.ScrollToEnd();

        StatusText.Text = message;
        StatusText.ToolTip = message;  // full text on hover
        StatusDot.Fill = level == LogLevel.Info ? (System.Windows.Media.Brush)FindResource("StatusDotIdleBrush") : BrushFor(level);
    }

    private System.Windows.Media.Brush BrushFor(LogLevel level) => (System.Windows.Media.Brush)FindResource(level switch
    {
        LogLevel.Good => "GoodTextBrush",
        LogLevel.Bad => "DangerTextBrush",
        LogLevel.Warn => "WarningTextBrush",
        LogLevel.Step => "AccentTextFillColorPrimaryBrush",
        _ => "TextFillColorSecondaryBrush",
    });

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        _log.Clear();
        LogCount.Text = "";
        StatusText.Text = "Ready";
        StatusText.ToolTip = null;
        StatusDot.Fill = (System.Windows.Media.Brush)FindResource("StatusDotIdleBrush");
    }

    private void ToggleLog_Click(object sender, RoutedEventArgs e) => ToggleLog();

    private void StatusBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => ToggleLog();

    private void ToggleLog()
    {
        _logExpanded = !_logExpanded;
        LogPanel.Visibility = _logExpanded ? Visibility.Visible : Visibility.Collapsed;
        if (_logExpanded) Dispatcher.BeginInvoke(() => LogScroller?.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

}
