using System.Net;
using System.Net.Sockets;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class OnlineTests
{
    [Fact]
    public async Task CheckReachesAListenerAndNotAClosedPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var results = (await Online.CheckAsync($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}",
            $"127.0.0.1:{closedPort}")).ToList();

        Assert.True(results[0].Ok);
        Assert.EndsWith(" ms", results[0].Detail);
        Assert.False(results[1].Ok);
        Assert.NotEmpty(results[1].Detail);
    }

    [Fact]
    public void GameServerIsTheConfiguredOneOrShadNet()
    {
        Assert.Equal(LauncherSettings.ShadnetServer, Online.GameServer(""));
        Assert.Equal("host:1", Online.GameServer("host:1"));
    }
}
