using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using W = Wpf.Ui.Controls.SymbolRegular;

namespace BloodborneLauncher.Views;

/// <summary>
/// Online play: the server, the Hunter's Dream account, the port, the sign timeout,
/// and a connection test. The settings take effect the moment they change.
/// </summary>
public sealed class OnlinePage : LauncherPage
{
    /// <summary>
    /// Read back from the ini whenever the page is shown, so a change made elsewhere shows up here.
    /// </summary>
    private readonly Wpf.Ui.Controls.ToggleSwitch _online;
    private readonly Wpf.Ui.Controls.Button _test;

    /// <summary>The Hunter's Dream link button.</summary>
    private readonly Wpf.Ui.Controls.Button _hdButton;
    private readonly TextBlock _hdHint;
    /// <summary>
    /// Non-null only while a Discord link waits for approval. A second press of the button cancels
    /// this source instead of starting another link.
    /// </summary>
    private System.Threading.CancellationTokenSource? _linking;

    private readonly StackPanel _results = new();

    public OnlinePage() : base("Online",
        "1. Turn on Play online. 2. Connect your Hunter's Dream account below (with Discord, or without it). 3. In the game, choose online at the title " +
        "screen: The Hunter's Dream's welcome message means you are online. " +
        "Everyone needs game version 1.09.")
    {
        // Clear ini keys that earlier versions of the launcher wrote.
        foreach (var key in new[] { "online_host", "online_port", "online_webapi", "online_game_api",
                "online_thd_account" })
            if (Ini.Get(key, "").Length > 0) Ini.Set(key, "");

        // The pool follows the account: signed in → huntersdream, otherwise none.
        Ini.Set("online_pool", S.HuntersDreamToken.Length > 0
                               && S.Str("hd_name").Length > 0
            ? "huntersdream" : "");

        // This is only a notice. The settings below stay editable and are still written to the
        // ini.
        if (HuntersDream.OnlinePaused)
            Body.Children.Add(Text(
                "Online play is paused in this version. The game starts offline whatever is " +
                "set here; your settings are kept for when it returns.", "Faint"));

        Group("Play");
        _online = ToggleRow(W.World24, "Play online", "Off: the game stays offline",
            () => Ini.Get("online_enabled", "") == "1",
            v => Ini.Set("online_enabled", v ? "1" : "0"));

        Group("Server");
        // Only The Hunter's Dream server is offered.
        ComboRow(W.Cloud24, "Server", "Messages, bloodstains, ghosts, co-op and invasions",
            Choices.OnlineServers, () => "huntersdream", _ => { }, width: 240);

        // The Hunter's Dream: the website, and the account this PC signs in with.
        Add(Card(W.World24, "The Hunter's Dream", "Players online, the map and your hunter's profile",
            SmallButton("Open website", W.Open24, (_, _) => Process.Start(new ProcessStartInfo("https://thehuntersdream.com") { UseShellExecute = true })), out _));
        Group("The Hunter's Dream account");
        _hdButton = SmallButton("Connect", W.Person24, async (_, _) => await LinkAsync());
        Add(Card(W.Person24, "Hunter's Dream account", null, _hdButton, out _hdHint));
        ShowLink();

        Group("Connection");
        // Trimmed on save. An empty value stays empty in the ini, and the hint tells the user that
        // empty means 3658.
        IniText(W.Chat24, "Local P2P port", "Empty: 3658, the PS4's", "3658", "online_p2p_port", width: 120);
        ComboRow(W.Hourglass24, "Summon sign timeout",
            "How long a sign you touched waits for its host before giving up",
            Choices.SignTimeout, () => Ini.Get("online_sign_timeout", "30"),
            v => Ini.Set("online_sign_timeout", v), width: 240);

        _test = SmallButton("Test", W.PlugConnected24, async (_, _) => await TestAsync());
        Add(Card(W.PlugConnected24, "Test the connection",
            "Checks The Hunter's Dream: game server, co-op sessions and the relay summons use", _test, out _));

        Body.Children.Add(_results);
    }

