namespace BloodborneLauncher.Core;

/// <summary>
/// One engine environment variable as the Engine page shows it: which row it gets (Kind), under
/// which heading (Group), and the engine's own value (Default). Only the members of its kind
/// count: On and Off for a toggle, Min to Unit for a number, Placeholder for text, Options for
/// a choice.
/// </summary>
public sealed record EngineSwitch(string Name, string Group, SwitchKind Kind, string Title, string Help, string Default)
{
    // The engine's toggles take 1 and 0, as GameEnvironment.Build passes them.
    public string On { get; init; } = "1";
    public string Off { get; init; } = "0";

    public double Min { get; init; }
    public double Max { get; init; }
    public double Step { get; init; } = 1;
    /// <summary>A .NET number format; the stored value is written with it.</summary>
    public string Format { get; init; } = "0";
    public string Unit { get; init; } = "";

    public string Placeholder { get; init; } = "";
    public IReadOnlyList<Choice> Options { get; init; } = [];
}
