namespace BloodborneLauncher.Core;

/// <summary>What kind of line a launcher log entry is (the log panel tints by it).</summary>
public enum LogLevel { Info, Step, Good, Warn, Bad }
