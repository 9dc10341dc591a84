using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static BloodborneLauncher.Core.Updater;

namespace BloodborneLauncher.Core;

/// <summary>
/// One-off migration for the rename to Lantern Engine.
///
/// • Under the OLD name: copies itself to Lantern Engine.exe, but only if that file is missing, is
///   smaller than a full launcher, or is older than this one. Then it starts Lantern Engine.exe with
///   the same arguments and returns true.
/// • Under the NEW name: repoints the shortcuts that still target Bloodborne Launcher.exe and,
///   once they all point at the new file, deletes that file. If the old file is a full launcher or
///   shortcuts need fixing, a small progress window shows this. Otherwise the old file is removed
///   quietly in the background.
///
/// A file under a megabyte counts as a forwarder, not as a full launcher.
/// </summary>
public static partial class LanternRename
{
    /// <summary>
    /// One megabyte. For example, an old file of 600 KB counts as a forwarder and is deleted
    /// quietly unless shortcuts still point at it.
    /// </summary>
    const long ForwarderMaxBytes = 1_000_000;

    public static bool Run(string[] args)
    {
        try
        {
            // ProcessPath can be null when the path of the running executable cannot be
            // determined. The migration is then skipped and the caller carries on normally.
            var self = Environment.ProcessPath;
            if (self is null) return false;
            var folder = Path.GetDirectoryName(self)!;
            var renamed = Path.Combine(folder, ExeName);
            var old = Path.Combine(folder, OldExeName);

            if (Path.GetFileName(self).Equals(OldExeName, StringComparison.OrdinalIgnoreCase))
            {
                // Copy this build under the new name. Skip it only when a full, equally new copy is
                // already there. The old file is kept, because this process is still running from it.
                Show([("Renaming the launcher to Lantern Engine.exe",
                    () => { if (!File.Exists(renamed) || new FileInfo(renamed).Length < ForwarderMaxBytes || File.GetLastWriteTimeUtc(renamed) < File.GetLastWriteTimeUtc(self))
                                Retry(() => File.Copy(self, renamed, true), 10); } )]);
                // The copy may have failed even after retries. Then nothing is started, and false
                // lets this process continue as the launcher.
                if (!File.Exists(renamed)) return false;
                // Returning true tells the caller that the renamed copy now runs in its place, so
                // this process should stop.
                Process.Start(new ProcessStartInfo(renamed, args) { UseShellExecute = false, WorkingDirectory = folder });
                return true;
            }

            // Nothing is left to migrate. This is also the usual path on every later start under
            // the new name.
            if (!File.Exists(old)) return false;

            // More than a megabyte means the old file is a full launcher rather than a forwarder.
            bool oldIsFullLauncher = new FileInfo(old).Length > ForwarderMaxBytes;

            // The shortcuts point at the file that is about to be deleted, so they are repointed first.
            var links = Shortcuts.Pointing(old);
            var steps = new List<(string Label, Action Run)>();

            // A shortcut that could not be saved keeps the old file, so it still starts the launcher
            // and is tried again on the next start.
            bool kept = false;
            // The window describes each step as the user sees it.
            if (links.Count > 0)
                steps.Add(($"Pointing {links.Count} shortcut(s) at Lantern Engine.exe",
                    () => kept = !Shortcuts.Retarget(links, renamed)));

            steps.Add(("Removing Bloodborne Launcher.exe",
                () => { if (!kept) Retry(() => File.Delete(old), 40); }));

            // The window appears only when there is something to see. Otherwise the old file is
            // removed quietly in the background.
            if (oldIsFullLauncher || links.Count > 0) Show(steps);
            else Task.Run(() => { try { steps[^1].Run(); } catch { } });
        }
        catch { }
        // Every path other than starting the renamed copy ends here, including any exception, so a
        // failed migration never blocks the launcher.
        return false;
    }

