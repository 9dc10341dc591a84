/*
 * Builds the Display page's rows. Output resolution, including a custom width and height, is read
 * and written through Ini, while the other rows go through the shared settings helpers. The custom
 * panel only shows while Custom is the chosen resolution. Each edit to its boxes goes through
 * StoreCustom, which writes a size only when both numbers are valid and otherwise shows a hint.
 */
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

// The Display page: the picture's size, the screen, the frame rate and how frames reach it, and the game's language and menu keys
public sealed class DisplayPage : LauncherPage
{
    private readonly StackPanel _custom = new();
    private readonly TextBlock _customHint;
    /// <summary>
    /// Raw text of the two boxes. It is kept as typed, so a half-typed value survives until it
    /// becomes valid.
    /// </summary>
    private string _width, _height;

    public DisplayPage()
        : base("Display", "Output and live resolution are stored in bbport.ini; the rest applies on the next launch.")
    {
        Group("Resolution");
        // A stored size that is not in the list is a custom one; the boxes start at whatever is stored.
        string stored = Ini.Get("output_res", "1920x1080");
        // A stored value that matches no listed resolution shows as Custom. For example, a stored
        // "2560x1440" that is not in the list selects Custom, and the boxes start at 2560 and
        // 1440.
        string shown = stored != Choices.Custom && Choices.OutputResolutions.Any(c => c.Value == stored) ? stored : Choices.Custom;
        var (w, h) = Choices.OutputSize(stored);
        _width = w.ToString();
        _height = h.ToString();
        ComboRow(SymbolRegular.ScaleFill24, "Output resolution", "The size of the picture the upscaler draws", Choices.OutputResolutions,
            () => shown,
            v =>
            {
                _custom.Visibility = v == Choices.Custom ? Visibility.Visible : Visibility.Collapsed;
                // Choosing Custom never writes the Custom label itself. It tries to store what the
                // boxes already hold.
                if (v == Choices.Custom) StoreCustom();
                else Ini.Set("output_res", v);
            });
        _custom.Visibility = shown == Choices.Custom ? Visibility.Visible : Visibility.Collapsed;
        // Each box updates its own field and then checks the pair, so the other box's current text
        // is checked along with it.
        TextRow(SymbolRegular.ArrowBidirectionalLeftRight24, "Width", null, "1920", () => _width, v => { _width = v; StoreCustom(); }, _custom, 120);
        TextRow(SymbolRegular.ArrowBidirectionalUpDown24, "Height", null, "1080", () => _height, v => { _height = v; StoreCustom(); }, _custom, 120);
        _customHint = Text("", "Faint");
        SetHint(_customHint, null);
        _custom.Children.Add(_customHint);
        Body.Children.Add(_custom);
        IniCombo(SymbolRegular.Image24, "Live resolution",
            "On keeps the scene at the size it is shown, which needs much less memory at large output resolutions", Choices.LiveResolution, "live_resolution");
        SettingToggle(SymbolRegular.TextFont24, "Sharp UI", null, "exp_sharp_ui");

        Group("Screen");
        // The first choice's empty device value stands for the main display. Each found monitor
        // adds a choice showing its size.
        var monitors = WindowsMonitors.All();
        ComboRow(SymbolRegular.DesktopPulse24, "Monitor", "The screen the game opens on",
            new[] { new Choice("Main display", "") }
                .Concat(monitors.Select(m => new Choice(m.Name + (m.Primary ? " (main)" : ""), m.Device, $"{m.Width} × {m.Height}")))
                .ToArray(),
            () => S.Str("display_device"), v => S.Set("display_device", v));
        SettingToggle(SymbolRegular.Maximize24, "Borderless fullscreen",
            "A window the size of the screen instead of exclusive fullscreen: trophy banners and other windows can show over the game",
            "borderless_fullscreen");
        SettingCombo(SymbolRegular.TopSpeed24, "Frame rate", null, Choices.FpsModes, "fps_mode");
        SettingCombo(SymbolRegular.Timer24, "Present mode", "How finished frames reach the screen", Choices.PresentModes, "present_mode");

        Group("Game");
        SettingCombo(SymbolRegular.Globe24, "Game language", null, Choices.GameLanguages, "language");
        SettingCombo(SymbolRegular.Keyboard24, "In-game menu keys", "What opens the engine's menu in the game", Choices.OverlayKeys, "overlay_keys");
    }

    /// <summary>Stores the typed size when it is one the engine accepts, and says so when not.</summary>
    private void StoreCustom()
    {
        // If either box fails to parse or the size is rejected, output_res keeps its previous
        // value. For example, a width of "abc" only brings up the hint.
        if (int.TryParse(_width, out int w) && int.TryParse(_height, out int h) && Choices.ValidCustomSize(w, h))
        {
            // The size is written as "WxH", so 2560 and 1440 become "2560x1440".
            Ini.Set("output_res", $"{w}x{h}");
            SetHint(_customHint, null);
        }
        else SetHint(_customHint, "From 640 × 360 to 16384 × 8640; the last valid size stays until then");
    }
}
