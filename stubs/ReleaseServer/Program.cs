// Stands in for GitHub's releases API, which these machines cannot reach; it is not GitHub.
namespace ReleaseServer;

/// <summary>Runs the stand-in release server until it is stopped (Ctrl+C).</summary>
public static class Program
{
    /// <summary>Arguments: the port, then the folder of releases.</summary>
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Usage: ReleaseServer <port> <folder>");
            return 2;
        }
        var folder = Path.GetFullPath(args[1]);
        using var listener = Releases.Start(port, folder, Console.Out);
        Console.WriteLine($"Serving the releases in {folder} on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
