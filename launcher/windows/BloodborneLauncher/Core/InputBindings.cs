/*
 * Describes every game control with its default keyboard and mouse names and its pad counterpart,
 * converts WPF keys and mouse buttons to the names SDL uses, and stores each control's choice in
 * the ini under bind. followed by the control name. Bindings reads an entry through
 * InputMap.Split, falling back to the control's Default string when the ini has no value, and
 * writes through Set, which keeps at most one keyboard name and one mouse name. Canonical and the
 * lazily built KeyNames set take their vocabulary from SdlKeyName and MouseTokens, so a key
 * SdlKeyName cannot name is never found by Canonical.
 */
using System.Windows.Input;

namespace BloodborneLauncher.Core;

/// <summary>
/// How the keyboard and mouse read: every control with its default keys and
/// the pad button it stands for, and the names SDL gives keys and mouse buttons.
/// </summary>
public static class InputMap
{
    // Keys the port keeps for itself, with the reason the editor shows.
    public static readonly Dictionary<string, string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Insert"] = "Insert opens the port's settings menu",
    };

    /// <summary>
    /// The mouse vocabulary, in the casing Canonical returns; IsMouse and Set use it to tell mouse
    /// names from key names, so any name outside it counts as a key.
    /// </summary>
    public static readonly string[] MouseTokens = ["Mouse1", "Mouse2", "Mouse3", "Mouse4", "Mouse5", "WheelUp", "WheelDown"];

    /// <summary>
    /// Every control: its name, label, group, hint, default keys and pad button.
    /// </summary>
    public static readonly ControlDef[] Controls =
    [
        new("move_forward", "Move forward", "Movement", "", "W", "Left stick"),
        new("move_back", "Move back", "Movement", "", "S", "Left stick"),
        new("move_left", "Move left", "Movement", "", "A", "Left stick"),
        new("move_right", "Move right", "Movement", "", "D", "Left stick"),
        new("walk", "Walk", "Movement", "Hold with the movement keys", "Left Alt", null),
        new("roll", "Dodge / sprint", "Movement", "Tap to dodge, hold to sprint", "Space", "Circle"),
        new("l3", "Left stick click", "Movement", "", "Left Ctrl", "L3"),
        new("attack", "Attack", "Combat", "With the strong modifier held: strong attack", "Mouse1", "R1"),
        new("strong_attack", "Strong attack", "Combat", "Hold to charge", "V", "R2"),
        new("strong_modifier", "Strong attack modifier", "Combat", "Held with Attack", "Left Shift", null),
        new("transform", "Transform weapon", "Combat", "", "C, Mouse2", "L1"),
        new("firearm", "Firearm / parry", "Combat", "", "X, Mouse3", "L2"),
        new("lock_on", "Lock on", "Combat", "Or reset the camera", "Q", "R3"),
        new("blood_vial", "Blood Vial", "Items", "", "R", "Triangle"),
        new("use_item", "Use item", "Items", "The selected quick item", "F", "Square"),
        new("interact", "Interact", "Items", "Talk, examine, pick up, open", "E", "Cross"),
        new("switch_item", "Switch item", "Items", "Cycle the quick items", "Down", "D-pad down"),
        new("switch_right", "Switch right weapon", "Items", "", "Right", "D-pad right"),
        new("switch_left", "Switch left weapon", "Items", "", "Left", "D-pad left"),
        new("dpad_up", "D-pad up", "Items", "", "Up", "D-pad up"),
        new("gestures", "Gestures", "Menus", "", "G", "Touchpad (left)"),
        new("personal_effects", "Personal effects", "Menus", "", "T", "Touchpad (right)"),
        new("menu", "Menu", "Menus", "", "Escape", "Options"),
        new("confirm", "Confirm in menus", "Menus", "", "Return", null),
        new("back", "Back in menus", "Menus", "", "Backspace", null),
        new("look_up", "Look up", "Camera keys", "The camera without the mouse", "I", "Right stick"),
        new("look_down", "Look down", "Camera keys", "", "K", "Right stick"),
        new("look_left", "Look left", "Camera keys", "", "J", "Right stick"),
        new("look_right", "Look right", "Camera keys", "", "L", "Right stick"),
    ];

    /// <summary>
    /// Case-insensitive, so mouse1 and MOUSE1 both count as mouse names.
    /// </summary>
    public static bool IsMouse(string name) => MouseTokens.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matched in lower case, so any typed casing maps; Mouse2 reads as middle and Mouse3 as right,
    /// as MouseToken produces them, and any other name, including every key name, comes back
    /// unchanged.
    /// </summary>
    public static string Display(string name) => name.ToLowerInvariant() switch
    {
        "mouse1" => "Left click",
        "mouse2" => "Middle click",
        "mouse3" => "Right click",
        "mouse4" => "Mouse 4",
        "mouse5" => "Mouse 5",
        "wheelup" => "Wheel up",
        "wheeldown" => "Wheel down",
        _ => name,
    };

    /// <summary>
    /// Trims entries, drops empty ones and any none: "C, Mouse2" gives C and Mouse2, while "none"
    /// or " , " gives an empty list.
    /// </summary>
    public static List<string> Split(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(n => !n.Equals("none", StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>
    /// Inverse of Split for display and ini values; an empty input gives an empty string.
    /// </summary>
    public static string Join(IEnumerable<string> names) => string.Join(", ", names);

    /// <summary>The name SDL_GetKeyName gives this key, or null when SDL has none for it.</summary>
    public static string? SdlKeyName(Key key)
    {
        // These ranges rely on the Key enum declaring each run in order: D7 is D0 plus 7, so '0'+7
        // gives "7"; NumPad3 gives "Keypad 3"; F12 is F1 plus 11, giving "F12".
        if (key is >= Key.A and <= Key.Z) return key.ToString();
        if (key is >= Key.D0 and <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return "Keypad " + (char)('0' + (key - Key.NumPad0));
        if (key is >= Key.F1 and <= Key.F24) return "F" + (key - Key.F1 + 1);
        // Keys absent from both this table and the ranges return null, which also keeps them out
        // of KeyNames.
        return key switch
        {
            Key.Space => "Space",
            Key.Enter => "Return",
            Key.Escape => "Escape",
            Key.Back => "Backspace",
            Key.Tab => "Tab",
            Key.CapsLock => "CapsLock",
            Key.LeftShift => "Left Shift",
            Key.RightShift => "Right Shift",
            Key.LeftCtrl => "Left Ctrl",
            Key.RightCtrl => "Right Ctrl",
            Key.LeftAlt => "Left Alt",
            Key.RightAlt => "Right Alt",
            Key.LWin => "Left GUI",
            Key.RWin => "Right GUI",
            Key.Apps => "Application",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.Insert => "Insert",
            Key.Delete => "Delete",
            Key.Home => "Home",
            Key.End => "End",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.PrintScreen => "PrintScreen",
            Key.Scroll => "ScrollLock",
            Key.Pause => "Pause",
            Key.NumLock => "Numlock",
            Key.Divide => "Keypad /",
            Key.Multiply => "Keypad *",
            Key.Subtract => "Keypad -",
            Key.Add => "Keypad +",
            Key.Decimal => "Keypad .",
            Key.OemMinus => "-",
            Key.OemPlus => "=",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemPipe => "\\",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemTilde => "`",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemQuestion => "/",
            Key.OemBackslash => "NonUSBackslash",
            _ => null,
        };
    }

    /// <summary>
    /// Uses the same button order Display reads back; any other button gives null.
    /// </summary>
    public static string? MouseToken(MouseButton button) => button switch
    {
        MouseButton.Left => "Mouse1",
        MouseButton.Middle => "Mouse2",
        MouseButton.Right => "Mouse3",
        MouseButton.XButton1 => "Mouse4",
        MouseButton.XButton2 => "Mouse5",
        _ => null,
    };

    /// <summary>A name in the case SDL returns, whatever capitalisation was typed.</summary>
    public static string Canonical(string name)
    {
        // The input is trimmed and mouse tokens are tried before key names, so " wheelup" becomes
        // WheelUp and "left shift" becomes Left Shift.
        name = name.Trim();
        return MouseTokens.FirstOrDefault(t => t.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? KeyNames.Value.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase))!;
    }

    /// <summary>
    /// Built once, on first use, from every Key value SdlKeyName names; the ignore-case set stores
    /// each name once even when several enum values, such as aliases sharing one value, map to it.
    /// </summary>
    private static readonly Lazy<HashSet<string>> KeyNames = new(() =>
    {
        HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
        foreach (object? value in Enum.GetValues(typeof(Key)))
            if (value is Key key && SdlKeyName(key) is { } sdl)
                set.Add(sdl);
        return set;
    });
}

/// <summary>
/// Where the ini's bind.* keys become a control's bindings.
/// </summary>
public static class Bindings
{
    /// <summary>
    /// For Attack this gives bind.attack.
    /// </summary>
    public static string IniKey(ControlDef c) => "bind." + c.Name;

    /// <summary>
    /// Any ini value, even none, takes precedence over Default; only a null from Raw falls back,
    /// and none reads as an empty list.
    /// </summary>
    public static List<string> Get(IniFile ini, ControlDef c) => InputMap.Split(ini.Raw(IniKey(c)) ?? c.Default);

    /// <summary>Whether this names the same thing the author chose, in the same order.</summary>
    public static bool IsDefault(IniFile ini, ControlDef c) => Same(Get(ini, c), InputMap.Split(c.Default));

    /// <summary>
    /// Count and order matter while case does not, so "Mouse2, C" does not equal Transform's
    /// default "C, Mouse2".
    /// </summary>
    private static bool Same(List<string> a, List<string> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First.Equals(p.Second, StringComparison.OrdinalIgnoreCase));

    public static void Set(IniFile ini, ControlDef c, IEnumerable<string> names)
    {
        List<string> all = names.ToList();
        // Only the last keyboard name and the last mouse name survive, keyboard first: C, X,
        // Mouse2 is written as "X, Mouse2".
        string? key = all.LastOrDefault(n => !InputMap.IsMouse(n));
        string? mouse = all.LastOrDefault(InputMap.IsMouse);
        string joined = InputMap.Join(new[] { key, mouse }.Where(n => n != null)!);
        // An empty result is written as none, which Get reads back as no bindings.
        ini.Set(IniKey(c), joined.Length == 0 ? "none" : joined);
    }

    /// <summary>
    /// Gives a control this one name instead of its keyboard/mouse options. The
    /// other kind is kept only when asked, so typing rebinds Attack to a key
    /// without the left mouse button quietly surviving beside it.
    /// </summary>
    public static void Assign(IniFile ini, ControlDef c, string name, bool keepOtherKind) =>
        Set(ini, c, (keepOtherKind ? Get(ini, c).Where(n => InputMap.IsMouse(n) != InputMap.IsMouse(name))
                                   : Enumerable.Empty<string>()).Append(name));

    /// <summary>
    /// Writes each Default explicitly rather than clearing entries, so afterwards every control has
    /// its own bind.* value in the ini.
    /// </summary>
    public static void ResetAll(IniFile ini)
    {
        foreach (ControlDef c in InputMap.Controls)
            ini.Set(IniKey(c), c.Default);
    }

    /// <summary>What a control does once written, for the editor to read back.</summary>
    public static Dictionary<string, string> Current(IniFile ini) =>
        InputMap.Controls.ToDictionary(c => c.Name, c => InputMap.Join(Get(ini, c)));
}
