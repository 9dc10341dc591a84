using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>Talk to the account site: link a device, create an account, leave, come back.</summary>
public static class HuntersDream
{
    /// <summary>The account site; the BB_ACCOUNT_SITE environment variable points the launcher at
    /// another one (a stand-in on this machine), and unset or empty keeps this one.</summary>
    public static string Server => Environment.GetEnvironmentVariable("BB_ACCOUNT_SITE") is { Length: > 0 } site
        ? site : "https://accounts.example";

    /// <summary>Set by the BB_ONLINE_PAUSED environment variable ("1") to keep the launcher offline.</summary>
    public static bool OnlinePaused { get; } = Environment.GetEnvironmentVariable("BB_ONLINE_PAUSED") == "1";

    // one client, never disposed: connections are reused, so a dozen menu actions don't tear down a dozen connections
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Interval is the number of seconds between polls, and ExpiresIn is how many seconds the code
    /// stays valid.
    /// </summary>
    public sealed record Link(string DeviceCode, string UserCode, string Page, int Interval, int ExpiresIn);

    /// <summary>The name this machine is sent under, with at most 48 characters of the machine name.</summary>
    private static string DeviceName() => Environment.MachineName is { Length: > 0 } machine
        ? $"BloodBorneButPc on {machine[..Math.Min(48, machine.Length)]}"
        : "BloodBorneButPc";

    /// <summary>One call to the site. The site answers a refused request with its own type and an explanation, so lift it out instead of settling for a status code.</summary>
    private static async Task<JsonObject> Call(string path, JsonObject body, CancellationToken cancel)
    {
        // The body is read whatever the status code is, because a refusal still carries the site's
        // own JSON reply.
        using var response = await Http.PostAsJsonAsync(Server + path, body, cancel);
        string text = await response.Content.ReadAsStringAsync(cancel);
        JsonObject? reply = null;
        // Text that isn't JSON leaves reply null, so the check below reports the HTTP status
        // instead of a parse error.
        try { reply = JsonNode.Parse(text) as JsonObject; }
        catch { }
        if (reply?["ResKind"] is null)
            throw new InvalidOperationException($"The Hunter's Dream answered HTTP {(int)response.StatusCode} without an account reply");
        // A nonzero ResKind is a refusal, and its Message becomes the exception text so the user
        // sees the site's reason.
        return reply["ResKind"]!.GetValue<int>() != 0
            ? throw new InvalidOperationException(reply["Message"]?.GetValue<string>() ?? "refused")
            : reply;
    }

    /// <summary>Ask the site for a link code, then read it out of the reply.</summary>
    public static async Task<Link> StartLinkAsync(CancellationToken cancel)
    {
        var reply = await Call("/auth/device/start", new JsonObject { ["DeviceName"] = DeviceName() }, cancel);
        // A missing Interval falls back to 5 and a missing ExpiresIn to 600. Math.Max keeps the
        // poll interval at least 1 second, so a reply of 0 can't make the poll loop spin.
        var link = new Link(
            reply["DeviceCode"]?.GetValue<string>() ?? "",
            reply["UserCode"]?.GetValue<string>() ?? "",
            reply["VerificationUri"]?.GetValue<string>() ?? $"{Server}/link",
            Math.Max(1, reply["Interval"]?.GetValue<int>() ?? 5),
            reply["ExpiresIn"]?.GetValue<int>() ?? 600);
        // Without both codes there is nothing to show the user and nothing to poll with.
        return link.DeviceCode.Length == 0 || link.UserCode.Length == 0
            ? throw new InvalidOperationException("no code in the reply")
            : link;
    }

    /// <summary>Ask whether someone entered the code yet, for as long as the code lives.</summary>
    public static async Task<(string OnlineId, string Token)> WaitLinkAsync(Link link, CancellationToken cancel)
    {
        // This is a local copy because slow_down makes it longer. For example, 5 becomes 10 after
        // one slow_down and 15 after two.
        int interval = link.Interval;
        // The deadline is counted from when waiting starts, not from when the site issued the
        // code.
        var until = DateTime.UtcNow.AddSeconds(link.ExpiresIn);
        while (DateTime.UtcNow < until)
        {
            // The wait comes before each poll, so the first poll happens one interval after the
            // code is shown. Cancelling throws here instead of returning.
            await Task.Delay(TimeSpan.FromSeconds(interval), cancel);
            var reply = await Call("/auth/device/poll", new JsonObject { ["DeviceCode"] = link.DeviceCode }, cancel);
            switch (reply["Status"]?.GetValue<string>())
            {
                case "approved":
                    string? token = reply["Token"]?.GetValue<string>();
                    string onlineId = reply["OnlineId"]?.GetValue<string>() ?? "";
                    return string.IsNullOrEmpty(token) || onlineId.Length == 0
                        ? throw new InvalidOperationException("no token in the reply")
                        : (onlineId, token);
                case "slow_down":
                    interval += 5;
                    break;
                case "denied":
                    throw new InvalidOperationException("the link was denied on the website");
                case "expired":
                    throw new InvalidOperationException("the code expired: start again");
                default:
                    // Any other status, including a missing one, means nobody has acted yet, so
                    // polling carries on.
                    continue;
            }
        }
        // The deadline passed without an answer. This is reported the same way as an explicit
        // "expired".
        throw new InvalidOperationException("the code expired: start again");
    }

    /// <summary>Open an account of your own, with a recovery code to write down.</summary>
    public static async Task<(string OnlineId, string Token, string RecoveryCode)> CreateAccountAsync(string name, CancellationToken cancel)
    {
        var reply = await Call("/auth/account/create", new JsonObject { ["Name"] = name, ["DeviceName"] = DeviceName() }, cancel);
        return Account(reply);
    }

    /// <summary>Pick an account back up on a new machine, with the name and the recovery code that belong to it.</summary>
    public static async Task<(string OnlineId, string Token, string RecoveryCode)> RecoverAsync(string name, string code, CancellationToken cancel)
    {
        var reply = await Call("/auth/recover", new JsonObject { ["Name"] = name, ["RecoveryCode"] = code }, cancel);
        return Account(reply);
    }

    /// <summary>
    /// Token and OnlineId must both be present. RecoveryCode may be absent and then comes back as
    /// an empty string.
    /// </summary>
    private static (string OnlineId, string Token, string RecoveryCode) Account(JsonObject reply)
    {
        string token = reply["Token"]?.GetValue<string>() ?? "";
        string onlineId = reply["OnlineId"]?.GetValue<string>() ?? "";
        return token.Length == 0 || onlineId.Length == 0
            ? throw new InvalidOperationException("no token in the reply")
            : (onlineId, token, reply["RecoveryCode"]?.GetValue<string>() ?? "");
    }

    /// <summary>Revoke the token on the website; a failure is ignored.</summary>
    public static async Task LogoutAsync(string token)
    {
        // No cancellation token, so leaving isn't cut short. A network or site failure is
        // swallowed so signing out locally still goes ahead.
        try { await Call("/auth/logout", new JsonObject { ["Token"] = token }, CancellationToken.None); }
        catch { }
    }
}
