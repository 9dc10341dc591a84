using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>The crash dialog's text and the report it copies for a bug report.</summary>
public static class CrashReport
{
    /// <summary>The Windows (NTSTATUS) exit codes a crashing game ends with most.</summary>
    private static readonly Dictionary<uint, string> Known = new()
    {
        [0xC0000005] = "The game read or wrote memory it may not touch (access violation).",
        [0xC00000FD] = "The game ran out of stack (stack overflow).",
        [0xC0000017] = "Windows could not give the game more memory (out of memory).",
        [0xC000012D] = "Windows ran out of memory for the game: RAM and page file are full (commit limit).",
        [0xC0000409] = "The game stopped itself on a fatal error (fail fast).",
        [0xC0000374] = "The game's memory was corrupted (heap corruption).",
        [0xC000001D] = "The game ran an instruction this CPU does not have (illegal instruction).",
        [0xC0000094] = "The game divided by zero.",
        [0xC0000135] = "A DLL the game needs was not found.",
        [0xC000013A] = "The game was closed from its console (Ctrl+C).",
    };

    /// <summary>One sentence on what the exit code means.</summary>
    public static string Explain(int exitCode) =>
        Known.TryGetValue(unchecked((uint)exitCode), out var text)
            ? text
            : $"The game exited with code {exitCode} (0x{exitCode:X8}).";

    /// <summary>
    /// The report: launcher and engine version, the exit code, every setting and bbport.ini value
    /// that differs from its default, and the last lines of the session log.
    /// </summary>
    public static string Build(LauncherSettings s, IniFile ini, int exitCode, int logLines)
    {
        var report = new StringBuilder();
        report.AppendLine($"Launcher {Updater.CurrentLabel}, engine {Updater.LocalEngine() ?? "unknown"}");
        report.AppendLine($"Exit code {exitCode} (0x{exitCode:X8}): {Explain(exitCode)}");

        report.AppendLine().AppendLine("Settings changed from their defaults:");
        var defaults = LauncherSettings.Defaults();
        foreach (var (key, value) in s.All.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // The password and the sign-in token stay out of a report meant to be shared.
            if (key is "online_password" or "hd_token") continue;
            if (defaults.TryGetValue(key, out var initial) && JsonNode.DeepEquals(value, initial)) continue;
            report.AppendLine($"  {key} = {(value is JsonValue ? s.Str(key) : value?.ToJsonString())}");
        }

        report.AppendLine().AppendLine("bbport.ini changed from its defaults:");
        // The same defaults IniFile.Load starts from.
        var iniDefaults = IniFile.DefaultValues();
        foreach (var (key, value) in ini.Values.OrderBy(p => p.Key, StringComparer.Ordinal))
            if (iniDefaults.GetValueOrDefault(key) != value) report.AppendLine($"  {key}={value}");

        report.AppendLine().AppendLine($"The last {logLines} lines of {GameRunner.SessionLog}:");
        try
        {
            // Opened to share with a runner that may still hold it for writing.
            using var reader = new StreamReader(new FileStream(GameRunner.SessionLog, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete));
            var last = new Queue<string>();
            for (string? line; (line = reader.ReadLine()) != null;)
            {
                last.Enqueue(line);
                if (last.Count > logLines) last.Dequeue();
            }
            foreach (var line in last) report.AppendLine(line);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            report.AppendLine("(the session log could not be read: " + e.Message + ")");
        }
        return report.ToString();
    }
}
