/*
 * Runs the VPN bridge against a local VPN service on a free port, then checks the form's connect
 * flow and the policy classes' decision tables. Each test instance starts its own service and
 * points the shared settings endpoint at it, and Dispose puts the old endpoint back. Async bridge
 * tests go through Run. Form tests go through OnHome, which installs a WinForms synchronization
 * context, a local portal and a two-server list. Those tests reach private fields and handlers by
 * reflection and pump messages until the form settles.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using VpnService;

namespace TorroRel.Tests;

/// <summary>
/// The VPN jobs through VPNServiceBridge as ConnectionForm calls it (or ConnectionForm itself),
/// against the VPN service stand-in on a free port; then the rules of the new classes.
/// </summary>
public sealed class VpnTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so every test gets a fresh service and Dispose
    /// below shuts it down.
    /// </summary>
    private readonly VpnServiceStandIn _service = VpnServiceStandIn.Start(0);
    /// <summary>
    /// Field initializers run before the constructor body, so this keeps the endpoint as it was
    /// before the constructor overwrites it.
    /// </summary>
    private readonly string _endpoint = Properties.Settings.Default.VpnServiceEndpoint;
    private readonly VPNServiceBridge _vpn = new();

    /// <summary>
    /// The endpoint lives in process-wide settings, which is why parallel test runs are turned off.
    /// </summary>
    public VpnTests() => Properties.Settings.Default.VpnServiceEndpoint = _service.Endpoint;

    public void Dispose()
    {
        _service.Dispose();
        Properties.Settings.Default.VpnServiceEndpoint = _endpoint;
    }

    /// <summary>
    /// Minimal client config whose only varying part is the remote line; Config("syd.example") ends
    /// with "remote syd.example 1194\n".
    /// </summary>
    private static string Config(string host) => $"client\ndev tun\nproto udp\nremote {host} 1194\n";

    /// <summary>
    /// Maps the service's answer to what a connect click would do: only a Success code counts as a
    /// reachable service, and the status text then picks Connect or Disconnect.
    /// </summary>
    private async Task<ConnectClickAction> ClickAction()
    {
        var (rc, status) = await _vpn.Status();
        return ConnectClickPolicy.FromStatus(rc == CommandResponse.Success, status);
    }

    /// <summary>TUN/TAP read and write bytes, read as timer1_Tick reads them.</summary>
    private async Task<(long, long)> Counters()
    {
        // Splits the statistics text on CRLF and reads the second comma field of the fourth and
        // fifth rows, so a row such as "x,1234" gives 1234; fewer than five rows or a non-numeric
        // field throws.
        string[] lines = (await _vpn.Statistics()).Item2.Split(new[] { "\r\n" }, StringSplitOptions.None);
        return (long.Parse(lines[3].Split(',')[1]), long.Parse(lines[4].Split(',')[1]));
    }

    [Fact]
    public void ConnectStartsTheServersConfigAndTheCountersGrow() => Run(async () =>
    {
        // The server carries its config as base64 text, decoded back to the plain config before
        // StartVPN.
        var server = new Server { Id = 7, Name = "Sydney", Base64Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(Config("syd.example"))) };
        // A fresh service is not running a tunnel, so the click would connect.
        Assert.Equal(ConnectClickAction.Connect, await ClickAction());

        var (rc, _) = await _vpn.StartVPN(Encoding.UTF8.GetString(Convert.FromBase64String(server.Base64Data)), "a@b.c", "pw");

        Assert.Equal(CommandResponse.Success, rc);
        Assert.Equal(ConnectionState.Connected, _vpn.connectionState);
        var (read1, write1) = await Counters();
        // The two readings are 600 ms apart and both counters must strictly grow, so the service
        // has to advance them while the tunnel runs.
        await Task.Delay(600);
        var (read2, write2) = await Counters();
        Assert.True(read2 > read1 && write2 > write1);
    });

    [Fact]
    public void SecondClickDisconnects() => Run(async () =>
    {
        await _vpn.StartVPN(Config("syd.example"), "a@b.c", "pw");
        Assert.Equal(ConnectClickAction.Disconnect, await ClickAction());

        await _vpn.StopVPN();

        Assert.Equal(ConnectionState.Disconnected, _vpn.connectionState);
        Assert.Equal(ConnectClickAction.Connect, await ClickAction());
    });

    [Theory]
    [InlineData("client\ndev tun\n", "a@b.c", null)]
    [InlineData("client\nremote syd.example 1194\n", "", "rejected the sign-in")]
    public void RefusedStartShowsErrorCopysTextAndStaysDisconnected(string config, string username, string? expected) => Run(async () =>
    {
        // The first row has no remote line and expects null; the second has an empty username and
        // expects the sign-in rejection text.
        var (rc, result) = await _vpn.StartVPN(config, username, "");

        // As ConnectSelectedServerAsync words it.
        string text = ErrorCopy.HumanizeConnect(string.IsNullOrWhiteSpace(result) ? ErrorCopy.ServiceUnavailable(null) : result,
            !TapAdapter.IsPresent());
        Assert.NotEqual(CommandResponse.Success, rc);
        Assert.Equal(ConnectionState.Disconnected, _vpn.connectionState);
        // A null expectation only demands the generic humanized copy for the same adapter state.
        Assert.Contains(expected ?? ErrorCopy.HumanizeConnect("", !TapAdapter.IsPresent()), text);
        Assert.Equal(ConnectClickAction.Connect, await ClickAction());
    });

    [Fact]
    public void SwitchingServerStopsTheTunnelAndConnectsTheNewOne() => Run(async () =>
    {
        await _vpn.StartVPN(Config("syd.example"), "a@b.c", "pw");
        // With a live tunnel and a different server chosen, the switch prompt is due.
        Assert.True(SwitchServerCopy.ShouldPrompt(_vpn.connectionState == ConnectionState.Connected, false, false));
        string body = SwitchServerCopy.Body("Sydney", "Tokyo");
        Assert.Contains("Sydney", body);
        Assert.Contains("Tokyo", body);

        // A switch is a stop followed by a start, and the status text shows "terminated" between
        // them and "running" after.
        await _vpn.StopVPN();
        Assert.Equal("terminated", (await _vpn.Status()).Item2);
        var (rc, _) = await _vpn.StartVPN(Config("tyo.example"), "a@b.c", "pw");

        Assert.Equal(CommandResponse.Success, rc);
        Assert.Equal("running", (await _vpn.Status()).Item2);
    });

    [Fact]
    public void DroppedTunnelIsSeenAndTheReconnectStartRestoresIt() => Run(async () =>
    {
        string config = Config("syd.example");
        await _vpn.StartVPN(config, "a@b.c", "pw");
        // Drop ends the tunnel on the service side without a StopVPN call from the bridge.
        _service.Drop();

        Assert.Equal("terminated", (await _vpn.Status()).Item2);
        // Checked after the status call, so the bridge must reflect a tunnel it did not stop
        // itself.
        Assert.Equal(ConnectionState.Disconnected, _vpn.connectionState);
        var (rc, _) = await _vpn.StartVPN(config, "a@b.c", "pw");

        Assert.Equal(CommandResponse.Success, rc);
        Assert.Equal(ConnectionState.Connected, _vpn.connectionState);
        // With the service gone, a start must report ServiceUnavailable and leave the bridge
        // Disconnected rather than still Connected.
        _service.Dispose();
        Assert.Equal(CommandResponse.ServiceUnavailable, (await _vpn.StartVPN(config, "a@b.c", "pw")).Item1);
        Assert.Equal(ConnectionState.Disconnected, _vpn.connectionState);
    });

    [Fact]
    public void ResetProfileForgetsTheTunnelAndTheCachedList() => Run(async () =>
    {
        string path = Global.ServersCachePath;
        // The user's cache file, if any, is kept and written back in finally; if none existed, the
        // test's file is left deleted.
        byte[]? kept = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // An empty server list gives ClearCachedFiles a file to delete.
            File.WriteAllText(path, "{\"Servers\":[]}");
            await _vpn.StartVPN(Config("syd.example"), "a@b.c", "pw");

            // The reset has two halves, the service profile and the local cache, and the asserts
            // check both.
            var (rc, output) = await _vpn.ResetProfile();
            LocalVpnProfile.ClearCachedFiles();

            Assert.Equal(CommandResponse.Success, rc);
            Assert.False(ErrorCopy.LooksLikeServiceUnavailable(output));
            Assert.False(File.Exists(path));
            Assert.Equal("terminated", (await _vpn.Status()).Item2);
        }
        finally
        {
            if (kept is not null)
                File.WriteAllBytes(path, kept);
        }
    });

    [Fact]
    public void ClosingHidesToTrayWhileSignedInAndStopsTheTunnelOtherwise()
    {
        // Blocking waits off the UI thread: the form's WinForms context is not pumped here.
        string Status() => Task.Run(() => _vpn.Status()).Result.Item2;
        // Both values are restored in finally because later tests read them.
        bool loggedIn = Global.Loggedin, alerts = Properties.Settings.Default.ShowNotifications;
        // No tray balloon: Mono keeps it up as an open form that later tests would take for theirs.
        Properties.Settings.Default.ShowNotifications = false;
        // The tunnel is up before the form exists, so closing has a running tunnel to stop or
        // keep.
        Task.Run(() => _vpn.StartVPN(Config("syd.example"), "a@b.c", "pw")).Wait();
        using var home = new ConnectionForm();
        try
        {
            // Creating the handle makes Close act on a live window.
            _ = home.Handle;
            Global.Loggedin = true;
            home.Close();
            // While signed in, closing neither disposes the form nor stops the tunnel.
            Assert.False(home.IsDisposed);
            Assert.Equal("running", Status());

            Global.Loggedin = false;
            home.Close();
            // The stop can land after Close returns, so the status is polled up to 20 times at 50
            // ms, about one second.
            for (int i = 0; i < 20 && Status() == "running"; i++)
                Thread.Sleep(50);
            Assert.True(home.IsDisposed);
            Assert.Equal("terminated", Status());
        }
        finally
        {
            Global.Loggedin = loggedIn;
            Properties.Settings.Default.ShowNotifications = alerts;
        }
    }

    [Fact]
    public void RepeatClicksWhileTheFirstConnectAwaitsStartOneTunnel() => OnHome(home =>
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // Console.Out is process-wide, so every line written during the clicks is captured until
        // it is restored in finally.
        Console.SetOut(log);
        try
        {
            // Held as a server switch holds it, so the first click is still awaiting when the
            // others come.
            var gate = (SemaphoreSlim)Field(home, "_connectGate");
            // Holding the gate first makes every click queue behind it; releasing it lets them all
            // run.
            gate.Wait();
            for (int i = 0; i < 3; i++)
                Call(home, "btnConnect_Click", home, EventArgs.Empty);
            gate.Release();
            // Waits until the button shows Connected and neither the busy flag nor the gate is
            // held.
            Pump(() => Face(home) == ConnectFace.Connected && Idle(home));
        }
        finally
        {
            Console.SetOut(console);
        }

        // Assert.Single with a predicate passes only if exactly one captured line starts with
        // "start".
        Assert.Single(log.ToString().Split('\n'), line => line.StartsWith("start", StringComparison.Ordinal));
    });

    [Fact]
    public void SwitchToAServerWithABrokenConfigShowsTheErrorAndPollingGoesOn() => OnHome(home =>
    {
        Call(home, "btnConnect_Click", home, EventArgs.Empty);
        // Connects to the good server first, so the later switch has a live tunnel to replace.
        Pump(() => Face(home) == ConnectFace.Connected && Idle(home));
        var dialogs = new List<string>();
        // A WinForms timer ticks inside the modal dialog's message loop, so it can answer dialogs
        // that block ChangeSelectedServer.
        using var driver = new System.Windows.Forms.Timer { Interval = 50 };
        driver.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible) is not { } dialog)
                return;
            // Records the text of the dialog and all its nested controls joined with "|", then
            // presses Switch or OK so the flow continues.
            dialogs.Add(string.Join("|", All(dialog).Select(c => c.Text)));
            All(dialog).OfType<Button>().First(b => b.Text is "Switch" or "OK").PerformClick();
        };
        driver.Start();

        // London's config is not base64, so after the switch prompt a second dialog with the error
        // must appear.
        Call(home, "ChangeSelectedServer", Global.servers[1]);
        Pump(() => dialogs.Count == 2 && Idle(home));

        Assert.Contains("Couldn't connect to this server", dialogs.Last());
        Assert.Equal(ConnectFace.Idle, Face(home));
        // The polling timer must still be enabled after the failed switch.
        Assert.True(((System.Windows.Forms.Timer)Field(home, "timer1")).Enabled);
        Assert.Equal("terminated", Task.Run(() => _vpn.Status()).Result.Item2);
    });

    /// <summary>
    /// Leading spaces and a CRLF around "running" still read as running, and the unavailable
    /// message wins even with an ok code.
    /// </summary>
    [Theory]
    [InlineData(true, "running", "Disconnect")]
    [InlineData(true, " running\r\n", "Disconnect")]
    [InlineData(true, "terminated", "Connect")]
    [InlineData(true, "", "Connect")]
    [InlineData(false, "Service unavailable: Connection refused", "ServiceUnavailable")]
    [InlineData(false, "", "ServiceUnavailable")]
    [InlineData(true, ErrorCopy.ServiceUnavailableMessage, "ServiceUnavailable")]
    public void StatusDecidesTheClick(bool ok, string status, string expected) =>
        Assert.Equal(expected, ConnectClickPolicy.FromStatus(ok, status).ToString());

    /// <summary>
    /// Only texts saying the service is missing count; auth failures, unknown commands and null do
    /// not.
    /// </summary>
    [Theory]
    [InlineData("Service unavailable: Connection refused", true)]
    [InlineData(ErrorCopy.ServiceUnavailableMessage, true)]
    [InlineData("running", false)]
    [InlineData("terminated", false)]
    [InlineData("AUTH_FAILED", false)]
    [InlineData("Invalid Command", false)]
    [InlineData(null, false)]
    public void UnavailableStateIsOnlyAMissingService(string? raw, bool expected) =>
        Assert.Equal(expected, ConnectClickPolicy.LooksLikeUnavailableState(raw));

    /// <summary>
    /// In these rows a subscribe offer is made only when no drawer, dialog or delete is open and
    /// the last flag is true.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true, true)]
    [InlineData(true, false, false, true, false)]
    [InlineData(false, true, false, true, false)]
    [InlineData(false, false, true, true, false)]
    [InlineData(false, false, false, false, false)]
    public void ConnectDialogsWaitForAQuietScreen(bool drawer, bool dialog, bool delete, bool current, bool expected) =>
        Assert.Equal(expected, ConnectBusyPolicy.ShouldOfferSubscribe(drawer, dialog, delete, current));

    /// <summary>
    /// In these rows the prompt appears when the tunnel is live or busy and the chosen server is
    /// not the current one.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, true)]
    [InlineData(false, true, false, true)]
    [InlineData(true, true, true, false)]
    [InlineData(false, false, false, false)]
    public void SwitchPromptsOnlyForAnotherServerWhileUp(bool live, bool busy, bool same, bool expected) =>
        Assert.Equal(expected, SwitchServerCopy.ShouldPrompt(live, busy, same));

    [Fact]
    public void ClosedPortIsServiceUnavailableAndSilentServiceIsStartFailed() => Run(async () =>
    {
        // Binds a free loopback port and releases it, so connecting to that endpoint is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Properties.Settings.Default.VpnServiceEndpoint = $"{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();

        // Each of the five bridge calls must classify a refused connection the same way and
        // humanize to the standard message.
        foreach (var call in new Func<Task<(CommandResponse, string)>>[]
            { () => _vpn.StartVPN(Config("x"), "u", "p"), _vpn.StopVPN, _vpn.Status, _vpn.Statistics, _vpn.ResetProfile })
        {
            var (rc, output) = await call();
            Assert.Equal(CommandResponse.ServiceUnavailable, rc);
            Assert.Equal(ErrorCopy.ServiceUnavailableMessage, ErrorCopy.HumanizeConnect(output));
        }

        // This listener accepts and closes without replying, so the service is reached but silent,
        // which must read as ServiceStartFailed instead.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Properties.Settings.Default.VpnServiceEndpoint = $"{IPAddress.Loopback}:{((IPEndPoint)silent.LocalEndpoint).Port}";
        _ = silent.AcceptTcpClientAsync().ContinueWith(t => t.Result.Close());
        Assert.Equal(CommandResponse.ServiceStartFailed, (await _vpn.Status()).Item1);
        silent.Stop();
    });

    /// <summary>
    /// A signed-in home screen as ConnectionForm_Load leaves it, over the portal stand-in, with a
    /// good server picked and one whose config is not base64 in the list.
    /// </summary>
    private static void OnHome(Action<ConnectionForm> test)
    {
        // Kept and put back in finally so later tests run without the WinForms context.
        var context = SynchronizationContext.Current;
        // With this context, awaits inside the form's handlers resume on this thread, and Pump's
        // DoEvents runs their continuations.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var settings = Properties.Settings.Default;
        // Every static and setting the test changes is saved here and written back in finally.
        var saved = (Global.username, Global.password, Global.servers, settings.PortalRoot, settings.ShowNotifications, settings.LastServerID);
        // Finds a free port for the portal the same way as the closed-port test.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var portal = Portal.PortalStandIn.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json"));
        try
        {
            (Global.username, Global.password) = ("paid@example.test", "paid-pass-1");
            settings.PortalRoot = portal.Root;
            settings.ShowNotifications = false;
            Global.servers = new List<Server>
            {
                new() { Id = 1, Name = "Sydney", Country = "Australia", Base64Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(Config("syd.example"))) },
                new() { Id = 2, Name = "London", Country = "United Kingdom", Base64Data = "not base64!" },
            };
            using var home = new ConnectionForm();
            // A delegate built from the same target and method equals the one subscribed, so this
            // removal detaches the form's load step; the next two calls set up the list and
            // selection by hand.
            var load = typeof(ConnectionForm).GetMethod("ConnectionForm_Load", BindingFlags.Instance | BindingFlags.NonPublic)!;
            home.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), home, load);
            Call(home, "PopulateListView", Global.servers, "");
            Call(home, "ChangeSelectedServer", Global.servers[0]);
            _ = home.Handle;
            test(home);
        }
        finally
        {
            (Global.username, Global.password, Global.servers, settings.PortalRoot, settings.ShowNotifications, settings.LastServerID) = saved;
            // Writes the restored values back to stored settings, LastServerID among them.
            settings.Save();
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    private static ConnectFace Face(ConnectionForm home) => ((ConnectPowerButton)Field(home, "_power")).Face;

    /// <summary>No click owns the button and no connect or switch holds the gate.</summary>
    private static bool Idle(ConnectionForm home) =>
        !(bool)Field(home, "_connectClickBusy") && ((SemaphoreSlim)Field(home, "_connectGate")).CurrentCount == 1;

    /// <summary>
    /// A renamed or missing field makes GetField return null and this throws
    /// NullReferenceException.
    /// </summary>
    private static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>
    /// Exceptions from the called method arrive wrapped in TargetInvocationException, and any
    /// return value is dropped.
    /// </summary>
    private static void Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Walks the control tree depth-first, with each parent ahead of its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(All).Prepend(root);

    /// <summary>
    /// Gives up after 10 seconds without failing, so the asserts that follow must catch a state
    /// that never came.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 10000;)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Runs an async test off the test thread and waits: the bridge's awaits then never move the
    /// later tests, which pump WinForms messages, onto another thread.
    /// </summary>
    static void Run(Func<Task> test) => Task.Run(test).GetAwaiter().GetResult();
}
