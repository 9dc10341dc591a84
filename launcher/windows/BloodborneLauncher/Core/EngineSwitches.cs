using System.Globalization;

namespace BloodborneLauncher.Core;

/// <summary>
/// The Engine page's switches and where their values live: one map in the launcher settings
/// that holds only the switches moved off their defaults, which GameEnvironment.Build passes to
/// the game.
/// </summary>
public static class EngineSwitches
{
    private const string Key = "engine_switches";

    /// <summary>The page's headings in order; one without switches gets no heading.</summary>
    public static IReadOnlyList<string> Groups { get; } =
        ["Graphics", "Performance", "Memory and VRAM", "Upscalers", "Online", "Input", "Sound", "Game fixes", "Diagnostics and logs"];

    /// <summary>
    /// Only variables the launcher's own code names and nothing else sets, each at the default
    /// that code implies, since a wrong default would be passed as a change. A variable that Build
    /// sets from another setting is left to that setting: a switch would show a value the game
    /// does not get.
    /// </summary>
    public static IReadOnlyList<EngineSwitch> All { get; } =
    [
        // Build's SDL hints turn this on for every start.
        new("SDL_JOYSTICK_HIDAPI_PS3", "Input", SwitchKind.Toggle, "PS3 controllers",
            "PS3 controllers through SDL's own driver", "1"),
        // Build points SDL at gamecontrollerdb.txt only when one is in the engine folder.
        new("SDL_GAMECONTROLLERCONFIG_FILE", "Input", SwitchKind.Text, "Controller database",
            "A gamecontrollerdb.txt with mappings for controllers SDL does not know", "")
            { Placeholder = "gamecontrollerdb.txt in the engine folder" },
    ];

    public static string Describe(EngineSwitch item) => $"{item.Name}: {item.Help}";

    public static string Get(LauncherSettings s, EngineSwitch item) =>
        s.Map(Key).GetValueOrDefault(item.Name, item.Default);

    /// <summary>A value equal to the default is dropped rather than stored, so it is no longer
    /// passed to the game.</summary>
    public static void Set(LauncherSettings s, EngineSwitch item, string value)
    {
        var map = s.Map(Key);
        if (value == item.Default) map.Remove(item.Name);
        else map[item.Name] = value;
        s.SetMap(Key, map);
    }

    /// <summary>The stored switches that differ from their defaults, in the table's order; a
    /// stored name the table no longer holds is not passed.</summary>
    public static IEnumerable<(string Name, string Value)> Changed(LauncherSettings s)
    {
        var map = s.Map(Key);
        foreach (var item in All)
            if (map.TryGetValue(item.Name, out var value) && value != item.Default)
                yield return (item.Name, value);
    }

    public static void ResetAll(LauncherSettings s) => s.SetMap(Key, new Dictionary<string, string>());

    /// <summary>The slider's value; a stored value that is not a number shows the default.</summary>
    public static double NumberOf(LauncherSettings s, EngineSwitch item) => Number(Get(s, item)) ?? DefaultNumber(item);

    public static double DefaultNumber(EngineSwitch item) => Number(item.Default) ?? item.Min;

    /// <summary>Invariant, so the stored text reads the same on a machine with a decimal comma.</summary>
    public static string Format(EngineSwitch item, double value) => value.ToString(item.Format, CultureInfo.InvariantCulture);

    private static double? Number(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
