/*
 * Drives the sign-in window and the busy-cover and dialog helpers on the UI thread, pumping the
 * message loop by hand so timers, queued work and modal dialogs advance inside each test. Tests
 * that touch user settings or environment variables set them first and restore them in finally
 * blocks, because Properties.Settings.Default and the process environment are shared by every
 * test. SetFlags and Pump are the shared setup and wait steps, and All walks the control tree to
 * reach buttons inside a dialog.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TorroRel.Tests;

public class ChromeStartTests
{
    /// <summary>
    /// Sets all three first-run flags to one value: with true the gate reads closed and Login opens
    /// the sign-in panel, with false it opens the guide, which is how the Theory cases choose
    /// between the two.
    /// </summary>
    private static void SetFlags(bool value)
    {
        var settings = Properties.Settings.Default;
        settings.HasSeenFirstRun = value;
        settings.AcceptedPrivacy = value;
        settings.HasSeenNotificationPrompt = value;
    }

    /// <summary>
    /// Runs Application.DoEvents in 5 ms steps until done is true or timeoutMs passes, then checks
    /// done once more so a condition met on the last pass still counts. Passing () =&gt; false
    /// turns it into a timed drain of the message loop, e.g. 300 ms.
    /// </summary>
    private static bool Pump(Func<bool> done, int timeoutMs = 8000)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < timeoutMs)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(5);
        }

        return done();
    }

    /// <summary>
    /// Yields every descendant, each parent before its children, recursively; root itself is not
    /// included.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Looks only at the direct children of login, so an overlay nested deeper would not count.
    /// </summary>
    private static bool SplashGone(Login login) => !login.Controls.OfType<SplashOverlay>().Any();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SplashRunsItsFullTimingThenOpensLogInOrTheGuide(bool flagsSet)
    {
        try
        {
            SetFlags(flagsSet);
            using var login = new Login(false, false);
            // Started just before Show so the elapsed time covers the whole splash, which must
            // last at least SplashTiming.TotalMs.
            var clock = Stopwatch.StartNew();
            login.Show();

            Assert.True(Pump(() => SplashGone(login)));
            Assert.True(clock.ElapsedMilliseconds >= SplashTiming.TotalMs);
            var guide = login.Controls.OfType<FirstRunForm>().SingleOrDefault();
            if (flagsSet)
            {
                Assert.Null(guide);
                Assert.True(login.Controls["pnlSignIn"]?.Visible);
            }
            else
            {
                Assert.True(guide?.Visible);
            }
        }
        finally
        {
            // Restores every setting to its default so later tests do not inherit the flags set
            // here.
            Properties.Settings.Default.Reset();
        }
    }

    [Theory]
    [InlineData(FirstRunGate.ResetArg, null)]
    [InlineData(null, "1")]
    public void ResetRequestClearsTheFlagsBeforeTheGateIsRead(string? arg, string? env)
    {
        // Kept so the finally block can put back whatever the process had, null included.
        var before = Environment.GetEnvironmentVariable(FirstRunGate.ResetEnv);
        try
        {
            SetFlags(true);
            Environment.SetEnvironmentVariable(FirstRunGate.ResetEnv, null);
            // Baseline: with the flags set and no reset request the gate reads closed, so the
            // later true can only come from the reset request.
            Assert.False(Program.ReadFirstRunGate(new string[0]));

            Environment.SetEnvironmentVariable(FirstRunGate.ResetEnv, env);
            // Each case gives exactly one trigger: the reset argument with the variable cleared,
            // or the variable set to "1" with no arguments.
            Assert.True(Program.ReadFirstRunGate(arg is null ? new string[0] : new[] { arg }));
            // Checks the stored setting after the read, showing the reset cleared the flags
            // themselves and not only the returned value.
            Assert.False(Properties.Settings.Default.AcceptedPrivacy);
        }
        finally
        {
            Environment.SetEnvironmentVariable(FirstRunGate.ResetEnv, before);
            Properties.Settings.Default.Reset();
        }
    }

    [Fact]
    public void EnterWithEmptyFieldsShowsTheInlineErrorWithoutCallingThePortal()
    {
        // Port 0 lets the OS choose a free loopback port; the listener never answers, it only
        // records whether a connection arrived.
        var portal = new TcpListener(IPAddress.Loopback, 0);
        portal.Start();
        try
        {
            Properties.Settings.Default.PortalRoot = $"http://127.0.0.1:{((IPEndPoint)portal.LocalEndpoint).Port}/";
            SetFlags(true);
            using var login = new Login(false, false);
            login.Show();
            Assert.True(Pump(() => SplashGone(login) && login.Controls["pnlSignIn"] is { Visible: true }));
            // The update check at Load is the one call expected before the click.
            Assert.True(Pump(portal.Pending));
            // Accepting and closing the update-check connection empties the queue, so Pending can
            // later reveal any sign-in request.
            portal.AcceptTcpClient().Close();
            var panel = login.Controls["pnlSignIn"]!;
            // An empty user name and a whitespace-only password must both count as missing.
            panel.Controls.Find("txtUsername", true)[0].Text = "";
            panel.Controls.Find("txtPassword", true)[0].Text = "  ";

            login.AcceptButton.PerformClick();
            // Gives the click 300 ms of message loop so any request it would start has time to
            // connect.
            Pump(() => false, 300);

            Assert.Contains(panel.Controls.OfType<Label>(), l => l.Visible && l.Text == "Enter your email and password");
            Assert.All(panel.Controls.OfType<TappableField>(), f => Assert.True(f.Invalid));
            // No new pending connection means the click never reached the portal.
            Assert.False(portal.Pending());
        }
        finally
        {
            portal.Stop();
            Properties.Settings.Default.Reset();
        }
    }

    [Theory]
    [InlineData("Continue to delete", 1)]
    [InlineData("Back", 2)]
    [InlineData(null, -1)]
    public void PickLiftsTheBusyCoverHoldsTheGateAndReturnsTheClickedButton(string? click, int expected)
    {
        using var owner = new Form { ClientSize = new Size(400, 300) };
        owner.Show();
        BusyWait.Show(owner, "Working");
        var cover = owner.Controls.OfType<BusyOverlay>().Single();
        bool? coverUp = null, gate = null;
        // A WinForms Timer ticks on the UI thread inside the modal loop that Pick runs, so it can
        // inspect and drive the dialog while Pick blocks.
        using var driver = new Timer { Interval = 50 };
        driver.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
            if (dialog is null)
            {
                return;
            }

            // Stops before acting so the dialog is handled once; the cover and gate states are
            // captured while the dialog is still open.
            driver.Stop();
            (coverUp, gate) = (cover.Visible, NativeDialogGate.InFlight);
            if (click is null)
            {
                // A close without any button click must make Pick return -1.
                dialog.Close();
            }
            else
            {
                All(dialog).OfType<Button>().Single(b => b.Text == click).PerformClick();
            }
        };
        driver.Start();

        // The result is the zero-based index of the clicked label among the three passed, so Back
        // gives 2 and Continue to delete gives 1.
        var picked = NativeOsDialog.Pick(owner, "Cancel your plan first", "Billing continues.", "Cancel plan", "Continue to delete", "Back");

        Assert.Equal(expected, picked);
        Assert.False(coverUp);
        Assert.True(gate);
        Assert.False(NativeDialogGate.InFlight);
    }

    [Fact]
    public void HideAfterPresentedKeepsTheCoverOverTheNextSurfaceUntilItHasPainted()
    {
        using var owner = new Form { ClientSize = new Size(400, 300) };
        owner.Show();
        // Hidden and filling the client area, as a page is before it is presented.
        var next = new Panel { Visible = false, Bounds = owner.ClientRectangle };
        owner.Controls.Add(next);
        owner.Controls.Add(new Label { Text = "old surface" });
        BusyWait.Show(owner, "Working");
        var cover = owner.Controls.OfType<BusyOverlay>().Single();

        BusyWait.HideAfterPresented(owner, next);
        Assert.True(next.Visible);
        Assert.True(cover.Visible);
        // Child index 0 is topmost in WinForms z-order, so the cover stays above the newly shown
        // surface.
        Assert.Equal(new[] { 0, 1 }, new[] { owner.Controls.GetChildIndex(cover), owner.Controls.GetChildIndex(next) });
        // The hide is queued rather than immediate; up to 2 s of pumping lets the surface paint
        // and the cover drop.
        Assert.True(Pump(() => !cover.Visible, 2000));

        // A wait started before the queued hide runs keeps its cover.
        BusyWait.Show(owner);
        // Queues a hide and then starts a new wait before the queue is pumped, so the pending hide
        // must not take down the newer cover.
        BusyWait.HideAfterPresented(owner, next);
        BusyWait.Show(owner, "Again");
        Pump(() => false, 300);
        Assert.True(cover.Visible);
    }

    [Fact]
    public void BackChevronDrawsALeftPointingChevronWithoutBackArt()
    {
        using var back = new BackChevron();
        var image = Assert.IsType<Bitmap>(back.Image);
        // Column of the first pixel with alpha above 96 on row y, or -1 when the row has none.
        int LeftmostInk(int y) => Enumerable.Range(0, image.Width).Where(x => image.GetPixel(x, y).A > 96).DefaultIfEmpty(-1).First();

        // A left-pointing chevron has its tip at mid-height in the left half, while its upper arm
        // at row 3 begins further right.
        var tip = LeftmostInk(image.Height / 2);
        var arm = LeftmostInk(3);
        Assert.InRange(tip, 0, image.Width / 2 - 1);
        Assert.True(arm > tip);
    }
}
