using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace BloodborneLauncher.Core;

/// <summary>
/// Put the patched game in the Steam library as an ordinary shortcut: Steam gives any
/// non-Steam program its cover, logo and Big Picture entry that way. We
/// rewrite each account's <c>shortcuts.vdf</c>; Steam has to be closed, or it will write its own
/// copy back over ours on exit. Adding the same exe twice replaces its entry instead of stacking
/// copies, and a <c>.bak</c> is left next to every file we touch.
/// </summary>
public static class SteamShortcut
{
    public const string AppName = "Bloodborne";

    /// <summary>The Steam root this Windows user's client is installed to, if it's installed.</summary>
    public static string? SteamDir()
    {
        const string RegKey = @"HKEY_CURRENT_USER\Software\Valve\Steam";
        if (Registry.GetValue(RegKey, "SteamPath", null) is not string p || p.Length == 0 || !Directory.Exists(p))
            return null;
        // Normalizes the forward slashes that Steam stores in SteamPath.
        return Path.GetFullPath(p);
    }

    public static bool SteamRunning() { return Process.GetProcessesByName("steam").Length != 0; }

    /// <summary>
    /// Write the shortcut for whichever Steam account on this PC is signed in, refreshing an
    /// existing entry rather than stacking copies. Steam has to be closed, and an account has to
    /// have signed in at least once.
    /// </summary>
    /// <param name="steam">The Steam folder; the installed one when not given.</param>
    /// <returns>The account ids the shortcut was written for.</returns>
    public static List<string> Add(string exe, string? steam = null)
    {
        steam ??= SteamDir() ?? throw new InvalidOperationException("Steam is not installed for this Windows user.");
        // Steam writes its in-memory list back on exit, which would discard this edit.
        if (SteamRunning()) throw new InvalidOperationException("Close Steam first (Steam › Exit): it rewrites its shortcut list when it closes.");
        var accounts = Accounts(steam);
        if (accounts.Count == 0) throw new InvalidOperationException("No Steam account has signed in on this PC yet: start Steam once and sign in.");
        var wrote = new List<string>();
        foreach (var user in accounts)
        {
            string cfgDir = Path.Combine(steam, "userdata", user, "config");
            Directory.CreateDirectory(cfgDir);
            string file = Path.Combine(cfgDir, "shortcuts.vdf");
            var root = File.Exists(file) ? Vdf.Read(File.ReadAllBytes(file)) : new Vdf.Node();
            var list = root.Child("shortcuts");
            string exeValue = $"\"{exe}\"";
            // The match includes the surrounding quotes and ignores case, because Steam stores Exe
            // quoted and Windows paths are case-insensitive. Either spelling of the key is
            // accepted.
            var existing = list.Children.FirstOrDefault(c => c.Value is Vdf.Node n
                && string.Equals(n.Get("Exe") as string ?? n.Get("exe") as string, exeValue, StringComparison.OrdinalIgnoreCase));
            var entry = existing.Value as Vdf.Node ?? new Vdf.Node();
            if (existing.Key is null)
            {
                // The new key is one past the highest numeric key, or 0 if the list is empty. Keys
                // "0","1","4" give "5", and a non-numeric key counts as 0, so it never collides
                // with an existing index.
                int next = list.Children.Select(e => int.TryParse(e.Key, out int n) ? n + 1 : 0).DefaultIfEmpty(0).Max();
                list.Children.Add(new KeyValuePair<string, object>(next.ToString(), entry));
            }
            // The id hashes the quoted exe plus the name, the same string Steam uses. The cast
            // keeps the bits unchanged, so with the high bit set it is stored as a negative int32.
            entry.Set("appid", unchecked((int)AppId(exeValue, AppName)));
            entry.Set("AppName", AppName);
            entry.Set("Exe", exeValue);
            // StartDir is quoted and ends in a backslash.
            entry.Set("StartDir", "\"" + Path.GetDirectoryName(exe) + "\\\"");
            entry.Set("icon", exe);
            entry.Set("ShortcutPath", "");
            entry.Set("LaunchOptions", "");
            entry.Set("IsHidden", 0);
            entry.Set("AllowDesktopConfig", 1);
            entry.Set("AllowOverlay", 1);
            entry.Set("OpenVR", 0);
            entry.Set("Devkit", 0);
            entry.Set("DevkitGameID", "");
            entry.Set("DevkitOverrideAppID", 0);
            // Play time from an earlier entry is kept when the entry is refreshed. It is only
            // zeroed on a new entry.
            entry.Set("LastPlayTime", entry.Get("LastPlayTime") ?? 0);
            entry.Set("FlatpakAppID", "");
            entry.Child("tags");
            // The backup is taken right before the overwrite, so a second run replaces the .bak
            // with the previous run's output.
            if (File.Exists(file)) File.Copy(file, file + ".bak", true);
            File.WriteAllBytes(file, Vdf.Write(root));
            wrote.Add(user);
        }
        return wrote;
    }

