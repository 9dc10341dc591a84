using BloodborneLauncher.Core;

// Paths and the settings are static, so tests that point them at their own folders run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BloodborneLauncher.Tests;

/// <summary>A temporary folder that also holds the launcher's settings folder; removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("launcher-test-").FullName;

    public TempDir()
    {
        // The per-user settings folder follows XDG_CONFIG_HOME on this OS, and only once it exists.
        Directory.CreateDirectory(this["config"]);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this["config"]);
        Environment.SetEnvironmentVariable("BB_CONFIG", null);
        Paths.PortDir = "";
    }

    public string this[string relative] => Path.Combine(Root, relative);

    /// <summary>Writes a file (and its folders) under the temporary folder.</summary>
    public string File(string relative, string text = "")
    {
        var path = this[relative];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        Paths.PortDir = "";
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>What several tests start from.</summary>
public static class Fixtures
{
    /// <summary>The launcher settings as the start loads them, with some values set.</summary>
    public static LauncherSettings Settings(params (string Key, string Value)[] values)
    {
        var s = new LauncherSettings();
        s.Load();
        foreach (var (key, value) in values) s.Set(key, value);
        return s;
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on, for a stand-in to take or a check to find closed.</summary>
    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
