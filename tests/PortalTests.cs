/*
 * Runs the sign-in window, account flows and portal client against a PortalStandIn server started
 * in-process on a free loopback port and loaded from portal-data.json beside the test binaries.
 * Because the tests share user settings, the credential store and the servers cache file, the
 * constructor snapshots all three and Dispose writes them back, after disposing each form made
 * here and the server. Flows run asynchronously on the UI thread: Start invokes a private Login
 * method by reflection and returns its Task, OpenView waits for the embedded web view to navigate,
 * and Wait and Until pump the message loop until the condition holds or a timeout throws.
 */
using System.IO;
using System.Net.Http;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CredentialManagement;
using Microsoft.Web.WebView2.WinForms;
using Portal;

namespace TorroRel.Tests;

/// <summary>The portal account jobs against the portal stand-in started in-process.</summary>
public sealed class PortalTests : IDisposable
{
    /// <summary>
    /// Reflection flags reaching both public and private instance members.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    const string Paid = "paid@example.test", PaidPass = "paid-pass-1";
    readonly PortalStandIn _portal;
    readonly Dictionary<string, object> _settings = new();
    /// <summary>
    /// Null when nothing was stored, in which case Dispose clears the store instead of writing one
    /// back.
    /// </summary>
    readonly (string, string)? _credentials = new CredentialManager().RetrieveCredentials();
    /// <summary>
    /// Raw bytes so Dispose can restore the cache exactly, or delete it if there was none.
    /// </summary>
    readonly byte[]? _serversCache = File.Exists(Global.ServersCachePath) ? File.ReadAllBytes(Global.ServersCachePath) : null;
    readonly List<Form> _forms = new();

    public PortalTests()
    {
        // Async flows resume on the UI thread through this context whenever Until calls DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Binding port 0 and stopping at once reserves nothing; it only asks the OS for a port
        // that was free a moment ago, which the portal then binds.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _portal = PortalStandIn.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json"));
        // Every setting value is copied so Dispose can restore all of them, not only those the
        // tests change.
        foreach (SettingsProperty p in Properties.Settings.Default.Properties)
            _settings[p.Name] = Properties.Settings.Default[p.Name];
        Properties.Settings.Default.PortalRoot = _portal.Root;
        // All three first-run flags set to true keep the guide away, so Login opens straight to
        // the sign-in panel.
        Properties.Settings.Default.HasSeenFirstRun = Properties.Settings.Default.AcceptedPrivacy =
            Properties.Settings.Default.HasSeenNotificationPrompt = true;
        Global.ClearSession();
    }

    public void Dispose()
    {
        foreach (var form in _forms)
            form.Dispose();
        _portal.Dispose();
        Global.ClearSession();
        foreach (var pair in _settings)
            Properties.Settings.Default[pair.Key] = pair.Value;
        Properties.Settings.Default.Save();
        var creds = new CredentialManager();
        if (_credentials is { } c) creds.SaveCredentials(c.Item1, c.Item2); else creds.ClearCredentials();
        if (_serversCache != null) File.WriteAllBytes(Global.ServersCachePath, _serversCache);
        else File.Delete(Global.ServersCachePath);
    }

    // --- jobs ----------------------------------------------------------------------------

    [Fact]
    public void LogInChecksPasswordSavesPaidAccountAndGatesUnpaid()
    {
        var login = ShowLogin();
        // A wrong password must show the inline error text.
        SignIn(login, Paid, "wrong");
        Assert.Equal("Wrong email or password", Field<Label>(login, "_loginError").Text);

        // An upper-case email still signs in, and the credential saved afterwards holds the email
        // in lower case.
        SignIn(login, "PAID@example.test", PaidPass);
        Assert.NotNull(Home(login));
        Assert.Equal((Paid, PaidPass), new CredentialManager().RetrieveCredentials());
        Assert.True(Global.Loggedin);
        Assert.Equal(3, Global.servers.Count);
        // A fresh Login fills the user name from the saved credential.
        Assert.Equal(Paid, Field<TextBox>(ShowLogin(), "txtUsername").Text);

        var unpaid = ShowLogin();
        // Started but not awaited: an unpaid account opens the Subscribe view, which must be
        // closed before the attempt can finish.
        var attempt = Start(unpaid, "TrySignInAsync", "unpaid@example.test", "unpaid-pass-1");
        Assert.Equal("Subscribe", OpenView(unpaid).Text);
        OpenView(unpaid).Close();
        Until(() => attempt.IsCompleted);
        // After the view is closed nothing is signed in and the token is empty.
        Assert.Equal((false, ""), (Global.Loggedin, Global.PortalToken));
        Assert.Null(Home(unpaid));

        // An unknown account is sent to the same Subscribe view.
        var unknown = Start(unpaid, "TrySignInAsync", "nobody@example.test", "x");
        Assert.Equal("Subscribe", OpenView(unpaid).Text);
        OpenView(unpaid).Close();
        Until(() => unknown.IsCompleted);
    }

