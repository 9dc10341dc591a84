namespace BloodborneLauncher.Core;

/// <summary>
/// How the game folder stands: a summary the Play page shows as its tooltip and message, and
/// the title id and version read from param.sfo (empty when they could not be read).
/// </summary>
public sealed record GameStatus(Health Health, string Summary, string TitleId, string Version);
