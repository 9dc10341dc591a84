using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace BloodborneLauncher.Core;

/// <summary>Everything the window and the pages share, in one place, so a page can open
/// or close without a page-to-page reference.</summary>
public sealed class Workspace
{
    /// <summary>The one workspace of this launcher.</summary>
    public static Workspace Current { get; } = new();

    // ---- the shared objects -------------------------------------------------

    /// <summary>The launcher's own settings: game folder, engine folder and every page's
    /// options.</summary>
    public LauncherSettings Settings { get; } = new();

    /// <summary>The engine's configuration file (bbport.ini). Pressing Save writes it.</summary>
    public IniFile Ini { get; } = new();

    /// <summary>The game: start, stop, the output, the exit.</summary>
    public GameRunner Game { get; } = new();

    /// <summary>Watches the game's log for trophies.</summary>
    public TrophyTracker Trophies { get; } = new();

    /// <summary>Game output that arrived on a background thread and has not been shown yet;
    /// a timer on the UI thread drains it.</summary>
    private readonly ConcurrentQueue<string> _pendingOutput = new();

    // ---- shared state -------------------------------------------------------

    /// <summary>The whole game output so far (capped), for the Terminal.</summary>
    public List<string> OutputLines { get; } = new();

    /// <summary>The earned trophies changed (a unlocks page re-reads it).</summary>
    public event Action? TrophiesChanged;

    /// <summary>A line went to the launcher log.</summary>
    public event Action<string, LogLevel>? Logged;

    /// <summary>The settings were saved (pages that show saved values refresh).</summary>
    public event Action? Saved;

    /// <summary>Started, stopped or exited, so the Play pages can redraw.</summary>
    public event Action? GameStateChanged;

    /// <summary>New game output arrived (a few lines per batch).</summary>
    public event Action<IReadOnlyList<string>>? GameOutput;

    /// <summary>The Terminal was cleared.</summary>
    public event Action? OutputCleared;

    /// <summary>The engine folder was found or changed (pages refresh their probes).</summary>
    public event Action? PortChanged;

    /// <summary>The game exited with a non-zero code that the launcher did not cause.</summary>
    public event Action<int, SessionStats>? GameCrashed;

    /// <summary>The Hunter's Dream refused the sign-in during the session (name, number).</summary>
    public event Action<string, string>? SignInRefused;

    /// <summary>The displays' Windows HDR state from before the game started, to put back
    /// when it exits.</summary>
    private List<WindowsHdr.Display> _hdrBefore = new();

    // ---- lifecycle ------------------------------------------------------------

