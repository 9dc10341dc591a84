using System.IO;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>
/// Drives the player's Discord "Playing" card by speaking Discord's local IPC protocol: a
/// named pipe at discord-ipc-0..9, each message an 8-byte little-endian header (opcode,
/// payload length) followed by a JSON payload. The handshake is HANDSHAKE with the app's id,
/// then SET_ACTIVITY for presence - no SDK, no DLL, so a missing Discord just fails quietly.
/// When the game ends the card is cleared and the pipe closed; a Discord restart is met by
/// reconnecting, and the loop stops once there is nothing left to show.
/// </summary>
public static class DiscordPresence
{
    /// <summary>The launcher's own Discord application id (the default).</summary>
    private const string LanternApp = "DISCORD_APPLICATION_ID";

    /// <summary>The Bloodborne Discord app, if you point the option at it instead.</summary>
    private const string BloodborneApp = "";

    /// <summary>
    /// The Bloodborne entry appears only when that id is set, so an empty id can never be picked.
    /// </summary>
    public static Choice[] Names =>
        string.IsNullOrEmpty(BloodborneApp)
            ? [new("Lantern Engine", "lantern"), new("My own Discord app", "own")]
            : [new("Lantern Engine", "lantern"), new("Bloodborne", "bloodborne"), new("My own Discord app", "own")];

    public static readonly Choice[] Pictures = [new("Lantern", "logo"), new("Your own link", "url")];

    private static readonly object Gate = new();
    private static NamedPipeClientStream? _pipe;
    private static JsonObject? _wanted;
    private static bool _dirty;
    private static CancellationTokenSource? _loop;
    /// <summary>Which application the open pipe belongs to.</summary>
    private static string _pipeApp = "";
    /// <summary>Which application the wanted presence belongs to.</summary>
    private static string _wantedApp = LanternApp;

    public static string Version => Core.Updater.CurrentLabel;

    public sealed record Look(string AppId, string Name, string Details, string State,
                              string Image, string ImageText, string Badge, string BadgeText,
                              bool Timer, IReadOnlyList<(string Label, string Url)> Buttons);

    /// <summary>
    /// How the card will read, or none when presence is off. `{version}` inside a line or an
    /// image label becomes the running build each time the card is built, so the card keeps
    /// naming the current build without the player editing it. Preset keeps the built-in art;
    /// Custom is what you typed, and whichever application issued it names the card.
    /// </summary>
    public static Look? LookOf(LauncherSettings s)
    {
        string text(string key, string fallback)
        { var t = s.Str(key).Trim(); return Fill(t.Length > 0 ? t : fallback); }

        var status = s.Str("discord_status");
        if (status.Length == 0 || status == "off") return null;
        if (status != "custom")
            return new Look(LanternApp, "Lantern Engine", "Hunting in Yharnam", Version,
                            "logo", "Lantern Engine", "", "", true, Array.Empty<(string, string)>());

        var image = s.Str("discord_picture") == "url" && IsLink(s.Str("discord_image_url"))
            ? s.Str("discord_image_url").Trim() : "logo";
        var badge = IsLink(s.Str("discord_badge_url")) ? s.Str("discord_badge_url").Trim() : "";
        var buttons = new List<(string, string)>();
        foreach (var n in new[] {1, 2})
        {
            var label = s.Str($"discord_button{n}_label").Trim();
            var url = s.Str($"discord_button{n}_url").Trim();
            // A button needs both a label and an https link; labels are cut to 32 characters, e.g.
            // a 40-character label keeps its first 32.
            if (label.Length > 0 && IsLink(url)) buttons.Add((Cut(label, 32), url));
        }
        var (id, name) = s.Str("discord_app") switch
        {
            "bloodborne" when BloodborneApp.Length > 0 => (BloodborneApp, "Bloodborne"),
            "own" when IsAppId(s.Str("discord_app_id")) => (s.Str("discord_app_id").Trim(),
                s.Str("discord_app_name").Trim() is { Length: > 0 } n ? n : "Your app"),
            _ => (LanternApp, "Lantern Engine"),
        };
        // The "logo" asset key exists only on the launcher's own application, so any other id gets
        // no large image.
        if (image == "logo" && id != LanternApp) image = ""; // other apps bring their own art.

        return new Look(id, name, text("discord_details", "Hunting in Yharnam"),
            Fill(s.Str("discord_state").Trim()), image, text("discord_image_text", "Lantern Engine"),
            badge, Fill(s.Str("discord_badge_text").Trim()), s.Bool("discord_timer"), buttons);
    }

