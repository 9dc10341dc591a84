namespace BloodborneLauncher.Core;

/// <summary>What kind of value an option holds.</summary>
public enum SwitchKind { Toggle, Number, Choice, Text }
