using System.Diagnostics;
using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// Where things live: the engine ("port") folder, the launcher's own settings and the engine's
/// files. Two engine layouts exist: the old one keeps run.py with Bloodborne.exe or
/// bin\bb-probe.exe at the folder's root; a package of the new layout has package.json at the
/// root and the engine under engine\ (engine\out\bb-probe.exe).
/// </summary>
public static class Paths
{
    /// <summary>The engine folder in use; set by Workspace.ResolvePort.</summary>
    public static string PortDir { get; set; } = "";

    /// <summary>A package of the new layout: package.json beside engine\out\bb-probe.exe.</summary>
    private static bool IsPackage(string dir) =>
        File.Exists(Path.Combine(dir, Updater.PackageFile)) && File.Exists(Path.Combine(dir, "engine", "out", "bb-probe.exe"));

    /// <summary>Whether the folder holds an engine of either layout.</summary>
    public static bool IsPortDir(string? dir) =>
        !string.IsNullOrEmpty(dir) && Directory.Exists(dir)
        && (IsPackage(dir)
            || File.Exists(Path.Combine(dir, "run.py"))
               && (File.Exists(Path.Combine(dir, "Bloodborne.exe")) || File.Exists(Path.Combine(dir, "bin", "bb-probe.exe"))));

    /// <summary>The engine inside a package folder; the old layout is the folder itself.</summary>
    public static string EngineDirOf(string package) => IsPackage(package) ? Path.Combine(package, "engine") : package;

    /// <summary>The engine folder: scripts, patches, shaders and the binaries' folder.</summary>
    public static string EngineDir => EngineDirOf(PortDir);

    /// <summary>The folder of bb-probe.exe and the DLLs beside it: bin in the old layout, else out.</summary>
    public static string BinariesDir =>
        File.Exists(Path.Combine(EngineDir, "bin", "bb-probe.exe")) ? Path.Combine(EngineDir, "bin") : Path.Combine(EngineDir, "out");

    /// <summary>The engine's own start program; when it is missing, the start script runs instead.</summary>
    public static string Start => Path.Combine(BinariesDir, "bb-start.exe");

    /// <summary>The Python the engine ships in its tools folder, which only the start script needs
    /// (LayoutCleanup drops tools once bb-start.exe is there).</summary>
    public static string Python => Path.Combine(EngineDir, "tools", "python", "python.exe");

    /// <summary>The folder the launcher runs from, or the one above it, when it holds an engine.</summary>
    public static string? DetectPortDir()
    {
        var here = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        return new[] { here, Path.GetDirectoryName(here) }.FirstOrDefault(IsPortDir);
    }

    /// <summary>An engine folder in the same folder as the game folder.</summary>
    public static string? PortBesideGame(string gameDir) =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(gameDir)) is { Length: > 0 } parent
            ? Subfolders(parent).FirstOrDefault(IsPortDir) : null;

    /// <summary>An engine folder one level further out: the game's parent itself, or beside it.</summary>
    public static string? PortNearGame(string gameDir)
    {
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(gameDir));
        if (string.IsNullOrEmpty(parent)) return null;
        if (IsPortDir(parent)) return parent;
        return Path.GetDirectoryName(parent) is { Length: > 0 } grand ? Subfolders(grand).FirstOrDefault(IsPortDir) : null;
    }

    private static IEnumerable<string> Subfolders(string dir)
    {
        try { return Directory.GetDirectories(dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>A stored path with environment variables and a leading ~ expanded; "" stays "".</summary>
    public static string Expand(string path)
    {
        if (path.Length == 0) return path;
        path = Environment.ExpandEnvironmentVariables(path);
        if (path == "~" || path.StartsWith("~/") || path.StartsWith("~\\"))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
        return path;
    }

    /// <summary>The launcher's data (saves, mods, patches, their lists): the package folder when
    /// there is one, as Updater keeps them there; otherwise the settings folder.</summary>
    public static string DataDir => IsPortDir(PortDir) ? PortDir : ConfigDir;

    /// <summary>The launcher's own settings, control profiles and, without an engine, its logs.
    /// Per user, so they stay whichever engine folder is chosen.</summary>
    public static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lantern Engine");

    public static string ConfigFile => Path.Combine(ConfigDir, "settings.json");

    /// <summary>The engine's bbport.ini; BB_CONFIG points it elsewhere.</summary>
    public static string IniPath =>
        Environment.GetEnvironmentVariable("BB_CONFIG") is { Length: > 0 } config ? config : Path.Combine(DataDir, "bbport.ini");

    /// <summary>The source tree next to this build, or null.</summary>
    public static string? SourceRoot => Build.SourceStamp.LocateSources(AppContext.BaseDirectory);

    /// <summary>Opens the folder in Explorer; a folder that cannot be opened is left alone.</summary>
    public static void OpenFolder(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