    /// <summary>A Discord application id is fifteen to twenty-two digits.</summary>
    public static bool IsAppId(string text)
        => text.Trim().Length is >= 15 and <= 22 && text.Trim().All(char.IsDigit);

    /// <summary>Only https addresses go on the card; anything else stays off it.</summary>
    public static bool IsLink(string text)
        => Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    private static string Fill(string text)
        => text.Replace("{version}", Version, StringComparison.OrdinalIgnoreCase);

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>The activity the look describes, shaped as Discord wants it.</summary>
    private static JsonObject ToActivity(Look look, DateTime? startedUtc)
    {
        var assets = new JsonObject();
        if (look.Image.Length > 0) assets["large_image"] = look.Image;
        // Text fields shorter than two characters are left out rather than sent, and longer ones
        // are cut to 128 characters.
        if (look.ImageText.Length >= 2) assets["large_text"] = Cut(look.ImageText, 128);
        if (look.Badge.Length > 0)
        {
            assets["small_image"] = look.Badge;
            if (look.BadgeText.Length >= 2) assets["small_text"] = Cut(look.BadgeText, 128);
        }

        var activity = new JsonObject { ["assets"] = assets };
        if (look.Details.Length >= 2) activity["details"] = Cut(look.Details, 128);
        if (look.State.Length >= 2) activity["state"] = Cut(look.State, 128);
        if (look.Timer)
            activity["timestamps"] = new JsonObject
                { ["start"] = new DateTimeOffset(startedUtc ?? DateTime.UtcNow).ToUnixTimeSeconds() };
        if (look.Buttons.Count > 0)
        {
            var buttons = new JsonArray();
            foreach (var (label, url) in look.Buttons)
                buttons.Add(new JsonObject { ["label"] = label, ["url"] = url });
            activity["buttons"] = buttons;
        }
        return activity;
    }

    /// <param name="startedUtc">When the game came up, for the elapsed timer.</param>
    public static void Update(LauncherSettings s, bool gameRunning, DateTime? startedUtc)
    {
        var look = gameRunning ? LookOf(s) : null;
        lock (Gate)
        {
            // A null activity means the game stopped or presence is off; the loop then clears the
            // card, closes the pipe and exits.
            _wanted = look is null ? null : ToActivity(look, startedUtc);
            // The app id is kept when presence turns off, so the clear goes out over the pipe
            // already open rather than forcing a reconnect.
            if (look is not null) _wantedApp = look.AppId;
            _dirty = true;
            // Only one loop runs at a time; nothing starts when there is neither a card to show
            // nor a pipe to close.
            if (_loop is null && (_wanted is not null || _pipe is not null))
            {
                _loop = new CancellationTokenSource();
                var token = _loop.Token;
                _ = Task.Run(() => Loop(token));
            }
        }
    }

    /// <summary>Clear the card for good - presence was switched off, or the launcher is closing.</summary>
    public static void Stop()
    {
        lock (Gate)
        {
            _loop?.Cancel();
            _loop = null;
            // Sends a null activity to clear the card before disposing; failures are swallowed
            // because Discord may already be gone.
            try { if (_pipe is not null) Send(_pipe, 1, SetActivity(null)); } catch { }
            _pipe?.Dispose();
            _pipe = null;
        }
    }

