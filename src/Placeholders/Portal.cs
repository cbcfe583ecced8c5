namespace TorroRel;

// placeholder: issue 4
internal static class Global
{
    public static string username = "", password = "", PortalToken = "", ReferralCode = "", SubscriptionStatus = "", AppleUserId = "", GoogleUserId = "";
    public static List<Server> servers = new();
    public static bool Loggedin;
    public static bool? LastConnectEntitlement;
    public static Color clrBackgroundLight = Color.FromArgb(24, 36, 60);
    public static string PortalRoot() => Properties.Settings.Default.PortalRoot;
    public static string PortalPage(string pathAndQuery) => PortalRoot() + pathAndQuery;
    public static string BrowserPortalUrl(string pathAndQuery) => PortalPage(pathAndQuery);
    public static string CredentialsPath => PortalPage("api/api_login.php");
    public static string checkCode => PortalPage("api/check_code.php");
    public static string CheckoutUrl(bool monthly, string coupon) => PortalPage("mobile/signup.php?embed=1");
    public static string BrowserCheckoutUrl(bool monthly, string coupon) => CheckoutUrl(monthly, coupon);
    public static string AppleTokenUrl() => PortalPage("api/apple_token.php");
    public static string GoogleTokenUrl() => PortalPage("api/google_token.php");
    public static string DeleteAccountUrl() => PortalPage("delete-account.php?embed=1");
    public static string CancelPlanEmbedUrl() => PortalPage("cancel-plan.php?embed=1");
    public static bool NeedsSubscribe() => false;
    public static void ClearSession() { }
    public static void loadLocations() { }
    public static Task<bool> GetServersForEmailAsync(string email) => Task.FromResult(false);
}

// placeholder: issue 4
internal static class AccountBilling
{
    public static bool IsPaidStatus(string? status) => false;
    public static bool MustSubscribeBeforeConnect(bool loggedIn, bool needsPortalSubscribe, bool fairUseActive) => false;
}

// placeholder: issue 4
internal sealed class SsoCallback
{
    public string IdToken { get; set; } = "";
    public string PortalToken { get; set; } = "";
    public string Email { get; set; } = "";
    public string Status { get; set; } = "";
    public string Error { get; set; } = "";
    public string AppleUserId { get; set; } = "";
    public string GoogleUserId { get; set; } = "";
    public string CheckoutSession { get; set; } = "";
    public string? CookieHeader { get; set; }
    public bool IsAccountNotFound => false;
    public bool LooksPaid => false;
    public bool LooksUnpaid => false;
    public static bool TryParse(string? url, out SsoCallback callback) { callback = new SsoCallback(); return false; }
    public static string TokenMode(string mode) => mode;
    public static bool IsAccountNotFoundHttp(int status) => status == 404;
    public static void ApplyJson(string body, SsoCallback callback) { }
}

// placeholder: issue 4
internal enum SsoIntent { Login, Signup }

// placeholder: issue 4
internal enum SsoFinish { Paid, Unpaid, NeedsPayment, SignupReady, AccountNotFound, Cancelled, Failed }

// placeholder: issue 4
internal static class SsoFlow
{
    public static Task<SsoFinish> AuthenticateAsync(Form owner, SsoIntent intent, bool apple) => Task.FromResult(SsoFinish.Cancelled);
    public static bool OfferSignUpAfterMissingAccount(IWin32Window owner) => false;
    public static void ApplySession(SsoCallback callback) { }
}

// placeholder: issue 4
internal enum SubscribeOutcome { Succeeded, Cancelled, Failed }

// placeholder: issue 4
internal static class SubscribeFlow { public static Task<SubscribeOutcome> ShowAsync(Form owner) => Task.FromResult(SubscribeOutcome.Cancelled); }

// placeholder: issue 4
internal static partial class InAppPortal
{
    public static Task<PortalWebForm> OpenAsync(IWin32Window owner, string url, string title, bool authAfterReady = false, bool startHidden = false, bool authChrome = false) => Task.FromResult(new PortalWebForm(url, title));
}

// placeholder: issue 4
internal static class GoogleOAuth { public static bool HasExpectedAudience(string idToken) => false; }

// placeholder: issue 4
internal sealed class VersionInfo { public string LatestVersion { get; set; } = ""; public string DownloadUrl { get; set; } = ""; }
