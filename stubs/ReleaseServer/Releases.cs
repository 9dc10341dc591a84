// Stands in for GitHub's releases API, which these machines cannot reach; it is not GitHub. It
// answers only the calls the launcher's Updater makes, from a folder of releases on disk.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ReleaseServer;

/// <summary>
/// Serves a folder of releases on 127.0.0.1: each subfolder is one release named by its tag, and
/// its files are that release's downloads. Every answer is read from the disk at the time of the
/// request, so releases can be added or removed while it runs.
/// </summary>
public static class Releases
{
    /// <summary>A release's notes, sent as its body rather than offered as a download.</summary>
    private const string NotesFile = "notes.md";

    /// <summary>Starts answering on http://127.0.0.1:port/ from the folder, one log line per
    /// request; closing the listener stops it.</summary>
    public static HttpListener Start(int port, string folder, TextWriter? log = null)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Closing the listener ends the wait with an error; that is the way out.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                try { Answer(context, folder, log); }
                catch (Exception e) { log?.WriteLine($"{context.Request.Url?.PathAndQuery} failed: {e.Message}"); }
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string folder, TextWriter? log)
    {
        var request = context.Request;
        var response = context.Response;
        var url = request.Url!;
        var parts = url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        // Download links point back here, at the address the caller used.
        var origin = url.GetLeftPart(UriPartial.Authority);
        JsonNode? json = null;
        string? file = null;

        // One folder serves whichever repository is asked for: the launcher asks for one only.
        if (parts is ["repos", _, _, "releases"])
        {
            var count = int.TryParse(request.QueryString["per_page"], out var n) ? n : 30;
            json = new JsonArray(Newest(folder).Take(count).Select(r => (JsonNode?)Describe(r, origin)).ToArray());
        }
        else if (parts is ["repos", _, _, "releases", "latest"])
            json = Newest(folder).FirstOrDefault(r => !IsBeta(r.Name)) is { } latest ? Describe(latest, origin) : null;
        else if (parts is ["download", var tag, var name] && name != NotesFile && File.Exists(Path.Combine(folder, tag, name)))
            file = Path.Combine(folder, tag, name);

        response.StatusCode = json is null && file is null ? 404 : 200;
        log?.WriteLine($"{request.HttpMethod} {url.PathAndQuery} {response.StatusCode}");
        if (file is not null)
        {
            // Streamed, since a package can be large.
            using var input = File.OpenRead(file);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = input.Length;
            input.CopyTo(response.OutputStream);
        }
        else if (json is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        response.Close();
    }

    /// <summary>The releases, newest first. Newest means the folder's time, the same time that
    /// is sent as the release's publishing date, as a release list is ordered by when each was
    /// made rather than by its version.</summary>
    private static IEnumerable<DirectoryInfo> Newest(string folder) =>
        new DirectoryInfo(folder).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc);

    /// <summary>The launcher reads a tag with "-beta" after its version as a beta.</summary>
    private static bool IsBeta(string tag) => tag.IndexOf("-beta", StringComparison.OrdinalIgnoreCase) > 0;

    /// <summary>One release with the fields the launcher reads.</summary>
    private static JsonObject Describe(DirectoryInfo release, string origin)
    {
        var tag = release.Name;
        var notes = Path.Combine(release.FullName, NotesFile);
        var link = $"{origin}/download/{Uri.EscapeDataString(tag)}/";
        return new JsonObject
        {
            ["tag_name"] = tag,
            ["name"] = tag,
            ["body"] = File.Exists(notes) ? File.ReadAllText(notes) : "",
            // The launcher keeps this address but never opens it; it is where the downloads live.
            ["html_url"] = link,
            ["published_at"] = release.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            ["draft"] = false,
            ["prerelease"] = IsBeta(tag),
            ["assets"] = new JsonArray(release.GetFiles().Where(f => f.Name != NotesFile).OrderBy(f => f.Name)
                .Select(f => (JsonNode?)new JsonObject
                {
                    ["name"] = f.Name,
                    ["size"] = f.Length,
                    ["browser_download_url"] = link + Uri.EscapeDataString(f.Name),
                }).ToArray()),
        };
    }
}
