using System.Text.Json;

namespace TorroRel;

/// <summary>
/// The signed-in account's session (credentials, portal token, status, SSO ids, servers) and the
/// portal addresses, all built from the PortalRoot setting so the app reaches whichever portal
/// that setting names.
/// </summary>
internal static class Global
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly JsonSerializerOptions ServerJson = new() { PropertyNameCaseInsensitive = true };

    public static string username = "", password = "", PortalToken = "", ReferralCode = "",
        SubscriptionStatus = "", AppleUserId = "", GoogleUserId = "";
    public static List<Server> servers = new();
    public static bool Loggedin;

    /// <summary>The last pre-connect answer: true entitled, false not, null not asked or failed.</summary>
    public static bool? LastConnectEntitlement;

    public static Color clrBackgroundLight => UiTheme.NavyLight;

    /// <summary>
    /// Where GetServersForEmailAsync keeps the last server list, so the next start has locations
    /// before sign-in; LocalVpnProfile.ClearCachedFiles removes this same file.
    /// </summary>
    public static string ServersCachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroRel", "servers.json");

    /// <summary>The PortalRoot setting, always ending in one slash.</summary>
    public static string PortalRoot()
    {
        var root = (Properties.Settings.Default.PortalRoot ?? "").Trim();
        return root.EndsWith("/") ? root : root + "/";
    }

    /// <summary>A portal page or API path joined to the root, e.g. "api/api_login.php".</summary>
    public static string PortalPage(string pathAndQuery) => PortalRoot() + (pathAndQuery ?? "").TrimStart('/');

    /// <summary>The same portal page, for the system browser.</summary>
    public static string BrowserPortalUrl(string pathAndQuery) => PortalPage(pathAndQuery);

    public static string CredentialsPath => PortalPage("api/api_login.php");

    public static string checkCode => PortalPage("api/check_code.php");

    /// <summary>
    /// The in-app checkout. It carries the portal token when there is one, so the checkout
    /// belongs to the signed-in account; without one the portal signs up a new account.
    /// </summary>
    public static string CheckoutUrl(bool monthly, string? coupon) =>
        PortalPage("mobile/signup.php?embed=1&app=windows" + PlanQuery(monthly, coupon) + TokenQuery());

    /// <summary>The public sign-up page with the same plan and coupon, for the system browser.</summary>
    public static string BrowserCheckoutUrl(bool monthly, string? coupon) =>
        PortalPage("signup.php?" + PlanQuery(monthly, coupon).TrimStart('&'));

    public static string AppleTokenUrl() => PortalPage("api/apple_token.php");

    public static string GoogleTokenUrl() => PortalPage("api/google_token.php");

    /// <summary>The delete page names the account through the portal token.</summary>
    public static string DeleteAccountUrl() => PortalPage("delete-account.php?embed=1" + TokenQuery());

    public static string CancelPlanEmbedUrl() => PortalPage("cancel-plan.php?embed=1" + TokenQuery());

    static string PlanQuery(bool monthly, string? coupon) =>
        "&plan=" + (monthly ? "monthly" : "annual")
        + (string.IsNullOrWhiteSpace(coupon) ? "" : "&coupon=" + Uri.EscapeDataString(coupon!.Trim()));

    static string TokenQuery() =>
        string.IsNullOrWhiteSpace(PortalToken) ? "" : "&token=" + Uri.EscapeDataString(PortalToken.Trim());

    /// <summary>
    /// The last pre-connect answer decides when there is one; before that, the status the portal
    /// gave at sign-in.
    /// </summary>
    public static bool NeedsSubscribe() =>
        LastConnectEntitlement is bool entitled ? !entitled : !AccountBilling.IsPaidStatus(SubscriptionStatus);

    /// <summary>Forgets the account: credentials, token, ids, status and servers.</summary>
    public static void ClearSession()
    {
        username = password = PortalToken = ReferralCode = SubscriptionStatus = AppleUserId = GoogleUserId = "";
        servers = new List<Server>();
        Loggedin = false;
        LastConnectEntitlement = null;
    }

    /// <summary>Fills servers from the saved list; a missing or unreadable file leaves them as they are.</summary>
    public static void loadLocations()
    {
        try
        {
            if (!File.Exists(ServersCachePath))
                return;
            var root = JsonSerializer.Deserialize<Root>(File.ReadAllText(ServersCachePath), ServerJson);
            if (root?.Servers != null)
                servers = root.Servers;
        }
        catch
        {
            // A damaged cache is replaced by the next server fetch.
        }
    }

    /// <summary>
    /// Asks the portal for the account's servers with the password or portal token held, and on
    /// success keeps and saves them. Any failure gives false and leaves the list as it was.
    /// </summary>
    public static async Task<bool> GetServersForEmailAsync(string email)
    {
        try
        {
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("email", email ?? ""),
                new KeyValuePair<string, string>("password", password ?? ""),
                new KeyValuePair<string, string>("token", PortalToken ?? ""),
            });
            using var response = await Client.PostAsync(PortalPage("api/api_servers.php"), content);
            if (!response.IsSuccessStatusCode)
                return false;
            var root = JsonSerializer.Deserialize<Root>(await response.Content.ReadAsStringAsync(), ServerJson);
            if (root?.Servers == null)
                return false;
            servers = root.Servers;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ServersCachePath)!);
                File.WriteAllText(ServersCachePath, JsonSerializer.Serialize(root));
            }
            catch
            {
                // The cache only speeds up the next start.
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
