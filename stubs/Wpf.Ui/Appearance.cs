// Stands in for WPF-UI's Wpf.Ui.Appearance, which no registry here serves.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>The app's colour scheme.</summary>
public enum ApplicationTheme { Dark }

/// <summary>Recolours the accent resources of the running app.</summary>
public static class ApplicationAccentColorManager
{
    /// <summary>
    /// Sets the accent colour and the accent text brush (lightened for a dark theme). They are
    /// written where the theme keeps them, so an app dictionary merged later still shadows them.
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme, bool systemGlassColor, bool systemAccentColor)
    {
        if (Application.Current is not { } app) return;
        var target = app.Resources.MergedDictionaries.FirstOrDefault(d => d.Contains("SystemAccentColor")) ?? app.Resources;
        var text = Color.FromRgb(Lighten(systemAccent.R), Lighten(systemAccent.G), Lighten(systemAccent.B));
        var brush = new SolidColorBrush(text);
        brush.Freeze();
        target["SystemAccentColor"] = systemAccent;
        target["AccentTextFillColorPrimaryBrush"] = brush;
    }

    // A dark theme draws accent text a third of the way toward white, so it reads on dark ground.
    private static byte Lighten(byte channel) => (byte)(channel + (255 - channel) / 3);
}
