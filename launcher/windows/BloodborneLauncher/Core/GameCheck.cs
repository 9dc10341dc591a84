using System.Globalization;
using System.IO;
using System.Text;

namespace BloodborneLauncher.Core;

/// <summary>
/// Checks a dumped game folder and reads its param.sfo, the file that names the title and its
/// version.
/// </summary>
public static class GameCheck
{
    /// <summary>The game's title ids in every region. Mods holds the one list, for the serial
    /// folders that mod packages wrap the game tree in.</summary>
    public static IEnumerable<string> SupportedTitles => Mods.Serials;

    /// <summary>
    /// Bad when the game cannot start from this folder at all (none chosen, missing, no
    /// eboot.bin); Warning when it may start but is not known to be the game (no readable
    /// param.sfo, another title id). Runs on a worker thread, so it only reads.
    /// </summary>
    public static GameStatus Inspect(string gameDir)
    {
        if (gameDir.Length == 0)
            return new(Health.Bad, "No game folder is chosen: choose the folder with eboot.bin.", "", "");
        if (!Directory.Exists(gameDir))
            return new(Health.Bad, "The game folder was not found: " + gameDir, "", "");
        if (!File.Exists(Path.Combine(gameDir, "eboot.bin")))
            return new(Health.Bad, "There is no eboot.bin in " + gameDir + ": choose the folder that holds it.", "", "");

        var sfo = ReadSfo(Path.Combine(gameDir, "sce_sys", "param.sfo"));
        string id = sfo.GetValueOrDefault("TITLE_ID", ""), version = sfo.GetValueOrDefault("APP_VER", "");
        // An empty map covers both a missing and an unreadable file.
        if (id.Length == 0)
            return new(Health.Warning, "sce_sys\\param.sfo is missing or unreadable, so the game can't be identified: dump the whole game folder again.", "", "");
        if (!SupportedTitles.Contains(id))
            return new(Health.Warning, $"{id} is not one of the game's title ids: this folder may hold another game.", id, version);
        return new(Health.Good, $"The game found: {id}, version {version}", id, version);
    }

    /// <summary>
    /// Every key of a param.sfo with its value: strings as text, integers in decimal. Empty when
    /// the file is missing, not a param.sfo, or cut short anywhere.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadSfo(string paramSfoPath)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            byte[] sfo = File.ReadAllBytes(paramSfoPath);
            // Little-endian throughout, read in host order as IsAddon does.
            int U32(int at) => BitConverter.ToInt32(sfo, at);
            if (sfo.Length < 20 || U32(0) != 0x46535000) return values;

            // Header words at 8, 12 and 16: key table, data table and entry count. Each 16-byte
            // entry from offset 20 holds the key offset (16 bits), the value's format (16 bits),
            // its length, its room, and its offset in the data table.
            int table = U32(8), data = U32(12), count = U32(16);
            for (int i = 0; i < count; i++)
            {
                int e = 20 + 16 * i;
                int key = table + BitConverter.ToUInt16(sfo, e);
                // A key without its NUL gives -1 here, and GetString throws for it below.
                int end = Array.IndexOf(sfo, (byte)0, key);
                int at = data + U32(e + 12);
                // 0x0404 is a 32-bit integer; the string formats carry their NUL in the length.
                values[Encoding.ASCII.GetString(sfo, key, end - key)] = BitConverter.ToUInt16(sfo, e + 2) == 0x0404
                    ? BitConverter.ToUInt32(sfo, at).ToString(CultureInfo.InvariantCulture)
                    : Encoding.UTF8.GetString(sfo, at, U32(e + 4)).TrimEnd('\0');
            }
        }
        catch (Exception) { values.Clear(); }
        return values;
    }
}