    [Fact]
    public void ProviderSignInExchangesTheReturnedIdToken()
    {
        var login = ShowLogin();
        // Each flow opens the web view; navigating it to the return page with an id_token in the
        // fragment completes the flow, using an unsigned JWT from PortalStandIn.
        var apple = SsoFlow.AuthenticateAsync(login, SsoIntent.Login, apple: true);
        Navigate(login, "sso_return.php?embed=1#id_token=" + Jwt("apple.paid.0001", Paid, "any"));
        Assert.Equal(SsoFinish.Paid, Wait(apple));
        // A paid exchange fills the user name, the portal token and the provider user id.
        Assert.Equal((Paid, "tok-paid-0001", "apple.paid.0001"), (Global.username, Global.PortalToken, Global.AppleUserId));

        var unpaid = SsoFlow.AuthenticateAsync(login, SsoIntent.Login, apple: true);
        Navigate(login, "sso_return.php?embed=1#id_token=" + Jwt("apple.unpaid.0001", "unpaid@example.test", "any"));
        Assert.Equal(SsoFinish.Unpaid, Wait(unpaid));

        var unknown = SsoFlow.AuthenticateAsync(login, SsoIntent.Login, apple: false);
        // This case uses GoogleOAuth.WebClientId as aud, the audience that HasExpectedAudience
        // accepts.
        Navigate(login, "sso_return.php?embed=1#id_token=" + Jwt("google.new", "new@example.test", GoogleOAuth.WebClientId));
        Assert.Equal(SsoFinish.AccountNotFound, Wait(unknown));

        var closed = SsoFlow.AuthenticateAsync(login, SsoIntent.Signup, apple: false);
        // Closing the view without reaching the return page yields Cancelled.
        OpenView(login).Close();
        Assert.Equal(SsoFinish.Cancelled, Wait(closed));
    }

    [Fact]
    public void EnterOnTheHomeScreenStartsNoNewSignIn()
    {
        var login = ShowLogin();
        // SignInWithProvider is private and is called with true, matching the apple: true flow
        // above.
        var apple = (Task)typeof(Login).GetMethod("SignInWithProvider", Any)!.Invoke(login, new object[] { true })!;
        Navigate(login, "sso_return.php?embed=1#id_token=" + Jwt("apple.paid.0001", Paid, "any"));
        Wait(apple);
        Home(login)!.Show(); // as the shell presents it
        var enter = typeof(Login).GetMethod("ProcessDialogKey", Any)!;
        // False from ProcessDialogKey means Login did not consume Enter while the home is up.
        Assert.False((bool)enter.Invoke(login, new object[] { Keys.Enter })!);
        // The button text and the stored provider id are unchanged, so no new sign-in began.
        Assert.Equal(("Log In", "apple.paid.0001"), (Field<Button>(login, "button1").Text, Global.AppleUserId));
    }

    [Fact]
    public void SignUpPaysOnlyAfterTheTestsPaymentThenShowsSuccessAndHome()
    {
        var login = ShowLogin();
        // Closing the subscribe view first must cancel without signing in.
        var closed = SubscribeFlow.ShowAsync(login);
        OpenView(login).Close();
        Assert.Equal(SubscribeOutcome.Cancelled, Wait(closed));
        Assert.False(Global.Loggedin);

        var signUp = Start(login, "ShowSignUp");
        OpenView(login);
        // The 1.5 s pause shows sign-up keeps waiting while no payment has been reported.
        Thread.Sleep(1500);
        Assert.False(signUp.IsCompleted);
        // Posting to the portal's stub/checkout-paid endpoint reports the payment, after which
        // sign-up completes with the account entitled.
        Post("stub/checkout-paid", "email=new@example.test&password=pw");
        Until(() => signUp.IsCompleted);
        var pane = login.Controls.OfType<SignupSuccessPane>().Single();
        Assert.Equal(("new@example.test", true), (Global.username, Global.LastConnectEntitlement));

        // Continue on the success pane then leads to the home with the server list loaded.
        pane.Show(); // as the shell presents it
        ((Button)pane.Controls.Find("btnSignupSuccessContinue", true).Single()).PerformClick();
        Until(() => Home(login) != null);
        Assert.Equal(3, Global.servers.Count);
    }

