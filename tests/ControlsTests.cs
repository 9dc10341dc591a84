/*
 * Tests the control settings. Keyboard bindings and controller remapping must survive a save and
 * reload of the ini. Resets must undo swaps, and an empty binding must stay empty. A control
 * profile with a controller part must round-trip through its JSON, dropping what it does not know.
 * A profile download must end on its own when the server stalls.
 */
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

public class ControlsTests
{
    /// <summary>
    /// First throws when no control has that name, so a renamed control fails the test loudly.
    /// </summary>
    private static ControlDef Control(string name) => InputMap.Controls.First(c => c.Name == name);

    /// <summary>
    /// Save and Load take no path, so the fresh instance reads what was just written, and
    /// assertions after it test storage rather than memory.
    /// </summary>
    private static IniFile Reloaded(IniFile ini)
    {
        ini.Save();
        var again = new IniFile();
        again.Load();
        return again;
    }

    [Fact]
    public void BindingAndPadSwapAreStoredInTheIni()
    {
        using var dir = new TempDir();
        var ini = new IniFile();
        ini.Load();
        // keepOtherKind keeps the mouse binding, so Q replaces only the keyboard key, as the
        // reload shows.
        Bindings.Assign(ini, Control("attack"), "Q", keepOtherKind: true);
        // Dodge (Circle) takes Cross's button, so Cross gets Circle's.
        PadMap.Assign(ini, PadMap.InputFor(Control("roll"))!, "a");

        ini = Reloaded(ini);
        Assert.Equal(["Q", "Mouse1"], Bindings.Get(ini, Control("attack")));
        Assert.Equal("a", PadMap.Main(ini, "circle"));
        Assert.Equal("b", PadMap.Main(ini, "cross"));
        Assert.False(PadMap.IsDefault(ini, "circle"));
    }

    [Fact]
    public void ResetSwapsBackAndUnboundStaysUnbound()
    {
        using var dir = new TempDir();
        var ini = new IniFile();
        ini.Load();
        // Controls with no controller input give null.
        Assert.Null(PadMap.InputFor(Control("move_forward")));
        Assert.Null(PadMap.InputFor(Control("walk")));

        // Resetting one side of a swap restores both sides.
        PadMap.Assign(ini, "circle", "a");
        PadMap.Reset(ini, "circle");
        Assert.True(PadMap.IsDefault(ini, "circle") && PadMap.IsDefault(ini, "cross"));

        // An empty string unbinds the input and survives the reload as empty rather than falling
        // back to the default.
        PadMap.Assign(ini, "r1", "");
        ini = Reloaded(ini);
        Assert.Equal("", PadMap.Main(ini, "r1"));
        PadMap.ResetAll(ini);
        Assert.All(PadMap.Inputs, input => Assert.True(PadMap.IsDefault(ini, input)));
    }

    [Fact]
    public async Task ProfileWithPadPartExportsAndImports()
    {
        using var dir = new TempDir();
        var ini = new IniFile();
        ini.Load();
        PadMap.Assign(ini, "triangle", "x");
        var pad = PadMap.Current(ini);
        pad["r2"] = "righttrigger, bogus, paddle1";
        pad["jump"] = "a";
        // Key names are checked through WPF's Key table, which does not run here, so the keyboard
        // part holds only mouse inputs.
        var keys = InputMap.Controls.ToDictionary(c => c.Name, c => c.Name == "attack" ? "Mouse1" : "none");
        var json = ControlProfiles.ToJson(new ControlProfiles.Profile("Mine", "", "", keys, Pad: pad));

        var parsed = ControlProfiles.Parse(json);
        // Only the unknown input is noted; the unknown value "bogus" is dropped from r2's list
        // without a note.
        Assert.Equal(["Controller: skipped unknown input \"jump\"."], parsed.Notes);
        Assert.Equal("righttrigger, paddle1", parsed.Profile.Pad!["r2"]);

        var other = new IniFile();
        ControlProfiles.Apply(new LauncherSettings(), other, parsed.Profile);
        Assert.Equal("x", PadMap.Main(other, "triangle"));
        // The swap travels with the profile: triangle took x, so square received triangle's old y.
        Assert.Equal("y", PadMap.Main(other, "square"));
        Assert.Equal(parsed.Profile.Pad, PadMap.Current(other));

        // A link whose server sends its headers and then stalls the body ends within the download's
        // twelve seconds instead of hanging.
        var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096]);
            // The headers promise 100 bytes but only one is sent.
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n{"u8.ToArray());
            await Task.Delay(TimeSpan.FromSeconds(40));
        });
        var link = $"http://127.0.0.1:{((System.Net.IPEndPoint)server.LocalEndpoint).Port}/profile";
        // If the download hung, WaitAsync would throw TimeoutException, which is not an
        // OperationCanceledException, so the test passes only when the download cancels itself.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ControlProfiles.DownloadAsync(link).WaitAsync(TimeSpan.FromSeconds(30)));
        server.Stop();
    }
}
