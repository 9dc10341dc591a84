using System.Windows;
using System.Windows.Media;
using BloodborneLauncher.Core;
using Wpf.Ui.Appearance;

namespace BloodborneLauncher.Views;

// What the launcher itself looks like, which is not the game's business.
//
// A theme is a named accent, or "custom" and a colour the player typed.
public static class LauncherTheme
{
    // The starting value for a custom colour: the crimson accent.
    public const string DefaultCustomColour = "#C41E3A";

    /// <summary>
    /// The keys are the stored ui_theme values and match the Themes list below; "default" and
    /// "custom" are left out on purpose, so neither resolves through this table.
    /// </summary>
    private static readonly Dictionary<string, Color> Accents = new()
    {
        ["crimson"] = Color.FromRgb(0xC4, 0x1E, 0x3A),
        // Pale blue: the Moonlight Greatsword.
        ["moon"] = Color.FromRgb(0x8F, 0xB8, 0xE8),
        ["amber"] = Color.FromRgb(0xD9, 0x9A, 0x2B),
        ["nightmare"] = Color.FromRgb(0x8E, 0x63, 0xD6),
        ["verdant"] = Color.FromRgb(0x3F, 0xA8, 0x6B),
    };

    public static Color? Accent(LauncherSettings s)
    {
        var name = s.Str("ui_theme");
        // Custom returns null when the stored colour will not parse, and Apply then falls back to
        // the app's accent just as it does for "default".
        if (name == "custom")
        {
            return ParseColour(s.Str("ui_theme_colour"));
        }
        return Accents.TryGetValue(name, out var accent) ? accent : null;
    }

    // A bare six digits is what the settings file holds; #C41E3A is what a
    // colour picker produces. Both are accepted.
    public static Color? ParseColour(string text)
    {
        text = text.Trim();
        // An 8-digit value is taken as #AARRGGBB, and the alpha is thrown away below anyway.
        // Anything else, such as a colour name, goes to the converter as written.
        if (text.Length is 6 or 8 && text.All(Uri.IsHexDigit))
        {
            text = "#" + text;
        }
        try
        {
            // Named colours such as "red" also parse here. Alpha is dropped because the accent is
            // always drawn opaque, and translucency is added per brush.
            return ColorConverter.ConvertFromString(text) is Color c
                ? Color.FromRgb(c.R, c.G, c.B) // alpha is dropped
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static void Apply(LauncherSettings s, bool glass)
    {
        var res = Application.Current.Resources;

        // The previous overlay comes off first, so switching themes never stacks two dictionaries
        // where the older one could still win a key.
        if (_overlay is not null)
        {
            res.MergedDictionaries.Remove(_overlay);
            _overlay = null;
        }

        // Remembered before the first recolouring, so that "Default" can
        // put the app's own accent back.
        _originalAccent ??= res["SystemAccentColor"] is Color c ? c : null;

        // With no accent there is no overlay, so every brush goes back to the app's own.
        if (Accent(s) is not Color accent)
        {
            if (_originalAccent is Color original)
            {
                ApplicationAccentColorManager.Apply(original, ApplicationTheme.Dark, false, false);
            }
            return;
        }

        ApplicationAccentColorManager.Apply(accent, ApplicationTheme.Dark, false, false);

        var overlay = new ResourceDictionary();
        void Solid(string key, Color colour) => overlay[key] = Freeze(new SolidColorBrush(colour));

        // Example: a quarter of the way to white from crimson C4,1E,3A gives D3,56,6B.
        Solid("AccentTextFillColorPrimaryBrush", Mix(accent, Colors.White, 0.25));

        if (glass)
        {
            // Angle 90 runs top to bottom, from a lightened accent at 0xC0 alpha to the plain
            // accent at 0x80. Glass leaves the card and sidebar brushes to the app.
            overlay["SegmentSelectedBrush"] = Freeze(new LinearGradientBrush(
                WithAlpha(Mix(accent, Colors.White, 0.2), 0xC0),
                WithAlpha(accent, 0x80),
                90));
            // Only a tenth of the accent reaches the near-black base, so text contrast holds for
            // any colour picked.
            Solid("WindowBaseBrush", Mix(Color.FromRgb(12, 13, 16), accent, 0.1));
            Solid("PillTrackBrush", WithAlpha(Mix(Colors.Black, accent, 0.15), 0x40));
        }
        else
        {
            Solid("SegmentSelectedBrush", Mix(accent, Colors.Black, 0.1));
            Solid("WindowBaseBrush", Mix(Color.FromRgb(0x24, 0x24, 0x26), accent, 0.06));
            Solid("ContentAreaBrush", Mix(Color.FromRgb(0x29, 0x29, 0x2B), accent, 0.06));
            Solid("CardBackgroundFillColorDefaultBrush", Mix(Color.FromRgb(0x2E, 0x2E, 0x31), accent, 0.07));
            Solid("CardStrokeColorDefaultBrush", Mix(Color.FromRgb(0x3A, 0x3A, 0x3E), accent, 0.12));
            Solid("SidebarItemSelectedBrush", Mix(Color.FromRgb(0x37, 0x37, 0x3B), accent, 0.2));
            Solid("SidebarItemHoverBrush", Mix(Color.FromRgb(0x2E, 0x2E, 0x31), accent, 0.08));
            Solid("PillTrackBrush", Mix(Color.FromRgb(0x1E, 0x1E, 0x21), accent, 0.05));
            Solid("DialogBackgroundBrush", Mix(Color.FromRgb(0x2C, 0x2C, 0x2F), accent, 0.06));
            Solid("PanelDeepBrush", Mix(Color.FromRgb(0x1E, 0x1E, 0x20), accent, 0.04));
        }

        // The overlay is added last among the merged dictionaries, so its keys shadow the same
        // keys in the earlier ones.
        res.MergedDictionaries.Add(overlay);
        _overlay = overlay;
    }

    // The floor the background darkens toward: the app's black, tinted a
    // little toward the accent when there is one.
    public static Color ShadeColour(LauncherSettings s)
    {
        var black = Color.FromRgb(10, 11, 14);
        return Accent(s) is Color accent ? Mix(black, accent, 0.12) : black;
    }

    /// <summary>
    /// Linear blend per channel with rounding; amount 0 gives from and 1 gives to. The result is
    /// always opaque, whatever alpha the inputs had.
    /// </summary>
    public static Color Mix(Color from, Color to, double amount) =>
        Color.FromRgb(
            (byte)Math.Round(from.R + (to.R - from.R) * amount),
            (byte)Math.Round(from.G + (to.G - from.G) * amount),
            (byte)Math.Round(from.B + (to.B - from.B) * amount));

    public static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>
    /// Frozen brushes cannot change, which lets resource lookups share them freely.
    /// </summary>
    private static T Freeze<T>(T brush) where T : Freezable
    {
        brush.Freeze();
        return brush;
    }

    public static readonly Choice[] Themes =
    [
        new("Default", "default"),
        new("Crimson", "crimson", "The blood moon: deep red"),
        new("Moonlight", "moon", "Pale blue, like the Moonlight Greatsword"),
        new("Amber", "amber", "Lamplight gold"),
        new("Nightmare", "nightmare", "Arcane violet"),
        new("Verdant", "verdant", "Forbidden Woods green"),
        new("Custom", "custom", "Your own colour, below"),
    ];

    // An overlay, not an edit of the app's own resources, so taking it away
    // brings back how the app looked.
    private static ResourceDictionary? _overlay;
    private static Color? _originalAccent;
}