    /// <summary>
    /// Runs each step on a background thread. A small progress window shows which step is running
    /// and how far along they are, then closes itself.
    /// </summary>
    static void Show(List<(string Label, Action Run)> steps)
    {
        if (steps.Count == 0) return;
        var status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), Opacity = 0.8 };
        var bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = steps.Count,
                                    Margin = new Thickness(0, 12, 0, 0) };
        var window = new Window { Title = "Lantern Engine", Width = 440, SizeToContent = SizeToContent.Height,
                                  ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                  WindowStyle = WindowStyle.ToolWindow, Topmost = true,
                                  Content = new StackPanel { Margin = new Thickness(22), Children =
                                  {
                                      new TextBlock { Text = "Updating to Lantern Engine", FontSize = 16, FontWeight = FontWeights.SemiBold },
                                      new TextBlock { Text = "The launcher has a new name. Renaming files and fixing shortcuts; your game, saves, settings and mods stay as they are. Don't close this window: it takes a few seconds.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) },
                                      status, bar,
                                  } } };
        // Closing is cancelled until the bar reaches the step count, so the user cannot close the
        // window mid-step. The Loaded handler sets the last value just before it closes the window
        // itself.
        window.Closing += (_, e) => { e.Cancel = bar.Value < steps.Count; };
        window.Loaded += async (_, _) =>
        {
            for (var i = 0; i < steps.Count; i++)
            {
                // The description appears before the step runs, so the window names the work in
                // progress rather than the work just finished.
                status.Text = steps[i].Label + "…";
                var act = steps[i].Run;
                // A failing step is swallowed and the bar still advances, so one failure never
                // stalls the window or blocks the steps after it.
                try { await Task.Run(act); } catch { }
                bar.Value = i + 1;
            }
            status.Text = "Done.";
            await Task.Delay(400);
            window.Close();
        };
        // Closing this window must not shut the application down. The shutdown mode is set to
        // explicit while the window is open, then restored.
        var restore = Application.Current.ShutdownMode;
        // Under OnLastWindowClose or OnMainWindowClose, closing this window could end the
        // application before the real main window has opened.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.ShowDialog();
        // This line is skipped if ShowDialog throws, and the explicit mode then stays in place; in
        // Run such an exception is swallowed by the outer catch.
        Application.Current.ShutdownMode = restore;
    }

    static class Shortcuts
    {
        static IEnumerable<string> Folders()
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            // Programs is the user's own start-menu folder. The all-users start menu is not
            // searched.
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
        }

        /// <summary>Every .lnk that points at the file named, whatever it is called.</summary>
        public static List<string> Pointing(string target)
        {
            List<string> links = new();
            dynamic? shell = Shell(); if (shell is null) return links;
            foreach (var folder in Folders().Where(Directory.Exists))
            {
                IEnumerable<string> found;
                // ToList forces the whole walk inside the try, so a folder that cannot be read is
                // skipped as a whole rather than failing partway through.
                try { found = Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories).ToList(); }
                catch { continue; }
                foreach (var lnk in found)
                    try
                    {
                        // Both paths are normalised and compared without regard to case, because
                        // Windows paths are case-insensitive. A shortcut with an empty or
                        // unreadable target throws here and is skipped.
                        if (string.Equals(Path.GetFullPath((string)shell.CreateShortcut(lnk).TargetPath),
                                          Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                            links.Add(lnk);
                    }
                    catch { }
            }
            return links;
        }

        /// <summary>
        /// Repoints the shortcuts and sets their icons. Changing TargetPath alone is not enough: the
        /// icon is stored separately and would still point at the old file. Name and description are
        /// left alone. False when any of them could not be saved.
        /// </summary>
        public static bool Retarget(List<string> links, string target)
        {
            dynamic? shell = Shell(); if (shell is null) return false;
            bool all = true;
            foreach (var lnk in links)
            {
                try
                {
                    dynamic s = shell.CreateShortcut(lnk);
                    s.TargetPath = target;
                    // The working directory follows the new file, so the launcher starts in its
                    // own folder as it did before.
                    s.WorkingDirectory = Path.GetDirectoryName(target);
                    s.IconLocation = target + ",0";
                    s.Save();
                }
                catch { all = false; }
            }
            return all;
        }

        /// <summary>
        /// This uses late-bound COM through WScript.Shell, so no interop assembly is needed. It
        /// returns null where that ProgID is not registered.
        /// </summary>
        static dynamic? Shell() { var t = Type.GetTypeFromProgID("WScript.Shell"); return t is null ? null : Activator.CreateInstance(t); }
    }
}
