namespace BloodborneLauncher.Core;

/// <summary>
/// A settings choice: the label the selector shows, the value it stands for,
/// and an optional note.
/// </summary>
public sealed record Choice(string Label, string Value, string? Note = null);
