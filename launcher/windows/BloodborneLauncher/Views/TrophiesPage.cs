/*
 * Builds the launcher's trophy page and keeps it in step with the trophy tracker. The constructor
 * assembles a stats card, a filterable list of every trophy and the notification settings, then
 * subscribes Refresh to the tracker's change event. Refresh reads the shared tracker: it updates
 * the headline figures on every call, but rebuilds the grade counts and trophy list only when the
 * filter or the unlocked set has changed. OnShown refreshes and starts a background check of the
 * bundled probe executable, whose result is cached in a static field shared by every instance of
 * the page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BloodborneLauncher.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

/// <summary>What every Bloodborne trophy is, how far the player's got, and how the
/// in-game notification behaves.</summary>
public sealed class TrophiesPage : LauncherPage
{
    /// <summary>
    /// Completion figure in whole percent, set by Refresh.
    /// </summary>
    private readonly TextBlock _percent = new() { FontSize = 40, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _count = Text("", "RowTitle");
    private readonly TextBlock _points = Text("", "Faint");
    private readonly TextBlock _baseText, _dlcText;
    private readonly ProgressBar _overall, _base, _dlc;
    private readonly UniformGrid _grades = new() { Rows = 1, Margin = new Thickness(0, 16, 0, 0) };
    private readonly StackPanel _list = new();
    private readonly InfoBar _support;
    /// <summary>
    /// Static cache of frozen brushes, one per grade, filled lazily by GradeBrush.
    /// </summary>
    private static readonly Dictionary<Grade, Brush> GradeBrushes = new();
    private readonly TextBlock _logHint;
    /// <summary>
    /// Tag of the selected filter item: "all", "earned" or "locked"; Refresh compares against these
    /// literals.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Filter plus unlocked set as last rendered; starts null, so the first Refresh always builds
    /// the list.
    /// </summary>
    private string _shown;

    public TrophiesPage() : base("Trophies", "Bloodborne's 40 trophies, your completion rate, and the notification shown in game when one unlocks.")
    {
        // Warning banner, opened by CheckSupportAsync only when the game can't report trophies and
        // no log exists yet.
        _support = new InfoBar
        {
            IsClosable = false,
            Severity = InfoBarSeverity.Warning,
            Margin = new Thickness(0, 14, 0, 0),
        };
        Body.Children.Add(_support);
        var stats = new Card { Margin = new Thickness(0, 18, 0, 0) };
        var panel = new StackPanel();
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition());
        _percent.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        top.Children.Add(_percent);
        var right = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(Text("COMPLETION", "StatLabel"));
        right.Children.Add(_count);
        right.Children.Add(_points);
        Grid.SetColumn(right, 1);
        top.Children.Add(right);
        panel.Children.Add(top);
        // The tracker's Completion is a fraction, so bars run from 0 to 1 rather than 0 to 100.
        _overall = Bar(10);
        _overall.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(_overall);
        var parts = new UniformGrid { Rows = 1, Margin = new Thickness(0, 14, 0, 0) };
        parts.Children.Add(Part("Bloodborne", out _baseText, out _base));
        parts.Children.Add(Part("The Old Hunters", out _dlcText, out _dlc));
        panel.Children.Add(parts);
        panel.Children.Add(_grades);
        stats.Content = panel;
        Body.Children.Add(stats);

        var header = new Grid { Margin = new Thickness(2, 24, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = Text("All trophies", "GroupHeader");
        label.Margin = new Thickness(0);
        label.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(label);
        var filter = new ComboBox { Width = 150 };
        foreach (var (name, id) in new[] { ("All", "all"), ("Earned", "earned"), ("Locked", "locked") })
            filter.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        ComboSearch.Attach(filter);
        // The initial selection is set before the handler is attached, so it doesn't trigger a
        // Refresh.
        filter.SelectedIndex = 0;
        filter.SelectionChanged += (_, _) =>
        {
            _filter = (string)((ComboBoxItem)filter.SelectedItem).Tag;
            Refresh();
        };
        Grid.SetColumn(filter, 1);
        header.Children.Add(filter);
        Body.Children.Add(header);
        Body.Children.Add(_list);

        Group("Notification");
        SettingToggle(SymbolRegular.Alert24, "Show in game",
            "A small banner in a corner of the game's screen, without taking focus. In fullscreen it needs Display › Borderless fullscreen",
            "trophy_notifications");
        ComboRow(SymbolRegular.Location24, "Position", null, new Choice[]
            {
                new("Top right", "top-right"),
                new("Top left", "top-left"),
                new("Bottom right", "bottom-right"),
                new("Bottom left", "bottom-left"),
            },
            () => S.Str("trophy_position"), v => S.Set("trophy_position", v));
        SettingToggle(SymbolRegular.Speaker124, "Play a sound", null, "trophy_sound");
        SliderRow(SymbolRegular.Speaker224, "Volume", null, 0, 100, 5,
            () => S.Int("trophy_volume"), v => S.Set("trophy_volume", (int)v));
        Add(Card(SymbolRegular.MusicNote224, "Sound file", "A .wav of your own; empty uses the built-in chime", Row(
            SmallButton("Choose…", SymbolRegular.FolderOpen24, (_, _) => ChooseSound()),
            IconButton(SymbolRegular.Dismiss24, "Use the built-in chime", (_, _) =>
            {
                // An empty path selects the built-in chime, as the card's description says.
                S.Set("trophy_sound_file", "");
                Ws.SaveSoon();
                Ws.Log("Trophy sound: built-in chime.", LogLevel.Step);
            })), out _));
        Add(Card(SymbolRegular.AlertOn24, "Try it", "Shows a sample notification and plays the sound",
            SmallButton("Test", SymbolRegular.Trophy24, (_, _) => TrophyToast.Announce(TrophyTracker.ById[14])), out _));
        Add(Card(SymbolRegular.Document24, "Trophy log", "", IconButton(SymbolRegular.FolderOpen20, "Open the saves folder",
            (_, _) => Paths.OpenFolder(GameEnvironment.UserDir(S))), out _logHint));
        Add(Card(SymbolRegular.ArrowReset24, "Reset trophy progress",
            "Starts trophies and completion over, for a fresh run. The old log is kept as a backup",
            SmallButton("Reset…", SymbolRegular.ArrowReset24, (_, _) => ResetProgress()), out _));
        // Subscribed for the page's lifetime; any tracker change re-runs Refresh.
        Ws.TrophiesChanged += Refresh;
    }

    private void ResetProgress()
    {
        // With nothing unlocked there's nothing to reset, so it tells the user instead of asking.
        if (Ws.Trophies.Count == 0)
        {
            Prompt.Tell("Reset trophy progress", "There is no trophy progress to reset.");
            return;
        }
        if (!Prompt.Confirm("Reset trophy progress",
            $"All {Ws.Trophies.Count} unlocked trophies and the completion rate start over. Your saves are not touched, "
            + "and the current trophy log is kept as a backup in the saves folder.", "Reset"))
            return;
        try
        {
            // Reset returns the backup's path, or null when no backup was made; the log message
            // depends on which.
            var backup = Ws.Trophies.Reset();
            Ws.Log(backup == null ? "Trophy progress reset." : "Trophy progress reset. Backup: " + backup, LogLevel.Good);
        }
        catch (Exception e) { Ws.Log("Could not reset trophy progress: " + e.Message, LogLevel.Bad); }
        Refresh();
    }

    private static ProgressBar Bar(double height)
    {
        var bar = new ProgressBar { Height = height, Minimum = 0, Maximum = 1 };
        bar.SetResourceReference(Control.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        return bar;
    }

    /// <summary>
    /// One labelled section with a right-aligned "had / of" text over a thin bar; both controls go
    /// back to the caller so Refresh can update them.
    /// </summary>
    private static StackPanel Part(string name, out TextBlock text, out ProgressBar bar)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        var row = new Grid();
        row.Children.Add(Text(name, "Muted"));
        text = Text("", "Faint");
        text.HorizontalAlignment = HorizontalAlignment.Right;
        row.Children.Add(text);
        panel.Children.Add(row);
        bar = Bar(5);
        bar.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(bar);
        return panel;
    }

    public override void OnShown()
    {
        Refresh();
        // Runs without being awaited so the page shows at once; the banner updates when the check
        // completes.
        _ = CheckSupportAsync();
    }

    /// <summary>Whether the running game can report trophies at all. Checked against the
    /// game the launcher itself starts, and only once per copy of that file.</summary>
    private static (string Path, long Length, DateTime Modified, bool Supported)? _probeChecked;

    /// <summary>
    /// Finds whether the probe executable reports trophies, off the UI thread. A missing probe
    /// counts as unsupported and isn't cached. Otherwise the cached answer is reused if path, size
    /// and last write time all match, so only a replaced or changed file is probed again. The
    /// banner stays shut whenever a trophy log already exists, even if the probe says no.
    /// </summary>
    private async Task CheckSupportAsync()
    {
        var probe = Path.Combine(Paths.BinariesDir, "bb-probe.exe");
        var log = Ws.Trophies.LogPath;
        // Read once on the UI thread and captured, so the background lambda compares against a
        // stable value.
        var cached = _probeChecked;
        var (supported, logged) = await Task.Run(() =>
        {
            var info = new FileInfo(probe);
            bool supported;
            if (!info.Exists)
                supported = false;
            else
            {
                if (cached is { } a && a.Path == probe && a.Length == info.Length && a.Modified == info.LastWriteTimeUtc)
                    supported = a.Supported;
                else
                {
                    supported = TrophyTracker.RuntimeReportsTrophies(probe);
                    _probeChecked = (probe, info.Length, info.LastWriteTimeUtc, supported);
                }
            }
            return (supported, File.Exists(log));
        });
        // Only after the await, on the UI thread, are the banner's properties changed.
        _support.IsOpen = !supported && !logged;
        _support.Title = "This build of the game does not report trophies";
        _support.Message = "Its bb-probe.exe accepts unlocks silently, so nothing can be tracked. A build with trophy hooks (for "
            + "example the Windows release of git.example/hunter/bloodborne_pc) writes trophies.log, and the launcher picks it "
            + "up from there.";
    }

    /// <summary>
    /// Fills the page from the tracker. The headline figures are cheap and set on every call; the
    /// grade cards and trophy rows are rebuilt only when the state key changes.
    /// </summary>
    private void Refresh()
    {
        var tracker = Ws.Trophies;
        SetHint(_logHint, "trophies.log in the saves folder of the " + PlayerProfiles.Current(S) + " profile: one line per unlock (id and time)");
        // Completion is multiplied by 100 and rounded by the "0" format, so 0.375 shows as 38%.
        _percent.Text = $"{tracker.Completion * 100:0}%";
        _count.Text = $"{tracker.Count} of {TrophyTracker.All.Length} trophies";
        _points.Text = $"{tracker.EarnedPoints} of {tracker.TotalPoints} points (weighted by grade, as on PlayStation)";
        _overall.Value = tracker.Completion;
        // Progress(false) covers the base game and Progress(true) the DLC, each as (unlocked,
        // total).
        var (baseHad, baseOf) = tracker.Progress(false);
        var (dlcHad, dlcOf) = tracker.Progress(true);
        _baseText.Text = $"{baseHad} / {baseOf}";
        _base.Value = (double)baseHad / baseOf;
        _dlcText.Text = $"{dlcHad} / {dlcOf}";
        _dlc.Value = (double)dlcHad / dlcOf;

        // Key of filter plus each unlocked id and time, sorted by id so the same set always gives
        // the same string, e.g. "earned:3@1700000000,7@1700000500".
        var state = _filter + ":" + string.Join(",", tracker.Unlocked.OrderBy(p => p.Key).Select(p => $"{p.Key}@{p.Value}"));
        if (state == _shown)
            return;
        _shown = state;

        _grades.Children.Clear();
        foreach (var grade in new[] { Grade.Platinum, Grade.Gold, Grade.Silver, Grade.Bronze })
        {
            // Counts per grade come from the full catalogue, so they ignore the list filter.
            var of = TrophyTracker.All.Where(x => x.Grade == grade).ToList();
            var had = of.Count(x => tracker.Unlocked.ContainsKey(x.Id));
            var card = new StackPanel();
            var icon = new SymbolIcon { Symbol = SymbolRegular.Trophy24, Filled = true, FontSize = 18, Foreground = GradeBrush(grade) };
            var count = Text($"{had} / {of.Count}", "StatValue");
            count.Margin = new Thickness(8, 0, 0, 0);
            card.Children.Add(Text(grade.ToString(), "StatLabel"));
            card.Children.Add(Row(icon, count));
            _grades.Children.Add(card);
        }

        _list.Children.Clear();
        foreach (var trophy in TrophyTracker.All)
        {
            // The unlocked map's value is the unlock time in Unix seconds, converted to local time
            // for display.
            var earned = tracker.Unlocked.TryGetValue(trophy.Id, out var time);
            if (_filter == "earned" && !earned) continue;
            if (_filter == "locked" && earned) continue;
            var text = trophy.Description + (trophy.Dlc ? "  ·  The Old Hunters" : "");
            var date = earned ? DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime.ToString("d MMM yyyy, HH:mm") : "Locked";
            var when = Text(date, earned ? "Muted" : "Faint");
            when.VerticalAlignment = VerticalAlignment.Center;
            when.TextAlignment = TextAlignment.Right;
            when.MinWidth = 130;
            var row = Card(SymbolRegular.Trophy24, trophy.Name, text, when, out _);
            var icon = row.Icon;
            row.ShowIcon = true;
            SetHint(row.Hint, text);
            icon.Filled = earned;
            icon.Foreground = earned ? GradeBrush(trophy.Grade) : (Brush)FindResource("TextFillColorTertiaryBrush");
            // Locked trophies are dimmed and drawn with a neutral, unfilled icon instead of the
            // grade colour.
            row.Opacity = earned ? 1 : 0.62;
            row.ToolTip = $"{trophy.Grade} · {trophy.Points} points";
            _list.Children.Add(row);
        }
        // An empty list under "earned" means nothing is unlocked; under "locked" it means
        // everything is.
        if (_list.Children.Count == 0)
            _list.Children.Add(Text(_filter == "earned" ? "No trophies earned yet." : "Every trophy is earned. Hats off!", "Faint"));
    }

    /// <summary>
    /// Creates each brush once from the toast's grade colour; freezing makes it read-only so the
    /// same instance can be shared by every icon.
    /// </summary>
    private static Brush GradeBrush(Grade grade)
    {
        if (!GradeBrushes.TryGetValue(grade, out var brush))
        {
            brush = new SolidColorBrush(TrophyToast.GradeColor(grade));
            brush.Freeze();
            GradeBrushes[grade] = brush;
        }
        return brush;
    }

    private void ChooseSound()
    {
        // Only .wav files are offered.
        var dialog = new OpenFileDialog { Title = "Trophy sound", Filter = "WAV sound|*.wav" };
        // ShowDialog returns a nullable bool, so cancel and close both leave the setting
        // unchanged.
        if (dialog.ShowDialog() != true) return;
        S.Set("trophy_sound_file", dialog.FileName);
        Ws.SaveSoon();
        // Plays the chosen file straight away at the current volume setting as a preview.
        Chime.Play(S.Int("trophy_volume"), dialog.FileName);
    }
}
