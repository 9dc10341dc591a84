/*
 * Builds the Controls settings page. It writes keyboard, mouse and gamepad options to Ini keys and
 * shows every action in a table of key/mouse chips and a controller button. A remap overlay sits
 * over the scrolling content and runs in one of two modes at a time: key/mouse capture while
 * _target is set, or pad picking while _padInput and _padControl are set. EndCapture clears both
 * modes. Every edit goes through Changed, which schedules a save, rebuilds the table and
 * re-matches the profile dropdown against the current bindings. Three DispatcherTimers run
 * alongside: a 1.5 s controller readout, a 100 ms activity sampler, and a 16 ms pad poll that runs
 * only while a button is being picked.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace BloodborneLauncher.Views;

/// <summary>Keyboard and mouse bindings, the mouse camera and pad buttons.</summary>
public sealed class ControlsPage : LauncherPage
{
    /// <summary>
    /// Holds the column header, the group headers and one row per action; Rebuild clears it and
    /// fills it again from scratch on every change.
    /// </summary>
    private readonly StackPanel _table = new();

    /// <summary>
    /// Warning bar that Rebuild opens when an input is bound to more than one action or is in
    /// InputMap.Reserved, and closes otherwise.
    /// </summary>
    private InfoBar _conflicts;
    /// <summary>
    /// Its trimmed text is the table filter; Rebuild reads it null-conditionally, so a missing box
    /// counts as an empty filter that shows every action.
    /// </summary>
    private TextBox _search;
    /// <summary>
    /// Text under the Controller card, rewritten by UpdatePadStatus.
    /// </summary>
    private TextBlock _padStatus;

    // remap overlay
    private Grid _overlay;
    /// <summary>
    /// Overlay texts, reused by both capture modes: BeginCapture and BeginPadCapture overwrite the
    /// title, help, box text and feedback each time the overlay opens.
    /// </summary>
    private TextBlock _captureTitle, _captureFeedback, _captureHelp, _captureBoxText;
    /// <summary>
    /// One button per PadMap button that has a non-empty SDL name; it is shown only in pad mode.
    /// </summary>
    private WrapPanel _padChoices;
    /// <summary>
    /// Samples the pad every 16 ms while a pad button is being picked; PollPad and EndCapture stop
    /// it.
    /// </summary>
    private DispatcherTimer _padTimer;
    /// <summary>
    /// Buttons held at the last sample. Seeding it when the picker opens keeps a button that is
    /// already held from counting as a fresh press.
    /// </summary>
    private HashSet<string> _padHeld = new();
    /// <summary>
    /// A non-null value means the overlay is in pad mode; the mouse, keyboard and Unbind handlers
    /// test it to route their input.
    /// </summary>
    private string? _padInput;          // the Ini input being remapped, when this is the pad picker
    /// <summary>
    /// The action whose controller input is being picked. CommitPad uses it only for its log line.
    /// </summary>
    private ControlDef? _padControl;
    /// <summary>
    /// Never set together with _padInput: BeginCapture clears _padInput, and BeginPadCapture clears
    /// this.
    /// </summary>
    private ControlDef? _target;        // set while the remap overlay is open

    // profiles
    private ComboBox _profileBox;
    /// <summary>
    /// Shows the matched profile's description and author, or says the bindings are unsaved.
    /// </summary>
    private TextBlock _profileHint;
    /// <summary>
    /// Enabled only when the current bindings match a user profile, not a built-in one.
    /// </summary>
    private Button _deleteProfile;
    /// <summary>
    /// Cached list from ControlProfiles.All, refreshed by FillProfiles; Matching, SaveProfile and
    /// Offer read it.
    /// </summary>
    private List<ControlProfiles.Profile> _profiles = [];
    /// <summary>
    /// True while FillProfiles repopulates the dropdown, so the SelectionChanged it triggers is not
    /// taken as a user choice.
    /// </summary>
    private bool _fillingProfiles;
    /// <summary>
    /// The last string from SdlPad.State. It stays null until the first sample, so that first
    /// reading sets a baseline and is not counted as a change.
    /// </summary>
    private string? _padState;
    /// <summary>
    /// When the pad's state last changed; null means it has not changed since the page was built.
    /// </summary>
    private DateTime? _padSeen;

    /// <summary>
    /// Builds the page top to bottom. It then layers the overlay over the scroller, starts the
    /// readout and activity timers, and fills the table and the profile list once.
    /// </summary>
    public ControlsPage() : base("Controls",
        "Keyboard and mouse for every action, the mouse camera, and shareable profiles. Gamepads work as on PS4.")
    {
        Group("Keyboard & mouse");
        // Only "0" turns this off; a missing key reads as the default "1", so PC controls start
        // enabled.
        var pc = ToggleRow(SymbolRegular.Keyboard24, "PC controls",
            "The keyboard and mouse layout below; off keeps the gamepad-style keys",
            () => Ini.Get("pc_controls", "1") != "0",
            v => Ini.Set("pc_controls", v ? "1" : "0"));

        // The mouse rows go into this panel so they can be disabled together when PC controls are
        // off.
        var mouse = new StackPanel();
        // IsChecked is a nullable bool, so an indeterminate toggle counts as off here.
        void SyncMouse() => mouse.IsEnabled = pc.IsChecked == true;
        ToggleRow(SymbolRegular.CursorHover24, "Mouse camera",
            "The mouse turns the game's own camera by raw counts, at any frame rate",
            () => Ini.Get("mouse_camera", "1") != "0",
            v => Ini.Set("mouse_camera", v ? "1" : "0"), into: mouse);
        ToggleRow(SymbolRegular.PointerArrow24, "Mouse in menus",
            "The mouse becomes a pointer in the game's menus: hover and click items",
            () => Ini.Get("mouse_menu", "1") != "0",
            v => Ini.Set("mouse_menu", v ? "1" : "0"), into: mouse);
        // Range 0–10 in steps of 1. An unparsable stored value falls back to 5. The stored value
        // is truncated: 6.9 would be saved as "6".
        SliderRow(SymbolRegular.Tachometer24, "Mouse sensitivity", "5 is the default",
            0, 10, 1, () => ParseDouble(Ini.Get("mouse_sensitivity", "5"), 5),
            v => Ini.Set("mouse_sensitivity", ((int)v).ToString()), "0", into: mouse);
        IniToggle(SymbolRegular.ArrowSwap24, "Invert horizontal", null, "mouse_invert_x", mouse);
        IniToggle(SymbolRegular.FlipVertical24, "Invert vertical", null, "mouse_invert_y", mouse);
        IniToggle(SymbolRegular.CameraFlip24, "Camera auto-rotation",
            "Let the camera turn by itself with movement, as with a gamepad", "mouse_auto_rotation", mouse);
        ComboRow(SymbolRegular.ArrowSyncCheckmark24, "Button prompts",
            "The button icons in the game's menus and prompts. Automatic shows your keys while the keyboard or mouse is in use, and the controller's buttons with a controller; also in-game under System › PC Controls",
            Choices.ButtonPrompts,
            () => Ini.Get("button_prompts", "auto"), v => Ini.Set("button_prompts", v), into: mouse, width: 240);
        // The panel is added after the rows have been placed in it through into:, so it sits here
        // in page order.
        Body.Children.Add(mouse);
        ToggleRow(SymbolRegular.CursorHoverOff24, "Hide mouse cursor",
            "Hidden 2 seconds after the mouse stops moving; moving it brings it back",
            () => Ini.Get("hide_cursor", "1") != "0",
            v => Ini.Set("hide_cursor", v ? "1" : "0"));

        // Rebuild runs as well because it disables every key cell while PC controls are off.
        pc.Click += (_, _) => { SyncMouse(); Rebuild(); };
        // Applies the saved state once at build time; later changes come through the Click handler
        // above.
        SyncMouse();

        Group("Profiles");
        _profileBox = new ComboBox { Width = 260, VerticalAlignment = VerticalAlignment.Center };
        ComboSearch.Attach(_profileBox);
        // This also fires when FillProfiles sets SelectedItem; ProfileChosen ignores those calls
        // through _fillingProfiles.
        _profileBox.SelectionChanged += (_, _) => ProfileChosen();
        _deleteProfile = IconButton(SymbolRegular.Delete24, "Delete this profile", (_, _) => DeleteProfile());
        // The card hands back its description TextBlock as _profileHint, which FillProfiles
        // rewrites.
        Add(Card(SymbolRegular.BookmarkMultiple24, "Profile",
            null, Row(_profileBox, _deleteProfile), out _profileHint));

        Add(Card(SymbolRegular.Share24, "Save and share",
            "Profiles are small JSON files. Copy one and paste it on any paste site (Pastebin, GitHub Gist, Rentry, hastebin…) to share it; others import it from the link.",
            null, out _));
        var profileButtons = new WrapPanel { Margin = new Thickness(46, -4, 0, 12) };
        profileButtons.Children.Add(SmallButton("Save as…", SymbolRegular.Save24, (_, _) => SaveProfile(),
            appearance: ControlAppearance.Secondary));
        profileButtons.Children.Add(SmallButton("Copy JSON", SymbolRegular.Copy24, (_, _) => CopyProfile(),
            appearance: ControlAppearance.Secondary));
        profileButtons.Children.Add(SmallButton("Export file…", SymbolRegular.SaveArrowRight24, (_, _) => ExportProfile(),
            appearance: ControlAppearance.Secondary));
        profileButtons.Children.Add(SmallButton("Import file…", SymbolRegular.DocumentArrowRight24, (_, _) => ImportFile(),
            appearance: ControlAppearance.Secondary));
        // Errors from the download are caught inside ImportLinkAsync, so the awaited call does not
        // throw into the click handler.
        profileButtons.Children.Add(SmallButton("Import from link…", SymbolRegular.Link24, async (_, _) => await ImportLinkAsync(),
            appearance: ControlAppearance.Secondary));
        // a little breathing room between the buttons
        foreach (UIElement button in profileButtons.Children)
        {
            ((FrameworkElement)button).Margin = new Thickness(0, 4, 6, 0);
        }
        Body.Children.Add(profileButtons);

        Group("Gamepad");
        // Starts with empty text; UpdatePadStatus fills it on show, every 1.5 s while visible, and
        // when the pad wakes up.
        Add(Card(SymbolRegular.Games24, "Controller", "", null, out _padStatus));
        ComboRow(SymbolRegular.Icons24, "Controller icons",
            "The controller's buttons in the game's menus and prompts. Automatic shows PlayStation buttons with a PlayStation controller and Xbox buttons (A, B, X, Y, LB, RT…) with any other; rebound buttons show as bound. Also in-game under System › PC Controls",
            Choices.PadIcons,
            () => Ini.Get("pad_icons", "auto"), v => Ini.Set("pad_icons", v), width: 240);
        // The table rebuilds on change because PadCell shows the stick names swapped while this
        // flag is on.
        IniToggle(SymbolRegular.ArrowSwap24, "Swap sticks",
            "Move with the right stick and look with the left", "pad_swap_sticks",
            onChange: Rebuild);
        IniToggle(SymbolRegular.ArrowBidirectionalLeftRight24, "Invert camera left / right",
            "The camera stick's horizontal direction", "pad_invert_look_x");
        IniToggle(SymbolRegular.ArrowBidirectionalUpDown24, "Invert camera up / down",
            "The camera stick's vertical direction", "pad_invert_look_y");
        // Range 0–30 %. Unlike the mouse slider the value is rounded: 12.6 is stored as "13". The
        // format string prints a literal percent sign.
        SliderRow(SymbolRegular.AlignCenterVertical24, "Stick dead zone",
            "Ignores small stick movement, for sticks that drift. 0 = off (the game's own)",
            0, 30, 1, () => double.TryParse(Ini.Get("pad_deadzone", "0"), out var dz) ? dz : 0,
            v => Ini.Set("pad_deadzone", ((int)Math.Round(v)).ToString()), "0'%'");

        // ---- the binding table ------------------------------------------------
        var tableHead = new Grid { Margin = new Thickness(2, 24, 0, 8) };
        // Star column for the title and an auto column for the filter box and the reset button,
        // pushing them to the right edge.
        tableHead.ColumnDefinitions.Add(new ColumnDefinition());
        tableHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tableTitle = Text("Actions", "GroupHeader");
        tableTitle.Margin = new Thickness(0);
        tableTitle.VerticalAlignment = VerticalAlignment.Center;
        tableHead.Children.Add(tableTitle);

        _search = new TextBox { PlaceholderText = "Filter actions or keys", PlaceholderEnabled = true, Width = 210 };
        _search.Icon = Icon(SymbolRegular.Search24);
        // Filters on every keystroke by rebuilding the whole table.
        _search.TextChanged += (_, _) => Rebuild();
        var filterHost = Row(_search, SmallButton("Reset all", SymbolRegular.ArrowReset24, (_, _) =>
        {
            // Resets both the key/mouse bindings and the controller map, then goes through Changed
            // so the save, the table and the profile match all follow.
            Bindings.ResetAll(Ini);
            PadMap.ResetAll(Ini);
            Ws.Log("Key and controller bindings reset to the defaults.", LogLevel.Step);
            Changed();
        }, ControlAppearance.Secondary));
        Grid.SetColumn(filterHost, 1);
        tableHead.Children.Add(filterHost);
        Body.Children.Add(tableHead);

        var hint = Text("Click an action and press a key, click a mouse button or turn the wheel. " +
                        "Each action takes one key and one mouse input. × removes one, right-click unbinds the action. " +
                        "In the Controller column, pick the button for an action: one already in use swaps over.", "Faint");
        hint.Margin = new Thickness(2, 0, 0, 8);
        Body.Children.Add(hint);

        // Not closable, so it stays until Rebuild finds no shared or reserved inputs.
        _conflicts = new InfoBar { IsClosable = false, IsOpen = false, Severity = InfoBarSeverity.Warning, Margin = new Thickness(0, 0, 0, 8) };
        Body.Children.Add(_conflicts);

        // A card for the table only: the filter and the hint stay on the page,
        // above and outside the card.
        Body.Children.Add(new Card { Content = _table, Padding = new Thickness(12, 8, 12, 10) });

        // ---- the remap overlay (a page sheet with a scrim) --------------------
        _captureTitle = Text("", "PageTitle");
        _captureHelp = Text("", "Muted");
        _captureHelp.Margin = new Thickness(0, 4, 0, 12);
        _captureFeedback = Text("", "Muted");
        // Feedback only reports a key that cannot be bound, hence the warning brush.
        _captureFeedback.SetResourceReference(TextBlock.ForegroundProperty, "WarningTextBrush");
        _captureBoxText = Text("", "Faint");
        _captureBoxText.HorizontalAlignment = HorizontalAlignment.Center;
        _captureBoxText.VerticalAlignment = VerticalAlignment.Center;
        _captureBoxText.TextAlignment = TextAlignment.Center;
        // Target for mouse buttons and the wheel during key/mouse capture; in pad mode it only
        // shows status text.
        var captureBox = new Border
        {
            Height = 110,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = _captureBoxText,
            Tag = "capture-wheel",
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 10)
        };
        captureBox.SetResourceReference(Border.BackgroundProperty, "PanelDeepBrush");
        captureBox.SetResourceReference(Border.BorderBrushProperty, "AccentTextFillColorPrimaryBrush");
        // Mouse input goes to the box even though it never has focus, so read it
        // here rather than through the focus chain the keyboard uses.
        captureBox.PreviewMouseDown += (_, e) =>
        {
            // Handled even in pad mode, so a click in the box is consumed here instead of reaching
            // the overlay or other handlers.
            e.Handled = true;
            if (_padInput != null) { return; }       // mouse buttons are not pad buttons
            // MouseToken can return null for a button it has no name for; the overlay then stays
            // open waiting for another input.
            var name = InputMap.MouseToken(e.ChangedButton);
            if (name != null) { Commit(name); }
        };
        captureBox.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            if (_padInput != null) { return; }       // the wheel is not a pad button
            // A positive Delta is a turn away from the user: one notch of +120 commits "WheelUp"
            // and −120 commits "WheelDown".
            Commit(e.Delta > 0 ? "WheelUp" : "WheelDown");
        };

        _padChoices = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // A button with an empty SDL name is left out, because an empty string is what CommitPad
        // stores to unbind.
        foreach (var button in PadMap.Buttons.Where(b => b.Sdl.Length > 0))
        {
            var choice = new Button { Content = button.Label, Padding = new Thickness(8, 3, 8, 3),
                                      Margin = new Thickness(0, 0, 4, 4), FontSize = 12 };
            // Each choice commits the SDL name it was built for; the label is only what the user
            // reads.
            choice.Click += (_, _) => CommitPad(button.Sdl);
            _padChoices.Children.Add(choice);
        }
        // About 60 samples a second, so a short tap is still seen between two ticks.
        _padTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _padTimer.Tick += (_, _) => PollPad();    // a button pressed while binding
        var commands = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                        Margin = new Thickness(0, 8, 0, 0) };
        commands.Children.Add(SmallButton("Unbind", SymbolRegular.DismissCircle24, (_, _) =>
        {
            // Unbind follows the mode: pad mode stores an empty button, key mode passes null,
            // which Commit turns into an empty binding list.
            if (_padInput != null) { CommitPad(""); } else { Commit(null); }
        }, ControlAppearance.Secondary));
        commands.Children.Add(SmallButton("Cancel", SymbolRegular.ArrowLeft24, (_, _) => EndCapture(), ControlAppearance.Secondary));

        var captureCard = new StackPanel();
        captureCard.Children.Add(_captureTitle);
        captureCard.Children.Add(_captureHelp);
        captureCard.Children.Add(captureBox);
        captureCard.Children.Add(_padChoices);
        captureCard.Children.Add(_captureFeedback);
        captureCard.Children.Add(commands);
        var panel = new Border
        {
            Width = 500,
            Padding = new Thickness(22, 18, 22, 16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = captureCard,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        panel.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");

        // Hidden until a capture begins. The scrim is near-black at alpha 176 of 255. Focusable
        // lets it take keyboard focus, so key presses are not typed into the table behind it.
        _overlay = new Grid
        {
            Visibility = Visibility.Collapsed,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(176, 16, 16, 18)),
            Focusable = true
        };
        _overlay.Children.Add(panel);
        // Only clicks on the scrim itself close the overlay; clicks inside the panel have a
        // different OriginalSource.
        _overlay.MouseDown += (_, e) => { if (e.OriginalSource == _overlay) { EndCapture(); } };

        var stack = new Grid();
        // Clearing Content first frees Scroller if it is the page's current content, since a WPF
        // element can have only one parent.
        Content = null;
        stack.Children.Add(Scroller);
        stack.Children.Add(_overlay);
        Content = stack;
        // Listening at page level catches keys during capture whatever element has focus; the
        // handler passes them through untouched when no capture is open.
        PreviewKeyDown += Page_PreviewKeyDown;

        // The controller readout refreshes while the page is shown.
        var readout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // The timer runs for the page's whole life; it does the work only while the page is
        // visible.
        readout.Tick += (_, _) => { if (IsVisible) { UpdatePadStatus(); } };
        readout.Start();

        // A change in the pad's state marks it as responding; the readout is
        // refreshed when the pad was never heard or quiet for two minutes.
        var activity = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        activity.Tick += (_, _) =>
        {
            // Skips sampling while the game runs, while either capture is open (PollPad reads the
            // pad then) or when SDL is not available.
            if (!IsVisible || Ws.Game.Running || _target != null || _padInput != null || !SdlPad.Available) { return; }
            var state = SdlPad.State();
            if (_padState != null && state != _padState)
            {
                // The readout refreshes only on the first change or after two quiet minutes. A pad
                // last seen 3 minutes ago refreshes it; one seen 30 s ago does not, and the 1.5 s
                // readout catches up instead.
                bool refresh = _padSeen is not { } seen || DateTime.Now - seen > TimeSpan.FromMinutes(2);
                _padSeen = DateTime.Now;
                if (refresh) { UpdatePadStatus(); }
            }
            // Stored every tick, so only a difference from the previous 100 ms sample counts.
            _padState = state;
        };
        activity.Start();

        // Another port brings its own bindings and profiles.
        Ws.PortChanged += () => { Rebuild(); FillProfiles(); };
        // First fill at build time; OnShown repeats both whenever the page is shown again.
        Rebuild();
        FillProfiles();
    }

    /// <summary>
    /// Refreshes everything on show, since Ini and the saved profiles may have changed while
    /// another page was open.
    /// </summary>
    public override void OnShown() { UpdatePadStatus(); Rebuild(); FillProfiles(); }

    /// <summary>Lists the connected controllers: through SDL while the game is
    /// closed, and through the system's own detection otherwise.</summary>
    private void UpdatePadStatus()
    {
        // While the game runs the SDL branch is skipped by passing null into the pattern; a null
        // from SdlPad.Devices also falls through to Gamepads.Detect below.
        if ((Ws.Game.Running ? null : SdlPad.Devices()) is { } sdl)
        {
            if (sdl.Count == 0)
            {
                SetHint(_padStatus, "No controller connected. Plug one in or pair it over Bluetooth: it shows here right away. DualShock 4, DualSense, Xbox, Switch Pro and many generic pads work without extra tools.");
                return;
            }
            // the same pad listed twice shows once
            var devices = sdl.GroupBy(d => (d.Name, d.Supported)).Select(g => g.First()).ToList();
            var lines = devices.Select(d => d.Supported
                ? "● " + d.Name
                : "● " + d.Name + ": connected, but the game has no button layout for it. " +
                  "Switch the pad to its XInput / PC mode if it has one, or use Steam Input");
            // A pad whose state changed in the last two minutes counts as responding.
            bool responding = _padSeen is { } seen && DateTime.Now - seen < TimeSpan.FromMinutes(2);
            // The ready or pressing advice is added only when at least one pad has a button
            // layout; unsupported pads get just their own lines.
            SetHint(_padStatus, string.Join("\n", lines) +
                (devices.Any(d => d.Supported)
                    ? (responding
                        ? "\nResponding: ready to play. The game uses the pad you press."
                        : "\nDetected. Wireless pads show here while only the receiver is plugged in: press any button to check the pad is on.")
                    : ""));
            return;
        }
        // The system's detection only gives names and a Bluetooth flag, so this branch shows no
        // support or responding state.
        var pads = Gamepads.Detect();
        SetHint(_padStatus, pads.Count == 0
            ? "No controller connected. Plug one in or pair it over Bluetooth: it shows here right away."
            : "● " + string.Join("   ● ", pads.Select(p => p.Name + (p.Bluetooth ? " (Bluetooth)" : ""))) +
              (Ws.Game.Running ? "\nIn use by the game." : "\nConnected."));
    }

    // ---------------------------------------------------------------------
    // The table
    // ---------------------------------------------------------------------

    private Dictionary<string, List<ControlDef>> Usage()
    {
        // Maps each bound input name to the actions using it. Keys compare case-insensitively, so
        // "space" and "Space" land in one list. A list of two or more is a clash.
        var usage = new Dictionary<string, List<ControlDef>>(StringComparer.OrdinalIgnoreCase);
        foreach (var control in InputMap.Controls)
        {
            foreach (var name in Bindings.Get(Ini, control))
            {
                if (!usage.TryGetValue(name, out var list)) { usage[name] = list = []; }
                list.Add(control);
            }
        }
        return usage;
    }

    /// <summary>
    /// Throws away every row and builds the table again from Ini, so any change shows without
    /// updating rows one by one.
    /// </summary>
    private void Rebuild()
    {
        _table.Children.Clear();
        bool pc = Ini.Get("pc_controls", "1") != "0";
        var usage = Usage();
        // The search box's text is trimmed, so a filter of only spaces shows every action.
        var filter = _search?.Text.Trim() ?? "";

        // The column header names every action below it, so the first column
        // reads as a list rather than as stray labels.
        _table.Children.Add(TableRow(Header("Action"), Header("Keyboard & mouse"), Header("Controller"), new FrameworkElement(), header: true));

        // GroupBy keeps the groups in the order of their first action in InputMap.Controls, and
        // the actions in their listed order within each group.
        foreach (var group in InputMap.Controls.GroupBy(c => c.Group))
        {
            var shown = group.Where(c => Matches(c, filter)).ToList();
            // A group with no matching action is left out, header and all.
            if (shown.Count == 0) { continue; }

            var header = Text(group.Key.ToUpperInvariant(), "StatLabel");
            header.FontWeight = FontWeights.SemiBold;
            header.Margin = new Thickness(4, 14, 0, 4);
            _table.Children.Add(header);

            foreach (var control in shown)
            {
                // The action's name, with its description under it when there is one.
                var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                name.Children.Add(new TextBlock { Text = control.Label, FontSize = 13.5 });
                if (control.Hint.Length > 0) { name.Children.Add(Text(control.Hint, "Faint")); }

                // The reset control is always in the same place, so that the
                // row does not shift sideways when it appears and disappears.
                // A human label, not the SDL name it stores as.
                var reset = new Button { Icon = Icon(SymbolRegular.ArrowReset24), Appearance = ControlAppearance.Transparent,
                                         ToolTip = "Back to the default (" + Describe(control.Default) + ")", Padding = new Thickness(6),
                                         VerticalAlignment = VerticalAlignment.Center,
                                         Visibility = Bindings.IsDefault(Ini, control)
                        && (PadMap.InputFor(control) is not { } resetInput
                            || PadMap.IsDefault(Ini, resetInput))
                    ? Visibility.Hidden : Visibility.Visible };
                // The reset button above is Hidden rather than Collapsed when the keys are default
                // and the pad input is absent or default. This keeps the column's space. Clicking
                // it resets the pad input before storing the default keys; Store then runs Changed
                // once for both.
                reset.Click += (_, _) =>
                {
                    // restoring the default restores the controller's too, so
                    // the two always read the way they did before the remap
                    if (PadMap.InputFor(control) is { } input) { PadMap.Reset(Ini, input); }
                    Store(control, InputMap.Split(control.Default));
                };

                // Shown but disabled while PC controls are off, so the layout can still be read.
                var keysCell = Cell(control, usage);
                keysCell.IsEnabled = pc;
                var row = TableRow(name, keysCell, PadCell(control), reset);
                _table.Children.Add(row);
            }
        }

        // Each clash reads as the input's display name followed by its actions' labels in
        // brackets.
        var clashing = usage.Where(u => u.Value.Count > 1).Select(u =>
            $"{InputMap.Display(u.Key)} ({string.Join(", ", u.Value.Select(c => c.Label))})").ToList();
        // Keys the port uses for itself.
        var reserved = usage.Keys.Where(InputMap.Reserved.ContainsKey)
                                 .Select(k => InputMap.Reserved[k]).ToList();
        var notes = new List<string>();
        if (clashing.Count > 0) { notes.Add("Used by more than one action: " + string.Join("; ", clashing)); }
        if (reserved.Count > 0) { notes.Add("Also used by the port: " + string.Join("; ", reserved)); }
        // The bar title prefers "Shared inputs" when both kinds of note are present; the message
        // lists both.
        _conflicts.IsOpen = notes.Count > 0;
        _conflicts.Title = clashing.Count > 0 ? "Shared inputs" : "Reserved keys";
        _conflicts.Message = string.Join("\n", notes);
    }

    /// <summary>
    /// Splits a stored binding string and shows the inputs' display names. A null or empty split
    /// reads "not bound".
    /// </summary>
    private static string Describe(string? value)
    {
        var names = InputMap.Split(value);
        return names == null || names.Count == 0 ? "not bound" : string.Join(", ", names.Select(InputMap.Display));
    }

    /// <summary>
    /// Case-insensitive substring match. An empty filter matches everything. A filter of "wheel"
    /// finds an action with "WheelUp" bound, because both the raw name and its display text are
    /// tested.
    /// </summary>
    private bool Matches(ControlDef control, string filter)
    {
        if (filter.Length == 0) { return true; }
        // An action matches on its name, its description, its pad input or
        // the inputs bound to it.
        bool HasText(string s) => s.Contains(filter, StringComparison.OrdinalIgnoreCase);
        bool NameMatches(string n) => HasText(n) || HasText(InputMap.Display(n));
        if (HasText(control.Label) || HasText(control.Hint)) { return true; }
        if (control.Pad != null && HasText(control.Pad)) { return true; }
        return Bindings.Get(Ini, control).Any(NameMatches);
    }

    /// <summary>
    /// Four columns: 240 px name, keys and controller sharing the rest 1.6 : 1, and 40 px for the
    /// reset button. With 800 px, 520 px remain: 320 for keys and 200 for the controller.
    /// </summary>
    private static Grid TableRow(FrameworkElement name, FrameworkElement keys, FrameworkElement pad, FrameworkElement action, bool header = false)
    {
        // Header rows get no minimum height; action rows are at least 40 px tall so rows with and
        // without chips line up.
        var grid = new Grid { Margin = new Thickness(0, header ? 4 : 1, 0, header ? 2 : 1), MinHeight = header ? 0 : 40 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        name.Margin = new Thickness(4, 0, 8, 0);
        Grid.SetColumn(keys, 1);
        Grid.SetColumn(pad, 2);
        Grid.SetColumn(action, 3);
        keys.Margin = new Thickness(header ? 10 : 4, 0, 4, 0);
        pad.Margin = new Thickness(10, 0, 0, 0);
        grid.Children.Add(name);
        grid.Children.Add(keys);
        grid.Children.Add(pad);
        grid.Children.Add(action);
        return grid;
    }

    private static TextBlock Header(string text)
    {
        var h = Text(text, "StatLabel");
        h.FontWeight = FontWeights.SemiBold;
        return h;
    }

    /// <summary>Every bound input is its own chip with a × so it can be removed,
    /// and the whole cell opens the capture for adding another without having
    /// to find a separate add button first.</summary>
    private FrameworkElement Cell(ControlDef control, Dictionary<string, List<ControlDef>> usage)
    {
        // Builds one chip per bound name, a "Not bound" note when there are none, and a changed
        // dot, all inside a button that opens the capture.
        var names = Bindings.Get(Ini, control);
        var wrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };

        foreach (var name in names)
        {
            // Lists the other actions on the same input; the action itself is excluded, so a chip
            // is marked only when it really clashes.
            var clashesWith = usage.TryGetValue(name, out var sharers)
                ? sharers.Where(c => c != control).ToList() : [];
            var reservedFor = InputMap.Reserved.TryGetValue(name, out var reserved) ? reserved : null;

            var label = new TextBlock { Text = InputMap.Display(name), FontSize = 12,
                                        VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");

            // "Key" and "Mouse" as the icon, not the word repeated with the name.
            var kind = new SymbolIcon { Symbol = InputMap.IsMouse(name) ? SymbolRegular.CursorHover24 : SymbolRegular.Keyboard24,
                FontSize = 11, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            kind.SetResourceReference(System.Windows.Controls.Page.ForegroundProperty, "TextFillColorTertiaryBrush");

            var remove = new System.Windows.Controls.Button { Content = new SymbolIcon { Symbol = SymbolRegular.Dismiss24, FontSize = 10 },
                                      Margin = new Thickness(6, 0, -3, 0), Padding = new Thickness(2),
                                      ToolTip = "Remove" };
            remove.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
            remove.Click += (_, e) =>
            {
                // Click is a bubbling routed event, and the host button below also handles Click;
                // marking it handled stops the × from opening the capture as well.
                e.Handled = true;
                // Re-reads the bindings at click time and drops every entry equal to this name,
                // ignoring case.
                Store(control, Bindings.Get(Ini, control)
                    .Where(b => !b.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList());
            };

            var chip = new Border { Child = Row(kind, label, remove) };
            chip.SetResourceReference(FrameworkElement.StyleProperty, "Chip");
            // Warning colours on both the border and the text. The tooltip joins the clash line
            // and the reserved text, leaving out whichever is null.
            if (clashesWith.Count > 0 || reservedFor != null)
            {
                chip.SetResourceReference(Border.BorderBrushProperty, "WarningTextBrush");
                label.SetResourceReference(TextBlock.ForegroundProperty, "WarningTextBrush");
                chip.ToolTip = string.Join("\n", new[]
                {
                    clashesWith.Count > 0 ? "Also bound to: " + string.Join(", ", clashesWith.Select(c => c.Label)) : null,
                    reservedFor
                }.Where(t => t != null));
            }
            wrap.Children.Add(chip);
        }

        if (names.Count == 0)
        {
            var none = Text("Not bound", "Faint");
            none.FontStyle = FontStyles.Italic;
            none.Margin = new Thickness(2, 0, 8, 0);
            none.VerticalAlignment = VerticalAlignment.Center;
            wrap.Children.Add(none);
        }
        // A dot marks a control changed from its default.
        if (!Bindings.IsDefault(Ini, control))
        {
            var changed = new Ellipse { Width = 5, Height = 5, Margin = new Thickness(6, 0, 0, 0),
                ToolTip = "Changed from the default" };
            changed.SetResourceReference(Shape.FillProperty, "AccentTextFillColorPrimaryBrush");
            wrap.Children.Add(changed);
        }

        // The whole cell opens the capture, which is what adds the next binding.
        // Right-click clears.
        var host = new System.Windows.Controls.Button { Content = wrap, Padding = new Thickness(6, 2, 6, 2),
                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                ToolTip = "Click to set a key or mouse input for " + control.Label + ". Right-click to unbind." };
        host.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        // A left click opens key/mouse capture for this action; Commit then adds the captured
        // input through Bindings.Assign.
        host.Click += (_, _) => BeginCapture(control);
        // Right-click stores an empty list, clearing every key and mouse input of the action in
        // one go.
        host.MouseRightButtonUp += (_, e) => { e.Handled = true; Store(control, []); };
        return host;
    }

    // ---------------------------------------------------------------------
    // The controller column
    // ---------------------------------------------------------------------

    /// <summary>Which button the action's controller input is on, opening the
    /// same picker the remap uses.</summary>
    private FrameworkElement PadCell(ControlDef control)
    {
        // PadMap.InputFor is null for actions the pad editor does not map; those show plain text
        // and cannot be clicked.
        var input = PadMap.InputFor(control);
        if (input == null)
        {
            // Inputs the pad editor does not map show the game's button, with
            // the sticks swapped when they are.
            var fixedName = control.Pad ?? "—";
            // Only the two stick names swap; with the flag on "Left stick" reads "Right stick",
            // and other names are unchanged.
            if (Ini.Flag("pad_swap_sticks"))
            {
                fixedName = fixedName == "Left stick" ? "Right stick"
                          : fixedName == "Right stick" ? "Left stick" : fixedName;
            }
            var fixedText = Text(fixedName, "Faint");
            fixedText.VerticalAlignment = VerticalAlignment.Center;
            return fixedText;
        }

        // PadMap.Main yields an empty string when the input has no button, which the chip shows as
        // "Not bound".
        var button = PadMap.Main(Ini, input);
        var chip = new Button { Content = button.Length == 0 ? "Not bound" : PadMap.Label(button),
                                Icon = Icon(SymbolRegular.Games24),
                                Padding = new Thickness(8, 3, 10, 3), FontSize = 12.5,
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                ToolTip = "The controller button for this action (the game's " + control.Pad
                                        + "). Click, then press a button on the pad." };
        // A rebound button shows in bold.
        if (!PadMap.IsDefault(Ini, input)) { chip.FontWeight = FontWeights.SemiBold; }
        // Opens the same overlay as the key capture, in pad mode for this input.
        chip.Click += (_, _) => BeginPadCapture(control, input);
        return chip;
    }

    private void BeginPadCapture(ControlDef control, string input)
    {
        // Clearing _target turns off the key/mouse path, so keys and clicks in the box cannot
        // commit a keyboard binding here.
        _target = null;
        _padControl = control;
        _padInput = input;
        _captureTitle.Text = "Controller button for " + control.Label;
        // Presses are read only while the game is closed and SDL is available; otherwise the user
        // can only pick from the buttons below.
        var reading = !Ws.Game.Running && SdlPad.Available;
        _captureHelp.Text = reading
            ? "Press the button on your controller, or pick one below. Esc cancels. A button another action uses swaps over."
            : Ws.Game.Running
                ? "Pick a button below (pressing one works while the game is closed)."
                : "Pick a button below.";
        _captureBoxText.Text = reading ? "Waiting for a button…" : "Controller input is not available right now";
        _padChoices.Visibility = Visibility.Visible;
        _captureFeedback.Text = "";
        _overlay.Visibility = Visibility.Visible;
        _overlay.Focus();
        System.Windows.Input.Keyboard.Focus(_overlay);
        // Takes the held set before starting the timer, so a button already down when the picker
        // opens is not committed at once.
        if (reading) { _padHeld = SdlPad.Held(); _padTimer.Start(); }
    }

    /// <summary>The button that just became "on" while binding: SDL's own
    /// notion of pressed, sampled while the overlay is open.</summary>
    private void PollPad()
    {
        // Stops itself once the capture has ended or the game has started, even if EndCapture has
        // not stopped it yet.
        if (_padInput == null || Ws.Game.Running) { _padTimer.Stop(); return; }
        var now = SdlPad.Held();
        // A button counts as pressed only when it appears in this sample and not the last. If
        // several appear at once, the first in the order Held returns them wins.
        var down = now.Except(_padHeld).FirstOrDefault();
        // Updating the baseline on every tick means a release followed by a press is seen as a new
        // press.
        _padHeld = now;
        if (down != null) { CommitPad(down); }
    }

    /// <summary>
    /// Assigns the picked button, or "" to unbind, to the input being picked, then closes the
    /// overlay.
    /// </summary>
    private void CommitPad(string button)
    {
        if (_padInput == null || _padControl == null) { return; }
        // Copied first because EndCapture nulls both fields.
        var input = _padInput;
        var control = _padControl;
        EndCapture();
        PadMap.Assign(Ini, input, button);
        Changed();
        Ws.Log($"Controller: {control.Label} on {(button.Length > 0 ? PadMap.Label(button) : "nothing")}.", LogLevel.Step);
    }

    /// <summary>
    /// Replaces the action's whole key/mouse list; an empty list unbinds it.
    /// </summary>
    private void Store(ControlDef control, List<string> names)
    {
        Bindings.Set(Ini, control, names);
        Changed();
    }

    /// <summary>
    /// Every edit ends here. The save is scheduled, the table is rebuilt, and the dropdown is
    /// refilled because the bindings may now match a profile, or no longer match one.
    /// </summary>
    private void Changed()
    {
        Ws.SaveSoon();
        Rebuild();
        FillProfiles();
    }

    // ---------------------------------------------------------------------
    // Capture
    // ---------------------------------------------------------------------

    private void BeginCapture(ControlDef control)
    {
        // Switches the overlay to key/mouse mode: _padInput is cleared and the pad buttons are
        // hidden.
        _target = control;
        _padInput = null;
        _captureTitle.Text = "Bind " + control.Label;
        _captureHelp.Text = "Press a key, or click / scroll inside the box. Esc cancels.";
        _captureBoxText.Text = "Click or scroll here";
        _padChoices.Visibility = Visibility.Collapsed;
        _captureFeedback.Text = "";
        _overlay.Visibility = Visibility.Visible;
        // Focus the overlay so the keys go to the capture.
        _overlay.Focus();
        System.Windows.Input.Keyboard.Focus(_overlay);
    }

    /// <summary>
    /// Closes the overlay and clears both modes; calling it while nothing is open only repeats
    /// those resets.
    /// </summary>
    private void EndCapture()
    {
        _overlay.Visibility = Visibility.Collapsed;
        _target = null;
        _padInput = null;
        _padControl = null;
        _padTimer.Stop();
    }

    /// <summary>
    /// Commits the captured input to the action being captured, or unbinds it when name is null.
    /// </summary>
    private void Commit(string? name)
    {
        // The action is read before EndCapture, which clears _target.
        if (_target == null) { return; }
        var control = _target;
        EndCapture();
        if (name == null) { Bindings.Set(Ini, control, []); }
        else { Bindings.Assign(Ini, control, name, true); }
        Changed();
        // Logs the action's full binding list after the change, not just the input just added.
        Ws.Log(control.Label + ": " + Describe(InputMap.Join(Bindings.Get(Ini, control))), LogLevel.Step);
    }

    private void Page_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With no capture open the key is left unhandled, so normal keyboard use of the page
        // continues.
        if (_target == null && _padInput == null) { return; }
        e.Handled = true;
        // Alt combinations and F10 arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (_padInput != null)                       // picking a pad button by key is not a thing
        {
            // In pad mode every key is swallowed; only Escape does anything, and it cancels.
            if (key == System.Windows.Input.Key.Escape) { EndCapture(); }
            return;
        }
        // Escape cancels only without modifiers; Shift+Escape goes on to the key lookup below like
        // any other key.
        if (key == System.Windows.Input.Key.Escape && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            EndCapture();
            return;
        }
        // InputMap.SdlKeyName returns null for keys it has no SDL name for; the overlay then stays
        // open with a message.
        var name = InputMap.SdlKeyName(key);
        if (name == null)
        {
            _captureFeedback.Text = $"{key} cannot be bound; try another key.";
            return;
        }
        Commit(name);
    }

    // ---------------------------------------------------------------------
    // Profiles
    // ---------------------------------------------------------------------

    private static bool SameBindings(Dictionary<string, string> a, Dictionary<string, string> b) =>
        InputMap.Controls.All(c =>
        {
            // A missing entry counts as the control's default, so a profile that leaves out an
            // action equals one listing its default. Order matters: "A,B" and "B,A" differ. Names
            // compare ignoring case.
            var left = InputMap.Split(a.TryGetValue(c.Name, out var aValue) ? aValue : c.Default);
            var right = InputMap.Split(b.TryGetValue(c.Name, out var bValue) ? bValue : c.Default);
            return left.Count == right.Count && left.Zip(right)
                .All(p => p.First.Equals(p.Second, StringComparison.OrdinalIgnoreCase));
        });

    /// <summary>
    /// Prefers the profile last chosen under "controls_profile" when it matches; otherwise it takes
    /// the first matching profile in list order, or null.
    /// </summary>
    private ControlProfiles.Profile? Matching()
    {
        var current = ControlProfiles.Current(Ini);
        var chosen = S.Str("controls_profile");
        return _profiles.FirstOrDefault(p => p.Name == chosen && SameBindings(p.Bindings, current))
            ?? _profiles.FirstOrDefault(p => SameBindings(p.Bindings, current));
    }

    /// <summary>The dropdown lists the profiles and, when the current bindings
    /// match none of them, a Custom entry at the top: the current layout must
    /// always be selectable so reopening the page reads the way it reads. When
    /// two profiles are the same, the one you last chose is the one shown.</summary>
    private void FillProfiles()
    {
        // Set for the whole repopulation, so the SelectionChanged raised by Clear and by setting
        // SelectedItem is ignored.
        _fillingProfiles = true;
        _profiles = ControlProfiles.All();
        _profileBox.Items.Clear();
        var match = Matching();
        // The Custom item's Tag is null, so the lookup below finds it exactly when nothing
        // matches.
        if (match == null) { _profileBox.Items.Add(new ComboBoxItem { Content = "Custom (not saved)", Tag = null }); }
        foreach (var profile in _profiles)
        {
            _profileBox.Items.Add(new ComboBoxItem { Content = profile.BuiltIn ? profile.Name + " (built in)" : profile.Name, Tag = profile });
        }
        // First always finds an item: either the Custom entry when match is null, or the matched
        // profile's entry, compared by reference.
        _profileBox.SelectedItem = _profileBox.Items.OfType<ComboBoxItem>().First(i => (object?)i.Tag == match);
        SetHint(_profileHint, match == null ? "Your current bindings are not saved in a profile. Use Save as… to keep them"
            : string.Join("  ·  ", new[] { match.Description, match.Author.Length > 0 ? "by " + match.Author : "" }.Where(t => t.Length > 0)));
        // Built-in profiles cannot be deleted, and neither can the Custom entry.
        _deleteProfile.IsEnabled = match is { BuiltIn: false };
        _fillingProfiles = false;
    }

    private void ProfileChosen()
    {
        // Ignores selections made while filling and a pick of the Custom entry, whose Tag is not a
        // profile.
        if (_fillingProfiles || _profileBox.SelectedItem is not ComboBoxItem { Tag: ControlProfiles.Profile profile }) { return; }
        // Asks only when the current bindings exist in no profile. Declining refills the list,
        // which puts the selection back on Custom.
        if (Matching() == null
            && !Prompt.Confirm("Replace your bindings?",
                "Your current bindings are not saved in a profile. Using \"" + profile.Name + "\" replaces them.",
                "Use profile"))
        {
            FillProfiles();
            return;
        }
        // Applies the profile's bindings to Ini, with S passed alongside; Changed then saves and
        // refreshes.
        ControlProfiles.Apply(S, Ini, profile);
        Ws.Log("Control profile: " + profile.Name, LogLevel.Step);
        Changed();
    }

    /// <summary>
    /// Wraps the live bindings and pad map in a profile. The name comes from the matching profile,
    /// then the last chosen name, then "My controls".
    /// </summary>
    private ControlProfiles.Profile CurrentAsProfile()
    {
        var match = Matching();
        var name = match?.Name ?? (S.Str("controls_profile") is { Length: > 0 } chosen ? chosen : "My controls");
        return new ControlProfiles.Profile(name, match?.Author ?? S.Str("profile_author"),
            match?.Description ?? "", ControlProfiles.Current(Ini), match?.BuiltIn ?? false, "", PadMap.Current(Ini));
    }

    private void SaveProfile()
    {
        var current = CurrentAsProfile();
        // The name field starts empty for a built-in profile, because saving under a built-in name
        // is refused below.
        var values = Prompt.Ask("Save profile",
            "Saves your current bindings so you can switch back to them or share them.",
            [new Prompt.Field("Name", current.BuiltIn ? "" : current.Name, "My controls"),
             new Prompt.Field("Author", S.Str("profile_author"), "Optional"),
             new Prompt.Field("Description", current.Description, "What the layout is good for (optional)", Multiline: true)]);
        if (values == null) { return; }
        var name = values[0].Trim();
        // A blank name falls back to "My controls".
        if (name.Length == 0) { name = "My controls"; }
        // Built-in names are reserved whatever their case.
        if (ControlProfiles.BuiltIns.Any(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            Prompt.Tell("Choose another name", "\"" + name + "\" is a built-in profile.");
            return;
        }
        // Overwriting a user profile of the same name needs confirmation.
        if (_profiles.Any(p => !p.BuiltIn && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            && !Prompt.Confirm("Replace the profile?", "A profile called \"" + name + "\" already exists.", "Replace"))
        {
            return;
        }
        // The author is remembered for the next save even if this one fails.
        S.Set("profile_author", values[1].Trim());
        var profile = new ControlProfiles.Profile(name, values[1].Trim(), values[2].Trim(), ControlProfiles.Current(Ini),
            false, "", PadMap.Current(Ini));
        try
        {
            ControlProfiles.Save(profile);
            // Recording the name lets Matching prefer this profile over an identical one.
            S.Set("controls_profile", name);
            Ws.SaveSoon();
            Ws.Log("Saved control profile \"" + name + "\".", LogLevel.Good);
        }
        catch (Exception e) { Ws.Log("Could not save the profile: " + e.Message, LogLevel.Bad); }
        // Refills whether or not the save worked, so the dropdown shows what is on disk.
        FillProfiles();
    }

    private void DeleteProfile()
    {
        // Acts on the selected item, which FillProfiles keeps on the matched profile; the Custom
        // entry and built-ins are ignored.
        if (_profileBox.SelectedItem is not ComboBoxItem { Tag: ControlProfiles.Profile profile } || profile.BuiltIn) { return; }
        if (!Prompt.Confirm("Delete the profile?",
                "\"" + profile.Name + "\" is removed from this PC. Your current bindings stay as they are.", "Delete")) { return; }
        try
        {
            ControlProfiles.Delete(profile);
            Ws.Log("Deleted control profile \"" + profile.Name + "\".", LogLevel.Step);
        }
        catch (Exception e) { Ws.Log("Could not delete the profile: " + e.Message, LogLevel.Bad); }
        FillProfiles();
    }

    private void CopyProfile()
    {
        // Copies the current layout, which may be a match of a saved profile or the live Custom
        // bindings.
        System.Windows.Clipboard.SetText(ControlProfiles.ToJson(CurrentAsProfile()));
        Ws.Log("Profile JSON copied. Paste it on any paste site and share the link.", LogLevel.Good);
    }

    private void ExportProfile()
    {
        var current = CurrentAsProfile();
        // Suggests the profile's name as the file name.
        var dialog = new SaveFileDialog { Title = "Export control profile", FileName = current.Name + ".json",
                                          Filter = "Control profile|*.json" };
        if (dialog.ShowDialog() != true) { return; }
        try
        {
            File.WriteAllText(dialog.FileName, ControlProfiles.ToJson(current));
            Ws.Log("Profile exported: " + dialog.FileName, LogLevel.Good);
        }
        catch (Exception e) { Ws.Log("Could not export the profile: " + e.Message, LogLevel.Bad); }
    }

    private void ImportFile()
    {
        var dialog = new OpenFileDialog { Title = "Import control profile", Filter = "Control profile|*.json|All files|*.*" };
        if (dialog.ShowDialog() != true) { return; }
        // Read and parse errors alike end in a message box, and nothing changes.
        try { Offer(ControlProfiles.Parse(File.ReadAllText(dialog.FileName))); }
        catch (Exception e) { Prompt.Tell("Could not import", e.Message); }
    }

    private async Task ImportLinkAsync()
    {
        var values = Prompt.Ask("Import from a link",
            "Paste a link to a shared profile: a Pastebin, GitHub Gist or file, Rentry, hastebin, paste.rs, pastes.dev or dpaste link, or any link that shows the raw JSON.",
            [new Prompt.Field("Link", "", "https://pastebin.com/…")]);
        // A cancelled dialog or an empty link does nothing.
        if (values == null || values[0].Trim().Length == 0) { return; }
        try
        {
            Ws.Log("Downloading the profile…", LogLevel.Step);
            Offer(await ControlProfiles.DownloadAsync(values[0]));
        }
        catch (Exception e)
        {
            // A FormatException's message is shown as it is; any other error gets its innermost
            // message behind a fixed prefix.
            Prompt.Tell("Could not import", e is FormatException ? e.Message
                : "The link could not be read: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Shows what an imported profile would change and, if the user accepts, saves it under a free
    /// name and applies it.
    /// </summary>
    private void Offer(ControlProfiles.Parsed parsed)
    {
        var profile = parsed.Profile;
        var current = ControlProfiles.Current(Ini);
        // Compares each action on its own by passing single-entry dictionaries to SameBindings; an
        // action the profile leaves out counts as its default.
        var changed = InputMap.Controls.Where(c => !SameBindings(new() { [c.Name] = profile.Bindings.GetValueOrDefault(c.Name, c.Default) },
                                                                  new() { [c.Name] = current[c.Name] }))
                                       .Select(c => "  " + c.Label + ": " + Describe(profile.Bindings.GetValueOrDefault(c.Name, c.Default))).ToList();
        var paragraphs = new List<string>();
        if (profile.Author.Length > 0) { paragraphs.Add("by " + profile.Author); }
        if (profile.Description.Length > 0) { paragraphs.Add(profile.Description); }
        // Lists at most 12 changed actions, with an ellipsis when there are more.
        paragraphs.Add(changed.Count == 0 ? "It is the same as your current bindings."
            : $"Changes {changed.Count} of {InputMap.Controls.Length} actions:\n" + string.Join("\n", changed.Take(12))
              + (changed.Count > 12 ? "\n  …" : ""));
        // Shows at most six of the parse notes.
        if (parsed.Notes.Count > 0) { paragraphs.Add("Notes:\n  " + string.Join("\n  ", parsed.Notes.Take(6))); }
        if (!Prompt.Confirm("Import \"" + profile.Name + "\"?", string.Join("\n\n", paragraphs), "Save and use")) { return; }

        var name = profile.Name;
        // Finds a free name ignoring case, against both user and built-in profiles. If "Fast" and
        // "Fast (2)" exist, the import becomes "Fast (3)".
        for (var n = 2; _profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
        {
            name = $"{profile.Name} ({n})";
        }
        profile = profile with { Name = name };
        // A failed save is only logged; the profile is still applied to the live bindings.
        try { ControlProfiles.Save(profile); } catch (Exception e) { Ws.Log("Could not save the imported profile: " + e.Message, LogLevel.Bad); }
        ControlProfiles.Apply(S, Ini, profile);
        Ws.Log("Imported control profile \"" + name + "\".", LogLevel.Good);
        Changed();
    }
}