    /// <summary>Reads the settings, finds the engine folder, hooks up the game's output
    /// and exit and starts the timers. Called once, before any page is shown.</summary>
    public void Initialise()
    {
        Settings.Load();
        ResolvePort();

        Trophies.SetUserDir(GameEnvironment.UserDir(Settings));

        _trophyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _trophyTimer.Tick += (_, _) =>
        {
            var userDir = GameEnvironment.UserDir(Settings);
            // The user folder follows the settings, which can change while the launcher is open;
            // the tracker is only re-pointed when the log path really differs, compared without
            // case as Windows paths are.
            if (!string.Equals(Trophies.LogPath, Path.Combine(userDir, TrophyTracker.LogName),
                StringComparison.OrdinalIgnoreCase))
            {
                Trophies.SetUserDir(userDir);
                TrophiesChanged?.Invoke();
            }
            // While the game is not running, Poll is asked to earn by time as well; while it runs,
            // trophies come from the output lines in FlushOutput.
            Announce(Trophies.Poll(earnByTime: !Game.Running));
        };
        _trophyTimer.Start();

        // Game output: the runner reads it on a background thread; we only queue,
        // and a UI timer moves what arrived into the shared buffer so a page that opens
        // later can still show the run so far.
        Game.Output += line => _pendingOutput.Enqueue(line);
        _outputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _outputTimer.Tick += (_, _) => FlushOutput();
        _outputTimer.Start();

        // The runner may raise Exited off the UI thread; everything below touches settings, timers
        // and pages, so it runs through Dispatch.
        Game.Exited += code => Dispatch(() =>
        {
            Log(code == 0 ? "The game exited normally." : $"The game exited with code {code}.",
                code == 0 ? LogLevel.Good : LogLevel.Warn);
            // The exit marker goes through the same queue as game output and is flushed right
            // away, so it comes after the last game lines and a page sees it before the state
            // change.
            _pendingOutput.Enqueue($"— the game exited (code {code}) —");
            FlushOutput();
            // An empty list means the displays were not read at start, so nothing is put back.
            if (_hdrBefore.Count > 0)
            {
                int n = WindowsHdr.Restore(_hdrBefore);
                if (n > 0) Log(n == 1
                    ? "Windows HDR was switched off during the game; turned it back on."
                    : $"Windows HDR was switched off on {n} displays during the game; turned it back on.");
            }
            // Cleared after each exit so a later exit cannot restore an older state a second time.
            _hdrBefore = new();

            // Read and clear together: a stop only excuses the exit that follows it, so a later
            // crash is reported again.
            bool wasStopping = _stopping;
            _stopping = false;
            // Session is only null before the first start, so an exit seen before any start
            // records nothing, crashes included.
            var s = Session;
            if (s != null)
            {
                s.Finish();
                // Runs of ten seconds or less still end the session but add no playtime and write
                // no summary, so a launch that dies at once does not count as play.
                if (s.Length > TimeSpan.FromSeconds(10))
                {
                    SessionStats.AddPlaytime(Settings, PlayerProfiles.Current(Settings), s.Length);
                    SaveSoon();
                    Log("Session: " + s.Summary);
                }
                // A non-zero code after StopGameAsync is the launcher's own doing and is not
                // raised as a crash.
                if (code != 0 && !wasStopping)
                    GameCrashed?.Invoke(code, s);
                if (s.SignInRefused is { } refused)
                {
                    var (whose, number) = refused;
                    // An empty name from the session falls back to the stored Hunter's Dream name,
                    // so the message and event always carry a name when one is stored.
                    if (whose.Length == 0) whose = Settings.Str("hd_name");
                    // The refused number is kept in the settings so the Online page can still show
                    // it after this handler has returned.
                    Settings.Set("hd_refused", number);
                    SaveSoon();
                    Log($"The Hunter's Dream refused the sign-in as {whose} ({number}): sign in again on the Online page.",
                        LogLevel.Warn);
                    SignInRefused?.Invoke(whose, number);
                }
            }
            GameStateChanged?.Invoke();
        });
    }

    // ---- session ----------------------------------------------------------------

    /// <summary>The session of the game started last (null before the first start).</summary>
    public SessionStats? Session { get; private set; }

    // ---- the install folder ---------------------------------------------------

    /// <summary>Works out where the engine's files are and writes it into the settings.
    /// Called at start-up and after a detection finds a port somewhere new.</summary>
    public void ResolvePort()
    {
        var old = Settings.Str("port_dir");
        var game = Paths.Expand(Settings.Str("game_dir"));

        // Order of preference: a freshly detected folder, then the stored one if it still holds
        // the engine, then one beside or near the game folder.
        var found = Paths.DetectPortDir();
        if (found != null) Paths.PortDir = found;
        else if (Paths.IsPortDir(old)) Paths.PortDir = old;
        else
        {
            var near = Paths.PortBesideGame(game) ?? Paths.PortNearGame(game) ?? Paths.DetectPortDir();
            // Only a folder found near the game is written back; a detected or stored one is used
            // without writing it to port_dir.
            if (near != null) { Paths.PortDir = near; Settings.Set("port_dir", near); }
            else Paths.PortDir = old;   // keep whatever was stored so the page can offer to find it
        }

        // With no game folder set, it is guessed as CUSA03173 next to the engine folder, e.g. an
        // engine in C:\Games\Port gives C:\Games\CUSA03173.
        if (Settings.Str("game_dir").Length == 0 && Paths.IsPortDir(Paths.PortDir))
        {
            var guess = Path.Combine(Directory.GetParent(Paths.PortDir)?.FullName ?? Paths.PortDir, "CUSA03173");
            Settings.Set("game_dir", guess);
        }

        Ini.Load();
        // A new engine folder gets a fresh warning if bbport.ini still cannot be written.
        _iniWarned = false;
        PortChanged?.Invoke();
    }

    private bool _iniWarned;

