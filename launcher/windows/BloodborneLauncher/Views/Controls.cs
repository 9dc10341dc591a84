/*
 * Builds two WPF controls for the launcher's settings views. Segmented gives each Choice its own
 * equal star-width grid column holding a clickable Border. Select then restyles every cell so that
 * only the chosen one takes the accent brush, and raises Changed when asked to. AdvancedSection
 * stacks a header, which can be toggled by mouse or keyboard, above an AdvancedRows panel that
 * starts collapsed. Opening or closing it swaps the chevron and recounts the visible SettingRow
 * children into the label. Colours mostly come through resource references, so they follow theme
 * changes; the selected segment's text is fixed white.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>
/// Segmented control: a row of choices where exactly one is active. Keeps the launcher's flat
/// monochrome control style; the selected cell inverts to accent.
/// </summary>
public sealed class Segmented : Border
{
    private readonly IReadOnlyList<Choice> _choices;
    /// <summary>
    /// Starts at -1, so no cell is selected until a Select call succeeds, and until then every cell
    /// responds to hover.
    /// </summary>
    public int SelectedIndex { get; private set; } = -1;
    /// <summary>Raised by user clicks and by Select calls that ask to notify.</summary>
    public event Action<int>? Changed;

    private readonly List<Border> _items = new();

    public Segmented(IReadOnlyList<Choice> choices, Func<Choice, bool>? enabled = null)
    {
        _choices = choices;
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(3);
        SetResourceReference(BackgroundProperty, "PillTrackBrush");
        var grid = new Grid();

        for (int i = 0; i < choices.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Copies the loop variable: a C# for-loop variable is shared across iterations, so
            // lambdas capturing i would all see choices.Count.
            int index = i;
            var c = choices[i];
            // The tooltip appears only when Short trimmed an annotation or a Note exists. For
            // example, "High (slow)" displays "High" and its tooltip shows the full label, with
            // the note on a second line when present.
            var item = new Border
            {
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(8, 5, 8, 5),
                Child = new TextBlock
                {
                    Text = Short(c.Label),
                    FontSize = 12.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                ToolTip = c.Label == Short(c.Label) && c.Note == null ? null
                    : string.Join("\n", new[] { c.Label, c.Note }.Where(s => s != null)),
            };
            // With no predicate, every choice is enabled. A disabled cell gets dimmed text, and
            // Select refuses its index.
            item.IsEnabled = enabled?.Invoke(c) ?? true;
            if (!item.IsEnabled) ((TextBlock)item.Child).Opacity = 0.35;
            item.MouseLeftButtonUp += (_, _) => Select(index, notify: true);
            item.MouseEnter += (_, _) =>
            {
                // Hover tints only unselected cells, so the accent background of the selected cell
                // is never overwritten.
                if (index != SelectedIndex) item.SetResourceReference(BackgroundProperty, "SidebarItemHoverBrush");
            };
            item.MouseLeave += (_, _) =>
            {
                // Likewise, only unselected cells are reset to transparent when the pointer
                // leaves.
                if (index != SelectedIndex) item.Background = Brushes.Transparent;
            };
            Grid.SetColumn(item, i);
            grid.Children.Add(item);
            _items.Add(item);
        }
        Child = grid;
    }

    /// <summary>Short display form for a choice: everything before the first " (" annotation.</summary>
    public static string Short(string label) => label.Split(" (", StringSplitOptions.None)[0];

    public void Select(int index, bool notify)
    {
        // An out-of-range or disabled index returns silently: SelectedIndex stays unchanged and
        // Changed is not raised. Re-selecting the current index still restyles and notifies.
        if (index < 0 || index >= _items.Count || !_items[index].IsEnabled) return;
        SelectedIndex = index;
        for (int i = 0; i < _items.Count; i++)
        {
            var tb = (TextBlock)_items[i].Child;
            if (i == index)
            {
                _items[i].SetResourceReference(BackgroundProperty, "SegmentSelectedBrush");  // inverted contrast
                tb.Foreground = Brushes.White; // theme-independent contrast, like the primary button
                tb.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                _items[i].Background = Brushes.Transparent;
                // This resource reference replaces the local White set while the cell was
                // selected, so theme changes apply again.
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
                tb.FontWeight = FontWeights.Normal;
            }
        }
        // Calling with notify false lets code set the initial selection without firing Changed
        // handlers.
        if (notify) Changed?.Invoke(index);
    }
}

/// <summary>
/// Rows revealed by AdvancedSection.
/// </summary>
public sealed class AdvancedRows : StackPanel
{
}

/// <summary>
/// AdvancedSection: a collapsed-by-default panel of the settings most players never touch.
/// A chevron header toggles it; the label carries a count of the visible setting rows so the
/// collapsed state never hides it.
/// </summary>
public sealed class AdvancedSection : StackPanel
{
    private readonly SymbolIcon _chevron;
    private readonly TextBlock _label;
    private readonly string _title;
    /// <summary>
    /// Because Rows starts collapsed, IsOpen reads false at first. Callers fill Rows with
    /// SettingRow children.
    /// </summary>
    public AdvancedRows Rows { get; } = new AdvancedRows { Visibility = Visibility.Collapsed };

    public AdvancedSection(string title)
    {
        _title = title;
        _chevron = new SymbolIcon { Symbol = SymbolRegular.ChevronDown24, FontSize = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _chevron.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorSecondaryBrush");
        _label = new TextBlock { Text = title, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        _label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        // The top divider is drawn only when SettingRow.Classic is false. Focusable lets the
        // KeyDown handler receive Enter and Space.
        var header = new Border
        {
            Padding = new Thickness(14, 7, 14, 7),
            BorderThickness = SettingRow.Classic ? new Thickness(0) : new Thickness(0, 1, 0, 0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Focusable = true,
            ToolTip = "Settings most players never need to change",
            Child = LauncherPage.Row(_chevron, _label),
        };
        header.SetResourceReference(Border.BorderBrushProperty, "GlassDividerBrush");
        header.MouseLeftButtonUp += (_, _) => IsOpen = !IsOpen;
        header.KeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space)
            {
                IsOpen = !IsOpen;
                // Marking the key handled keeps Enter or Space from also reaching ancestor
                // handlers.
                e.Handled = true;
            }
        };
        header.MouseEnter += (_, _) => _label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        header.MouseLeave += (_, _) => _label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Children.Add(header);
        Children.Add(Rows);
        // The count waits for Loaded because rows are added after construction. Later visibility
        // changes to rows show up only when IsOpen is set again.
        Loaded += (_, _) => ShowCount();
    }

    public bool IsOpen
    {
        // There is no separate open flag; the state is read back from Rows.Visibility.
        get => Rows.Visibility == Visibility.Visible;
        set
        {
            Rows.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _chevron.Symbol = value ? SymbolRegular.ChevronUp24 : SymbolRegular.ChevronDown24;
            ShowCount();
        }
    }

    private void ShowCount()
    {
        // Only SettingRow children with Visibility.Visible are counted; other element types and
        // hidden or collapsed rows are ignored. For example, a title of "Advanced" with 3 visible
        // rows becomes "Advanced (3)", while zero rows leaves the bare title.
        int visibleRows = Rows.Children.OfType<SettingRow>().Count(r => r.Visibility == Visibility.Visible);
        _label.Text = visibleRows > 0 ? $"{_title} ({visibleRows})" : _title;
    }
}
