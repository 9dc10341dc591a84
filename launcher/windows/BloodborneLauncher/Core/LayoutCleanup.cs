using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WpfApplication = System.Windows.Application;

namespace BloodborneLauncher.Core;

/// <summary>
/// Removes the <b>old engine</b> files left behind by an older layout inside an existing Lantern Engine
/// folder: the payload entries at the package root (out, scripts, tools, fsr4_shaders, fsr4vk,
/// licenses, gamecontrollerdb.txt), the old reference patches under patches, and engine/scripts and
/// engine/tools when engine/out/bb-start.exe exists. Nothing is done unless the folder holds
/// package.json and engine/out/bb-probe.exe.
/// </summary>
public static class LayoutCleanup
{
    // Entries of the old layout at the package root.
    private static readonly string[] OldEngine =
        ["out", "scripts", "tools", "fsr4_shaders", "fsr4vk", "licenses", "gamecontrollerdb.txt"];
    // Old reference patches in the package's patches folder.
    private static readonly string[] OldEnginePatches = ["Bloodborne.xml", "Bloodborne-1.09-sites.json", "redzone.json"];

    /// <summary>Leftover paths in an engine package; empty when the folder is not a package of the
    /// new layout.</summary>
    public static List<string> Leftovers(string package)
    {
        // Empty rather than null, so callers only need to test Count.
        var result = new List<string>();
        // When the engine directory resolves to the folder itself, the folder is not treated as a
        // package and nothing at its root is listed.
        if (string.IsNullOrEmpty(package) || Paths.EngineDirOf(package) == package
            || !File.Exists(Path.Combine(package, Updater.PackageFile))
            || !File.Exists(Path.Combine(package, "engine", "out", "bb-probe.exe")))
            return result;
        foreach (var name in OldEngine)
        {
            var path = Path.Combine(package, name);
            if (Directory.Exists(path) || File.Exists(path)) result.Add(path);
        }
        foreach (var name in OldEnginePatches)
        {
            var path = Path.Combine(package, "patches", name);
            if (File.Exists(path)) result.Add(path);
        }
        // engine/scripts and engine/tools count as leftovers only when bb-start.exe is present.
        if (File.Exists(Path.Combine(package, "engine", "out", "bb-start.exe")))
            foreach (var name in new[] { "scripts", "tools" })
            {
                var path = Path.Combine(package, "engine", name);
                if (Directory.Exists(path)) result.Add(path);
            }
        return result;
    }

    /// <summary>
    /// Clears read-only flags before deleting, because File.Delete and Directory.Delete fail on
    /// read-only entries.
    /// </summary>
    private static void Remove(string path)
    {
        // Bloodborne.xml is kept as a .bak instead of being deleted. Move with overwrite replaces an
        // existing .bak.
        if (Path.GetFileName(path) == "Bloodborne.xml" && File.Exists(path)) { File.Move(path, path + ".bak", true); return; }
        // Reached for any file other than Bloodborne.xml.
        if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); return; }
        var root = new DirectoryInfo(path);
        if (!root.Exists) return;
        root.Attributes &= ~FileAttributes.ReadOnly;
        // A junction or symbolic link is removed as a link only. Recursing into it would delete
        // the files of its target.
        if (root.LinkTarget == null)
            foreach (var child in root.EnumerateFileSystemInfos()) Remove(child.FullName);
        // Non-recursive delete, since the children are already gone or the entry is a link.
        root.Delete(false);
    }

    /// <returns>leftovers that could not be removed (file in use, insufficient rights).</returns>
    public static List<string> Run(string package)
    {
        var leftovers = Leftovers(package);
        var failed = new List<string>();
        if (leftovers.Count == 0) return failed;
        // Maximum equals the count, so Value i + 1 fills the bar after the last entry.
        var bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = leftovers.Count, Margin = new Thickness(0, 14, 0, 0) };
        var dlg = new Window
        {
            Title = "Lantern Engine",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            WindowStyle = WindowStyle.ToolWindow,
            Topmost = true,
            Content = new StackPanel
            {
                Margin = new Thickness(22),
                Children =
                {
                    new TextBlock { Text = "New version: cleaning up", FontSize = 16, FontWeight = FontWeights.SemiBold },
                    new TextBlock
                    {
                        Text = "Removing the old engine files from the Lantern Engine folder. Your saves, settings and mods stay. Please wait…",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 0),
                    },
                    bar,
                },
            },
        };
        // The work starts in Loaded so the window shows first. Each removal runs on the thread
        // pool, and the await returns to the UI thread, so bar and failed are only touched there.
        dlg.Loaded += async (_, _) =>
        {
            for (var i = 0; i < leftovers.Count; i++)
            {
                var path = leftovers[i];
                // Only IO and access errors are recorded. The loop then continues with the
                // remaining paths.
                try { await Task.Run(() => Remove(path)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed.Add(path); }
                bar.Value = i + 1;
            }
            dlg.Close();
        };
        // With the dialog as the only window, closing it could end the application. Explicit
        // shutdown keeps it running, and the previous mode is restored after the dialog.
        var previousShutdown = WpfApplication.Current.ShutdownMode;
        WpfApplication.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Blocks until the Loaded handler closes the window.
        dlg.ShowDialog();
        WpfApplication.Current.ShutdownMode = previousShutdown;
        return failed;
    }
}
