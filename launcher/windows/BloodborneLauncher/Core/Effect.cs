namespace BloodborneLauncher.Core;

/// <summary>
/// One of the effect packs: its key, its title, whether it is on by default,
/// and an optional hint.
/// </summary>
public sealed record Effect(string Key, string Title, bool On = false, string? Hint = null);
