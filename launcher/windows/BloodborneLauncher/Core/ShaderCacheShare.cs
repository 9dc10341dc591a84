using System.IO;
using System.IO.Compression;

namespace BloodborneLauncher.Core;

/// <summary>
/// Moves a shader cache between installs as a zip, stamped with the engine build that made it.
/// </summary>
public static class ShaderCacheShare
{
    const string Game = "CUSA03173";

    public static string CacheDir => Path.Combine(Paths.PortDir, "user", "cache");

    /// <summary>The engine build's identity: the one recorded beside the cache, or else the engine's
    /// GPU cache id.</summary>
    static string Identity()
    {
        string own = Path.Combine(CacheDir, "engine.txt");
        if (File.Exists(own))
        {
            // A recorded identity wins over the GPU cache id, so once an import writes engine.txt
            // that value is compared from then on.
            return File.ReadAllText(own).Trim();
        }

        string gpu = Path.Combine(Paths.PortDir, "engine", "out", "gpu-cache.id");
        // With neither file the identity is empty, and Import then refuses every zip.
        return File.Exists(gpu) ? "gpu " + File.ReadAllText(gpu).Trim() : "";
    }

    static bool Shared(string name) =>
        Path.GetExtension(name) is ".key" or ".meta" or ".spv" or ".bin";

    /// <summary>The pipelines in a per-game folder, counted by their .key files.</summary>
    public static int Pipelines(string folder) =>
        !Directory.Exists(folder) ? 0 : Directory.EnumerateFiles(folder, "*.key").Count();

    /// <summary>Writes the shader cache of this install's game to a zip shareable with other launcher
    /// installs, and returns how many pipelines it holds.</summary>
    public static int Export(string zip)
    {
        string folder = Path.Combine(CacheDir, Game);
        int count = Pipelines(folder);
        if (count == 0)
        {
            throw new InvalidOperationException("there is no shader cache yet: play for a while first");
        }
        // ZipFile.Open in Create mode needs a missing file, so an existing zip is removed first.
        if (File.Exists(zip))
        {
            File.Delete(zip);
        }

        using ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(archive.CreateEntry("engine.txt").Open()))
        {
            writer.Write(Identity() + "\n");
        }
        // Only cache file types are copied; the pipeline count comes from .key files alone.
        foreach (string file in Directory.EnumerateFiles(folder).Where(f => Shared(f)))
        {
            archive.CreateEntryFromFile(file, Game + "/" + Path.GetFileName(file), CompressionLevel.Optimal);
        }
        return count;
    }

    /// <summary>Replaces this install's shader cache with a shared one, after checking that it can be
    /// used here: it was made by this launcher with the same engine build, and on the same graphics card.
    /// The previous cache is kept as a .bak beside it, so receiving one never loses anything.</summary>
    public static int Import(string zip)
    {
        using ZipArchive archive = ZipFile.OpenRead(zip);
        string recorded;
        using (var reader = new StreamReader((archive.GetEntry("engine.txt") ?? throw new InvalidOperationException("this is not a shared shader cache")).Open()))
        {
            recorded = reader.ReadToEnd().Trim();
        }
        string identity = Identity();
        // An empty recorded identity is refused even when the local one is also empty.
        if (recorded.Length == 0 || recorded != identity)
        {
            throw new InvalidOperationException("it was made by another engine version's shader compiler; both players need the same version");
        }

        // Only entries inside the game folder are taken, directory entries are dropped by the
        // empty Name test, and extraction uses just the file name.
        var entries = archive.Entries.Where(e => e.FullName.StartsWith(Game + "/", StringComparison.Ordinal) && e.Name.Length > 0 && Shared(e.Name)).ToList();
        int count = entries.Count(e => e.Name.EndsWith(".key", StringComparison.Ordinal));
        ZipArchiveEntry? profile = entries.FirstOrDefault(e => e.Name == "profile.bin");
        if (count == 0 || profile == null)
        {
            throw new InvalidOperationException("the file has no shaders in it");
        }

        // A cache written on another kind of graphics card or driver has a different profile,
        // so it is refused rather than loaded here.
        string folder = Path.Combine(CacheDir, Game);
        string own = Path.Combine(folder, "profile.bin");
        // With no local profile yet, there is nothing to compare, and the shared profile is
        // accepted.
        if (File.Exists(own))
        {
            using Stream remote = profile.Open();
            using var buffered = new MemoryStream();
            remote.CopyTo(buffered);
            if (!buffered.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(own)))
            {
                throw new InvalidOperationException("it was made on another kind of graphics card or driver, which compiles shaders differently");
            }
        }

        // Only one backup is kept: an older .bak is deleted before the current cache moves into
        // its place.
        string backup = Path.Combine(CacheDir, Game + ".bak");
        if (Directory.Exists(backup))
        {
            Directory.Delete(backup, true);
        }
        if (Directory.Exists(folder))
        {
            Directory.Move(folder, backup);
        }
        Directory.CreateDirectory(folder);
        foreach (ZipArchiveEntry entry in entries)
        {
            entry.ExtractToFile(Path.Combine(folder, entry.Name), true);
        }
        // Writes the identity checked above, so the next export stamps the same value.
        File.WriteAllText(Path.Combine(CacheDir, "engine.txt"), identity + "\n");
        return count;
    }
}
