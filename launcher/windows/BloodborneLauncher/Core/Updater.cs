/*
 * Checks a GitHub-style releases API for launcher builds and installs one, either by swapping only
 * the running exe or by unpacking a zip package over the launcher's folder. Release tags become a
 * version plus an integer beta counter through TryVersion, and Compare ranks every beta below the
 * stable build of the same version. LatestAsync and AllAsync turn the API's JSON into Release
 * records through Parse. NeedsPackageAsync and SwitchNeedsPackageAsync compare the engine id in a
 * release's package.json with the local one to pick the install path. InstallAsync downloads into
 * a fresh temp folder, puts files in place, and restarts from the exe's usual path; CleanUp later
 * deletes the copy that ReplaceSelf moved aside.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>
/// Gets the launcher from the GitHub release and installs it without breaking the
/// install. The zip is the one that matters: it REPLACES the launcher's folder, not
/// only the launcher. Copying "the launcher out of the zip" is not enough; the rest
/// of the package comes along.
///
/// Everything the person configured lives inside that folder
/// (<see cref="Kept"/>), so the update is a replace with an exception list.
/// </summary>
public static partial class Updater
{
    /// <summary>
    /// Owner/name pair used both in the releases page link and in every API path.
    /// </summary>
    public const string Repository = "Elnezo/LanternEngine";

    /// <summary>
    /// The engine this launcher goes with, as <c>package.json</c> names it. Any other
    /// id installed beside the launcher means the package is out of date.
    /// </summary>
    public const string EngineId = "bbhost-0.4.0-fps77";

    /// <summary>
    /// The current exe name; when matching release assets and when finding the exe inside a zip, it
    /// is tried before OldExeName.
    /// </summary>
    public const string ExeName = "Lantern Engine.exe";
    public const string OldExeName = "Bloodborne Launcher.exe";
    /// <summary>
    /// The same name is read from the port folder and matched, ignoring case, against release asset
    /// names.
    /// </summary>
    internal const string PackageFile = "package.json";

    /// <summary>Never overwritten by a package.</summary>
    private static readonly string[] Kept =
        ["bbport.ini", "mods.json", "patches.json", "user", "mods", "logs", "network", "engine-assets"];

    /// <summary>Replaced only if free.</summary>
    private static readonly string[] Optional = ["bbbridge"];

    public static string ReleasesPage => $"https://github.com/{Repository}/releases";

    /// <summary>The releases API's base. BB_RELEASES_API points it at another server (the stand-in
    /// under stubs/); unset or empty keeps GitHub's. Read at each use so a test can set it.</summary>
    private static string Api => Environment.GetEnvironmentVariable("BB_RELEASES_API") is { Length: > 0 } api
        ? api.TrimEnd('/') : "https://api.github.com";

    /// <summary>This build. The beta counter is its own field.</summary>
    public static Version Current
    {
        get
        {
            // An unset build number reads as -1. It is clamped to 0 and the revision is dropped,
            // so a build stamped 1.2 compares equal to a tag parsed as 1.2.0 instead of ranking
            // below it.
            var v = typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>Beta 3.2 -> 302. Zero on a stable build.</summary>
    public static int CurrentBeta { get; } =
        TryVersion(typeof(Updater).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "", out _, out var beta) ? beta : 0;

    public static string CurrentLabel => Label(Current, CurrentBeta);

    /// <summary>
    /// An explicit setting wins. Any other value, including a missing one, follows this build, so a
    /// beta build keeps receiving betas until the channel is set to stable.
    /// </summary>
    public static bool BetaChannel(LauncherSettings s) => s.Str("update_channel") switch
    {
        "beta" => true,
        "stable" => false,
        _ => CurrentBeta > 0,
    };

    public static string Label(Version version, int beta)
    {
        // With version 1.2.0, beta 302 gives "v1.2.0 beta 3.2", 300 gives "v1.2.0 beta 3", and 0
        // gives "v1.2.0".
        if (beta <= 0) return $"v{version}";
        return beta % 100 != 0
            ? $"v{version} beta {beta / 100}.{beta % 100}"
            : $"v{version} beta {beta / 100}";
    }

    public static int Compare(Version a, int betaA, Version b, int betaB)
    {
        // Example: 1.2.0 beta 302 against stable 1.2.0 has equal versions, then 302 is compared
        // with int.MaxValue, giving a negative result. 1.3.0 beta 100 against stable 1.2.0 is
        // decided by the version alone.
        var c = a.CompareTo(b);
        if (c != 0) return c;
        // A stable build comes after every beta of the same version.
        var left = betaA == 0 ? int.MaxValue : betaA;
        return left.CompareTo(betaB == 0 ? int.MaxValue : betaB);
    }

    /// <summary>The package folder when this launcher runs from it; otherwise null.</summary>
    public static string? OwnPackage
    {
        get
        {
            // Trailing backslashes are trimmed and case is ignored, so only an exe sitting
            // directly in the detected port folder counts. A copy run from anywhere else is
            // treated as standalone and never takes a package.
            var dir = Paths.DetectPortDir();
            var exe = Environment.ProcessPath;
            return dir != null && exe != null
                && string.Equals(Path.GetDirectoryName(exe)?.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                ? dir : null;
        }
    }

    public static string? LocalEngine()
    {
        try
        {
            var path = Path.Combine(Paths.PortDir, PackageFile);
            // A missing file, bad JSON, a non-object root, or any exception gives null. A missing
            // "engine" key also gives null.
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject package
                ? (string?)package["engine"] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True only for a packaged launcher whose package.json names a different engine or names none,
    /// since null never equals EngineId.
    /// </summary>
    public static bool EngineOutdated => OwnPackage != null && LocalEngine() != EngineId;

    public static async Task<Release?> LatestAsync(bool beta = false)
    {
        using var http = Client(TimeSpan.FromSeconds(10));
        // The stable channel relies on the API's own "latest" release. The beta channel scans the
        // 30 newest releases itself, so prereleases are included.
        using var response = await http.GetAsync(beta
            ? $"{Api}/repos/{Repository}/releases?per_page=30"
            : $"{Api}/repos/{Repository}/releases/latest");
        // No published release at all reads as "nothing to update". Any other failure status
        // throws to the caller.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!beta) return Parse(doc.RootElement);

        Release? best = null;
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            // Drafts are skipped; prereleases are kept.
            if (item.TryGetProperty("draft", out var unpublished) && unpublished.GetBoolean()) continue;
            // Releases whose tag does not parse are dropped. On a tie the earlier entry stays.
            if (Parse(item) is { } release && (best == null || release.IsNewerThan(best.Version, best.Beta)))
                best = release;
        }
        return best;
    }

    public static async Task<IReadOnlyList<Release>> AllAsync()
    {
        using var http = Client(TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync($"{Api}/repos/{Repository}/releases?per_page=100");
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var list = new List<Release>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.TryGetProperty("draft", out var unpublished) && unpublished.GetBoolean()) continue;
            // Only releases with at least one installable asset are listed.
            if (Parse(item) is { } release && (release.ZipUrl != null || release.ExeUrl != null))
                list.Add(release);
        }
        // Newest first.
        list.Sort((a, b) => Compare(b.Version, b.Beta, a.Version, a.Beta));
        return list;
    }

    public static async Task<bool> SwitchNeedsPackageAsync(Release release)
    {
        // Without a package folder or a zip, the exe alone is installed. With a zip but no exe,
        // the package is the only way. Otherwise the package is chosen unless the remote engine id
        // is known and equal to the local one, so an unknown remote id leans toward the package,
        // unlike NeedsPackageAsync.
        if (OwnPackage == null || release.ZipUrl == null) return false;
        if (release.ExeUrl == null) return true;
        var remote = await RemoteEngineAsync(release);
        return remote == null || remote != LocalEngine();
    }

    private static Release? Parse(JsonElement root)
    {
        var tag = root.GetProperty("tag_name").GetString() ?? "";
        if (!TryVersion(tag, out var version, out var beta)) return null;

        string? exeUrl = null, zipUrl = null, packageUrl = null;
        long exeSize = 0, zipSize = 0;
        foreach (var asset in root.GetProperty("assets").EnumerateArray())
        {
            var name = asset.GetProperty("name").GetString() ?? "";
            var url = asset.GetProperty("browser_download_url").GetString();
            var size = asset.GetProperty("size").GetInt64();
            // GitHub turns the spaces of an uploaded name into dots.
            var spaced = name.Replace(".", " ").Replace(" exe", ".exe");
            // A current-name asset always takes the exe slot, even over an old-name asset seen
            // before it. An old-name asset is taken only while the slot is empty.
            if (spaced.Equals(ExeName, StringComparison.OrdinalIgnoreCase)
                || exeUrl == null && spaced.Equals(OldExeName, StringComparison.OrdinalIgnoreCase))
            {
                exeSize = size;
                exeUrl = url;
            }
            else if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && zipUrl == null)
            {
                // Only the first .zip asset is used; later ones are ignored.
                zipSize = size;
                zipUrl = url;
            }
            else if (name.Equals(PackageFile, StringComparison.OrdinalIgnoreCase))
            {
                packageUrl = url;
            }
        }

        // An absent or empty release name falls back to the tag.
        var title = root.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } given ? given : tag;
        var notes = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "";
        var page = root.GetProperty("html_url").GetString() ?? ReleasesPage;
        // A missing, null or unparseable time leaves default(DateTime). A parsed time is shifted
        // to local time.
        var published = root.TryGetProperty("published_at", out var p) && p.ValueKind == JsonValueKind.String
            && DateTime.TryParse(p.GetString(), null, DateTimeStyles.RoundtripKind, out var at)
            ? at.ToLocalTime() : default;
        return new Release(version, beta, tag, title, notes, page, exeUrl, zipUrl, packageUrl, exeSize, zipSize, published);
    }

    /// <summary>"v1.2.0" -> 1.2.0 with beta 0; "v1.2.0-beta.3.2" -> 1.2.0 with beta 302.
    /// A bare "-beta" counts as beta 1.</summary>
    public static bool TryVersion(string tag, out Version version, out int beta)
    {
        // Trace: "v1.2.0-beta.3.2+x" loses the v, then everything from '+', giving
        // "1.2.0-beta.3.2". The text after "-beta" is ".3.2", which trims to "3.2" and splits to 3
        // and 2, so beta is 302. The cut at '-' then leaves "1.2.0".
        var s = tag.Trim().TrimStart('v', 'V');
        var plus = s.IndexOf('+');
        if (plus > 0) s = s[..plus];

        beta = 0;
        var at = s.IndexOf("-beta", StringComparison.OrdinalIgnoreCase);
        if (at > 0)
        {
            var parts = s[(at + 5)..].TrimStart('.', '-', ' ').Split('.', '-', ' ', '+');
            // A missing or non-positive major becomes 1, so a bare "-beta" is 100, shown as beta
            // 1. A minor outside 1–99 becomes 0, so ".3.150" gives 300.
            var major = parts.Length != 0 && int.TryParse(parts[0], out var m) && m > 0 ? m : 1;
            var minor = parts.Length > 1 && int.TryParse(parts[1], out var k) && k > 0 && k < 100 ? k : 0;
            beta = major * 100 + minor;
        }

        // Other suffixes are cut off without setting a beta. For example, "1.2.0-rc1" reads as
        // stable 1.2.0.
        var end = s.IndexOfAny(['-', '+', ' ']);
        if (end > 0) s = s[..end];
        // "2" becomes "2.0" because Version.TryParse needs at least two parts. The build clamp
        // then gives 2.0.0.
        if (Version.TryParse(s.Contains('.') ? s : s + ".0", out var v))
        {
            version = new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            return true;
        }
        version = new Version(0, 0, 0);
        return false;
    }

    public static async Task<string?> RemoteEngineAsync(Release release)
    {
        // Any download or parse failure returns null, which callers treat as an unknown engine.
        if (release.PackageUrl == null) return null;
        try
        {
            using var http = Client(TimeSpan.FromSeconds(10));
            return JsonNode.Parse(await http.GetStringAsync(release.PackageUrl)) is JsonObject package
                ? (string?)package["engine"] : null;
        }
        catch
        {
            return null;
        }
    }

    public static async Task<bool> NeedsPackageAsync(Release release)
    {
        if (OwnPackage == null || release.ZipUrl == null) return false;
        var remote = await RemoteEngineAsync(release);
        // A known remote id calls for the package whenever it differs from the local one. An
        // unknown id calls for it only when no local id exists and there is no exe to fall back
        // on.
        return remote != null ? remote != LocalEngine() : LocalEngine() == null && release.ExeUrl == null;
    }

    /// <summary>Installs the release and starts the new launcher. Returns the optional
    /// files that were in use and stayed as they were.</summary>
    public static async Task<IReadOnlyList<string>> InstallAsync(Release release, bool package, IProgress<double>? progress = null)
    {
        var self = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot tell where this launcher is.");
        var folder = Path.GetDirectoryName(self)!;
        // A fixed temp root is shared by every update; each run works in its own timestamped
        // subfolder.
        var root = Path.Combine(Path.GetTempPath(), "bbport-launcher-update");
        if (Directory.Exists(root))
        {
            // Leftovers of earlier updates; whatever is still in use stays.
            foreach (var dir in Directory.GetDirectories(root))
            {
                // Failures are swallowed so that a locked leftover cannot block a new update.
                try { Directory.Delete(dir, true); }
                catch (Exception) { }
            }
            foreach (var file in Directory.GetFiles(root))
            {
                try { File.Delete(file); }
                catch (Exception) { }
            }
        }

        var work = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(work);
        var skipped = new List<string>();
        if (package)
        {
            // Refuses while any process named bb-probe runs, because a package replaces engine
            // files.
            if (Process.GetProcessesByName("bb-probe").Length != 0)
                throw new InvalidOperationException("Close the game first: the update replaces the engine.");
            var zip = Path.Combine(work, "package.zip");
            await DownloadAsync(release.ZipUrl!, zip, release.ZipSize, progress);
            var unpacked = Path.Combine(work, "unpacked");
            Extract(zip, unpacked, skipped);
            // The directory holding the exe is taken as the package root, so a zip that wraps
            // everything in a top folder still works. The current name is searched before the old
            // one.
            var exe = Directory.GetFiles(unpacked, ExeName, SearchOption.AllDirectories).FirstOrDefault()
                ?? Directory.GetFiles(unpacked, OldExeName, SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidOperationException("The package has no Lantern Engine.exe.");
            CopyPackage(Path.GetDirectoryName(exe)!, folder, self, skipped);
        }
        else
        {
            var url = release.ExeUrl ?? throw new InvalidOperationException("This release has no launcher download attached.");
            var exe = Path.Combine(work, ExeName);
            await DownloadAsync(url, exe, release.ExeSize, progress);
            // A file under 100,000 bytes is rejected before the running exe is touched.
            if (new FileInfo(exe).Length < 100_000)
                throw new InvalidOperationException("The download is too small to be the launcher.");
            ReplaceSelf(self, exe);
        }

        // In both branches the path of the running exe now holds the new build.
        Process.Start(new ProcessStartInfo(self) { UseShellExecute = true, WorkingDirectory = folder });
        return skipped;
    }

    /// <summary>
    /// True when any path segment equals an Optional name, ignoring case, such as "bbbridge/x.dll"
    /// or "lib/bbbridge/y.dll".
    /// </summary>
    private static bool IsOptional(string relative) =>
        Optional.Any(o => relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Contains(o, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The original exception is kept as the inner exception.
    /// </summary>
    private static Exception Blocked(string file, Exception e) =>
        new InvalidOperationException(e.Message + "\n\nAn antivirus is most likely holding or removing "
            + Path.GetFileName(file) + ". Allow it (or the Lantern Engine folder) in the antivirus and update again.", e);

    private static void Extract(string zip, string to, List<string> skipped)
    {
        using var archive = ZipFile.OpenRead(zip);
        // The trailing separator keeps a sibling such as "unpacked2" from passing the prefix
        // check.
        var root = Path.GetFullPath(to) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(to, entry.FullName));
            // Entries that would land outside the folder are ignored.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            // Entries ending in a slash are directory entries and carry no data.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                Retry(() => entry.ExtractToFile(target, true));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A blocked optional entry is recorded with forward slashes and left behind. Any
                // other blocked entry aborts the whole install.
                if (!IsOptional(entry.FullName)) throw Blocked(target, e);
                skipped.Add(entry.FullName.Replace('\\', '/'));
            }
        }
    }

    private static void CopyPackage(string from, string to, string self, List<string> skipped)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(from, file);
            // Only the first path segment is checked. A top-level "mods" folder or a root
            // "bbport.ini" is never overwritten, but "x/mods/y" is copied.
            if (Kept.Contains(relative.Split(Path.DirectorySeparatorChar)[0], StringComparer.OrdinalIgnoreCase)) continue;

            var target = Path.Combine(to, relative);
            // The package's own exe would land on the running exe, which cannot be overwritten, so
            // it goes through ReplaceSelf instead.
            if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
            {
                ReplaceSelf(self, file);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                Retry(() => File.Copy(file, target, true));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (!IsOptional(relative)) throw Blocked(file, e);
                skipped.Add(relative.Replace('\\', '/'));
            }
        }
    }

    /// <summary>A running exe can be renamed but not overwritten: move it aside, then
    /// put the new one in its place, and move it back if that fails.</summary>
    private static void ReplaceSelf(string self, string replacement)
    {
        // A stale .old copy is deleted first because File.Move fails when the target exists.
        var old = self + ".old";
        if (File.Exists(old)) File.Delete(old);
        File.Move(self, old);
        try
        {
            // The original path is free after the move, so no overwrite flag is needed.
            File.Copy(replacement, self);
        }
        catch
        {
            File.Move(old, self);
            throw;
        }
    }

    private static async Task DownloadAsync(string url, string path, long expected, IProgress<double>? progress)
    {
        using var http = Client(TimeSpan.FromMinutes(30));
        // The client's timeout ends with the headers, so the body is read under the same limit.
        using var limit = new CancellationTokenSource(http.Timeout);
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, limit.Token);
        response.EnsureSuccessStatusCode();
        // Content-Length is preferred over the asset size from the release. When both are zero, no
        // progress is reported. Example: 40,000,000 bytes done of 80,000,000 reports 0.5.
        var total = response.Content.Headers.ContentLength ?? expected;
        await using var input = await response.Content.ReadAsStreamAsync(limit.Token);
        await using var output = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, limit.Token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            if (total > 0) progress?.Report((double)done / total);
        }
    }

    /// <summary>Removes the exe an update moved aside.</summary>
    public static void CleanUp()
    {
        try
        {
            var self = Environment.ProcessPath;
            // Errors are ignored, so a still-locked .old stays until a later start.
            if (self != null && File.Exists(self + ".old")) File.Delete(self + ".old");
        }
        catch
        {
        }
    }

    private static HttpClient Client(TimeSpan timeout)
    {
        // Each call builds and disposes its own client. The API rejects requests without a
        // User-Agent, and the Accept header asks for its JSON media type.
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"BloodborneLauncher/{Current}");
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return http;
    }

    public sealed record Release(Version Version, int Beta, string Tag, string Name, string Notes, string Page,
        string? ExeUrl, string? ZipUrl, string? PackageUrl, long ExeSize, long ZipSize, DateTime Published = default)
    {
        /// <summary>
        /// Equality includes the beta counter, so 1.2.0 beta 302 is neither newer than nor current
        /// for a stable 1.2.0 build.
        /// </summary>
        public bool IsNewerThan(Version version, int beta) => Updater.Compare(Version, Beta, version, beta) > 0;

        public bool IsCurrent => Updater.Compare(Version, Beta, Updater.Current, Updater.CurrentBeta) == 0;
    }
}
