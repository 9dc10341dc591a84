// Stands in for the Discord desktop client, which these machines lack; it is not Discord. It
// answers only the frames the launcher's DiscordPresence sends over the client's local pipe.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace DiscordClient;

/// <summary>
/// Listens on a pipe as the client does, answers each frame (4-byte opcode, 4-byte length, UTF-8
/// JSON) with one frame, and reports each status a SET_ACTIVITY sets.
/// </summary>
public static class Presence
{
    /// <summary>Takes connections on the pipe until cancelled, several at once as the client does,
    /// since the launcher opens its next one (under another application) as it closes the last.
    /// Each status set goes to <paramref name="shown"/> with the application id its connection's
    /// handshake gave: the activity, or null when it was cleared.</summary>
    public static async Task ServeAsync(string pipeName, Action<string?, JsonObject?> shown, CancellationToken token)
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(token); }
            catch { await pipe.DisposeAsync(); throw; }
            // Served on its own, so the next instance listens at once.
            _ = ConnectionAsync(pipe, shown, token);
        }
    }

    /// <summary>Answers one connection's frames until it closes or the stand-in stops.</summary>
    private static async Task ConnectionAsync(NamedPipeServerStream pipe, Action<string?, JsonObject?> shown, CancellationToken token)
    {
        await using var _ = pipe;
        string? app = null;
        try
        {
            while (await ReadAsync(pipe, token) is ({ } opcode, var body))
            {
                // Opcode 0 is the handshake; it names the application and is met with the ready
                // event the launcher waits for.
                if (opcode == 0)
                {
                    app = (string?)body?["client_id"];
                    await WriteAsync(pipe, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1 } }, token);
                    continue;
                }
                var activity = body?["args"]?["activity"] as JsonObject;
                if ((string?)body?["cmd"] == "SET_ACTIVITY") shown(app, activity);
                // The reply carries the request's nonce, which is how a caller matches it.
                await WriteAsync(pipe, new JsonObject
                {
                    ["cmd"] = body?["cmd"]?.DeepClone(),
                    ["data"] = activity?.DeepClone(),
                    ["evt"] = null,
                    ["nonce"] = body?["nonce"]?.DeepClone(),
                }, token);
            }
        }
        // The launcher closed the pipe mid-frame, or the stand-in is stopping.
        catch (Exception e) when (e is IOException or OperationCanceledException) { }
    }

    /// <summary>One frame, or null when the other end closed the pipe between frames.</summary>
    private static async Task<(int?, JsonObject?)> ReadAsync(Stream pipe, CancellationToken token)
    {
        var header = new byte[8];
        if (await pipe.ReadAtLeastAsync(header, 8, throwOnEndOfStream: false, token) < 8) return (null, null);
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(payload, token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(payload) as JsonObject);
    }

    /// <summary>Replies are frames with opcode 1, as every message after the handshake is.</summary>
    private static async Task WriteAsync(Stream pipe, JsonObject body, CancellationToken token)
    {
        var payload = Encoding.UTF8.GetBytes(body.ToJsonString());
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, 1);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, token);
        await pipe.FlushAsync(token);
    }
}
