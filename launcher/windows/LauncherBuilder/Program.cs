using System.ComponentModel;
using System.Diagnostics;
using BloodborneLauncher.Build;

namespace LauncherBuilder;

/// <summary>
/// Builds the launcher from its sources into the app folder, stamps it, and starts it: the first
/// time from the repository, later from Settings › Build from source, which passes its own
/// process id with --wait-pid (and --force for Force rebuild) and closes.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int code = Run(args);
        // Rebuild starts this in a console window of its own, which closes when it ends; a failure
        // waits there to be read. From a terminal (no --wait-pid) it ends at once.
        if (code != 0 && args.Contains("--wait-pid"))
        {
            Console.WriteLine("Press Enter to close this window");
            Console.ReadLine();
        }
        return code;
    }

    private static int Run(string[] args)
    {
        int waitPid = 0;
        bool force = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--force") force = true;
            else if (args[i] == "--wait-pid" && i + 1 < args.Length && int.TryParse(args[++i], out int pid)) waitPid = pid;
            else
            {
                Console.Error.WriteLine("Usage: Build Launcher [--wait-pid N] [--force]");
                return 2;
            }
        }

        // The launcher's files are in use until it has closed.
        if (waitPid > 0)
        {
            Console.WriteLine($"Waiting for the launcher (process {waitPid}) to close");
            try
            {
                using var launcher = Process.GetProcessById(waitPid);
                launcher.WaitForExit();
            }
            catch (ArgumentException) { }   // already gone
        }

        string? sources = SourceStamp.LocateSources(AppContext.BaseDirectory);
        if (sources is null)
        {
            Console.Error.WriteLine($"No sources (launcher/windows/{SourceStamp.LauncherProject}) above {AppContext.BaseDirectory}, and no stamp here that names them");
            return 1;
        }
        string appDir = SourceStamp.AppDirOf(sources);
        Directory.CreateDirectory(appDir);
        Console.WriteLine($"Sources: {sources}");
        Console.WriteLine($"App folder: {appDir}");

        string launcherHash = SourceStamp.Compute(sources, SourceStamp.LauncherProject);
        string builderHash = SourceStamp.Compute(sources, SourceStamp.BuilderProject);
        var stamp = SourceStamp.Read(appDir);
        // A run from the app folder cannot replace its own files, so it builds the launcher alone,
        // is judged on that alone, and leaves the builder's hash as it was for a run from the
        // repository to find out of date.
        bool withBuilder = !SameFolder(AppContext.BaseDirectory, appDir);
        if (!force && stamp.Launcher == launcherHash && (!withBuilder || stamp.Builder == builderHash))
            Console.WriteLine("The app folder is up to date with the sources: nothing to build");
        else if (!Build(sources, appDir, withBuilder))
            return 1;
        else
        {
            SourceStamp.Write(appDir, new SourceStamp.Stamp { Launcher = launcherHash, Builder = withBuilder ? builderHash : stamp.Builder, Source = sources, Built = DateTime.UtcNow });
            Console.WriteLine($"Stamp written: {SourceStamp.StampName}");
        }

        string exe = Path.Combine(appDir, SourceStamp.LauncherExe);
        Console.WriteLine($"Starting {exe}");
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = appDir })?.Dispose(); }
        catch (Win32Exception e)
        {
            Console.Error.WriteLine($"The launcher did not start: {e.Message}");
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Publishes the launcher, and this builder too when <paramref name="withBuilder"/> (not when it runs
    /// from the app folder itself; elsewhere the launcher's Rebuild finds the copy there).
    /// Both go to a folder of their own first, so a failed build leaves the app folder as it was.
    /// </summary>
    private static bool Build(string sources, string appDir, bool withBuilder)
    {
        var projects = new List<string> { SourceStamp.LauncherProject };
        if (withBuilder) projects.Add(SourceStamp.BuilderProject);
        var staging = Directory.CreateTempSubdirectory("launcher-build-").FullName;
        try
        {
            foreach (string project in projects)
                if (!Publish(Path.Combine(sources, project, project + ".csproj"), staging)) return false;
            Console.WriteLine("Copying the build into the app folder");
            foreach (string file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(appDir, Path.GetRelativePath(staging, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
            return true;
        }
        finally { Directory.Delete(staging, true); }
    }

    /// <summary>dotnet publish of one project; its output is shown only when it fails.</summary>
    private static bool Publish(string project, string output)
    {
        Console.WriteLine($"Building {Path.GetFileName(project)}");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "publish", project, "-c", "Release", "-o", output, "--nologo" }) start.ArgumentList.Add(arg);
        using var build = Process.Start(start)!;
        // Both streams are read at once, so neither fills up and stalls the build.
        var errors = build.StandardError.ReadToEndAsync();
        string text = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        if (build.ExitCode == 0) return true;
        Console.WriteLine(text + errors.Result);
        Console.Error.WriteLine($"The build failed (exit code {build.ExitCode}): the app folder and its stamp stay as they were");
        return false;
    }

    private static bool SameFolder(string a, string b) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