    [Fact]
    public void BrowserPagesComeFromThePortalAndManagePlanSubscribesWhenNeeded()
    {
        // Each browser path must map onto the portal root unchanged and answer with a success
        // status.
        foreach (var path in new[] { "login.php?action=forgot_password&embed=1", "account.php?embed=1",
                     "manage-plan.php?embed=1", "api/stripe_portal.php", "installation-guides.php?embed=1" })
        {
            var url = Global.BrowserPortalUrl(path);
            Assert.Equal(_portal.Root + path, url);
            using var client = new HttpClient();
            Assert.True(Wait(client.GetAsync(url)).IsSuccessStatusCode, url);
        }

        var login = ShowLogin();
        SignIn(login, Paid, PaidPass);
        // A false entitlement makes NeedsSubscribe true regardless of status, so Manage Plan opens
        // Subscribe.
        Global.LastConnectEntitlement = false;
        // ManagePlan_Menu is a private event handler, invoked with a null sender.
        Home(login)!.GetType().GetMethod("ManagePlan_Menu", Any)!.Invoke(Home(login), new object?[] { null, EventArgs.Empty });
        Assert.Equal("Subscribe", OpenView(login).Text);
        OpenView(login).Close();
    }

    [Fact]
    public void SharePageGetsTheAccountsInvite()
    {
        (Global.username, Global.password) = (Paid, PaidPass);
        // FetchShareAsync is given no arguments; the account comes from the user name and password
        // set in Global just above.
        var snap = Wait(PortalClient.FetchShareAsync());
        Assert.Equal(("PAID2024", 3, "30% off your plan"), (snap.Code, snap.ShareCount, snap.CurrentReward));
        // The share URL is built on the portal root with the invite code as a query value.
        Assert.Equal(_portal.Root + "signup.php?invite=PAID2024", snap.ShareUrl);
    }

    [Fact]
    public void SupportRequestIsSentOnlyWithADescription()
    {
        Assert.Null(Wait(PortalClient.SubmitSupportAsync(Paid, "Connection", "It drops")));
        // A whitespace-only description returns an error message and is not sent, while null means
        // the request went through.
        Assert.Equal("Describe the issue before sending.", Wait(PortalClient.SubmitSupportAsync(Paid, "Connection", " ")));
        // Only the first request reached the portal.
        Assert.Equal(new[] { Paid + " | Connection | It drops" }, _portal.SupportRequests);
    }

    [Fact]
    public void PrivacyPreferencesAreSavedOnThePortalAndPulledBack()
    {
        // The first-run guide on a PC with a saved account saves the Customise switches for it.
        new CredentialManager().SaveCredentials("unpaid@example.test", "unpaid-pass-1");
        Properties.Settings.Default.AcceptedPrivacy = false;
        // With AcceptedPrivacy false and a saved account, this Login shows the first-run guide,
        // awaited below.
        var login = new Login(false, true);
        _forms.Add(login);
        login.Show();
        Until(() => login.Controls.OfType<FirstRunForm>().Any());
        // True once the portal has stored both choices for the saved account.
        Assert.True(Wait(PortalClient.SyncPrivacyPrefsAsync(true, false)));
        // The local values are flipped first, so the pull must overwrite them with the portal's
        // stored true and false.
        Properties.Settings.Default.MarketingEmails = false;
        Properties.Settings.Default.AppAnalytics = true;
        Wait(PortalClient.PullUserPrefsAsync());
        Assert.Equal((true, false), (Properties.Settings.Default.MarketingEmails, Properties.Settings.Default.AppAnalytics));
    }

    [Fact]
    public void DeleteAccountFinishesOnThePortalsDeletedRedirect()
    {
        var login = ShowLogin();
        // Before deletion the credentials authenticate; after the flow they report
        // AccountNotFound.
        Assert.True(Wait(PortalClient.CanUserLoginAsync(Paid, PaidPass)).Authenticated);
        var delete = DeleteAccountFlow.ShowAsync(login);
        // Navigating the view to the confirm page lets the portal answer with its deleted
        // redirect, which completes the flow with true.
        Navigate(login, "delete-account.php?embed=1&confirm=1");
        Assert.True(Wait(delete));
        Assert.True(Wait(PortalClient.CanUserLoginAsync(Paid, PaidPass)).AccountNotFound);
    }