    /// <summary>Show the Hunter's Dream link state (and whether the sign-in was
    /// refused), and the button's label.</summary>
    private void ShowLink()
    {
        var name = S.Str("hd_name");
        bool signedIn = name.Length > 0 && S.HuntersDreamToken.Length > 0;
        // A refusal only counts while signed in. With no token or name, the page shows "Not
        // connected" even if an old refusal is stored.
        string refused = signedIn ? S.HuntersDreamRefused : "";
        SetHint(_hdHint, !signedIn
            ? "Not connected. Connect with Discord, or create an account here without it"
            : refused.Length > 0
                ? $"The Hunter's Dream refused the sign-in as {name} ({refused}). Sign in again: until then nobody can summon or invite you"
                : "Connected as " + name);
        _hdHint.SetResourceReference(TextBlock.ForegroundProperty,
            refused.Length > 0 ? "WarningTextBrush" : "TextFillColorTertiaryBrush");
        // While a link is waiting, the button must keep saying "Cancel", so only the hint is
        // refreshed.
        if (_linking is null)
            _hdButton.Content = !signedIn ? "Connect" : refused.Length > 0 ? "Sign in again" : "Disconnect";
    }

    /// <summary>Create an account the site holds (no Discord) or recover one with the
    /// recovery code it gave at creation; the token is kept either way.</summary>
    private async Task AccountWithoutDiscordAsync(bool recover)
    {
        var fields = recover
            ? new[] { new Prompt.Field("Account name", "", "", false), new Prompt.Field("Recovery code", "", "", false) }
            : new[] { new Prompt.Field("Account name", "", "Your online name (letters, digits, - and _)", false) };
        var answers = Prompt.Ask(recover ? "Recover the account" : "Create an account",
            recover
                ? "The name and the recovery code you wrote down. Other PCs signed in to this account are signed out."
                : "An account held by this PC. You get a recovery code: write it down, it is the only way back in on another PC or after signing out.",
            fields);
        // Closing the prompt or leaving the name blank stops here before any request is made. A
        // blank recovery code is still sent.
        if (answers is null || answers[0].Trim().Length == 0) return;
        try
        {
            // Recovery answers have two fields, so answers[1] exists only in that branch.
            var (name, token, code) = recover
                ? await HuntersDream.RecoverAsync(answers[0].Trim(), answers[1].Trim(), CancellationToken.None)
                : await HuntersDream.CreateAccountAsync(answers[0].Trim(), CancellationToken.None);
            S.HuntersDreamToken = token;
            S.Set("hd_name", name);
            // The pool follows the account, the same rule the constructor applies, so online play
            // uses this server right away.
            Ini.Set("online_pool", "huntersdream");
            // Saved at once so the token survives the launcher closing before the next routine
            // save.
            Ws.SaveNow();
            Ws.Log("The Hunter's Dream: signed in as " + name, LogLevel.Good);
            // An empty code means the site gave none, so nothing is copied and no dialog is shown.
            if (code.Length > 0)
            {
                // A clipboard failure (for example, another process holding it) must not lose the
                // code. The dialog below still shows it.
                try { System.Windows.Clipboard.SetText(code); } catch { }
                Prompt.Tell("Your recovery code",
                    $"Signed in as {name}.\n\nRecovery code (copied to the clipboard):\n\n{code}\n\n" +
                    "Write it down now: it is shown only once, and it is the only way back into this account.");
            }
        }
        catch (Exception exception) { Prompt.Tell(recover ? "Recovering failed" : "Creating the account failed", exception.Message); }
        finally { ShowLink(); }
    }

