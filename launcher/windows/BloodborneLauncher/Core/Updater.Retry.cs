using System.IO;

namespace BloodborneLauncher.Core;

public static partial class Updater
{
    /// <summary>
    /// Runs a file operation again while the file is held (an antivirus scanning it, the old exe
    /// still closing), a quarter second apart; the last failure reaches the caller. LanternRename
    /// shares it.
    /// </summary>
    internal static void Retry(Action action, int attempts = 12)
    {
        for (int i = 1; ; i++)
        {
            try { action(); return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException && i < attempts) { Thread.Sleep(250); }
        }
    }
}
