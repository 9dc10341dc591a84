/*
 * Builds the engine settings page, one row per switch from EngineSwitches, grouped by category.
 * Every row reads and writes its value in the shared settings object S through EngineSwitches.
 * Each row also adds an action to _resets that moves its visible control back to the default.
 * ShowChanged rebuilds the summary card from the stored values when the page is built, each time
 * it is shown, and after edits. It also flags any names that the extra variables set as well.
 */
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>
/// The engine's own switches. Every one starts at the engine's default, so nothing here
/// changes what a stock launch does until a value is moved. The selection is passed to the
/// game when it starts.
/// </summary>
public sealed class EnginePage : LauncherPage
{
    /// <summary>
    /// Text line of the summary card, filled in by Card's out parameter before any switch row is
    /// added.
    /// </summary>
    private readonly TextBlock _changedHint;
    /// <summary>
    /// One action per switch row, run by ResetAll after the stored values are reset so the controls
    /// show the defaults again.
    /// </summary>
    private readonly List<Action> _resets = new();

    public EnginePage() : base("Engine", "efefe4")
    {
        var intro = Text("Each switch stays at the engine's default until you change it. " +
                         "Only changed ones are used.", "Faint");
        intro.ToolTip = "Only the switches you change are passed to the game, when it starts; " +
                        "a start in safe mode (after a crash) leaves them out. Settings › " +
                        "Diagnostics › Extra variables is still there for anything not listed, " +
                        "and wins over these.";
        Body.Children.Add(intro);

        Add(Card(SymbolRegular.CheckmarkCircle24, "Changed switches",
            "Every switch on this page that is not at its default",
            SmallButton("Reset all", SymbolRegular.ArrowReset20, (_, _) => ResetAll()),
            out _changedHint));

        // A group is only shown if at least one switch belongs to it, so no heading appears
        // without rows.
        foreach (var group in EngineSwitches.Groups.Where(g =>
            EngineSwitches.All.Any(x => x.Group == g)))
        {
            Group(group);
            foreach (var item in EngineSwitches.All.Where(x => x.Group == group)) AddSwitch(item);
        }

        ShowChanged();
    }

    public override void OnShown() => ShowChanged();

    private static SymbolRegular GroupIcon(string group) => group switch
    {
        "Graphics" => SymbolRegular.Eye24,
        "Performance" => SymbolRegular.Pulse24,
        "Memory and VRAM" => SymbolRegular.Memory24,
        "Upscalers" => SymbolRegular.ArrowMaximize24,
        "Online" => SymbolRegular.Globe24,
        "Input" => SymbolRegular.KeyboardShift24,
        "Sound" => SymbolRegular.MusicNote124,
        "Game fixes" => SymbolRegular.Wrench24,
        "Diagnostics and logs" => SymbolRegular.Bug24,
        _ => SymbolRegular.MoreHorizontal24,
    };

    private void AddSwitch(EngineSwitch item)
    {
        var icon = GroupIcon(item.Group);
        var help = EngineSwitches.Describe(item);

        switch (item.Kind)
        {
            case SwitchKind.Toggle:
            {
                var toggle = ToggleRow(icon, item.Title, help,
                    () => EngineSwitches.Get(S, item) == item.On,
                    v => EngineSwitches.Set(S, item, v ? item.On : item.Off),
                    null, ShowChanged);
                // Only the control is moved here; ResetAll has already cleared the stored value.
                _resets.Add(() => toggle.IsChecked = item.Default == item.On);
                break;
            }
            case SwitchKind.Number:
            {
                // Quoted text is literal in a .NET numeric format string, so Format "0" with Unit
                // "ms" becomes "0' ms'" and shows 16 as "16 ms".
                var format = item.Unit.Length > 0 ? item.Format + "' " + item.Unit + "'" : item.Format;
                // The last argument is 86 when a unit is shown and 52 otherwise.
                var slider = SliderRow(icon, item.Title, help, item.Min, item.Max, item.Step,
                    () => EngineSwitches.NumberOf(S, item),
                    v =>
                    {
                        EngineSwitches.Set(S, item, EngineSwitches.Format(item, v));
                        ShowChanged();
                    },
                    format, null, item.Unit.Length > 0 ? 86 : 52);
                _resets.Add(() => slider.Value = EngineSwitches.DefaultNumber(item));
                break;
            }
            case SwitchKind.Text:
            {
                var box = TextRow(icon, item.Title, help, item.Placeholder,
                    () => EngineSwitches.Get(S, item), v =>
                    {
                        EngineSwitches.Set(S, item, v);
                        ShowChanged();
                    });
                _resets.Add(() => box.Text = "");
                break;
            }
            default:
            {
                // For choice switches, the control that comes back is either a Segmented or a
                // ComboBox, so the reset below handles both kinds.
                var combo = ComboRow(icon, item.Title, help, item.Options,
                    () => EngineSwitches.Get(S, item), v => EngineSwitches.Set(S, item, v),
                    null, 240, ShowChanged);
                _resets.Add(() =>
                {
                    // The index of the default among the options selects the matching entry;
                    // notify: true on the Segmented passes the change on like a user click.
                    var index = Choices.IndexOf(item.Options, item.Default);
                    if (combo is Segmented seg) seg.Select(index, notify: true);
                    else if (combo is ComboBox combo2) combo2.SelectedIndex = index;
                });
                break;
            }
        }
    }

    /// <summary>What is changed, what the engine gets, and the extra variables that overlap it.</summary>
    private void ShowChanged()
    {
        // Guards any call made before the constructor has created the summary card.
        if (_changedHint == null) return;
        var changed = EngineSwitches.Changed(S).ToList();
        // Names are compared by ordinal rules, so they only clash when their case matches exactly.
        var extra = GameEnvironment.ExtraVariables(S).Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
        // For example, changed switches A and B with an extra variable B give a clash list of just
        // B.
        var clash = changed.Where(c => extra.Contains(c.Name)).Select(c => c.Name).ToList();

        // Two changed switches would read "2 passed to the game: A=1, B=x".
        var shown = changed.Count == 0
            ? "None: the engine runs with its own defaults"
            : $"{changed.Count} passed to the game: " + string.Join(", ", changed.Select(c => c.Name + "=" + c.Value));
        if (clash.Count > 0)
            shown += "\nExtra variables also set " + string.Join(", ", clash) + ": their value is used";
        SetHint(_changedHint, shown);
    }

    private void ResetAll()
    {
        // When nothing differs from the defaults, the confirmation prompt is skipped.
        if (!EngineSwitches.Changed(S).Any()) return;
        if (!Prompt.Confirm("Reset engine switches", "Every switch on this page goes back to the engine's default.",
            "Reset all"))
            return;
        // The stored values are reset first, then each row's reset action, so the controls and
        // settings agree.
        EngineSwitches.ResetAll(S);
        foreach (var fix in _resets) fix();
        // Saves the reset settings; ShowChanged then refreshes the summary.
        Ws.SaveSoon();
        ShowChanged();
    }
}
