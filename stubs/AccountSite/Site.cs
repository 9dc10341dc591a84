// Stands in for the launcher's account site, an outside sign-in service that is not rebuilt here:
// written from the launcher's calls alone (HuntersDream), holding its accounts in memory while it
// runs.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace AccountSite;

/// <summary>
/// The account site on HttpListener at http://127.0.0.1:port/: accounts made with a name and got
/// back with a recovery code, PCs linked with a short code approved on its own page, tokens that
/// sign-out revokes. Requests are served one at a time, so the state needs no lock.
/// </summary>
public sealed class Site : IDisposable
{
    /// <summary>Seconds between the launcher's polls: short, as the page is on this machine.</summary>
    private const int Interval = 1;
    /// <summary>Seconds a link code lives.</summary>
    private const int ExpiresIn = 600;
    // Letters and digits that a person typing them off the screen cannot mistake for each other.
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private sealed record Account(string Name, string RecoveryCode);

    /// <summary>A PC waiting to be linked: pending until the page approves or denies it.</summary>
    private sealed class Link(string userCode)
    {
        public string UserCode { get; } = userCode;
        public DateTime Until { get; } = DateTime.UtcNow.AddSeconds(ExpiresIn);
        public string Status { get; set; } = "pending";
        public string Token { get; set; } = "";
        public string OnlineId { get; set; } = "";
    }

    // Names compare without case, so two players cannot hold names that differ only in case.
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Each valid token and the account it signs in.</summary>
    private readonly Dictionary<string, string> _tokens = new(StringComparer.Ordinal);
    /// <summary>Each link by its device code.</summary>
    private readonly Dictionary<string, Link> _links = new(StringComparer.Ordinal);
    private readonly HttpListener _listener = new();
    private readonly TextWriter _log;

    /// <summary>What BB_ACCOUNT_SITE is set to for the launcher to use this site.</summary>
    public string Address { get; }

    private Site(int port, TextWriter log)
    {
        Address = $"http://127.0.0.1:{port}";
        _log = log;
        _listener.Prefixes.Add(Address + "/");
    }

