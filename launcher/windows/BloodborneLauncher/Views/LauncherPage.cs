using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>A settings page: a stack of rows inside a scroll viewer, with helpers that bind controls to the settings file.</summary>
public abstract class LauncherPage : Page
{
    protected static Workspace Ws => Workspace.Current;
    protected static LauncherSettings S => Ws.Settings;
    protected static IniFile Ini => Ws.Ini;

    /// <summary>The page's column of content — add group titles and setting rows here.</summary>
    protected StackPanel Body { get; }

    /// <summary>The page's own scroller, for sub-page navigation (keyboard search).</summary>
    protected ScrollViewer Scroller { get; }

    private readonly List<SettingRow> _searchRows = [];

    protected LauncherPage(string title, string subtitle)
    {
        // Transparent so the host window's backdrop shows through the page.
        Background = Brushes.Transparent;
        // WPF-crisp text path — the leaner renderer ClearType often softens or halos glyphs.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);
        RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);
        // Explicit UI family so the clean curve face never drifts inside a page.
        SetResourceReference(FontFamilyProperty, "UiFont");
        SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        // Keep glyphs and controls on device-pixel boundaries so
        // strokes do not land between pixels while scrolling.
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");

        // MaxWidth keeps rows readable on wide windows; classic mode lifts it below.
        Body = new StackPanel { Margin = new Thickness(20, 6, 20, 24), MaxWidth = 880 };

        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Body };
        Scroller = scroller;

        Content = scroller;
        // PageScroll attaches its own scrolling behaviour to the scroller, which must already hold
        // Body as its content.
        PageScroll.Attach(scroller);

        // Classic mode keeps the flat setting-row list (the pre-grouping look) — see SettingRow.Classic.
        if (SettingRow.Classic) Body.MaxWidth = double.PositiveInfinity;

        // Grouped mode only — classic mode stays the flat setting-row list.
        Loaded += (_, _) => { if (_sectioned || SettingRow.Classic) return; _sectioned = true; Sectionize(); };
    }

    private bool _sectioned;
    private string _group;   // the heading rows added next belong to, for search results

    /// <summary>Called whenever the host shows this page (MainWindow switching sections) — lets a page refresh live state it caches at construction.</summary>
    public virtual void OnShown() { }

    /// <summary>Rearranges the page's flat row list into rounded cards: each run of settings (and groupless notes) between
    /// two headings becomes one panel, content flush against the heading with breathing room below it — Runtime, Appearance
    /// and Privacy read like finished surfaces instead of loose strips on the page background.</summary>
    private void Sectionize()
    {
        // Snapshot the children first: they are re-added one by one below, and an element can have
        // only one parent, so the panel is cleared before anything is re-parented.
        var children = Body.Children.Cast<UIElement>().ToList();
        Body.Children.Clear();
        StackPanel card = null;
        // The first child is the page's own header (no headings, no panels); headings surface as open text, everything
        // else collects into the open panel — which starts at the next heading.
        foreach (var child in children)
        {
            if (child is TextBlock t && t.Tag as string == "group")
            {
                Body.Children.Add(child);
                // The -1 top margin pulls the card up by one pixel to sit flush against the
                // heading above it.
                card = new StackPanel { Margin = new Thickness(0, -1, 0, 0) };
                // A group should read as one surface with its rows.
                var frame = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Child = card };
                // Clip to the same 16px radius as the corners, so square-edged row backgrounds
                // cannot paint past the rounded frame; it has to follow every size change.
                frame.SizeChanged += (_, e) => frame.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 16, 16);
                frame.SetResourceReference(Border.BackgroundProperty, "GlassPaneBrush");
                frame.SetResourceReference(Border.BorderBrushProperty, "GlassPaneStrokeBrush");
                Body.Children.Add(frame);
            }
            else if (child is SettingRow || child is StackPanel || child is WrapPanel || (child is TextBlock && card != null))
            {
                if (card != null)
                {
                    if (child is TextBlock notes) notes.Margin = new Thickness(14, 8, 14, 4);       // text inside a card needs breathing room
                    if (child is WrapPanel wp) wp.Margin = new Thickness(10, 4, 10, 10);
                    card.Children.Add(child);
                }
                else Body.Children.Add(child);
            }
            else
            {
                // Any other element type closes the open card, so rows after it go back to the
                // page until the next heading.
                card = null;
                Body.Children.Add(child);
            }
        }
    }

    /// <summary>A text block styled by a resource key.</summary>
    public static TextBlock Text(string text, string style)
    {
        var block = new TextBlock { Text = text };
        block.SetResourceReference(StyleProperty, style);
        return block;
    }

    /// <summary>
    /// The "group" tag is what the sectioning pass looks for; a heading placed inside another panel
    /// is never promoted to a card header.
    /// </summary>
    protected TextBlock Group(string text, Panel into = null)
    {
        var t = Text(text, "GroupHeader");
        t.Tag = "group";
        (into ?? Body).Children.Add(t);
        _group = text;
        return t;   // .Tag marks it for the sectioning pass — headings give the page its rhythm; heading-less note cards stay cards
    }

    /// <summary>Collapsed disclosure panel for rarely touched settings/actions. It keeps
    /// related items in one visual lane and gives keyboard search a clear unfolding gesture.</summary>
    protected Panel Advanced(string title = "Advanced", Panel into = null)
    {
        var panel = new AdvancedSection(title);
        (into ?? Body).Children.Add(panel);
        // Callers add rows into the section's Rows panel rather than onto the section itself.
        return panel.Rows;
    }

    /// <summary>Card copy, shortened to its first sentence so the row stays one honest line. Ends on a natural
    /// boundary — a period, semicolon or colon — or else at a word break, never mid-word.</summary>
    public static string Brief(string text, int max = 90)
    {
        // Text already within max is returned unchanged, with no ellipsis.
        if (text.Length <= max) return text;
        foreach (var stop in new[] { ". ", "; ", ": " })
        {
            int at = text.IndexOf(stop, StringComparison.Ordinal);
            // A stop before index 20 is ignored so the result is not a stub. Example: a 120-char
            // text with ". " at 40 returns the first 40 chars plus "."; a semicolon or colon stop
            // ends in "…" instead.
            if (at >= 20 && at < max) return text[..at] + (stop == ". " ? "." : "…");
        }
        // Searches backwards from index max for the last space. If it falls at 20 or before, the
        // cut is a hard cut at max.
        int space = text.LastIndexOf(' ', max);
        return (space > 20 ? text[..space] : text[..max]).TrimEnd(',', ';', ':', ' ') + "…";
    }

    public static SymbolIcon Icon(SymbolRegular symbol) => new() { Symbol = symbol };

    /// <summary>A card-details row. <paramref name="wide"/> puts the control under the text (sliders, text fields); the caller adds it to a page.</summary>
    public static SettingRow Card(SymbolRegular icon, string title, string info, object control, out TextBlock hintBlock, bool wide = false)
    {
        var row = new SettingRow(icon, title, info, control, wide);
        hintBlock = row.Hint;
        return row;
    }

    /// <summary>Shows a row's explanation, collapsing the line entirely when there is none.</summary>
    public static void SetHint(TextBlock hint, string text)
    {
        hint.Text = text ?? "";
        hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Adds a row to the page and registers it for settings search — every setting row on a page becomes a
    /// findable target. Node/sub rows and non-setting cards call the plain <see cref="Body"/> Add directly.</summary>
    protected SettingRow Add(SettingRow row, Panel into = null)
    {
        (into ?? Body).Children.Add(row);
        row.Searchable = true;
        // The heading is captured when the row is added, so Group must be called before the rows
        // it covers.
        row.Section = _group;                    // the heading above it — tells two pages apart when the same title recurs
        _searchRows.Add(row);
        return row;
    }

    /// <summary>This page's settings rows that currently show their controls — ctrl+f search ranks results.</summary>
    public IEnumerable<SettingRow> SearchRows() => _searchRows.Where(row => row.Searchable && Shown(row));

    /// <summary>Whether a control is on screen: stops at this page — ancestors above it are the host's concern — and at a
    /// collapsed Advanced panel, which is logically routed but not visible.</summary>
    private bool Shown(DependencyObject at)
    {
        // Walk the logical tree up to this page. AdvancedRows is skipped because its visibility is
        // judged by whether its section is open, not by its own Visibility.
        for (; at != null && at != this; at = LogicalTreeHelper.GetParent(at))
            if (at is UIElement u && u.Visibility != Visibility.Visible && at is not AdvancedRows) return false;
        // Reaching null instead of this page means the row is not attached under the page, so it
        // does not count as shown.
        return at != null;
    }

    /// <summary>Search's arrival: unfolds whatever panel holds the row (including a page's own Advanced disclosure via
    /// <see cref="AdvancedSection.IsOpen"/>) and scrolls the row into view. Callers rank by <see cref="SettingRow.MatchScore"/>
    /// and land on the first reachable match — a row found only under a collapsed section is a match, but not a target.</summary>
    public bool Reveal(SettingRow row)
    {
        for (DependencyObject at = row; at != null; at = LogicalTreeHelper.GetParent(at))
            if (at is AdvancedSection section) section.IsOpen = true;   // folds open phase-by-phase, Rows only once expanded

        // Force a layout pass so IsVisible and the transform below reflect the sections just
        // opened.
        UpdateLayout();
        if (!row.IsVisible) return false;                              // under a page's own Advanced disclosure — unreachable from outside
        // Land on the row's first control that can take keyboard focus.
        var focused = SettingSearch.Descendants(row).OfType<Control>()
            .FirstOrDefault(c => c.Focusable && c.IsTabStop && c.IsEnabled && c.IsVisible)?.Focus() == true;
        try
        {
            // Row top in scroll content coordinates: its position inside the viewport plus the
            // current offset.
            var top = row.TransformToAncestor(Scroller).Transform(new Point(0, 0)).Y + Scroller.VerticalOffset;
            // Centre the row in the viewport. Example: top 1000, viewport 600, row 80 gives offset
            // 1000 - 260 = 740. A row taller than the viewport is aligned to its top, and the
            // offset never goes below 0.
            Scroller.ScrollToVerticalOffset(Math.Max(0, top - Math.Max(0, Scroller.ViewportHeight - row.ActualHeight) / 2));
        }
        catch (InvalidOperationException) { row.BringIntoView(); }     // not framework-laid-out yet (a never-shown page)
        row.Flash();                                                   // the match glows, then glides back to the border it had
        return focused;
    }

    /// <summary>Action button small enough to sit inline with a card's control — the default theme button is far too tall to
    /// share a card row.</summary>
    public static Button SmallButton(string text, SymbolRegular icon, RoutedEventHandler click, ControlAppearance appearance = ControlAppearance.Secondary)
    {
        var button = new Button { Content = text, Icon = Icon(icon), Appearance = appearance, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Center };
        button.Click += click;
        return button;
    }

    /// <summary>Bare icon button — frequent actions that should not read as heavy text buttons (copy path, open folder).</summary>
    public static Button IconButton(SymbolRegular icon, string tooltip, RoutedEventHandler click)
    {
        var button = new Button { Icon = Icon(icon), ToolTip = tooltip, Appearance = ControlAppearance.Transparent, Padding = new Thickness(6), Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        button.Click += click;
        return button;
    }

    /// <summary>Controls side by side, vertically centred.</summary>
    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Adds a labelled dropdown row whose semantic value is bound by caller delegates rather than assuming a settings
    /// file or Workspace persistence. Standard settings rows use <see cref="SettingCombo"/>; game-file or article-specific
    /// controls can use this directly without a one-off combo control.
    /// </summary>
    protected FrameworkElement ComboRow(SymbolRegular icon, string title, string hint, IReadOnlyList<Choice> choices,
        Func<string> get, Action<string> set, Panel into = null, double width = 240, Action onChange = null, Func<Choice, bool> enabled = null)
    {
        TextBlock note = null;                                // a choice's long-form note rides under the control
        string choiceValues = string.Join(" · ", choices.Select(c => c.Label));   // keyboard search can find the options a row offers
        // Segmented buttons only pay off when the labels are few and short — every enum-backed combo added so far (low/medium/high tiers, display modes…)
        // qualifies, and anything longer or numeric keeps its dropdown. Classic mode always keeps the dropdowns for the same reason it keeps flat rows.
        int labelWidth = choices.Sum(c => Segmented.Short(c.Label).Length);
        // Labels are measured after Segmented.Short. Example: three 5-character labels total 15,
        // within 72, so the row shows segments instead of a dropdown.
        if (!SettingRow.Classic && choices.Count is >= 2 and <= 6 && labelWidth <= 72)
        {
            var segmented = new Segmented(choices, enabled);
            var segmentedRow = Add(Card(icon, title, hint, segmented, out note, wide: true), into);   // the control sits under the text, with the note below it
            segmentedRow.Choices = choiceValues;
            // The selection is made before Changed is subscribed, so loading a value neither
            // writes it back nor schedules a save.
            segmented.Select(Choices.IndexOf(choices, get()), false);   // no save on first load; the handler below persists from here on
            Apply(segmented.SelectedIndex);
            segmented.Changed += index =>
            {
                set(choices[index].Value);
                Apply(index);
                Ws.SaveSoon();
                onChange?.Invoke();
            };
            // The note block is kept on the row's Tag for later lookup.
            segmentedRow.Tag = note;
            return segmented;
        }
        void Apply(int index)
        {
            // A negative index (no matching choice) hides the note line.
            string full = index >= 0 ? choices[index].Note : null;
            string shown = full == null ? null : Brief(full, 110);
            SetHint(note, shown);
            // The tooltip only appears when Brief actually shortened the note.
            note.ToolTip = shown == full ? null : full;       // the cut-off rest waits on hover
        }
        var box = new ComboBox { Width = width, VerticalAlignment = VerticalAlignment.Center };
        foreach (var choice in choices) box.Items.Add(new ComboBoxItem { Content = choice.Label, Tag = choice.Value });
        ComboSearch.Attach(box);
        var row = Add(Card(icon, title, hint, box, out note), into);
        row.Choices = choiceValues;                           // keyboard search can find the options a row offers
        // Set before SelectionChanged is attached, so the initial value is not saved.
        box.SelectedIndex = Choices.IndexOf(choices, get());
        Apply(box.SelectedIndex);
        box.SelectionChanged += (_, _) =>
        {
            // A cleared selection leaves the stored value untouched.
            if (box.SelectedIndex < 0) return;
            set(choices[box.SelectedIndex].Value);
            Apply(box.SelectedIndex);
            Ws.SaveSoon();
            onChange?.Invoke();
        };
        row.Tag = note;
        return box;
    }

    /// <summary>Labelled dropdown bound to a key in the launcher settings.</summary>
    protected FrameworkElement SettingCombo(SymbolRegular icon, string title, string hint, IReadOnlyList<Choice> choices,
        string key, Panel into = null, Action onChange = null) =>
        ComboRow(icon, title, hint, choices, () => S.Str(key), v => S.Set(key, v), into, onChange: onChange);

    /// <summary>Labelled dropdown bound to a key in the game's dvars.cfg.</summary>
    protected FrameworkElement IniCombo(SymbolRegular icon, string title, string hint, IReadOnlyList<Choice> choices,
        string key, Panel into = null, Action onChange = null, Func<Choice, bool> enabled = null) =>
        ComboRow(icon, title, hint, choices, () => Ini.Get(key, ""), v => Ini.Set(key, v), into, onChange: onChange, enabled: enabled);

    /// <summary>On/off toggle row.</summary>
    protected ToggleSwitch ToggleRow(SymbolRegular icon, string title, string hint, Func<bool> get, Action<bool> set, Panel into = null, Action onChange = null)
    {
        var toggle = new ToggleSwitch { IsChecked = get(), VerticalAlignment = VerticalAlignment.Center };
        // Click, not Checked, so only user clicks persist, not the initial IsChecked assignment.
        toggle.Click += (_, _) => { set(toggle.IsChecked == true); Ws.SaveSoon(); onChange?.Invoke(); };
        Add(Card(icon, title, hint, toggle, out _), into);
        return toggle;
    }

    /// <summary>Toggle bound to a launcher settings key.</summary>
    protected ToggleSwitch SettingToggle(SymbolRegular icon, string title, string hint, string key, Panel into = null, Action onChange = null) =>
        ToggleRow(icon, title, hint, () => S.Bool(key), v => S.Set(key, v), into, onChange);

    /// <summary>Toggle bound to a dvars.cfg flag.</summary>
    protected ToggleSwitch IniToggle(SymbolRegular icon, string title, string hint, string key, Panel into = null, Action onChange = null) =>
        ToggleRow(icon, title, hint, () => Ini.Flag(key), v => Ini.Set(key, v ? "1" : "0"), into, onChange);

    /// <summary>Slider with a readout that also accepts typed values. The caller's delegates read and store the value.</summary>
    protected Slider SliderRow(SymbolRegular icon, string title, string hint, double min, double max, double step,
        Func<double> get, Action<double> set, string format = "0.00", Panel into = null, double valueWidth = 44)
    {
        var slider = new Slider
        {
            Minimum = min, Maximum = max, SmallChange = step, LargeChange = step * 4, TickFrequency = step,
            IsSnapToTickEnabled = true, Width = 240, VerticalAlignment = VerticalAlignment.Center,
            Value = Math.Clamp(get(), min, max)
        };
        // The invariant culture keeps the readout's decimal point fixed whatever the user's locale.
        var culture = CultureInfo.InvariantCulture;
        // Width keeps a 66px floor: with the default valueWidth of 44 this gives 68.
        var value = new TextBox
        {
            Width = Math.Max(valueWidth + 24, 66), MinHeight = 0, Padding = new Thickness(6, 3, 6, 3),
            TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, ClearButtonEnabled = false, Margin = new Thickness(10, 0, 0, 0),
            ToolTip = $"Type a value from {min.ToString(format, culture)} to {max.ToString(format, culture)} and press Enter"
        };
        value.SetResourceReference(Control.FontFamilyProperty, "MonoFont");    // digits right-align as a column
        void RefreshValueText() => value.Text = slider.Value.ToString(format, culture);

        // Blur or Enter hands the typed value to the slider, snapped and clamped, so a typed value can never land between its ticks.
        void CommitTypedValue()
        {
            // Takes the first number found in the text, so stray units or spaces are ignored; a
            // comma is read as the decimal point ("1,5" becomes 1.5).
            var match = Regex.Match(value.Text, @"-?(\d+([.,]\d*)?|[.,]\d+)");
            if (!match.Success || !double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, culture, out var v))
            {
                RefreshValueText();             // nothing usable typed — put the live number back
                return;
            }
            v = Math.Clamp(v, min, max);
            if (step > 0)                       // snap to the slider's ticks so knob and readout stay in sync
                v = Math.Clamp(min + Math.Round((v - min) / step) * step, min, max);
            v = Math.Round(v, 6);               // crisp display text — steps like 0.05 are not exact in binary
            // Small float differences are ignored so that retyping the current value does not
            // trigger a save.
            if (Math.Abs(slider.Value - v) > 1e-9) slider.Value = v;       // the slider echoes its own (possibly identical) value; refresh covers a no-op
            RefreshValueText();
        }

        RefreshValueText();
        value.KeyDown += (_, e) =>
        {
            // Enter commits the value and reselects the text so another value can be typed
            // straight away; Escape discards the typed text.
            if (e.Key == System.Windows.Input.Key.Enter) { CommitTypedValue(); value.SelectAll(); e.Handled = true; return; }
            if (e.Key != System.Windows.Input.Key.Escape) return;
            RefreshValueText();
            value.SelectAll();
            e.Handled = true;
        };
        value.LostKeyboardFocus += (_, _) => CommitTypedValue();
        // Entering the field selects its text so a new value can be typed over it.
        value.GotKeyboardFocus += (_, _) => value.SelectAll();
        // Attached after the initial Value is set, so building the row saves nothing; every later
        // move saves, including moves made through the typed value.
        slider.ValueChanged += (_, _) => { RefreshValueText(); set(slider.Value); Ws.SaveSoon(); };
        Add(Card(icon, title, hint, Row(slider, value), out _), into);
        return slider;
    }

    /// <summary>Single-line text box bound through the caller's delegates.</summary>
    protected TextBox TextRow(SymbolRegular icon, string title, string hint, string placeholder,
        Func<string> get, Action<string> set, Panel into = null, double width = 300)
    {
        var box = new TextBox { Text = get(), PlaceholderText = placeholder, PlaceholderEnabled = true, Width = width, VerticalAlignment = VerticalAlignment.Center };
        // Saves on every keystroke; SaveSoon is relied on to batch rapid edits.
        box.TextChanged += (_, _) => { set(box.Text); Ws.SaveSoon(); };
        Add(Card(icon, title, hint, box, out _), into);
        return box;
    }

    protected static string Fmt(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture matches Fmt, so values written with "0.00" read back the same in any
    /// locale.
    /// </summary>
    protected static double ParseDouble(string text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>Folder picker that starts in the current folder when it exists; returns null when cancelled.</summary>
    protected static string PickFolder(string title, string current)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        try
        {
            // An existing folder is expanded to a full path before it is given as the starting
            // folder.
            if (Directory.Exists(current)) dialog.InitialDirectory = Path.GetFullPath(current);
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }
        catch (ArgumentException)                               // a path the dialog refuses — still open it, just without the hint
        {
            // A fresh dialog is created so the rejected InitialDirectory is not carried over.
            dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }
    }
}
