using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace BloodborneLauncher.Core;

/// <summary>
/// Online play beside the account calls of HuntersDream: which game server to test, the
/// connection test of the Online page, and what Windows must allow before an online start.
/// </summary>
public static class Online
{
    /// <summary>Short, so the Test button answers within seconds when a server is away.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>One check: what was reached, where, and how long it took or why it failed.</summary>
    public sealed record Result(string Name, string Address, bool Ok, string Detail);

    /// <summary>The game server to test, as host:port: the configured one, else the shadNet server.</summary>
    public static string GameServer(string configured) =>
        configured.Trim() is { Length: > 0 } server ? server : LauncherSettings.ShadnetServer;

    /// <summary>
    /// Connects to the game server and to the account site (HuntersDream.Server's host on its
    /// port), both at once.
    /// </summary>
    public static async Task<IEnumerable<Result>> CheckAsync(string server)
    {
        var site = new Uri(HuntersDream.Server);
        return await Task.WhenAll(
            Check("Game server", server),
            Check("Account site", $"{site.Host}:{site.Port}"));
    }

    /// <summary>A TCP connection within the timeout counts as reachable.</summary>
    private static async Task<Result> Check(string name, string address)
    {
        int colon = address.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(address[(colon + 1)..], out int port) || port is < 1 or > 65535)
            return new Result(name, address, false, "not a host:port address");
        var clock = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(Timeout);
            await client.ConnectAsync(address[..colon], port, timeout.Token);
            return new Result(name, address, true, $"{clock.ElapsedMilliseconds} ms");
        }
        catch (OperationCanceledException)
        {
            return new Result(name, address, false, $"no answer within {Timeout.TotalSeconds:0} seconds");
        }
        catch (SocketException e)
        {
            return new Result(name, address, false, e.Message);
        }
    }

    /// <summary>
    /// Lets other players reach the game: a Windows Firewall rule that allows the engine's
    /// binary to receive on the local P2P port (online_p2p_port in the launcher's ini as it stands,
    /// unsaved changes too; 3658 when empty). The rule is
    /// added once, elevated, and found by its name after that. A failure comes back as a line for
    /// the log and does not stop the start; the game then stays reachable through the
    /// connections it opens itself.
    /// </summary>
    public static async Task<string?> PrepareTrustAsync(IniFile ini)
    {
        if (!OperatingSystem.IsWindows()) return null;
        string exe = Path.Combine(Paths.BinariesDir, "bb-probe.exe");
        if (!File.Exists(exe)) return null;
        if (!int.TryParse(ini.Get("online_p2p_port").Trim(), out int port) || port is < 1 or > 65535) port = 3658;
        string rule = $"{Path.GetFileNameWithoutExtension(exe)} P2P UDP {port}";
        try
        {
            // Reading the rules needs no elevation; a rule of that name for another engine folder
            // does not count.
            var show = new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{rule}\" verbose")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var shown = Process.Start(show)!)
            {
                string text = await shown.StandardOutput.ReadToEndAsync();
                await shown.WaitForExitAsync();
                if (shown.ExitCode == 0 && text.Contains(exe, StringComparison.OrdinalIgnoreCase)) return null;
            }
            // Adding one does: Windows asks the player once.
            var add = new ProcessStartInfo("netsh",
                $"advfirewall firewall add rule name=\"{rule}\" dir=in action=allow program=\"{exe}\" protocol=UDP localport={port} enable=yes")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var added = Process.Start(add)!;
            await added.WaitForExitAsync();
            return added.ExitCode == 0 ? null : $"The firewall rule \"{rule}\" was not added (netsh exit code {added.ExitCode}).";
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Win32Exception also covers the player declining the elevation prompt.
            return $"The firewall rule \"{rule}\" was not added: {e.Message}";
        }
    }
}
