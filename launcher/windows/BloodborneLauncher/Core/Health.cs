namespace BloodborneLauncher.Core;

/// <summary>How a checked item stands.</summary>
public enum Health { Good, Warning, Bad }
