/*
 * Tests the online checks and the account flow against local listeners, with BB_ACCOUNT_SITE
 * pointing the account calls at a site the test starts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class OnlineTests
{
    [Fact]
    public async Task CheckReachesAListenerAndNotAClosedPort()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Nothing listens on this port, so the account site check has to fail.
        int closedPort = FreePort();

        // The account site's check follows the setting that points the launcher at another site.
        Environment.SetEnvironmentVariable("BB_ACCOUNT_SITE", $"http://127.0.0.1:{closedPort}");
        var results = (await Online.CheckAsync($"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}")).ToList();
        // The variable is cleared before the asserts, so a failing assert cannot leave it set for
        // later tests.
        Environment.SetEnvironmentVariable("BB_ACCOUNT_SITE", null);

        // The first result is the game server check, timed in milliseconds; the second is the
        // account site.
        Assert.True(results[0].Ok);
        Assert.EndsWith(" ms", results[0].Detail);
        Assert.False(results[1].Ok);
        Assert.NotEmpty(results[1].Detail);
    }

    [Fact]
    public async Task AnAccountIsCreatedRecoveredLinkedOnTheSitesPageAndSignedOut()
    {
        int port = FreePort();
        using var site = AccountSite.Site.Start(port, TextWriter.Null);
        Environment.SetEnvironmentVariable("BB_ACCOUNT_SITE", site.Address);
        try
        {
            var (name, token, code) = await HuntersDream.CreateAccountAsync("Alex", default);
            Assert.Equal("Alex", name);
            // The site's own reason reaches the player.
            Assert.Contains("taken", (await Assert.ThrowsAsync<InvalidOperationException>(() => HuntersDream.CreateAccountAsync("alex", default))).Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => HuntersDream.RecoverAsync("Alex", "wrong", default));
            var recovered = await HuntersDream.RecoverAsync("Alex", code, default);
            // A recovered account gets a new token and no recovery code.
            Assert.Equal(("Alex", ""), (recovered.OnlineId, recovered.RecoveryCode));
            Assert.NotEqual(token, recovered.Token);

            // A link approved on the page signs this PC in; a denied one says so.
            using var http = new HttpClient();
            // Answer starts a link and posts the page's form the way a player would, with the user
            // code and the recovery code.
            async Task<HuntersDream.Link> Answer(string action)
            {
                var link = await HuntersDream.StartLinkAsync(default);
                (await http.PostAsync(link.Page, new FormUrlEncodedContent(new Dictionary<string, string>
                    { ["code"] = link.UserCode, ["name"] = "Alex", ["recovery"] = code, ["action"] = action }))).EnsureSuccessStatusCode();
                return link;
            }
            var (linkedAs, linked) = await HuntersDream.WaitLinkAsync(await Answer("approve"), default);
            Assert.Equal("Alex", linkedAs);
            Assert.Contains("denied", (await Assert.ThrowsAsync<InvalidOperationException>(async () => await HuntersDream.WaitLinkAsync(await Answer("deny"), default))).Message);

            // Signing out revokes the token at the site, so the site no longer knows it.
            await HuntersDream.LogoutAsync(linked);
            var again = await http.PostAsync(site.Address + "/auth/logout", JsonContent.Create(new { Token = linked }));
            // A second logout with the revoked token gets a non-zero ResKind back.
            Assert.NotEqual(0, (await again.Content.ReadFromJsonAsync<JsonObject>())!["ResKind"]!.GetValue<int>());
        }
        finally { Environment.SetEnvironmentVariable("BB_ACCOUNT_SITE", null); }
    }

    [Fact]
    public void GameServerIsTheConfiguredOneOrShadNet()
    {
        // An empty setting falls back to ShadnetServer; any other value is used as given.
        Assert.Equal(LauncherSettings.ShadnetServer, Online.GameServer(""));
        Assert.Equal("host:1", Online.GameServer("host:1"));
    }
}
