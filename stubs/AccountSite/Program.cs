// Stands in for the launcher's account site: start it, then point the launcher at it with
// BB_ACCOUNT_SITE=http://127.0.0.1:<port>.
using AccountSite;

if (args.Length != 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: AccountSite <port>");
    return 2;
}
using var site = Site.Start(port, Console.Out);
Console.WriteLine($"Account site stand-in on {site.Address} (Ctrl+C ends it)");
await Task.Delay(Timeout.Infinite);
return 0;
