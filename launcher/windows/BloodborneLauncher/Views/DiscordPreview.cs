using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

/// <summary>
/// The Discord status as a profile shows it: the app's name, the two lines, the picture with its
/// hover text and badge, the play time and the buttons. A card like the page's others, redrawn
/// whenever a field of the status changes.
/// </summary>
public sealed class DiscordPreview : Border
{
    private readonly StackPanel _content = new();

    public DiscordPreview()
    {
        CornerRadius = new CornerRadius(16);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(16, 12, 16, 14);
        Margin = new Thickness(0, 0, 0, 8);
        SetResourceReference(BackgroundProperty, "GlassPaneBrush");
        SetResourceReference(BorderBrushProperty, "GlassPaneStrokeBrush");
        Child = _content;
    }

    /// <summary>Draws the look; null is a status that is off.</summary>
    public void Show(DiscordPresence.Look? look)
    {
        _content.Children.Clear();
        if (look is null)
        {
            _content.Children.Add(LauncherPage.Text("The Discord status is off: your profile shows nothing while you play.", "Faint"));
            return;
        }

        _content.Children.Add(LauncherPage.Text("PLAYING A GAME", "StatLabel"));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // The built-in "logo" art lives on Discord, not here: a blank square stands in for it. An
        // app other than the launcher's own has no picture ("").
        if (look.Image.Length > 0) row.Children.Add(Picture(look));
        var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(new TextBlock { Text = look.Name, FontWeight = FontWeights.SemiBold });
        foreach (var line in new[] { look.Details, look.State }.Where(l => l.Length > 0))
            lines.Children.Add(LauncherPage.Text(line, "Muted"));
        if (look.Timer) lines.Children.Add(LauncherPage.Text("00:00 elapsed", "Muted"));
        row.Children.Add(lines);
        _content.Children.Add(row);

        foreach (var (label, url) in look.Buttons)
        {
            var button = new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 8, 0, 0),
                Child = new TextBlock { Text = label, HorizontalAlignment = HorizontalAlignment.Center }, ToolTip = url,
            };
            button.SetResourceReference(BackgroundProperty, "PanelDeepBrush");
            _content.Children.Add(button);
        }
    }

    /// <summary>The large picture with the badge on its corner, each with its hover text.</summary>
    private static FrameworkElement Picture(DiscordPresence.Look look)
    {
        var grid = new Grid { Width = 72, Height = 72, Margin = new Thickness(0, 0, 12, 0) };
        var frame = new Border { CornerRadius = new CornerRadius(8), ToolTip = look.ImageText.Length > 0 ? look.ImageText : null };
        frame.SetResourceReference(BackgroundProperty, "PanelDeepBrush");
        if (look.Image != "logo")
            frame.Background = new ImageBrush(new BitmapImage(new Uri(look.Image))) { Stretch = Stretch.UniformToFill };
        grid.Children.Add(frame);
        if (look.Badge.Length > 0)
            grid.Children.Add(new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, -4, -4),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Background = new ImageBrush(new BitmapImage(new Uri(look.Badge))) { Stretch = Stretch.UniformToFill },
                ToolTip = look.BadgeText.Length > 0 ? look.BadgeText : null,
            });
        return grid;
    }
}
