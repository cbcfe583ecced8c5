/*
 * Builds ConnectionForm as it stands after Load with a known five-server list, then checks its
 * layout, selection, settings drawer and tray behaviour, plus the smaller controls it uses. The
 * constructor saves the global server list, user name and three settings, then points the portal
 * at a port where nothing listens so any page that calls out fails quickly; Dispose puts
 * everything back and saves. Home unhooks the Load handler by reflection and runs its list steps
 * directly, and Shell embeds that home in a plain form. Private members are reached through Call
 * and Field, and Pump lets timers and animations run.
 */
using System.Reflection;

namespace TorroRel.Tests;

/// <summary>The home screen as ConnectionForm builds it, and the rules of its chrome.</summary>
public sealed class HomeTests : IDisposable
{
    private readonly List<Server> _servers;
    /// <summary>
    /// Field initialisers run before the constructor body, so these capture the globals before they
    /// are replaced.
    /// </summary>
    private readonly List<Server> _savedServers = Global.servers;
    private readonly string _savedUser = Global.username;
    private readonly Properties.Settings _settings = Properties.Settings.Default;
    private readonly int _savedLastServer;
    private readonly bool _savedNotifications;
    private readonly string _savedPortal;

    public HomeTests()
    {
        _savedLastServer = _settings.LastServerID;
        _savedNotifications = _settings.ShowNotifications;
        _savedPortal = _settings.PortalRoot;
        // Nothing listens here, so a page that asks the portal fails at once.
        _settings.PortalRoot = "http://127.0.0.1:9/";
        // Zero matches none of the ids 1 to 5, so the default pick comes from
        // ServerPick.ChooseDefault alone; the first test shows it lands on Sydney.
        _settings.LastServerID = 0;
        // Every server shares one minimal config text, base64-encoded.
        string config = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("client\nremote vpn.example 1194\n"));
        Server S(int id, string name, string country) => new() { Id = id, Name = name, Country = country, Base64Data = config };
        // Two countries with two servers each and one with a single server; the underscore in
        // United_Kingdom checks that the list shows it as United Kingdom.
        _servers = new List<Server>
        {
            S(1, "London", "United_Kingdom"), S(2, "Manchester", "United_Kingdom"),
            S(3, "Sydney", "Australia"), S(4, "Melbourne", "Australia"), S(5, "Dallas", "United States"),
        };
        Global.servers = _servers;
        Global.username = "ann@example.com";
    }

    public void Dispose()
    {
        Global.servers = _savedServers;
        Global.username = _savedUser;
        _settings.LastServerID = _savedLastServer;
        _settings.ShowNotifications = _savedNotifications;
        _settings.PortalRoot = _savedPortal;
        // Save persists the restored values so nothing from the test outlives it.
        _settings.Save();
    }

    [Fact]
    public void HomeShowsIdleButtonStatusDefaultServerIdleSpeedsAndList()
    {
        using var home = Home();

        Assert.Equal(ConnectFace.Idle, Only<ConnectPowerButton>(home).Face);
        Assert.Equal("CONNECT", Only<ConnectPowerButton>(home).AccessibleName);
        ChromeLine status = Line(home, "Status: ");
        Assert.Equal("Status: Disconnected", status.Text);
        Assert.Equal(UiTheme.StatusRed, status.ValueColor);
        Assert.Equal("IP Address: —", Line(home, "IP Address: ").Text);
        Assert.Equal("Sydney", Named(home, "lblLocation").Text);
        Assert.Equal("0 Bytes", Named(home, "lblDown").Text);
        Assert.Equal("0 Bytes", Named(home, "lblUp").Text);
        // Countries are sorted and only the selected server's country is expanded, so Australia
        // lists Melbourne and Sydney while the others stay collapsed.
        Assert.Equal(new[] { "Australia", "Melbourne", "Sydney", "United Kingdom", "United States" }, Rows(home));
        Assert.True(Row(home, "Sydney").State.HasFlag(AccessibleStates.Selected));

        // Shown, the home does not start in the search box, so its cue is visible.
        home.Show();
        Assert.Same(Only<ConnectPowerButton>(home), home.ActiveControl);
        // The search box's only child Label is its cue text, visible while the box is empty and
        // unfocused.
        Assert.True(Named(home, "txtSearch").Controls.OfType<Label>().Single().Visible);
    }

    [Fact]
    public void SearchNarrowsTheListAndAPickMovesThePillAndTheConnectTarget()
    {
        using var home = Home();

        // Matching ignores case: UNITED matches both countries, and each matching country opens
        // with all of its servers beneath it.
        Named(home, "txtSearch").Text = "UNITED";
        Assert.Equal(new[] { "United Kingdom", "London", "Manchester", "United States", "Dallas" }, Rows(home));
        // DoDefaultAction on a row's accessible object acts as a click on that row.
        Row(home, "London").DoDefaultAction();

        Assert.Equal("London", Named(home, "lblLocation").Text);
        // SelectedServer is a private field; Same shows the connect target is the very Server
        // instance picked.
        Assert.Same(_servers[0], Field(home, "SelectedServer"));
        Assert.True(Row(home, "London").State.HasFlag(AccessibleStates.Selected));
    }

    [Fact]
    public void GearSlidesDrawerInOverVeilPagesGoBackAndNotificationsSwitchSaves()
    {
        using var home = Home();
        home.Show();
        Control drawer = Named(home, "pnlSettings");

        // Clicking pictureBox2 opens the drawer, which animates until its Left reaches 0.
        Click(Named(home, "pictureBox2"));
        Pump(() => drawer.Left == 0);
        ConnectDimmer veil = Only<ConnectDimmer>(home);
        Assert.True(veil.Visible);
        // The veil begins where the drawer ends, covering the rest of the home.
        Assert.Equal(drawer.Right, veil.Left);
        Assert.Equal("User Profile", Title(home));

        foreach (var (row, title) in new[] { ("Account", "Account Settings"), ("Notifications", "Notifications") })
        {
            Click(MenuRowOf(home, row));
            Assert.Equal(title, Title(home));
        }
        PrivacySwitch toggle = Only<PrivacySwitch>(drawer);
        // The switch flips itself before its Click handlers run; the page must save what it shows.
        toggle.On = !_settings.ShowNotifications;
        Click(toggle);
        // Saving rebuilds the page, so a new switch replaces the clicked one and must show the
        // saved value.
        PrivacySwitch rebuilt = Only<PrivacySwitch>(drawer);
        Assert.NotSame(toggle, rebuilt);
        // The saved setting equals what the old switch displayed when it was clicked.
        Assert.Equal(toggle.On, _settings.ShowNotifications);
        Assert.Equal(_settings.ShowNotifications, rebuilt.On);

        // Each back chevron pops one page: from Notifications to Account Settings, then to User
        // Profile.
        foreach (string title in new[] { "Account Settings", "User Profile" })
        {
            Click(Only<BackChevron>(drawer));
            Assert.Equal(title, Title(home));
        }
        // Support and then its Request Support row push two pages; one back returns to Support.
        foreach (var (row, title) in new[] { ("Support", "Support"), ("Request Support", "Request Support") })
            Click(MenuRowOf(home, row));
        Assert.Equal("Request Support", Title(home));
        Click(Only<BackChevron>(drawer));
        Assert.Equal("Support", Title(home));

        // Clicking the veil closes the drawer: the veil is removed from the form and the drawer
        // ends fully off to the left.
        Click(veil);
        Pump(() => !home.Controls.OfType<ConnectDimmer>().Any());
        Assert.Empty(home.Controls.OfType<ConnectDimmer>());
        Assert.True(drawer.Right <= 0);
    }

    [Fact]
    public void LongDrawerPageShowsTheDarkBarAndScrollsWithTheWheel()
    {
        using var home = Home();
        home.Show();
        // PaintSharePage is private, so it is called directly with a successful snapshot whose
        // content overflows the drawer.
        Call(home, "PaintSharePage", new ShareSnapshot
        {
            Ok = true, Code = "ANN123", ShareUrl = "https://portal.example/i/ANN123", ShareCount = 4, CurrentReward = "20% off",
        }, false);
        Control drawer = Named(home, "pnlSettings");
        WheelScrollPanel body = Only<WheelScrollPanel>(drawer);
        DarkScrollBar bar = Only<DarkScrollBar>(drawer);
        Assert.True(bar.Needed);
        Assert.True(bar.Visible);

        // A delta of -120 is one notch down; scrolling down makes AutoScrollPosition.Y negative.
        Call(body, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));

        Assert.True(body.AutoScrollPosition.Y < 0);
        // The bar mirrors the panel: its Value is the positive scroll offset.
        Assert.Equal(-body.AutoScrollPosition.Y, bar.Value);
    }

    [Fact]
    public void ResizingKeepsTheHomeColumnCentredAndMinimisingHidesToTheTray()
    {
        _settings.ShowNotifications = false;
        using var home = Home();
        Control pane = Named(home, "panel2");

        // At each size the centre of every listed control must be within 1 px of the pane's
        // centre, since halving an odd width can leave one pixel.
        foreach (var size in new[] { new Size(1200, 800), new Size(900, 620) })
        {
            home.ClientSize = size;
            int mid = pane.Width / 2;
            foreach (Control c in new Control[] { Only<ConnectPowerButton>(home), Line(home, "Status: "), Named(home, "panel5"), Named(home, "panel7") })
                Assert.InRange(c.Left + c.Width / 2 - mid, -1, 1);
            // Vertical positions come from ConnectHomeLayout as functions of the pane height, so
            // the test checks the same rule the layout applies.
            Assert.Equal(ConnectHomeLayout.PowerTop(pane.Height), Only<ConnectPowerButton>(home).Top);
            Assert.Equal(ConnectHomeLayout.CardsTop(pane.Height), Named(home, "panel7").Top);
        }

        home.WindowState = FormWindowState.Minimized;
        // What the window manager reports when the window is minimised.
        Call(home, "OnResize", EventArgs.Empty);
        // Minimising becomes hiding to the tray: the form leaves the taskbar and its state is set
        // back to Normal.
        Assert.False(home.ShowInTaskbar);
        Assert.Equal(FormWindowState.Normal, home.WindowState);

        // Embedded in the sign-in shell, the shell's minimise hands over to HideToTray.
        using var shell = Shell(out ConnectionForm inner);
        // Embedded, HideToTray acts on the shell window rather than on the inner form.
        inner.HideToTray();
        Assert.False(shell.Visible);
        Assert.False(shell.ShowInTaskbar);
    }

    [Theory]
    [InlineData("Connected", "Green")]
    [InlineData("Status: Connected", "Green")]
    [InlineData("Connecting…", "Yellow")]
    [InlineData("Reconnecting…", "Yellow")]
    [InlineData("Disconnected", "Red")]
    [InlineData("", "Red")]
    public void StatusChromeColoursFollowTheTone(string state, string tone)
    {
        // Any tone other than Green or Yellow maps to red.
        Color expected = tone switch { "Green" => UiTheme.StatusGreen, "Yellow" => UiTheme.StatusYellow, _ => UiTheme.StatusRed };
        Assert.Equal(expected, StatusChrome.ForState(state));
    }

    /// <summary>
    /// The cases set the rules: the country is trimmed and underscores become spaces; a name that
    /// already starts with its country is used alone; an empty or null part is dropped, and both
    /// null give an empty string.
    /// </summary>
    [Theory]
    [InlineData("Australia", "Sydney", "Australia — Sydney")]
    [InlineData(" United_Kingdom ", "London", "United Kingdom — London")]
    [InlineData("Australia", "Australia - Perth", "Australia - Perth")]
    [InlineData("", "Dallas", "Dallas")]
    [InlineData("Japan", null, "Japan")]
    [InlineData(null, null, "")]
    public void ServerRowNamesCountryAndServer(string? country, string? name, string expected) =>
        Assert.Equal(expected, LocationLabel.ServerRow(country, name));

    [Fact]
    public void DarkScrollBarClampsNeedsOverflowAndSilentMovesRaiseNothing()
    {
        // Viewport equals Maximum, so everything fits and no bar is needed.
        using var bar = new DarkScrollBar { Viewport = 100, Maximum = 100 };
        int raised = 0;
        bar.ScrollValueChanged += (_, _) => raised++;
        Assert.False(bar.Needed);

        bar.Maximum = 250;
        // The highest value is Maximum minus Viewport, 250 - 100 = 150, so 400 clamps to 150, and
        // the silent setter raises no event.
        bar.SetValueSilent(400);
        Assert.True(bar.Needed);
        Assert.Equal(150, bar.Value);
        Assert.Equal(0, raised);

        // -5 clamps to 0, a real change from 150, so one event is raised; setting 0 again changes
        // nothing and raises none.
        bar.Value = -5;
        Assert.Equal(0, bar.Value);
        Assert.Equal(1, raised);
        bar.Value = 0;
        Assert.Equal(1, raised);
    }

    [Theory]
    [InlineData("", "Australia|Melbourne|Sydney|United Kingdom|United States")]
    [InlineData("united kingdom", "United Kingdom|London|Manchester")]
    [InlineData("SYD", "Australia|Sydney")]
    [InlineData("zzz", "")]
    public void LocationListFiltersByNameOrCountryAndOpensTheSelectedCountry(string filter, string rows)
    {
        using var list = new LocationList { Size = new Size(300, 600) };
        int raised = 0;
        list.ServerSelected += (_, _) => raised++;

        // Binds with Sydney selected and a per-server callback that returns null, then selects
        // Melbourne; a filter narrows the servers shown under each matching country.
        list.Bind(_servers, filter, _ => null, _servers[2]);
        list.SetSelected(_servers[3]);

        Assert.Equal(rows, string.Join("|", Rows(list)));
        // Neither Bind nor SetSelected raises ServerSelected.
        Assert.Equal(0, raised);
    }

    [Fact]
    public void LocationListOpensOneCountryAtATimeAndReportsServerClicks()
    {
        using var list = new LocationList { Size = new Size(300, 600) };
        Server? picked = null;
        list.ServerSelected += (_, s) => picked = s;
        // With no selection every country starts collapsed.
        list.Bind(_servers, "", _ => null, null);
        Assert.Equal("Australia|United Kingdom|United States", string.Join("|", Rows(list)));

        // Opening Australia after United Kingdom leaves only Australia expanded, so one country is
        // open at a time.
        Row(list, "United Kingdom").DoDefaultAction();
        Row(list, "Australia").DoDefaultAction();
        Assert.Equal("Australia|Melbourne|Sydney|United Kingdom|United States", string.Join("|", Rows(list)));
        Row(list, "Melbourne").DoDefaultAction();
        Assert.Same(_servers[3], picked);
    }

    [Fact]
    public void WheelOverAnUnfocusedPanelScrollsItAndElsewhereIsLeftAlone()
    {
        // Placed at the screen origin so the cursor positions set below land on known controls.
        using var form = new Form { ClientSize = new Size(400, 300), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
        var panel = new WheelScrollPanel { Bounds = new Rectangle(0, 0, 200, 300) };
        panel.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 150, 2000) });
        var other = new TextBox { Bounds = new Rectangle(250, 10, 100, 20) };
        form.Controls.AddRange(new Control[] { panel, other });
        form.Show();
        // Focus goes to the text box, so the panel can only see the wheel through its message
        // filter.
        other.Focus();
        Pump(() => false, 100);
        // A wheel message aimed at the focused text box, with a delta of -120 in the high word of
        // wParam.
        var wheel = Message.Create(other.Handle, 0x020A, new IntPtr(-120 << 16), IntPtr.Zero);

        // With the cursor outside the panel the filter returns false and leaves the message to its
        // target.
        Cursor.Position = form.PointToScreen(new Point(300, 200));
        Assert.False(panel.PreFilterMessage(ref wheel));
        Cursor.Position = panel.PointToScreen(new Point(100, 150));
        // Over the panel the filter consumes the message and scrolls the panel even though it
        // lacks focus.
        Assert.True(panel.PreFilterMessage(ref wheel));
        Assert.True(panel.AutoScrollPosition.Y < 0);
    }

    [Fact]
    public void DrawerLeaveFindsTheHomeInsideItsShellAndClosesTheDrawer()
    {
        using var shell = Shell(out ConnectionForm home);
        Control drawer = Named(home, "pnlSettings");
        Click(Named(home, "pictureBox2"));
        Pump(() => drawer.Left == 0);
        // When embedded, the veil is added to the shell rather than to the inner home.
        Assert.Single(shell.Controls.OfType<ConnectDimmer>(), v => v.Visible);

        // Dismiss is given only the shell and must find the embedded home itself to close its
        // drawer.
        ConnectDrawerLeave.Dismiss(shell);

        Assert.True(drawer.Right <= 0);
        Assert.False(drawer.Visible);
        Assert.Empty(shell.Controls.OfType<ConnectDimmer>());
    }

    [Fact]
    public void ShareWithoutAShareSheetOffersToCopyTheLinkAndCloseLeavesTheClipboard()
    {
        using var shell = Shell(out ConnectionForm home);
        // Each pass arms a timer that clicks the named button of the modal offer; TryShare returns
        // false both times, and only Copy link replaces the clipboard text.
        const string url = "http://127.0.0.1:9/signup.php?invite=ANN2024";
        foreach (var (button, clipboard) in new[] { ("Close", "before"), ("Copy link", url) })
        {
            Clipboard.SetText("before");
            using var driver = new System.Windows.Forms.Timer { Interval = 50 };
            driver.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(f => f.Modal)
                .SelectMany(All).OfType<Button>().FirstOrDefault(b => b.Text == button)?.PerformClick();
            driver.Start();

            // The using on driver disposes the timer at the end of each pass, so the second pass
            // answers only with its own button.
            Assert.False(NativeShare.TryShare(home, "TorroRel", ShareCopy.ShareMessage("ANN2024", url), url));
            Assert.Equal(clipboard, Clipboard.GetText());
        }
    }

    /// <summary>
    /// A home screen as ConnectionForm_Load leaves it once the portal has sent the servers. The
    /// test stands in for the portal, so Load itself is unhooked and its list steps run here.
    /// </summary>
    private ConnectionForm Home()
    {
        var home = new ConnectionForm();
        // Removing a handler needs a delegate equal to the one added, meaning the same target and
        // method, so it is rebuilt here from the private method's MethodInfo.
        MethodInfo load = typeof(ConnectionForm).GetMethod("ConnectionForm_Load", BindingFlags.Instance | BindingFlags.NonPublic)!;
        home.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), home, load);
        // An empty filter lists every server.
        Call(home, "PopulateListView", Global.servers, "");
        Call(home, "ChangeSelectedServer", ServerPick.ChooseDefault(Global.servers, _settings.LastServerID));
        return home;
    }

    /// <summary>A shown shell window with the home screen embedded the way the sign-in window embeds it.</summary>
    private Form Shell(out ConnectionForm home)
    {
        var shell = new Form { ClientSize = new Size(937, 648), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
        home = Home();
        // Called before Controls.Add, since WinForms rejects adding a form that is still top-level
        // as a child.
        InAppPortal.PrepareEmbedded(home);
        shell.Controls.Add(home);
        home.Bounds = shell.ClientRectangle;
        shell.Show();
        // A child form stays hidden until its Visible is set, even after the shell is shown.
        home.Visible = true;
        return shell;
    }

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Single throws on zero or several matches, so each use also asserts that the match is unique.
    /// </summary>
    private static T Only<T>(Control root) => All(root).OfType<T>().Single();

    /// <summary>
    /// Searches all descendants by Name and requires exactly one match.
    /// </summary>
    private static Control Named(Control root, string name) => root.Controls.Find(name, true).Single();

    private static ChromeLine Line(Control root, string caption) =>
        All(root).OfType<ChromeLine>().Single(l => l.Text.StartsWith(caption, StringComparison.Ordinal));

    /// <summary>
    /// The drawer's page title is the only Label directly inside panel9.
    /// </summary>
    private static string Title(Control home) => Named(home, "panel9").Controls.OfType<Label>().Single().Text;

    private static Control MenuRowOf(Control home, string text) =>
        All(Named(home, "pnlSettings")).OfType<MenuRow>().Single(r => r.Controls.OfType<Label>().Any(l => l.Text == text));

    /// <summary>
    /// Reads the list's accessibility children in order, so the names match what is shown, country
    /// headers and expanded servers alike.
    /// </summary>
    private static IEnumerable<string> Rows(Control root)
    {
        // Accepts either the list itself or a control that contains exactly one list.
        AccessibleObject list = (root as LocationList ?? Only<LocationList>(root)).AccessibilityObject;
        return Enumerable.Range(0, list.GetChildCount()).Select(i => list.GetChild(i).Name);
    }

    private static AccessibleObject Row(Control root, string name)
    {
        AccessibleObject list = (root as LocationList ?? Only<LocationList>(root)).AccessibilityObject;
        return Enumerable.Range(0, list.GetChildCount()).Select(list.GetChild).Single(r => r.Name == name);
    }

    private static void Click(Control control) => Call(control, "OnClick", EventArgs.Empty);

    /// <summary>
    /// Walks up from the runtime type, asking each level only for its own members, so private
    /// methods declared on a base class are found; the first match by name wins, so overloads are
    /// not told apart, and MissingMethodException is thrown when no level declares the method.
    /// </summary>
    private static object? Call(object target, string method, params object?[] args)
    {
        for (Type? type = target.GetType(); type is not null; type = type.BaseType)
        {
            MethodInfo? m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (m is not null)
                return m.Invoke(target, args);
        }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    /// <summary>
    /// Looks only at fields declared on the runtime type; a missing field fails with a
    /// NullReferenceException.
    /// </summary>
    private static object? Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

    /// <summary>
    /// Waits up to ms, 1 s by default, in 10 ms steps without reporting a timeout.
    /// </summary>
    private static void Pump(Func<bool> done, int ms = 1000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
    }
}