    /// <summary>Starts serving; each request is printed to <paramref name="log"/> as one line.</summary>
    public static Site Start(int port, TextWriter log)
    {
        var site = new Site(port, log);
        site._listener.Start();
        _ = site.ServeAsync();
        return site;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            // A client that went away mid-reply costs its own request, not the site.
            try { Serve(context); }
            catch (Exception e) when (e is HttpListenerException or IOException) { _log.WriteLine("reply lost: " + e.Message); }
        }
    }

    private void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath;
        string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        (int status, string type, string text, string note) = (request.HttpMethod, path) switch
        {
            ("GET", "/link") => Page(""),
            ("POST", "/link") => Page(Decide(HttpUtility.ParseQueryString(body))),
            ("POST", _) when path.StartsWith("/auth/", StringComparison.Ordinal) => Reply(Auth(path, Parse(body))),
            _ => Reply(Refuse("There is no such page."), 404),
        };
        _log.WriteLine($"{request.HttpMethod} {path} {status}{note}");
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>The account calls; each answers ResKind 0, or a refusal with the Message the
    /// launcher shows.</summary>
    private JsonObject Auth(string path, JsonObject request)
    {
        string Field(string name) => request[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";
        switch (path)
        {
            case "/auth/account/create":
                string name = Field("Name");
                if (name.Length == 0) return Refuse("Enter a name.");
                if (_accounts.ContainsKey(name)) return Refuse($"The name {name} is taken.");
                var account = _accounts[name] = new Account(name, Code(4));
                return Done(new() { ["Token"] = NewToken(name), ["OnlineId"] = name, ["RecoveryCode"] = account.RecoveryCode });
            case "/auth/recover":
                if (Find(Field("Name"), Field("RecoveryCode")) is not { } found)
                    return Refuse("No account has that name and recovery code.");
                // Other PCs signed in to the account are signed out, as the launcher tells the player.
                foreach (var token in _tokens.Where(t => t.Value == found.Name).Select(t => t.Key).ToList()) _tokens.Remove(token);
                return Done(new() { ["Token"] = NewToken(found.Name), ["OnlineId"] = found.Name });
            case "/auth/device/start":
                string device = RandomNumberGenerator.GetHexString(32, lowercase: true);
                var link = _links[device] = new Link(Code(2));
                return Done(new()
                {
                    ["DeviceCode"] = device, ["UserCode"] = link.UserCode, ["VerificationUri"] = Address + "/link",
                    ["Interval"] = Interval, ["ExpiresIn"] = ExpiresIn,
                });
            case "/auth/device/poll":
                if (!_links.TryGetValue(Field("DeviceCode"), out var waiting)) return Refuse("Unknown device code.");
                if (waiting.Status == "pending" && DateTime.UtcNow > waiting.Until) waiting.Status = "expired";
                var reply = Done(new() { ["Status"] = waiting.Status });
                if (waiting.Status == "approved") (reply["Token"], reply["OnlineId"]) = (waiting.Token, waiting.OnlineId);
                return reply;
            case "/auth/logout":
                return _tokens.Remove(Field("Token")) ? Done(new()) : Refuse("Unknown token.");
            default:
                return Refuse("There is no such call.");
        }
    }

    /// <summary>What the page does with a typed user code: approve it for the account whose name and
    /// recovery code were typed, or deny it. Returns the line the page shows.</summary>
    private string Decide(System.Collections.Specialized.NameValueCollection form)
    {
        string code = (form["code"] ?? "").Trim().ToUpperInvariant();
        var link = _links.Values.FirstOrDefault(l => l.UserCode == code && l.Status == "pending" && DateTime.UtcNow <= l.Until);
        if (link is null) return "No PC is waiting with that code.";
        if (form["action"] == "deny")
        {
            link.Status = "denied";
            return "The link was denied.";
        }
        if (Find((form["name"] ?? "").Trim(), (form["recovery"] ?? "").Trim()) is not { } account)
            return "No account has that name and recovery code.";
        (link.Status, link.OnlineId, link.Token) = ("approved", account.Name, NewToken(account.Name));
        return $"The PC is linked to {account.Name}.";
    }

    private Account? Find(string name, string recoveryCode) =>
        _accounts.TryGetValue(name, out var account) && string.Equals(account.RecoveryCode, recoveryCode, StringComparison.OrdinalIgnoreCase)
            ? account : null;

    private string NewToken(string name)
    {
        string token = RandomNumberGenerator.GetHexString(64, lowercase: true);
        _tokens[token] = name;
        return token;
    }

    /// <summary>Groups of four letters and digits joined by dashes, e.g. two groups: K7QM-2XHD.</summary>
    private static string Code(int groups) =>
        string.Join('-', Enumerable.Range(0, groups).Select(_ => RandomNumberGenerator.GetString(CodeLetters, 4)));

    private static JsonObject Parse(string body)
    {
        try { return JsonNode.Parse(body) as JsonObject ?? new(); }
        catch (JsonException) { return new(); }
    }

    private static JsonObject Done(JsonObject reply)
    {
        reply["ResKind"] = 0;
        return reply;
    }

    private static JsonObject Refuse(string message) => new() { ["ResKind"] = 1, ["Message"] = message };

    private static (int, string, string, string) Reply(JsonObject reply, int status = 0) =>
        (status > 0 ? status : reply["ResKind"]!.GetValue<int>() == 0 ? 200 : 400, "application/json", reply.ToJsonString(),
            reply["Message"] is { } message ? ": " + message : "");

    /// <summary>The page a person links a PC on: the code the launcher shows, and the name and
    /// recovery code of the account.</summary>
    private static (int, string, string, string) Page(string message) => (200, "text/html", $"""
        <!doctype html>
        <title>Link a PC</title>
        <h1>Link a PC to your account</h1>
        <p>{WebUtility.HtmlEncode(message)}</p>
        <form method="post" action="/link">
          <p><label>Code the launcher shows <input name="code" autofocus></label></p>
          <p><label>Account name <input name="name"></label></p>
          <p><label>Recovery code <input name="recovery"></label></p>
          <p><button name="action" value="approve">Approve</button> <button name="action" value="deny">Deny</button></p>
        </form>
        """, message.Length > 0 ? ": " + message : "");
}
