namespace BloodborneLauncher.Core;

/// <summary>
/// A control the gamepad can switch: the ini key it writes, the label it gets, its group, what it says when focused,
/// what that key is when no ini line names it, and the pad item that answers to it.
/// </summary>
public sealed record ControlDef(string Name, string Label, string Group, string Hint, string Default, string Pad);