    private static async Task Loop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                JsonObject? want;
                bool dirty;
                string app;
                lock (Gate)
                {
                    want = _wanted;
                    dirty = _dirty;
                    _dirty = false;
                }
                lock (Gate) { app = _wantedApp; }
                // Switching between presets means a fresh connection with the other id:
                // clear the old application's card first, then open the new one.
                if (_pipe is not null && want is not null && app != _pipeApp)
                {
                    // Errors are ignored here because the old pipe is dropped either way; the
                    // reply is read so the clear is not left pending.
                    try { Send(_pipe, 1, SetActivity(null)); Receive(_pipe); } catch { }
                    _pipe.Dispose();
                    _pipe = null;
                }
                if (_pipe is null && want is not null)
                {
                    _pipe = Connect(app);
                    _pipeApp = app;
                    // A new connection has no card yet, so the current presence is sent even if
                    // nothing changed; a failed connect leaves dirty false, and the next pass
                    // tries again.
                    dirty = _pipe is not null;
                }
                if (_pipe is not null && dirty)
                {
                    Send(_pipe, 1, SetActivity(want));
                    Receive(_pipe);
                }
                if (_pipe is not null && want is null)
                {
                    _pipe.Dispose();
                    _pipe = null;
                    // Recheck under the lock: an Update may have set a new presence after this
                    // pass read it, and then the loop must keep running to connect again instead
                    // of exiting with work pending.
                    lock (Gate) { if (_wanted is null) { _loop = null; break; } }
                }
            }
            catch
            {
                // Discord closed or restarted: drop the pipe and quietly try to reconnect.
                _pipe?.Dispose();
                _pipe = null;
                // Marked dirty so the card is sent again after reconnecting, since the new Discord
                // session holds no activity.
                lock (Gate) { _dirty = true; }
            }
            // Polls every 2 s while a pipe is open and every 20 s while Discord is absent, so a
            // closed Discord is retried without busy looping; cancellation from Stop ends the wait
            // and the loop.
            try { await Task.Delay(_pipe is null ? 20000 : 2000, token); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>Connect to whichever discord-ipc-N is open and handshake. Null if Discord isn't running.</summary>
    private static NamedPipeClientStream? Connect(string app)
    {
        // Discord listens on the first free slot among discord-ipc-0 to 9, so each is tried in
        // turn with a 300 ms connect timeout.
        for (var index = 0; index < 10; index++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{index}", PipeDirection.InOut, PipeOptions.None);
            try
            {
                pipe.Connect(300);
                // Opcode 0 is the handshake; it must be answered before any SET_ACTIVITY on opcode
                // 1.
                Send(pipe, 0, new JsonObject { ["v"] = 1, ["client_id"] = app });
                Receive(pipe);
                return pipe;
            }
            catch { pipe.Dispose(); }
        }
        return null;
    }

    private static JsonObject SetActivity(JsonObject? activity) => new()
    {
        ["cmd"] = "SET_ACTIVITY",
        ["args"] = new JsonObject { ["pid"] = Environment.ProcessId, ["activity"] = activity?.DeepClone() },
        ["nonce"] = Guid.NewGuid().ToString(),
    };

    private static void Send(Stream pipe, int opcode, JsonObject body)
    {
        var payload = Encoding.UTF8.GetBytes(body.ToJsonString());
        // Frame layout: 4-byte opcode, 4-byte payload length, then the UTF-8 JSON, e.g. a 50-byte
        // payload makes a 58-byte frame.
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), payload.Length);
        payload.CopyTo(frame, 8);
        pipe.Write(frame);
        pipe.Flush();
    }

    /// <summary>Read and discard one reply - the pipe must be drained or Discord stops sending.</summary>
    private static void Receive(Stream pipe)
    {
        var header = new byte[8];
        pipe.ReadExactly(header);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
        // Lengths above 1 MiB or below zero are treated as a broken stream, and the loop's catch
        // then reconnects.
        if (length < 0 || length > 1_048_576) throw new IOException("bad Discord frame");
        var payload = new byte[length];
        pipe.ReadExactly(payload);
    }
}