    // ---- updates --------------------------------------------------------------

    /// <summary>The newer version we found, or null when this is the newest one.</summary>
    public Updater.Release? Update { get; private set; }

    /// <summary>The newest release the last check found (null when none is published).</summary>
    public Updater.Release? Latest { get; private set; }

    /// <summary>When a check last finished (null until one has).</summary>
    public DateTime? CheckedAt { get; private set; }

    /// <summary>An update check finished.</summary>
    public event Action? UpdateStateChanged;

    /// <summary>Asks whether a newer launcher was published. A found update is always
    /// logged; a manual check (not quiet) also says when there is none or when the check
    /// failed.</summary>
    public async Task CheckForUpdatesAsync(bool quiet)
    {
        try
        {
            bool beta = Updater.BetaChannel(Settings);
            Latest = await Updater.LatestAsync(beta);
            CheckedAt = DateTime.Now;
            // An update is either a newer release, or, for someone on a beta who has left the beta
            // channel, any stable release, even one that is not newer, so they can get back to
            // stable.
            Update = Latest is not null && (Latest.IsNewerThan(Updater.Current, Updater.CurrentBeta)
                    || (!beta && Updater.CurrentBeta > 0 && Latest.Beta == 0)) ? Latest : null;
            if (Update != null)
                Log($"Launcher update available: {Update.Tag} (you have {Updater.CurrentLabel}).", LogLevel.Good);
            else if (!quiet)
            {
                string why = Latest == null
                    ? "No launcher release is published yet."
                    : "The launcher is up to date (" + Updater.CurrentLabel + ").";
                Log(why, LogLevel.Good);
            }
        }
        catch (Exception ex)
        {
            // A quiet check fails silently, but UpdateStateChanged below still fires so pages can
            // show the new state.
            if (!quiet)
                Log("Could not check for updates: " + ex.GetBaseException().Message, LogLevel.Warn);
        }
        UpdateStateChanged?.Invoke();
    }

    private void AnnounceFromSave(List<int> ids)
    {
        if (ids.Count == 0) return;
        // Id zero is kept apart: non-zero ids already earned in the save are only listed, while
        // zeros go on to Announce as if newly unlocked.
        var earned = ids.Where(id => id != 0 && TrophyTracker.ById.ContainsKey(id))
            .Select(id => TrophyTracker.ById[id].Name).ToList();
        if (earned.Count > 0) Log("Trophies already earned in this save: " + string.Join(", ", earned), LogLevel.Good);
        Announce(ids.Where(id => id == 0).ToList());
        TrophiesChanged?.Invoke();
    }

    private void Announce(List<int> ids)
    {
        if (ids.Count == 0) return;
        foreach (var id in ids)
        {
            if (TrophyTracker.ById.TryGetValue(id, out var t))
            {
                Log($"Trophy unlocked: {t.Name} ({t.Grade})", LogLevel.Good);
                if (Settings.Bool("trophy_notifications")) Views.TrophyToast.Announce(t);
            }
        }
        TrophiesChanged?.Invoke();
    }

    // ---- saving ---------------------------------------------------------------

    private DispatcherTimer? _saveTimer;

    /// <summary>Writes the launcher settings after a short delay, so a burst of changes
    /// (a slider being moved) writes once rather than 60 times a second.</summary>
    public void SaveSoon()
    {
        if (_saveTimer == null)
        {
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveNow(); };
        }
        // Stop then Start restarts the 350 ms wait, so only the last change of a burst writes.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Writes everything now: the launcher's own file and bbport.ini.</summary>
    public void SaveNow()
    {
        _saveTimer?.Stop();
        try
        {
            Settings.Save();
            // bbport.ini is written when the engine folder is valid or BB_CONFIG names a file
            // elsewhere; otherwise the warning is logged once until ResolvePort runs again.
            if (Paths.IsPortDir(Paths.PortDir) || Environment.GetEnvironmentVariable("BB_CONFIG") is { Length: > 0 })
                Ini.Save();
            else if (!_iniWarned)
            {
                _iniWarned = true;
                Log("bbport.ini not written: the engine folder is not set (Settings › Lantern Engine).", LogLevel.Warn);
            }
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            Log("Could not save settings: " + ex.Message, LogLevel.Bad);
        }
    }

