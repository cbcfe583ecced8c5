// Stand-in for the account portal (the web server the app signs in, subscribes, shares, asks
// support and deletes accounts against). An HttpListener on 127.0.0.1 answers the portal paths
// the app calls from the accounts and servers of portal-data.json, kept in memory and changed by
// sign-up, preferences, deletion and test payment. It takes no payment and asks no provider:
// a checkout is paid only by POST stub/checkout-paid, and the Apple / Google sign-in page
// completes only when its return URL is reached with an id_token (an unsigned JWT naming email,
// sub and aud), either navigated to directly or after POST stub/provider-signin. Pages are plain
// HTML whose text says what to do; waiting pages reload themselves every second.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Portal;

/// <summary>The portal stand-in; Start it, read Root, Dispose to stop.</summary>
public sealed class PortalStandIn : IDisposable
{
    const string SessionCookie = "portal_session";
    readonly HttpListener _listener = new();
    readonly PortalData _data;
    readonly object _gate = new();
    readonly Dictionary<string, Session> _sessions = new();
    readonly List<Checkout> _checkouts = new();
    readonly List<string> _support = new();
    string? _lastLog;

    PortalStandIn(int port, PortalData data)
    {
        _data = data;
        Root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Root);
    }

    /// <summary>The portal root, e.g. http://127.0.0.1:8765/.</summary>
    public string Root { get; }

    /// <summary>One line per answered request, when set.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Support requests received, as "email | area | message".</summary>
    public IReadOnlyList<string> SupportRequests
    {
        get { lock (_gate) return _support.ToList(); }
    }

    /// <summary>Loads the data file and starts answering on 127.0.0.1:port.</summary>
    public static PortalStandIn Start(int port, string dataFile)
    {
        var portal = new PortalStandIn(port, PortalData.Load(dataFile));
        portal._listener.Start();
        _ = Task.Run(portal.LoopAsync);
        return portal;
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = Request.Read(context.Request);
            Reply reply;
            lock (_gate)
                reply = Route(request);
            if (request.NewSession != null)
                response.AppendHeader("Set-Cookie", $"{SessionCookie}={request.NewSession}; Path=/");
            if (reply.Location != null)
                response.AppendHeader("Location", reply.Location);
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType + "; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            // A waiting page reloads every second: its repeats are logged once.
            var line = $"{request.Method} /{request.Path} {reply.Status}";
            if (line != _lastLog)
                Log?.Invoke(_lastLog = line);
        }
        catch (Exception ex)
        {
            Log?.Invoke("error: " + ex.Message);
            try { response.StatusCode = 500; } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    Reply Route(Request r)
    {
        switch (r.Path)
        {
            case "api/api_login.php": return Login(r);
            case "api/api_preconnect.php": return PreConnect(r);
            case "api/api_servers.php":
                return Authed(r) is null
                    ? Json(401, new { success = false, error = "unauthorized" })
                    : Json(200, new { Servers = _data.Servers });
            case "api/check_code.php":
                var code = r.Get("code").Trim();
                var known = _data.Coupons.Concat(_data.Accounts.Select(a => a.ReferralCode))
                    .Any(c => c.Length > 0 && c.Equals(code, StringComparison.OrdinalIgnoreCase));
                return new Reply(200, known ? "ok" : "no");
            case "api/user_prefs.php": return Prefs(r);
            case "api/api_share.php": return Share(r);
            case "support.php": return Support(r);
            case "api/apple_token.php": return SsoToken(r, "apple");
            case "api/google_token.php": return SsoToken(r, "google");
            case "api/stripe_confirmation.php": return Confirmation(r);
            case "mobile/signup.php": return CheckoutPage(r);
            case "mobile/account.php":
                return Page("Your account", r.Get("checkout_complete") == "1"
                    ? "Payment received. Returning to the app…"
                    : "This page stands in for the portal's account page.");
            case "sso.php": return SignInPage(r);
            case "sso_return.php": return Page("Signed in", "The sign-in has returned to the app.");
            case "delete-account.php": return DeletePage(r);
            case "cancel-plan.php":
                var holder = _data.FindByToken(r.Get("token"));
                return Page("Cancel plan", holder is null
                    ? "No account is signed in here. Open this page from the app while signed in."
                    : $"The plan of {holder.Email} is {holder.Status}. This stand-in takes and cancels no payment. Close this view to go back.");
            case "software/windows-version.json":
                return Json(200, new { _data.Software.LatestVersion, DownloadUrl = new Uri(new Uri(Root), _data.Software.DownloadUrl).AbsoluteUri });
            case "stub/checkout-paid": return CheckoutPaid(r);
            case "stub/provider-signin": return ProviderSignIn(r);
            case "stub/delete-confirm": return DeleteConfirm(r);
        }
        return r.Method == "GET"
            ? Page(Path.GetFileNameWithoutExtension(r.Path), $"This page stands in for the portal's /{r.Path}.")
            : Json(404, new { success = false, error = "not_found" });
    }

    // --- accounts --------------------------------------------------------------------------

    Reply Login(Request r)
    {
        var account = _data.Find(r.Get("username"));
        if (account is null)
            return Json(404, new { success = false, error = "account_not_found" });
        if (account.Password.Length == 0 || account.Password != r.Get("password"))
            return Json(401, new { success = false, error = "invalid_credentials" });
        return Json(200, new { success = true, status = account.Status, portalToken = account.PortalToken, referralCode = account.ReferralCode });
    }

    /// <summary>
    /// "true" when the username (with its password, when one is sent), Apple id or Google id
    /// names an account with a paid plan. A web sign-up has no password in the app, so the
    /// username alone may name the account.
    /// </summary>
    Reply PreConnect(Request r)
    {
        var byPassword = _data.Find(r.Get("username"));
        if (byPassword != null && r.Has("password") && byPassword.Password != r.Get("password"))
            byPassword = null;
        var account = byPassword
            ?? _data.Accounts.FirstOrDefault(a => a.AppleUserId.Length > 0 && a.AppleUserId == r.Get("appleUserId"))
            ?? _data.Accounts.FirstOrDefault(a => a.GoogleUserId.Length > 0 && a.GoogleUserId == r.Get("googleUserId"));
        return new Reply(200, account?.IsPaid == true ? "true" : "false");
    }

    /// <summary>The account named by email (or username) whose password or portal token matches.</summary>
    Account? Authed(Request r)
    {
        var account = _data.Find(r.Get("email").Length > 0 ? r.Get("email") : r.Get("username"));
        if (account is null)
            return null;
        var password = r.Get("password");
        var token = r.Get("token");
        return (password.Length > 0 && password == account.Password) || (token.Length > 0 && token == account.PortalToken)
            ? account
            : null;
    }

    Reply Prefs(Request r)
    {
        var account = Authed(r);
        if (account is null)
            return Json(401, new { ok = false, error = "unauthorized" });
        if (r.Get("action") == "set")
        {
            if (r.Has("news_offers"))
                account.NewsOffers = Truthy(r.Get("news_offers"));
            if (r.Has("analytics"))
                account.Analytics = Truthy(r.Get("analytics"));
        }
        return Json(200, new { ok = true, news_offers = account.NewsOffers ? "Subscribed" : "Unsubscribed", analytics = account.Analytics });
    }

    Reply Share(Request r)
    {
        var account = Authed(r);
        if (account is null)
            return Json(401, new { success = false, error = "unauthorized" });
        return Json(200, new
        {
            success = true,
            code = account.ReferralCode,
            share_url = Root + "signup.php?invite=" + Uri.EscapeDataString(account.ReferralCode),
            share_count = account.ShareCount,
            current_reward = account.ShareCount == 0 ? "No reward yet" : $"{Math.Min(account.ShareCount * 10, 50)}% off your plan",
        });
    }

    Reply Support(Request r)
    {
        if (r.Method != "POST")
            return Page("Support", "Describe the issue in the app's Request Support page.");
        var message = r.Get("message").Length > 0 ? r.Get("message") : r.Get("description");
        if (message.Trim().Length == 0)
            return Page("Support", "Describe the issue before sending.", status: 400);
        _support.Add($"{r.Get("email")} | {r.Get("area")} | {message}");
        return Page("Support", "Thanks, your request was received.");
    }

    // --- Apple / Google sign-in ------------------------------------------------------------

    /// <summary>
    /// The provider stand-in page. It waits (reloading) until POST stub/provider-signin gives it
    /// an identity, then redirects to its return URL with the id_token in the fragment.
    /// </summary>
    Reply SignInPage(Request r)
    {
        var provider = r.Get("provider");
        if (provider != "apple" && provider != "google")
            return Page("Sign in", "Unknown provider.", status: 400);
        var session = SessionOf(r);
        if (session.SignIn is null || session.SignIn.Provider != provider)
            session.SignIn = new PendingSignIn(provider, r.Get("client_id").Length > 0 ? r.Get("client_id") : "stand-in." + provider, DateTime.UtcNow);
        if (session.SignIn.IdToken != null)
            return Redirect("sso_return.php?embed=1&provider=" + provider + "#id_token=" + session.SignIn.IdToken);
        var name = provider == "apple" ? "Apple" : "Google";
        return Page($"Sign in with {name}", string.Join("\n",
            $"This page stands in for {name} sign-in; no {name} account is asked for.",
            $"To sign in as a test, POST to {Root}stub/provider-signin with provider={provider} and email (sub optional).",
            $"A test may instead navigate straight to {Root}sso_return.php?embed=1#id_token=<unsigned JWT with email, sub, aud>.",
            "Close this view to cancel."), refresh: true);
    }

    Reply ProviderSignIn(Request r)
    {
        var provider = r.Get("provider");
        var email = r.Get("email").Trim().ToLowerInvariant();
        var pending = _sessions.Values.Select(s => s.SignIn)
            .Where(p => p != null && p.Provider == provider && p.IdToken == null)
            .OrderBy(p => p!.Opened).LastOrDefault();
        if (pending is null || email.Length == 0)
            return Json(404, new { success = false, error = "no_sign_in_waiting" });
        var known = _data.Find(email);
        var knownId = provider == "apple" ? known?.AppleUserId : known?.GoogleUserId;
        var sub = r.Get("sub").Length > 0 ? r.Get("sub") : !string.IsNullOrEmpty(knownId) ? knownId! : provider + "." + email;
        pending.IdToken = UnsignedJwt(new { iss = "stand-in." + provider, aud = pending.Aud, sub, email });
        return Json(200, new { success = true, sub });
    }

    /// <summary>Exchanges an id_token: login finds the identity, signup also links or creates an unpaid account.</summary>
    Reply SsoToken(Request r, string provider)
    {
        var payload = JwtPayload(r.Get("id_token"));
        string Claim(string name) => payload != null && payload.TryGetValue(name, out var v) ? v : "";
        var sub = Claim("sub");
        var email = Claim("email").Trim().ToLowerInvariant();
        if (sub.Length == 0)
            return Json(400, new { success = false, error = "invalid_token" });
        var apple = provider == "apple";
        var account = _data.Accounts.FirstOrDefault(a => (apple ? a.AppleUserId : a.GoogleUserId) == sub);
        if (account is null)
        {
            if (r.Get("mode") != "signup")
                return Json(404, new { success = false, error = "account_not_found" });
            if (email.Length == 0)
                return Json(400, new { success = false, error = "email_required" });
            account = _data.Find(email) ?? _data.Create(email, "");
            if (apple) account.AppleUserId = sub; else account.GoogleUserId = sub;
        }
        return Json(200, new Dictionary<string, object>
        {
            ["success"] = true,
            ["portalToken"] = account.PortalToken,
            ["email"] = account.Email,
            ["status"] = account.Status,
            [apple ? "appleUserId" : "googleUserId"] = sub,
            ["referralCode"] = account.ReferralCode,
        });
    }

    // --- checkout --------------------------------------------------------------------------

    /// <summary>
    /// The checkout page: it opens a checkout (for the account of the token, or for a new one),
    /// names it, and reloads until the checkout is paid, then redirects to the paid return.
    /// </summary>
    Reply CheckoutPage(Request r)
    {
        var session = SessionOf(r);
        var checkout = _checkouts.FirstOrDefault(c => c.Id == session.CheckoutId);
        if (checkout is null)
        {
            checkout = new Checkout("cs_test_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                _data.FindByToken(r.Get("token"))?.Email, r.Get("plan"));
            _checkouts.Add(checkout);
            session.CheckoutId = checkout.Id;
        }
        if (checkout.Paid)
            return Redirect("mobile/account.php?embed=1&checkout_complete=1&checkout=" + checkout.Id);
        return Page("Checkout", string.Join("\n",
            $"Checkout {checkout.Id} ({(checkout.Plan.Length > 0 ? checkout.Plan : "annual")} plan) for {checkout.Email ?? "a new account"}.",
            "This stand-in takes no payment and shows no card form.",
            $"To pay as a test, POST to {Root}stub/checkout-paid with checkout={checkout.Id}"
                + (checkout.Email is null ? " and the new account's email and password." : "."),
            "Close this view to leave without paying."), refresh: true);
    }

    Reply CheckoutPaid(Request r)
    {
        var id = r.Get("checkout");
        var checkout = id.Length > 0
            ? _checkouts.FirstOrDefault(c => c.Id == id)
            : _checkouts.LastOrDefault(c => !c.Paid);
        if (checkout is null)
            return Json(404, new { success = false, error = "checkout_not_found" });
        var email = checkout.Email ?? r.Get("email").Trim().ToLowerInvariant();
        if (email.Length == 0)
            return Json(400, new { success = false, error = "email_required" });
        var account = _data.Find(email) ?? _data.Create(email, r.Get("password"));
        account.Status = "active";
        checkout.Email = account.Email;
        checkout.Paid = true;
        return Json(200, new { success = true, checkout = checkout.Id, email = account.Email });
    }

    /// <summary>The checkout's account and plan, for the app after the paid return.</summary>
    Reply Confirmation(Request r)
    {
        var id = r.Get("checkout").Length > 0 ? r.Get("checkout") : SessionOf(r).CheckoutId;
        var checkout = _checkouts.FirstOrDefault(c => c.Id == id);
        if (checkout is null)
            return Json(404, new { success = false, error = "checkout_not_found" });
        var account = _data.Find(checkout.Email);
        if (!checkout.Paid || account is null)
            return Json(200, new { success = false, error = "checkout_not_paid", status = "unpaid" });
        return Json(200, new { success = true, portalToken = account.PortalToken, email = account.Email, status = account.Status });
    }

    // --- delete ----------------------------------------------------------------------------

    /// <summary>
    /// The delete page names the token's account and reloads until confirmed (its button's
    /// &amp;confirm=1, or POST stub/delete-confirm); then it deletes and redirects with deleted=1.
    /// </summary>
    Reply DeletePage(Request r)
    {
        if (r.Get("deleted") == "1")
            return Page("Account deleted", "The account has been deleted.");
        var session = SessionOf(r);
        var byToken = _data.FindByToken(r.Get("token"));
        if (byToken != null)
            session.Email = byToken.Email;
        var account = _data.Find(session.Email);
        if (account is null)
            return Page("Delete account", "No account is signed in here. Open this page from the app while signed in.");
        if (r.Get("confirm") == "1" || session.DeleteConfirmed)
        {
            _data.Accounts.Remove(account);
            session.DeleteConfirmed = false;
            session.DeleteWaiting = false;
            return Redirect("delete-account.php?embed=1&deleted=1");
        }
        session.DeleteWaiting = true;
        return Page("Delete account", string.Join("\n",
            $"Delete the account {account.Email} for good?",
            $"The portal's Delete button goes to {Root}delete-account.php?embed=1&confirm=1.",
            $"By hand: POST to {Root}stub/delete-confirm with the email. Close this view to keep the account."), refresh: true);
    }

    Reply DeleteConfirm(Request r)
    {
        var email = r.Get("email").Trim();
        var session = _sessions.Values.LastOrDefault(s => s.DeleteWaiting && (email.Length == 0 || email.Equals(s.Email, StringComparison.OrdinalIgnoreCase)));
        if (session is null)
            return Json(404, new { success = false, error = "no_delete_waiting" });
        session.DeleteConfirmed = true;
        return Json(200, new { success = true, email = session.Email });
    }

    // --- helpers ---------------------------------------------------------------------------

    Session SessionOf(Request r)
    {
        if (r.SessionId != null && _sessions.TryGetValue(r.SessionId, out var known))
            return known;
        var session = new Session();
        var id = Guid.NewGuid().ToString("N");
        _sessions[id] = session;
        r.NewSession = id;
        return session;
    }

    static bool Truthy(string value) =>
        new[] { "1", "true", "yes", "subscribed" }.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase);

    static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>An unsigned JWT ("alg":"none"): header.payload. with an empty signature.</summary>
    public static string UnsignedJwt(object payload) =>
        Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(JsonSerializer.Serialize(payload)) + ".";

    /// <summary>The JWT payload's string and number claims; null when it cannot be read.</summary>
    static Dictionary<string, string>? JwtPayload(string token)
    {
        try
        {
            var part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            part = part.PadRight(part.Length + (4 - part.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(part)));
            return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name,
                p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText());
        }
        catch
        {
            return null;
        }
    }

    static Reply Json(int status, object body) => new(status, JsonSerializer.Serialize(body), "application/json");

    Reply Redirect(string pathAndQuery) => new(302, "", "text/plain") { Location = Root + pathAndQuery };

    static Reply Page(string title, string text, bool refresh = false, int status = 200)
    {
        var paragraphs = string.Concat(text.Split('\n').Select(line => "<p>" + WebUtility.HtmlEncode(line) + "</p>"));
        var reload = refresh ? "<meta http-equiv=\"refresh\" content=\"1\">" : "";
        return new Reply(status,
            $"<!DOCTYPE html><html><head><title>{WebUtility.HtmlEncode(title)}</title>{reload}</head>"
            + $"<body><h1>{WebUtility.HtmlEncode(title)}</h1>{paragraphs}</body></html>",
            "text/html");
    }

    sealed class Reply
    {
        public Reply(int status, string body, string contentType = "text/plain") =>
            (Status, Body, ContentType) = (status, body, contentType);
        public int Status { get; }
        public string Body { get; }
        public string ContentType { get; }
        public string? Location { get; set; }
    }

    sealed class Session
    {
        public string? CheckoutId { get; set; }
        public PendingSignIn? SignIn { get; set; }
        public string? Email { get; set; }
        public bool DeleteWaiting { get; set; }
        public bool DeleteConfirmed { get; set; }
    }

    sealed class PendingSignIn
    {
        public PendingSignIn(string provider, string aud, DateTime opened) => (Provider, Aud, Opened) = (provider, aud, opened);
        public string Provider { get; }
        public string Aud { get; }
        public DateTime Opened { get; }
        public string? IdToken { get; set; }
    }

    sealed class Checkout
    {
        public Checkout(string id, string? email, string plan) => (Id, Email, Plan) = (id, email, plan);
        public string Id { get; }
        public string? Email { get; set; }
        public string Plan { get; }
        public bool Paid { get; set; }
    }

    /// <summary>A request's method, path (lowercase, no leading slash), query, body fields and session.</summary>
    sealed class Request
    {
        readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

        public string Method { get; private set; } = "GET";
        public string Path { get; private set; } = "";
        public string? SessionId { get; private set; }
        public string? NewSession { get; set; }

        /// <summary>A body field, else a query value, else "".</summary>
        public string Get(string key) => _values.TryGetValue(key, out var v) ? v : "";

        public bool Has(string key) => _values.ContainsKey(key);

        public static Request Read(HttpListenerRequest http)
        {
            var r = new Request { Method = http.HttpMethod.ToUpperInvariant(), Path = http.Url.AbsolutePath.TrimStart('/').ToLowerInvariant() };
            AddPairs(r._values, http.Url.Query);
            foreach (var part in (http.Headers["Cookie"] ?? "").Split(';'))
            {
                var kv = part.Trim().Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == SessionCookie)
                    r.SessionId = kv[1];
            }
            if (!http.HasEntityBody)
                return r;
            using var reader = new StreamReader(http.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            if (body.TrimStart().StartsWith("{"))
            {
                using var doc = JsonDocument.Parse(body);
                foreach (var p in doc.RootElement.EnumerateObject())
                    r._values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
            }
            else
            {
                AddPairs(r._values, body);
            }
            return r;
        }

        static void AddPairs(Dictionary<string, string> values, string text)
        {
            foreach (var pair in text.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                values[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] =
                    kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
        }
    }
}
