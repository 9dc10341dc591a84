namespace BloodborneLauncher.Core;

/// <summary>A trophy's grade.</summary>
public enum Grade { Platinum, Gold, Silver, Bronze }