    [Fact]
    public void LogOutClearsCredentialsAndTheSignInPanel()
    {
        var login = ShowLogin();
        SignIn(login, Paid, PaidPass);
        var home = Home(login)!;
        home.Show(); // as the shell presents it
        // Signout_Menu is invoked directly, as its click handler would be.
        home.GetType().GetMethod("Signout_Menu", Any)!.Invoke(home, new object?[] { null, EventArgs.Empty });
        // Sign-out removes the home, clears the stored credentials and the session, and empties
        // the user name box.
        Until(() => Home(login) == null);
        Assert.Null(new CredentialManager().RetrieveCredentials());
        Assert.Equal(("", false), (Global.username, Global.Loggedin));
        Assert.Equal("", Field<TextBox>(login, "txtUsername").Text);
    }

    [Fact]
    public void UpdateCheckAsksForANewerVersionAndFailsSilently()
    {
        // The server's data is private; reflection reaches its Software record so the advertised
        // version can change during the run.
        var software = ((PortalData)typeof(PortalStandIn).GetField("_data", Any)!.GetValue(_portal)!).Software;
        software.LatestVersion = "99.0";
        var asked = new List<string>();
        using var driver = new System.Windows.Forms.Timer { Interval = 50 };
        // Records every text in the first visible modal dialog and answers No.
        driver.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible) is not { } dialog)
                return;
            asked.Add(string.Join("|", All(dialog).Select(c => c.Text)));
            All(dialog).OfType<Button>().Single(b => b.Text == "No").PerformClick();
        };
        driver.Start();
        // Login's Load starts the update check, so the timer is armed beforehand.
        var login = ShowLogin(); // its Load runs the check
        Until(() => asked.Count == 1);
        Assert.Contains("A new version of TorroRel is available", asked[0]);

        // An unparseable version must end the check with no exception and no second dialog, so
        // asked still holds one entry; the check gets up to 30 s to finish.
        software.LatestVersion = "not a version";
        var check = Start(login, "CheckForUpdates");
        Until(() => check.IsCompleted, 30);
        Assert.Null(check.Exception);
        Assert.Single(asked);
    }

    // --- rules ---------------------------------------------------------------------------

    [Fact]
    public void LogInReplyWithANumericCodeIsStillAWrongPassword()
    {
        // A free loopback port found the same way as in the constructor.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var portal = new HttpListener { Prefixes = { root } };
        portal.Start();
        // Answers a single request with 401 and a JSON body carrying a numeric code.
        _ = portal.GetContextAsync().ContinueWith(t =>
        {
            var body = System.Text.Encoding.UTF8.GetBytes("{\"success\":false,\"error\":\"invalid_credentials\",\"code\":401}");
            t.Result.Response.StatusCode = 401;
            t.Result.Response.OutputStream.Write(body, 0, body.Length);
            t.Result.Response.Close();
        });
        Properties.Settings.Default.PortalRoot = root;

        // A numeric code field must still map to the wrong-password message.
        Assert.Equal("Wrong email or password", Wait(PortalClient.CanUserLoginAsync(Paid, "wrong")).Error);
    }

    /// <summary>
    /// Statuses are trimmed and compared without case, so " Trialing " counts as paid; null, empty
    /// and unknown do not.
    /// </summary>
    [Theory]
    [InlineData("active", true)]
    [InlineData(" Trialing ", true)]
    [InlineData("unpaid", false)]
    [InlineData("unknown", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void PaidStatuses(string? status, bool paid) => Assert.Equal(paid, AccountBilling.IsPaidStatus(status));

    /// <summary>
    /// Tokens are read from both query and fragment, and the fragment wins when both carry
    /// id_token; a relative URL or one without a recognised token fails, and the outputs are then
    /// empty strings rather than null.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1/sso_return.php?embed=1#id_token=abc", true, "abc", "", "")]
    [InlineData("http://127.0.0.1/r?portalToken=t1&email=a%40b.c&status=active", true, "", "t1", "a@b.c")]
    [InlineData("http://127.0.0.1/r?id_token=query#id_token=fragment", true, "fragment", "", "")]
    [InlineData("http://127.0.0.1/r?embed=1", false, "", "", "")]
    [InlineData("sso_return.php#id_token=abc", false, "", "", "")]
    [InlineData("https://appleid.apple.com/auth/authorize?id_token=abc", false, "", "", "")]
    public void CallbackReadsQueryAndFragment(string url, bool parsed, string idToken, string portalToken, string email)
    {
        Assert.Equal(parsed, SsoCallback.TryParse(url, out var callback));
        Assert.Equal((idToken, portalToken, email), (callback.IdToken, callback.PortalToken, callback.Email));
    }

    [Theory]
    [InlineData("\"" + GoogleOAuth.WebClientId + "\"", true)]
    [InlineData("[\"other\",\"" + GoogleOAuth.WebClientId + "\"]", true)]
    [InlineData("\"other.apps.googleusercontent.com\"", false)]
    [InlineData(null, false)]
    public void GoogleTokenMustNameTheWebClient(string? aud, bool expected)
    {
        // Builds a header.payload. token with an empty signature from base64url parts without
        // padding, as B64 produces; a null aud uses a string that is not a JWT at all.
        var token = aud is null ? "not-a-jwt" : B64("{}") + "." + B64("{\"sub\":\"s\",\"aud\":" + aud + "}") + ".";
        Assert.Equal(expected, GoogleOAuth.HasExpectedAudience(token));
    }

    [Theory]
    [InlineData(true, "unpaid", false)]
    [InlineData(false, "active", true)]
    [InlineData(null, "active", false)]
    [InlineData(null, "unknown", true)]
    public void NeedsSubscribeFollowsEntitlementThenStatus(bool? entitled, string status, bool needs)
    {
        (Global.LastConnectEntitlement, Global.SubscriptionStatus) = (entitled, status);
        // An explicit entitlement decides alone; with none, the status decides, and an unknown
        // status counts as needing a subscription.
        Assert.Equal(needs, Global.NeedsSubscribe());
    }

    // --- helpers -------------------------------------------------------------------------

    static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// PortalStandIn builds an unsigned token from these three claims.
    /// </summary>
    static string Jwt(string sub, string email, string aud) => PortalStandIn.UnsignedJwt(new { sub, email, aud });

    /// <summary>
    /// Tracked for Dispose and returned only once the sign-in panel is visible.
    /// </summary>
    Login ShowLogin()
    {
        var login = new Login(false, false);
        _forms.Add(login);
        login.Show();
        Until(() => login.Controls["pnlSignIn"] is { Visible: true });
        return login;
    }

    static void SignIn(Login login, string email, string password) =>
        Wait(Start(login, "TrySignInAsync", email, password));

    /// <summary>
    /// Two fields fill the user name and password boxes first; any other count leaves them as they
    /// are before the private method is invoked.
    /// </summary>
    static Task Start(Login login, string method, params string[] fields)
    {
        if (fields.Length == 2)
            (Field<TextBox>(login, "txtUsername").Text, Field<TextBox>(login, "txtPassword").Text) = (fields[0], fields[1]);
        return (Task)typeof(Login).GetMethod(method, Any)!.Invoke(login, null)!;
    }

    /// <summary>
    /// Includes c itself before its descendants.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(All).Prepend(c);

    static T Field<T>(Login login, string name) => (T)typeof(Login).GetField(name, Any)!.GetValue(login)!;

    /// <summary>
    /// Ignores homes that have already been disposed.
    /// </summary>
    static ConnectionForm? Home(Login login) => login.Controls.OfType<ConnectionForm>().FirstOrDefault(h => !h.IsDisposed);

    static PortalWebForm OpenView(Login login)
    {
        PortalWebForm? view = null;
        // A view counts as open only once its WebView2 has a Source, that is, after navigation has
        // begun.
        Until(() => (view = login.Controls.OfType<PortalWebForm>().FirstOrDefault(v => !v.IsDisposed && Web(v)?.Source != null)) != null);
        return view!;
    }

    /// <summary>
    /// Depth-first search returning the first WebView2 found, or null.
    /// </summary>
    static WebView2? Web(Control root) =>
        root as WebView2 ?? root.Controls.Cast<Control>().Select(Web).FirstOrDefault(w => w != null);

    void Navigate(Login login, string pathAndQuery) => Web(OpenView(login))!.CoreWebView2.Navigate(_portal.Root + pathAndQuery);

    void Post(string path, string form)
    {
        using var client = new HttpClient();
        var content = new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
        Assert.True(Wait(client.PostAsync(_portal.Root + path, content)).IsSuccessStatusCode);
    }

    /// <summary>
    /// Result is read only after completion; blocking earlier would stall continuations that run on
    /// this same pumped thread.
    /// </summary>
    static T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        return task.Result;
    }

    static void Wait(Task task)
    {
        Until(() => task.IsCompleted);
        // GetResult rethrows the task's own exception rather than an AggregateException.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Unlike the Pump helpers, a timeout throws TimeoutException and fails the test.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
