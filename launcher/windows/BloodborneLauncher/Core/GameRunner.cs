using System.Diagnostics;
using System.IO;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>
/// Starts and watches the game process.
///
/// Two modes. The normal one runs the engine's own start script with the game folder.
/// The custom one runs whatever the user pointed at - their own build, a script,
/// anything - with the arguments the user set.
/// </summary>
public sealed class GameRunner
{
    private Process? _process;
    private StreamWriter? _log;

    /// <summary>The current session's log. The previous run's log is kept next to it as
    /// "previous_session.log".</summary>
    public static string SessionLog => Path.Combine(
        Paths.IsPortDir(Paths.PortDir) ? Paths.PortDir : Paths.ConfigDir, "logs", "last_session.log");

    public bool Running              => _process != null;
    public DateTime StartedAt        { get; private set; }

    /// <summary>Called from a background thread.</summary>
    public event Action<string>? Output;
    public event Action<int>?    Exited;

    public static bool Custom(LauncherSettings s) => s.Str("launch_method") == "custom";

    /// <summary>Whether the game can write under its own folder. It needs to for its
    /// prepared files, logs and saves, which fails when installed under Program Files.</summary>
    static bool Writable(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Null on success, otherwise a message for the log panel.</summary>
    public string? Start(LauncherSettings s)
    {
        // Running is read without a lock, so two starts racing from different threads are not
        // excluded here.
        if (_process != null) return "The game is already running.";

        // The engine claims any controller SDL recognises, so a pad already held for
        // the menu has to be released before the game opens one of its own.
        SdlPad.Stop();

        ProcessStartInfo psi;
        if (Custom(s))
        {
            string exe = Paths.Expand(s.Str("custom_command").Trim());
            if (exe.Length == 0)
                return "No custom command is set. Choose one in Settings › Launch.";

            psi = new ProcessStartInfo(exe) { Arguments = s.Str("custom_args") };
        }
        else
        {
            // The custom command skips this check, but the working directory below still depends
            // on it.
            if (!Paths.IsPortDir(Paths.PortDir))
                return "The engine folder is not set. Choose it in Settings › Lantern Engine.";
            if (!Writable(Path.Combine(Paths.EngineDir, "out")))
                return
                    $"Windows does not let the game write into its own folder ({Paths.PortDir}), which it needs for its " +
                    "prepared files, logs and saves. This happens under Program Files: move the Lantern Engine folder somewhere " +
                    "else, such as C:\\Games or your Documents.";

            if (File.Exists(Paths.Start))
                psi = new(Paths.Start);
            else
            {
                // Without the bundled interpreter, the Windows py launcher is asked for Python 3
                // through "-3".
                string py = File.Exists(Paths.Python) ? Paths.Python : "py";
                psi = new(py);
                if (py == "py") psi.ArgumentList.Add("-3");
                psi.ArgumentList.Add(Path.Combine(Paths.EngineDir, "scripts", "run_windows.py"));
            }
            psi.ArgumentList.Add("--game-dir");
            psi.ArgumentList.Add(GameEnvironment.GameDir(s));
        }

        psi.WorkingDirectory = Paths.IsPortDir(Paths.PortDir) ? Paths.EngineDir : Environment.CurrentDirectory;
        foreach (var (k, v) in GameEnvironment.Build(s)) psi.Environment[k] = v;
        // Set after Build, so these three cannot be changed through the extra variables.
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        psi.Environment["PYTHONUTF8"] = "1";
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError  = true;

        // The engine writes UTF-8, which a system ANSI code page cannot always hold.
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding  = Encoding.UTF8;

        Process? process = null;
        try
        {
            process = new Process { StartInfo = psi };

            // Opened before Start() so the first lines are not lost.
            OpenLog();
            Emit($"Lantern Engine {Updater.CurrentLabel}, engine {Updater.LocalEngine() ?? "unknown"}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            process.OutputDataReceived += (_, e) => { if (e.Data != null) Emit(e.Data); };
            process.ErrorDataReceived  += (_, e) => { if (e.Data != null) Emit(e.Data); };
            process.Exited += (_, _) =>
            {
                // A game that refuses to start can close while the console pipes are
                // still draining, which makes ExitCode throw.
                int code = -1;
                // WaitForExit without a timeout also waits for the redirected output to finish, so
                // the last lines reach the log before it closes.
                try { process.WaitForExit(); code = process.ExitCode; } catch { }

                // Cleared before Exited fires, so a handler that calls Start again is not refused
                // as already running.
                _process = null;
                process.Dispose();
                CloseLog();
                Exited?.Invoke(code);
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Assigned only after Start succeeds; on failure the catch leaves it null and closes
            // the log opened above.
            _process = process;

            StartedAt = DateTime.Now;
            // Raised only from here, once the reads have begun and the run is recorded: a game
            // that closes at once still has its output waited for, and is not left marked running.
            process.EnableRaisingEvents = true;
            return null;
        }
        catch (Exception ex)
        {
            _process = null;
            process?.Dispose();
            CloseLog();
            return $"Could not start: {ex.Message}";
        }
    }

    void OpenLog()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionLog)!);

            // The previous run is kept as a plain copy of its log.
            try
            {
                // Copied rather than moved so that a reader holding the old file keeps it open; a
                // locked file just skips the copy.
                if (File.Exists(SessionLog))
                    File.Copy(SessionLog, Path.Combine(Path.GetDirectoryName(SessionLog)!, "previous_session.log"), overwrite: true);
            }
            catch (IOException) { }

            // Shared so that others can read, write and even delete the log while it is
            // being written.
            var stream = new FileStream(SessionLog, FileMode.Create, FileAccess.Write,
                                        FileShare.Read | FileShare.Write | FileShare.Delete);
            _log = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }
        catch { _log = null; }
    }

    /// <summary>Writes under the same lock CloseLog takes, so that a late line never
    /// reaches a writer that is being disposed.</summary>
    void Emit(string line)
    {
        // Output is invoked outside the lock, so a slow subscriber never holds up CloseLog.
        lock (this)
        {
            try { _log?.WriteLine(line); } catch { }
        }

        Output?.Invoke(line);
    }

    void CloseLog()
    {
        lock (this)
        {
            _log?.Dispose();
            _log = null;
        }
    }

    public async Task StopAsync()
    {
        // Snapshot, because the Exited handler can set the field to null at any moment.
        var p = _process;
        if (p == null) return;

        // The probe processes are closed and waited on together with the game.
        var probes = Process.GetProcessesByName("bb-probe");
        try
        {
            bool asked = false;
            foreach (var probe in probes) try { asked |= probe.CloseMainWindow(); } catch { }

            try { asked |= p.CloseMainWindow(); } catch { }
            // A process that accepted the close request gets 6 seconds to exit; otherwise 1.5
            // seconds before the kill.
            int wait = asked ? 6000 : 1500;

            // The exit handler disposes the game's process, which can happen at any moment here.
            var all = new List<Task>();
            try { all.Add(p.WaitForExitAsync()); } catch { }
            foreach (var probe in probes) try { all.Add(probe.WaitForExitAsync()); } catch { }

            await Task.WhenAny(Task.WhenAll(all), Task.Delay(wait)).ConfigureAwait(false);

            // Killing a process tree blocks, so it runs on the thread pool rather than
            // on the caller's thread.
            await Task.Run(() =>
            {
                foreach (var probe in probes)
                    try { if (!probe.HasExited) probe.Kill(true); } catch { }
                // Kill(true) ends the whole tree, which also reaches the engine started under the
                // start script.
                try { if (!p.HasExited) p.Kill(true); } catch { }
            }).ConfigureAwait(false);
        }
        finally
        {
            // Disposed whether or not waiting or killing threw.
            foreach (var probe in probes) probe.Dispose();
        }
    }
}
