// Stands in for the Discord desktop client, which these machines lack; it is not Discord.
namespace DiscordClient;

/// <summary>Runs the stand-in Discord client on discord-ipc-0 until it is stopped (Ctrl+C).</summary>
public static class Program
{
    /// <summary>The first pipe the launcher tries.</summary>
    private const string PipeName = "discord-ipc-0";

    public static async Task Main()
    {
        Console.WriteLine($"Listening on {PipeName}");
        await Presence.ServeAsync(PipeName,
            (app, activity) => Console.WriteLine(activity is null ? $"Status cleared under {app}" : $"Status under {app}: " + activity.ToJsonString()),
            CancellationToken.None);
    }
}