    /// <summary>Signed in (and not refused): sign out. Otherwise choose Discord or an
    /// account without it. With Discord, the code to enter is copied to the clipboard,
    /// the page it's entered on opens, and the launcher waits for the website to
    /// approve it. Pressing the button again cancels the wait.</summary>
    private async Task LinkAsync()
    {
        // Cancelling leads WaitLinkAsync to end with OperationCanceledException, and the outer
        // attempt's finally resets the button.
        if (_linking is { } inFlight) { inFlight.Cancel(); return; }    // cancel the wait
        string current = S.HuntersDreamToken;
        // A token the site refused is not signed out. The user goes through the sign-in choices
        // again instead, and the old token is replaced.
        if (current is { Length: > 0 } && S.HuntersDreamRefused.Length == 0)
        {
            // The local token and name are cleared after this call returns. It swallows a network
            // or site failure, so signing out here always goes ahead.
            await HuntersDream.LogoutAsync(current);
            S.HuntersDreamToken = "";
            S.Set("hd_name", "");
            Ini.Set("online_pool", "");
            Ws.SaveNow();
            Ws.Log("The Hunter's Dream: disconnected", LogLevel.Info);
            ShowLink();
            return;
        }

        int choice = Prompt.Choose("The Hunter's Dream account",
            "Sign in with Discord, or use an account held by this PC (a name and a recovery code, no Discord needed).",
            new[] { "Cancel", "Discord", "Without Discord…", "Recover with a code…" });
        // A result of 0 ("Cancel"), or a dialog closed with a negative result, leaves everything
        // unchanged.
        if (choice <= 0) return;
        // Choice 2 creates an account and choice 3 recovers one. Both avoid the Discord wait and
        // its cancellation source.
        if (choice >= 2) { await AccountWithoutDiscordAsync(recover: choice == 3); return; }

        _linking = new System.Threading.CancellationTokenSource();
        // A local copy keeps the finally block disposing this attempt's source, whatever _linking
        // holds by then.
        var wait = _linking;
        _hdButton.Content = "Cancel";
        try
        {
            var sign = await HuntersDream.StartLinkAsync(wait.Token);
            // The code goes on the clipboard so it can be pasted on the page.
            try { System.Windows.Clipboard.SetText(sign.UserCode); } catch { }
            // Opens the approval page in the default browser. If the page cannot open, the
            // exception ends the attempt and is reported.
            Process.Start(new ProcessStartInfo(sign.Page) { UseShellExecute = true });
            SetHint(_hdHint, "Enter the code " + sign.UserCode + " on the page that opened (it is on the clipboard), then approve");
            _hdHint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
            var (name, token) = await HuntersDream.WaitLinkAsync(sign, wait.Token);
            S.HuntersDreamToken = token;
            S.Set("hd_name", name);
            Ini.Set("online_pool", "huntersdream");
            Ws.SaveNow();
            Ws.Log("The Hunter's Dream: connected as " + name, LogLevel.Good);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Prompt.Tell("Connecting failed", exception.Message); }
        finally
        {
            // _linking is cleared before ShowLink, so ShowLink sets the button label again.
            wait.Dispose();
            _linking = null;
            ShowLink();
        }
    }

    private void IniText(Wpf.Ui.Controls.SymbolRegular icon, string title, string hint,
        string placeholder, string key, double width = 300)
        => TextRow(icon, title, hint, placeholder, () => Ini.Get(key, ""), v => Ini.Set(key, v.Trim()), width: width);

    public override void OnShown()
    {
        _online.IsChecked = Ini.Get("online_enabled", "") == "1";
        if (_linking is null) ShowLink();
    }

    private async Task TestAsync()
    {
        // Results from the previous run are removed so repeated tests don't stack up.
        _results.Children.Clear();
        // Disabled during the run so a second click cannot interleave two result lists. The
        // finally block restores it even when the check throws.
        _test.IsEnabled = false;
        _test.Content = "Testing…";
        try
        {
            // The online_game_api key is cleared in the constructor, so this reads an empty value
            // unless something sets it again.
            var server = Online.GameServer(Ini.Get("online_game_api", ""));
            foreach (var result in await Online.CheckAsync(server))
            {
                string line = result.Ok
                    ? result.Detail.Length > 0 ? "Reachable: " + result.Detail : "Reachable"
                    : "Not reachable (" + result.Detail + ")";
                var row = Card(result.Ok ? W.CheckmarkCircle24 : W.ErrorCircle24,
                    result.Name + ": " + result.Address, line, null, out _);
                row.ShowIcon = true;
                row.Icon.SetResourceReference(Page.ForegroundProperty,
                    result.Ok ? "GoodTextBrush" : "DangerTextBrush");
                SetHint(row.Hint, line);
                // Indented under the Test card so the results read as its children.
                row.Margin = new Thickness(24, 0, 0, 4);
                _results.Children.Add(row);
                Ws.Log($"{result.Name} {result.Address}: {(result.Ok ? "reachable" : "not reachable " + result.Detail)}",
                    result.Ok ? LogLevel.Good : LogLevel.Warn);
            }
        }
        finally
        {
            _test.IsEnabled = true;
            _test.Content = "Test";
        }
    }
}