    /// Steam's <c>config/loginusers.vdf</c>; the id64 marked most recent belongs to whoever is
    /// signed in right now.
    static List<string> Accounts(string steam)
    {
        // Steam spells this as a 64-bit id64; the account id every other file uses is the low
        // 32 bits, so userdata folder names match it directly.
        const ulong Id64Offset = 76561197960265728;
        var folders = Directory.Exists(Path.Combine(steam, "userdata"))
            ? Directory.GetDirectories(Path.Combine(steam, "userdata")).Select(Path.GetFileName)
                .Where(n => n is not null && n.Length > 0 && n.All(char.IsDigit) && n != "0").Select(n => n!).ToList()
            : new List<string>();
        // The account marked most recent is whoever is signed in now.
        try
        {
            string text = File.ReadAllText(Path.Combine(steam, "config", "loginusers.vdf"));
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                         text, "\"(7656\\d{13})\"\\s*\\{([^}]*)\\}"))
            {
                // The tab-separated form is checked first, with any whitespace run accepted as a
                // fallback.
                if (!(m.Groups[2].Value.Contains("\"MostRecent\"\t\t\"1\"")
                      || System.Text.RegularExpressions.Regex.IsMatch(m.Groups[2].Value, "\"MostRecent\"\\s*\"1\""))) continue;
                // Subtracting the offset gives the low 32-bit account id, e.g. 76561197960265729 →
                // "1", the name of the userdata folder.
                string id = (ulong.Parse(m.Groups[1].Value) - Id64Offset).ToString();
                // The most-recent id is used only when its userdata folder exists. Otherwise the
                // loop goes on and all folders are returned.
                if (folders.Contains(id)) return new List<string> { id };
            }
        }
        catch (Exception) { /* fall through to "every account that has signed in" */ }
        return folders;
    }

    /// <summary>Steam's shortcut app id: the high bit plus CRC32(exe + name), read as unsigned.</summary>
    static uint AppId(string exe, string name)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in Encoding.UTF8.GetBytes(exe + name))
        {
            crc ^= b;
            // Each step is a reflected CRC-32 (polynomial 0xEDB88320). The mask 0u - (crc & 1) is
            // all ones when the low bit is set and zero otherwise, so there is no branch.
            for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320 & (0u - (crc & 1)));
        }
        // The final inversion completes the standard CRC-32, and setting the top bit marks the id
        // as a shortcut.
        return ~crc | 0x80000000;
    }

    /// <summary>
    /// shortcuts.vdf is Valve's binary-VDF: nested maps of string keys over string (0x01),
    /// 32-bit int (0x02) and 64-bit int (0x07) values, ended at each level by an 8.
    /// </summary>
    static class Vdf
    {
        public static Node Read(byte[] data)
        {
            int at = 0;
            return ReadNode(data, ref at);
        }

        static Node ReadNode(byte[] d, ref int at)
        {
            var node = new Node();
            while (at < d.Length)
            {
                byte type = d[at++];
                // An 8 closes the current map. The top-level map may also end at the end of the
                // data without one.
                if (type == 8) break;
                string key = ReadString(d, ref at);
                switch (type)
                {
                    case 0: node.Children.Add(new(key, ReadNode(d, ref at))); break;
                    case 1: node.Children.Add(new(key, ReadString(d, ref at))); break;
                    // BitConverter uses machine byte order, which matches the file's little-endian
                    // ints on x86/x64.
                    case 2: node.Children.Add(new(key, BitConverter.ToInt32(d, at))); at += 4; break;
                    case 7: node.Children.Add(new(key, BitConverter.ToUInt64(d, at))); at += 8; break;
                    default: throw new InvalidDataException($"shortcuts.vdf: unknown value type {type}");
                }
            }
            return node;
        }

        static string ReadString(byte[] d, ref int at)
        {
            int end = Array.IndexOf(d, (byte)0, at);
            if (end < 0) throw new InvalidDataException("shortcuts.vdf: unterminated string");
            // Strings are read as UTF-8 and written back the same way, so a non-ASCII path or name
            // survives a read-then-write round trip byte for byte.
            string s = Encoding.UTF8.GetString(d, at, end - at);
            at = end + 1;
            return s;
        }

        public static byte[] Write(Node root)
        {
            using var ms = new MemoryStream();
            WriteNode(ms, root);
            // This closes the root map. Nested maps get their own 8 inside WriteNode.
            ms.WriteByte(8);
            return ms.ToArray();
        }

        static void WriteNode(Stream s, Node node)
        {
            foreach (var (key, value) in node.Children)
            {
                switch (value)
                {
                    case Node n: s.WriteByte(0); WriteString(s, key); WriteNode(s, n); s.WriteByte(8); break;
                    case string str: s.WriteByte(1); WriteString(s, key); WriteString(s, str); break;
                    // Values of any other type are silently dropped, so Set callers must pass int,
                    // ulong, string or Node.
                    case int i: s.WriteByte(2); WriteString(s, key); s.Write(BitConverter.GetBytes(i)); break;
                    case ulong u: s.WriteByte(7); WriteString(s, key); s.Write(BitConverter.GetBytes(u)); break;
                }
            }
        }

        static void WriteString(Stream s, string text) { s.Write(Encoding.UTF8.GetBytes(text)); s.WriteByte(0); }

        public sealed class Node
        {
            public List<KeyValuePair<string, object>> Children { get; } = new();
            public object? Get(string key) => Children.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
            public void Set(string key, object value)
            {
                int i = Children.FindIndex(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
                // The original key spelling is kept, so a lowercase "exe" from Steam is
                // overwritten in place instead of gaining a duplicate "Exe".
                if (i >= 0) Children[i] = new(Children[i].Key, value);
                else Children.Add(new(key, value));
            }
            public Node Child(string key)
            {
                // If a key exists but holds a non-Node value, Set replaces it with an empty map.
                if (Get(key) is Node found) return found;
                var created = new Node();
                Set(key, created);
                return created;
            }
        }
    }
}