    // ---- running the game -------------------------------------------------------

    /// <summary>Starts Bloodborne (or the custom command) with the engine's files.
    /// Returns the error text on failure, null on success.</summary>
    public string? StartGame()
    {
        // Saved first so the game reads the current bbport.ini.
        SaveNow();
        OutputLines.Clear();
        OutputCleared?.Invoke();
        if (Settings.Bool("save_backups"))
        {
            // The game is about to write them: back them up first (never blocks the
            // launch, and runs on its own thread).
            var backupSettings = Settings;
            // The settings object is captured and the task may finish after the game has started;
            // Log is used because it dispatches to the UI thread.
            Task.Run(() =>
            {
                try { if (SaveBackups.Create(backupSettings, false) != null)
                    Log("Saves backed up before playing (the newest 10 are kept).", LogLevel.Step); }
                catch (Exception ex) { Log("Could not back up the saves: " + ex.Message, LogLevel.Warn); }
            });
        }
        // Read before Start so this run honours safe mode even though the flag is cleared below.
        bool safeNext = Settings.Bool("safe_mode_next");
        Session = new SessionStats();
        // Taken before the game starts, since the game may switch HDR off.
        _hdrBefore = WindowsHdr.Displays();   // who was in HDR before the game starts
        var error = Game.Start(Settings);
        if (error != null)
        {
            Log(error, LogLevel.Bad);
            return error;
        }
        Log(GameRunner.Custom(Settings) ? "Started the game with the custom command." : "Started Bloodborne.", LogLevel.Step);
        // Turned off only after a successful start, so a failed launch keeps the one-session
        // switch for the next try.
        if (Settings.Bool("section_stats"))
        {
            // One-session switch: turn it off again so the next launch is quiet.
            Settings.Set("section_stats", false);
            SaveSoon();
        }
        if (safeNext)
        {
            // One-session safe mode: experimental things off for this run, back on next time.
            Settings.Set("safe_mode_next", false);
            SaveSoon();
            Log("Safe mode for this run: experimental engine options and mods are off.", LogLevel.Step);
        }
        GameStateChanged?.Invoke();
        return null;
    }

    /// <summary>Stops the game. The launcher intends the stop itself, so a non-zero exit
    /// afterwards is not reported as a crash.</summary>
    public async Task StopGameAsync()
    {
        Log("Stopping the game…", LogLevel.Step);
        // Set before the stop so the exit handler, which may run during the await, already sees
        // it.
        _stopping = true;          // read by the exit handler, and cleared there
        await Game.StopAsync();
        GameStateChanged?.Invoke();
    }

    private bool _stopping;

    /// <summary>Clears the Terminal's buffer.</summary>
    public void ClearOutput()
    {
        OutputLines.Clear();
        OutputCleared?.Invoke();
    }

    // ---- logging ------------------------------------------------------------------

    /// <summary>Any thread: writes a line to the launcher log, raised on the UI thread.</summary>
    public void Log(string message, LogLevel level = LogLevel.Info)
    {
        Dispatch(() => Logged?.Invoke(message, level));
    }

    // ---- game output --------------------------------------------------------------

    private void FlushOutput()
    {
        // Runs every 100 ms; an empty queue skips the work and raises no event.
        if (_pendingOutput.IsEmpty) return;
        var batch = new List<string>();
        while (_pendingOutput.TryDequeue(out var line)) batch.Add(line);
        foreach (var line in batch)
        {
            Announce(Trophies.Observe(line));
            AnnounceFromSave(Trophies.ObserveSave(line));
            Session?.Observe(line);
        }
        OutputLines.AddRange(batch);
        // Oldest lines are dropped to keep at most 5000; e.g. 4990 lines plus a batch of 20
        // removes the first 10.
        if (OutputLines.Count > MaxOutputLines)
            OutputLines.RemoveRange(0, OutputLines.Count - MaxOutputLines);
        GameOutput?.Invoke(batch);
    }

    public const int MaxOutputLines = 5000;

    /// <summary>Runs an action on the UI thread (right away when already there or when
    /// there is no application).</summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application, as in tests, the action runs on the calling thread.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.BeginInvoke(action);
    }

    private DispatcherTimer _trophyTimer = null!, _outputTimer = null!;
}
