/*
 * Builds one settings card as a Border holding a three-column grid: the icon, the title text with
 * its hint, and the caller's control. The static Classic flag, read while the constructor runs,
 * picks between two styles. Classic gives a boxed card with a visible icon and a description line;
 * otherwise the row is flat, with a top divider, a hidden icon and an info tooltip. The Hint block
 * starts collapsed, and callers fill and show it. Flash and PlainBackground share the Background
 * property, and PlainBackground restores whichever resting background the current Classic setting
 * calls for.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

// One setting card: a symbol mark, a title with an optional info tip, a hint that shows
// only when there is something to say, and the control
public sealed class SettingRow : Border
{
    public SymbolIcon Icon { get; }
    public TextBlock Hint { get; }
    public string Title { get; }
    public string Info { get; }
    public bool Searchable { get; set; } = true;
    public string Section { get; set; } = "";              // the sidebar tab this row belongs to
    public string Choices { get; set; } = "";              // a combo's choice titles, for searching
    /// <summary>
    /// Setting ShowIcon to false collapses the icon, and its auto-sized column then shrinks to
    /// nothing.
    /// </summary>
    public bool ShowIcon { get => Icon.Visibility == Visibility.Visible; set => Icon.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>
    /// Read at call time by the constructor and PlainBackground; rows built before a change keep
    /// their padding, border and layout.
    /// </summary>
    public static bool Classic { get; set; }

    public SettingRow(SymbolRegular icon, string title, string? info, object? control, bool wide)
    {
        Title = title;
        Info = info ?? "";
        Padding = Classic ? new Thickness(14, 9, 14, 9) : new Thickness(14, 7, 14, 7);
        MinHeight = Classic ? 52 : 38;
        // Classic draws a full 1px outline; otherwise only the top edge is drawn, as a divider
        // between rows.
        BorderThickness = Classic ? new Thickness(1) : new Thickness(0, 1, 0, 0);       // group separator
        SetResourceReference(BorderBrushProperty, Classic ? "CardStrokeColorDefaultBrush" : "GlassDividerBrush");
        if (Classic) { CornerRadius = new CornerRadius(6); Margin = new Thickness(0, 0, 0, 3); }
        PlainBackground();

        Icon = new SymbolIcon { Symbol = icon, FontSize = Classic ? 20 : 18, Margin = new Thickness(0, 0, Classic ? 16 : 12, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Classic ? Visibility.Visible : Visibility.Collapsed };

        // The title line: the name, and the info (i) icon inline when there's a tip
        var titleLine = new TextBlock { Text = title, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(titleLine);
        // Non-Classic rows show the info text only as a tooltip on a small icon, which appears
        // after 150 ms.
        if (!string.IsNullOrWhiteSpace(info) && !Classic)
        {
            var infoIcon = new SymbolIcon { Symbol = SymbolRegular.Info16, FontSize = 12, Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = info, Cursor = Cursors.Help };
            infoIcon.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorTertiaryBrush");
            ToolTipService.SetInitialShowDelay(infoIcon, 150);
            head.Children.Add(infoIcon);
        }

        // Stays collapsed until a caller gives it text.
        Hint = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
        Hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(head);
        if (Classic && !string.IsNullOrWhiteSpace(info))
        {
            // Classic keeps the description as a line under the title instead of a tooltip
            string desc = LauncherPage.Brief(info, 90);
            var descLine = new TextBlock { Text = desc, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0),
                ToolTip = desc == info ? null : info };
            descLine.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            text.Children.Add(descLine);
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // A null or non-UIElement control adds nothing to the grid, and the hint then sits under
        // the title.
        if (control is UIElement ctl)
        {
            // Wide rows put the control on its own line under the title, across the text and
            // control columns, with the hint on a third line below it.
            if (wide)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // title line
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // control, under it
                if (ctl is FrameworkElement cf) cf.Margin = new Thickness(0, 8, 0, 0);
                Grid.SetRow(ctl, 1); Grid.SetColumn(ctl, 1); Grid.SetColumnSpan(ctl, 2);
                grid.Children.Add(ctl);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // hint
                Grid.SetRow(Hint, 2); Grid.SetColumn(Hint, 1); Grid.SetColumnSpan(Hint, 2);
                grid.Children.Add(Hint);
            }
            else
            {
                // Narrow rows keep the hint under the title and put the control at the right, in
                // the auto-sized third column.
                text.Children.Add(Hint);
                if (ctl is FrameworkElement cf) cf.Margin = new Thickness(12, 0, 0, 0);
                Grid.SetColumn(ctl, 2);
                grid.Children.Add(ctl);
            }
        }
        else text.Children.Add(Hint);

        Child = grid;
    }

    // Briefly lights the row up in the accent colour, then fades back
    public void Flash()
    {
        // Falls back to steel blue when the accent brush resource isn't found.
        Color c = TryFindResource("AccentTextFillColorPrimaryBrush") is SolidColorBrush b
            ? b.Color : Colors.SteelBlue;
        // A new brush on every call, at alpha 0x55 over the accent colour.
        var glow = new SolidColorBrush(Color.FromArgb(0x55, c.R, c.G, c.B));
        Background = glow;
        // The glow holds for 0.9 s, then its opacity fades from 1 to 0 over 1.2 s.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.2)) { BeginTime = TimeSpan.FromSeconds(0.9) };
        fade.Completed += (_, _) =>                       // only if nothing flashed on top since
            { if (Background == glow) PlainBackground(); };
        // The animation runs on the brush, not the row, so the row's own opacity never changes.
        glow.BeginAnimation(Brush.OpacityProperty, fade);
    }

    private void PlainBackground()
    {
        if (Classic)
        {
            SetResourceReference(BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            return;
        }
        // Clearing the local value lets the Border fall back to its style or default background
        // instead of keeping a fixed brush.
        ClearValue(BackgroundProperty);
    }
}
