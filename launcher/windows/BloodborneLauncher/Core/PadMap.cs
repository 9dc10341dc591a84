using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// The controller remapping, kept in bbport.ini: each of the game's pad inputs (the PS4 button
/// the game reads, <see cref="ControlDef.Pad"/>) lists the SDL gamepad buttons that press it,
/// comma-separated under a pad_ key, at most four, the first being the one the Controls page shows.
/// </summary>
public static class PadMap
{
    /// <summary>A gamepad button: the name SDL gives it, and what the page shows.</summary>
    public sealed record Button(string Sdl, string Label);

    /// <summary>Every SDL gamepad button in SDL's own order (the index SdlPad.Held asks about),
    /// named as SDL_GetGamepadStringForButton names them, then the two triggers, which SDL reads
    /// as axes and SdlPad.Held reports under these names. Labels are PlayStation's, as the game's.</summary>
    public static IReadOnlyList<Button> Buttons { get; } =
    [
        new("a", "Cross"), new("b", "Circle"), new("x", "Square"), new("y", "Triangle"),
        new("back", "Share"), new("guide", "PS"), new("start", "Options"),
        new("leftstick", "L3"), new("rightstick", "R3"), new("leftshoulder", "L1"), new("rightshoulder", "R1"),
        new("dpup", "D-pad up"), new("dpdown", "D-pad down"), new("dpleft", "D-pad left"), new("dpright", "D-pad right"),
        new("misc1", "Mute"),
        new("paddle1", "Right paddle 1"), new("paddle2", "Left paddle 1"), new("paddle3", "Right paddle 2"), new("paddle4", "Left paddle 2"),
        new("touchpad", "Touchpad"),
        new("misc2", "Extra 2"), new("misc3", "Extra 3"), new("misc4", "Extra 4"), new("misc5", "Extra 5"), new("misc6", "Extra 6"),
        new("lefttrigger", "L2"), new("righttrigger", "R2"),
    ];

    /// <summary>
    /// The game's own layout: each remappable input (a control's Pad, lower-cased as
    /// ControlProfiles stores inputs) on the SDL button in its place. The sticks are not listed,
    /// so they cannot be remapped. SDL has one touchpad button, so the touchpad's left half keeps
    /// it and the right half starts on Share, the button beside it.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cross"] = "a", ["circle"] = "b", ["square"] = "x", ["triangle"] = "y",
        ["l1"] = "leftshoulder", ["r1"] = "rightshoulder", ["l2"] = "lefttrigger", ["r2"] = "righttrigger",
        ["l3"] = "leftstick", ["r3"] = "rightstick",
        ["d-pad up"] = "dpup", ["d-pad down"] = "dpdown", ["d-pad left"] = "dpleft", ["d-pad right"] = "dpright",
        ["touchpad (left)"] = "touchpad", ["touchpad (right)"] = "back", ["options"] = "start",
    };

    internal const int MaxButtons = 4;

    /// <summary>The remappable inputs, in the order of InputMap.Controls.</summary>
    public static IEnumerable<string> Inputs =>
        InputMap.Controls.Select(InputFor).OfType<string>().Distinct();

    /// <summary>The input a control stands for, or null for a stick or a control with no pad button.</summary>
    public static string? InputFor(ControlDef control) =>
        control.Pad is { } pad && Defaults.ContainsKey(pad) ? pad.ToLowerInvariant() : null;

    /// <summary>The ini key of an input: "d-pad up" is pad_d_pad_up, so the key stays one that a
    /// shared settings code carries (letters, digits and underscores).</summary>
    private static string Key(string input) =>
        "pad_" + Regex.Replace(input.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');

    /// <summary>The buttons on an input; with no line in the ini, its default. A stored empty
    /// value is an unbound input, not the default.</summary>
    private static List<string> Get(IniFile ini, string input) =>
        InputMap.Split(ini.Raw(Key(input)) ?? Defaults.GetValueOrDefault(input, ""));

    private static void Set(IniFile ini, string input, IEnumerable<string> buttons) =>
        ini.Set(Key(input), InputMap.Join(buttons.Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxButtons)));

    /// <summary>The first button on an input, "" when it has none.</summary>
    public static string Main(IniFile ini, string input) => Get(ini, input).FirstOrDefault() ?? "";

    /// <summary>The label of an SDL button; a name not in the table is shown as it is.</summary>
    public static string Label(string sdlButton) =>
        Buttons.FirstOrDefault(b => b.Sdl.Equals(sdlButton, StringComparison.OrdinalIgnoreCase))?.Label ?? sdlButton;

    /// <summary>Whether the input has exactly its default button.</summary>
    public static bool IsDefault(IniFile ini, string input) =>
        Get(ini, input) is [var only] && only.Equals(Defaults.GetValueOrDefault(input), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Puts an input on one button ("" leaves it unbound). Another input that had the button takes
    /// this input's old main button in its place, so a remap swaps two buttons instead of leaving
    /// one button pressing two inputs.
    /// </summary>
    public static void Assign(IniFile ini, string input, string sdlButton)
    {
        string old = Main(ini, input);
        if (sdlButton.Length > 0)
        {
            foreach (string other in Inputs.Where(i => !i.Equals(input, StringComparison.OrdinalIgnoreCase)))
            {
                var buttons = Get(ini, other);
                if (!buttons.Contains(sdlButton, StringComparer.OrdinalIgnoreCase)) continue;
                // Its old button lands where the taken one was, and drops out when it has none.
                Set(ini, other, buttons.Select(b => b.Equals(sdlButton, StringComparison.OrdinalIgnoreCase) ? old : b)
                    .Where(b => b.Length > 0));
            }
        }
        Set(ini, input, sdlButton.Length > 0 ? [sdlButton] : []);
    }

    /// <summary>Back to the default button, swapping with whichever input holds it now, so both
    /// read as they did before the remap.</summary>
    public static void Reset(IniFile ini, string input) => Assign(ini, input, Defaults.GetValueOrDefault(input, ""));

    /// <summary>Writes every default explicitly, as Bindings.ResetAll does for the keys.</summary>
    public static void ResetAll(IniFile ini)
    {
        foreach (string input in Inputs) ini.Set(Key(input), Defaults[input]);
    }

    /// <summary>Input → its buttons, comma-separated, for a controls profile.</summary>
    public static Dictionary<string, string> Current(IniFile ini) =>
        Inputs.ToDictionary(i => i, i => InputMap.Join(Get(ini, i)));

    /// <summary>Writes a profile's controller part. Inputs it does not name go back to their
    /// default, as ControlProfiles.Apply does for the keys, so no earlier mapping is left in place.</summary>
    public static void Apply(IniFile ini, Dictionary<string, string> pad)
    {
        foreach (string input in Inputs)
            Set(ini, input, InputMap.Split(pad.TryGetValue(input, out string? spec) ? spec : Defaults[input]));
    }
}
