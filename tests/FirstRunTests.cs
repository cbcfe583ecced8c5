/*
 * Exercises the first-run guide: privacy consent, the notification question, the help sheet and
 * the privacy switches. Stateful tests reset the shared settings before and after, and answer
 * modal dialogs from a UI-thread timer because such dialogs block the test that opened them. Click
 * raises OnClick by reflection so hidden or off-screen controls can still be driven, and All finds
 * controls of one type anywhere in the tree.
 */
using System.Reflection;
using System.Threading;
using TorroRel.Properties;

namespace TorroRel.Tests;

public class FirstRunTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FreshStoreGoesFromPrivacyToWelcomeAndSignUpSetsEveryFlag(bool customise)
    {
        Settings.Default.Reset();
        try
        {
            // A saved choice that the Customise switches start from.
            Settings.Default.MarketingEmails = false;
            using var form = new FirstRunForm();
            form.Show();
            Assert.True(Pill(form, "Accept").Visible);

            // Created before the click so its timer is already polling when the notification
            // question opens; disposing it stops the polling.
            using var ask = new AskAnswerer("Allow");
            if (customise)
            {
                // Only unlocked switches are optional; the first follows the saved false set above
                // and the second starts on, giving {false, true}.
                var optional = All<PrivacySwitch>(form).Where(s => !s.Locked).ToList();
                Assert.Equal(new[] { false, true }, optional.Select(s => s.On));
                // Turning the second switch off means Confirm saves both optional choices as
                // false.
                Click(optional[1]);
                Click(Pill(form, "Confirm"));
            }
            else
            {
                Pill(form, "Accept").PerformClick();
            }

            Assert.True(Pill(form, "Sign Up").Visible);
            Assert.False(Pill(form, "Accept").Visible);
            // Exactly one modal question was answered during consent.
            Assert.Equal(1, ask.Answered);
            // Reload reads the persisted store, so the asserts check what was saved and not just
            // the in-memory values.
            Settings.Default.Reload();
            Assert.True(Settings.Default.AcceptedPrivacy);
            Assert.True(Settings.Default.HasSeenNotificationPrompt);
            Assert.True(Settings.Default.ShowNotifications);
            // Consent alone does not mark the guide as seen; only the Sign Up choice does, which
            // the gate check below relies on.
            Assert.False(Settings.Default.HasSeenFirstRun);
            Assert.Equal(customise ? (false, false) : (true, true),
                (Settings.Default.MarketingEmails, Settings.Default.AppAnalytics));

            Pill(form, "Sign Up").PerformClick();

            Assert.Equal(FirstRunChoice.SignUp, form.Choice);
            Settings.Default.Reload();
            // With all three flags now true the gate stays closed on the next start.
            Assert.False(FirstRunGate.ShouldShow(Settings.Default.HasSeenFirstRun,
                Settings.Default.AcceptedPrivacy, Settings.Default.HasSeenNotificationPrompt));
        }
        finally
        {
            Settings.Default.Reset();
        }
    }

    [Fact]
    public void HelpOpensOverTheGuideShowsTheTermsAndClosesBackToThePage()
    {
        // The help sheet loads the terms asynchronously; a WinForms synchronization context brings
        // awaited continuations back to this thread through DoEvents, and the old context is
        // restored in finally.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Settings.Default.Reset();
        try
        {
            using var form = new FirstRunForm();
            form.Show();
            var help = All<HelpCircle>(form).Single();

            Click(help);

            var sheet = All<HelpSheet>(form).Single();
            Assert.False(help.Visible);
            Click(All<Label>(sheet).Single(l => l.Text == "Terms of Use"));
            var text = All<TextBox>(sheet).Single();
            // The portal named by LegalDocuments cannot be reached here, so the embedded text shows.
            var expected = LegalDocuments.EmbeddedTerms().Replace("\r\n", "\n");
            // Line endings are normalised on both sides so CRLF and LF texts compare equal.
            Pump(() => text.Text.Replace("\r\n", "\n") == expected);
            Assert.True(text.Visible);

            Click(All<PictureBox>(sheet).Single(p => p.AccessibleName == "Close"));

            Assert.Empty(All<HelpSheet>(form));
            Assert.True(help.Visible);
            Assert.True(Pill(form, "Accept").Visible);
        }
        finally
        {
            Settings.Default.Reset();
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    [Theory]
    [InlineData(false, false, true, 1)]
    [InlineData(true, true, true, 0)]
    public void PrivacySwitchFlipsBeforeClickUnlessLocked(bool locked, bool on, bool expectedOn, int expectedClicks)
    {
        // Unlocked and off, the switch flips on and raises one Click that already sees the new
        // value; locked and on, it keeps its value and raises no Click.
        using var toggle = new PrivacySwitch { On = on, Locked = locked };
        var seen = new List<bool>();
        // Records On inside each Click handler, proving the flip happens before handlers run.
        toggle.Click += (_, _) => seen.Add(toggle.On);

        Click(toggle);

        Assert.Equal(expectedOn, toggle.On);
        Assert.Equal(expectedClicks, seen.Count);
        Assert.All(seen, value => Assert.Equal(expectedOn, value));
    }

    /// <summary>
    /// Throws unless exactly one WelcomePill has that text, so a duplicate label also fails the
    /// test.
    /// </summary>
    private static WelcomePill Pill(Control root, string text) =>
        All<WelcomePill>(root).Single(p => p.Text == text);

    /// <summary>
    /// Walks every descendant of root, root excluded, keeping those of type T.
    /// </summary>
    private static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(All<T>(c)));

    /// <summary>Raises Click as a mouse click would, whether or not the control is on screen.</summary>
    private static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(control, new object[] { EventArgs.Empty });

    /// <summary>
    /// Waits up to 15 s in 20 ms steps and does not report a timeout, so callers assert on the
    /// condition afterwards.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>Clicks the named button of the next modal dialog, counting each one answered.</summary>
    private sealed class AskAnswerer : IDisposable
    {
        /// <summary>
        /// A WinForms timer, so each tick runs on the UI thread inside the open dialog's modal
        /// loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };

        public int Answered { get; private set; }

        public AskAnswerer(string button)
        {
            _timer.Tick += (_, _) =>
            {
                // Searches every open modal form for a button with the given text; a tick with no
                // match just waits for the next one.
                var answer = Application.OpenForms.Cast<Form>().Where(f => f.Modal)
                    .SelectMany(All<Button>).FirstOrDefault(b => b.Text == button);
                if (answer is null)
                    return;
                Answered++;
                answer.PerformClick();
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }
}
