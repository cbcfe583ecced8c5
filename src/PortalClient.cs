/*
 * Sends the application's requests to the account portal through one shared HttpClient. These
 * cover password login, pre-connect authorization, Google and Apple ID-token exchange,
 * post-checkout session recovery, coupon checks, invite codes, privacy preferences, support
 * messages and legal pages. Results go both to return values and to shared fields on Global
 * (portal token, referral code, subscription status, username, login flag). Later calls such as
 * the preferences and share requests therefore read credentials or a token that an earlier sign-in
 * stored there. Most methods catch failures and turn them into null, false, a failed result or a
 * user-facing message instead of throwing. JSON replies are read with small helpers that accept
 * keys in any case and booleans sent as strings.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace TorroRel
{
    internal static class PortalClient
    {
        /// <summary>
        /// Shared by every request in this class. When the 20-second Timeout elapses, HttpClient
        /// throws TaskCanceledException, which CanUserLoginAsync reports as a timeout.
        /// </summary>
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>Log In — email/password against the portal (CredentialsProvider).</summary>
        public static async Task<LoginResult> CanUserLoginAsync(string email, string password)
        {
            // Blank input is rejected locally without any network call.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
                return new LoginResult { Error = "Enter the email and password for your Mivizo account." };

            try
            {
                var body = new { username = email, password = password };
                var json = JsonSerializer.Serialize(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The email is sent under the JSON key username.
                var response = await Client.PostAsync(Global.CredentialsPath, content);
                var text = await response.Content.ReadAsStringAsync();
                var statusCode = (int)response.StatusCode;

                string error = "";
                string status = "";
                bool success = false;

                // The body is parsed only when it looks like a JSON object. Otherwise error and
                // status stay empty and success stays false, so a 2xx reply with plain text still
                // ends as "Wrong email or password".
                if (!string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("{"))
                {
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    success = ReadFlag(root, "success");
                    status = ReadText(root, "status") ?? "";
                    // Keys are tried in this order and each lookup ignores case, so the first
                    // non-blank value among them becomes the error text, trimmed.
                    error = ReadText(root, "Error", "error", "code", "message") ?? "";
                    // The token and referral code are written to Global as soon as they appear,
                    // before success is judged below.
                    if (TryGetIgnoreCase(root, "portalToken", out var tok))
                        Global.PortalToken = tok.ToString();
                    // ReadReferral returns the current Global.ReferralCode when the reply has
                    // none, so this keeps the previous code in that case.
                    Global.ReferralCode = ReadReferral(root);
                }

                // Checked before the general failure test, so a missing account is reported
                // separately from a wrong password even when the HTTP status is not 2xx.
                if (LoginAuth.IsAccountNotFound(error, statusCode))
                    return new LoginResult { AccountNotFound = true, Error = error, Details = $"HTTP {statusCode}" };

                // Both a 2xx status and a true success flag are needed; for example, HTTP 200 with
                // {"success":"false"} gives the wrong-password result.
                if (!response.IsSuccessStatusCode || !success)
                    return new LoginResult { Error = "Wrong email or password", Details = $"HTTP {statusCode}" };

                // An unpaid account still returns Authenticated = true, with a message asking for
                // a plan; callers tell the two apart through SubscriptionActive.
                bool paid = AccountBilling.IsPaidStatus(status);
                Global.SubscriptionStatus = string.IsNullOrEmpty(status) ? "unknown" : status;

                return new LoginResult
                {
                    Authenticated = true,
                    SubscriptionActive = paid,
                    Status = status,
                    ReferralCode = Global.ReferralCode,
                    Error = paid ? "" : "An active Mivizo plan is required to connect. Subscribe to use Mivizo on this PC.",
                };
            }
            catch (TaskCanceledException)
            {
                // Catch order matters: TaskCanceledException, then HttpRequestException, then
                // anything else, each giving its own message.
                return new LoginResult { Error = "Couldn't reach Mivizo in time. Check your internet and try again." };
            }
            catch (HttpRequestException ex)
            {
                return new LoginResult
                {
                    Error = "Couldn't reach Mivizo. Check your internet and try again.",
                    Details = ex.Message,
                };
            }
            catch (Exception ex)
            {
                return new LoginResult { Error = "Log In failed. Try again.", Details = ex.Message };
            }
        }

        /// <summary>
        /// Posts form fields, leaving out blank ones, plus the Apple and Google user ids from
        /// Global when set. It returns true only for a 2xx reply whose trimmed body equals "true"
        /// ignoring case, so " TRUE\n" passes and "1" does not. Any exception gives false.
        /// </summary>
        public static async Task<bool> IsUserAuthorized(string username, string password)
        {
            try
            {
                var pairs = new List<KeyValuePair<string, string>>();
                if (!string.IsNullOrWhiteSpace(username)) pairs.Add(new("username", username));
                if (!string.IsNullOrWhiteSpace(password)) pairs.Add(new("password", password));
                if (!string.IsNullOrWhiteSpace(Global.AppleUserId))
                    pairs.Add(new("appleUserId", Global.AppleUserId));
                if (!string.IsNullOrWhiteSpace(Global.GoogleUserId))
                    pairs.Add(new("googleUserId", Global.GoogleUserId));

                var content = new FormUrlEncodedContent(pairs);
                var res = await Client.PostAsync(Global.PortalPage("api/api_preConnect.php"), content);
                if (!res.IsSuccessStatusCode)
                    return false;
                var body = (await res.Content.ReadAsStringAsync()).Trim();
                return body.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static string SignUpUrl(string coupon, bool monthly = false) => Global.CheckoutUrl(monthly, coupon);

        /// <summary>Verify a Google Identity Services id_token against the portal (Sign Up / Log In).</summary>
        public static Task<SsoFinish> ExchangeGoogleIdTokenAsync(SsoCallback callback, string mode)
            => ExchangeSsoTokenAsync(callback, mode, apple: false);

        public static Task<SsoFinish> ExchangeAppleIdTokenAsync(SsoCallback callback, string mode)
            => ExchangeSsoTokenAsync(callback, mode, apple: true);

        /// <summary>
        /// Posts the provider ID token to the provider's token URL and sorts the reply into an
        /// SsoFinish. The callback is both input (IdToken) and output (Error, PortalToken and
        /// whatever SsoCallback.ApplyJson fills in). Checks run in a fixed order, so an error found
        /// early wins over any payment state read later.
        /// </summary>
        public static async Task<SsoFinish> ExchangeSsoTokenAsync(SsoCallback callback, string mode, bool apple)
        {
            // The normalised intent is sent under both mode and intent; "signup" also selects the
            // sign-up wording used in the 503 message.
            var intent = SsoCallback.TokenMode(mode);
            var title = SsoButtonCopy.Title(apple, intent == "signup");
            var path = apple ? Global.AppleTokenUrl() : Global.GoogleTokenUrl();
            // A null token is sent as an empty string rather than failing here.
            var idToken = callback.IdToken ?? "";
            try
            {
                var pairs = new List<KeyValuePair<string, string>>
                {
                    new("id_token", idToken),
                    new("mode", intent),
                    new("intent", intent),
                };
                // Apple tokens are also sent as identity_token and identityToken, so the same
                // value appears under three keys.
                if (apple)
                {
                    pairs.Add(new("identity_token", idToken));
                    pairs.Add(new("identityToken", idToken));
                }
                else
                {
                    // Google tokens are checked locally first; a mismatched audience fails without
                    // contacting the portal.
                    if (!GoogleOAuth.HasExpectedAudience(idToken))
                    {
                        callback.Error = "Google sign-in returned a token for the wrong app. Mivizo expects the Web client id_token.";
                        return SsoFinish.Failed;
                    }
                    pairs.Add(new("client_id", GoogleOAuth.WebClientId));
                }

                var content = new FormUrlEncodedContent(pairs);
                var response = await Client.PostAsync(path, content);
                var body = await response.Content.ReadAsStringAsync();

                // The status code is checked before the body, so a not-found status wins whatever
                // the body says.
                if (SsoCallback.IsAccountNotFoundHttp((int)response.StatusCode))
                {
                    callback.Error = "account_not_found";
                    return SsoFinish.AccountNotFound;
                }
        
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    callback.Error = $"Couldn't complete {title} just now. Try again in a moment.";
                    return SsoFinish.Failed;
                }

                // This inner try separates a body that cannot be applied (reported as an
                // unexpected response) from transport errors, which reach the outer handler.
                try
                {
                    if (!string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith("{"))
                    {
                        SsoCallback.ApplyJson(body, callback);
                        try
                        {
                            // The body is parsed a second time only for the referral; any failure
                            // here is swallowed so it never fails sign-in.
                            using var doc = JsonDocument.Parse(body);
                            var referral = ReadReferral(doc.RootElement);
                            // ReadReferral also reads the generic "code" key, which may carry an
                            // error string. A value shorter than 4 characters, equal to
                            // "account_not_found", or equal to the callback's error is therefore
                            // not stored as a referral.
                            if (!string.IsNullOrWhiteSpace(referral) && referral.Length >= 4 &&
                                !referral.Equals("account_not_found", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(referral, callback.Error, StringComparison.OrdinalIgnoreCase))
                                Global.ReferralCode = referral;
                        }
                        catch { /* referral optional */ }
                    }
                }
                catch
                {
                    callback.Error = "Sign-in returned an unexpected response.";
                    return SsoFinish.Failed;
                }

                // Outcome order: not found, any error, missing token, paid, unpaid, else
                // SignupReady. For example, a reply with a token but no paid or unpaid signal
                // yields SignupReady.
                if (callback.IsAccountNotFound)
                    return SsoFinish.AccountNotFound;
                if (!string.IsNullOrWhiteSpace(callback.Error))
                    return SsoFinish.Failed;
                if (string.IsNullOrWhiteSpace(callback.PortalToken))
                {
                    callback.Error = "Sign-in did not return a portal token.";
                    return SsoFinish.Failed;
                }
                if (callback.LooksPaid)
                    return SsoFinish.Paid;
                if (callback.LooksUnpaid)
                    return SsoFinish.NeedsPayment;

                return SsoFinish.SignupReady;
            }
            catch (Exception ex)
            {
                // The exception message is appended to the error text shown to the user.
                callback.Error = "Sign-in failed: " + ex.Message;
                return SsoFinish.Failed;
            }
        }

        /// <summary>
        /// Finishes sign-in after embedded checkout. If the callback already carries a portal
        /// token, the session is applied and server preferences pulled. Otherwise the confirmation
        /// page is asked for session details, using the checkout id and/or cookie header, and the
        /// token path is tried again. Without a token the user is still marked logged in from the
        /// callback's email and status.
        /// </summary>
        public static async Task ApplyEmbedCheckoutAsync(SsoCallback callback)
        {
            if (!string.IsNullOrWhiteSpace(callback.PortalToken))
            {
                SsoFlow.ApplySession(callback);
                await PullUserPrefsAsync();
                return;
            }
            var checkout = callback.CheckoutSession;
            // With neither a checkout id nor a cookie header there is nothing to query, and Global
            // is left untouched.
            if (string.IsNullOrWhiteSpace(checkout) && string.IsNullOrWhiteSpace(callback.CookieHeader))
                return;

            try
            {
                var q = "api/stripe_confirmation.php?embed=1&app=windows";
                // The checkout id is URL-escaped; the campaign parameter is added only alongside
                // it.
                if (!string.IsNullOrWhiteSpace(checkout))
                    q += "&checkout=" + Uri.EscapeDataString(checkout) + "&utm_campaign=PREMIUM";
                using var req = new HttpRequestMessage(HttpMethod.Get, Global.PortalPage(q));
                // TryAddWithoutValidation passes the user-agent and the raw cookie string as
                // given, without header parsing.
                req.Headers.TryAddWithoutValidation("User-Agent", "TorroRel Mivizo/Windows");
                if (!string.IsNullOrWhiteSpace(callback.CookieHeader))
                    req.Headers.TryAddWithoutValidation("Cookie", callback.CookieHeader);
                var response = await Client.SendAsync(req);
                var body = await response.Content.ReadAsStringAsync();
                // A non-JSON reply is ignored, and request failures are swallowed, so the fallback
                // steps below still run.
                if (!string.IsNullOrWhiteSpace(body) && body.TrimStart().StartsWith('{'))
                    SsoCallback.ApplyJson(body, callback);
            }
            catch { /* non-fatal */ }

            if (!string.IsNullOrWhiteSpace(callback.PortalToken))
            {
                SsoFlow.ApplySession(callback);
                await PullUserPrefsAsync();
                return;
            }
            // The email is trimmed and lowercased before being stored as the username.
            if (!string.IsNullOrWhiteSpace(callback.Email))
                Global.username = callback.Email.Trim().ToLowerInvariant();
            Global.SubscriptionStatus = string.IsNullOrWhiteSpace(callback.Status) ? "unknown" : callback.Status;
            Global.Loggedin = true;
        }

        /// <summary>
        /// The callback's paid or unpaid signal decides first. Only when neither is present, or
        /// there is no callback, does it ask the server through IsUserAuthorized with the stored
        /// credentials, which gives false on any failure.
        /// </summary>
        public static async Task<bool> HasActiveSubscriptionAsync(SsoCallback? callback)
        {
            if (callback != null && callback.LooksPaid)
                return true;
            if (callback != null && callback.LooksUnpaid)
                return false;
            return await IsUserAuthorized(Global.username, Global.password);
        }

        /// <summary>Optional pre-validate a promo code — empty code is allowed and skips the server call.</summary>
        public static async Task<string?> CheckCouponAsync(string coupon)
        {
            // Null means "no warning to show", both here and on every failure path below.
            if (string.IsNullOrWhiteSpace(coupon))
                return null;
            try
            {
                // The trimmed code is sent under both code and coupon.
                var pairs = new[]
                {
                    new KeyValuePair<string, string>("code", coupon.Trim()),
                    new KeyValuePair<string, string>("coupon", coupon.Trim()),
                };
                var content = new FormUrlEncodedContent(pairs);
                var response = await Client.PostAsync(Global.checkCode, content);
                var text = await response.Content.ReadAsStringAsync();
                // A rejection is recognised only in a short reply containing "no" in any case and
                // under 8 characters after trimming. "No." and "unknown" (7 characters, containing
                // "no") warn; "not found here" returns null.
                if (text.Contains("no", StringComparison.OrdinalIgnoreCase) && text.Trim().Length < 8)
                    return "That code was not recognised. You can still continue — portal checkout applies valid codes.";
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Syncs local privacy toggles (saved on this Windows PC).</summary>
        public static async Task<bool> SyncPrivacyPrefsAsync(bool marketingEmails, bool appAnalytics)
        {
            // True only when preferences were sent and the reply parsed with Ok set.
            var result = await SetUserPrefsAsync(marketingEmails, appAnalytics);
            return result?.Ok == true;
        }

        /// <summary>Applies saved per-account news/analytics prefs locally (server wins on sign-in).</summary>
        public static async Task PullUserPrefsAsync()
        {
            // Server values overwrite the local settings. A missing or failed reply changes
            // nothing, and errors while saving are ignored.
            var result = await GetUserPrefsAsync();
            if (result == null || !result.Ok)
                return;
            try
            {
                Properties.Settings.Default.MarketingEmails = result.Marketing;
                Properties.Settings.Default.AppAnalytics = result.Analytics;
                Properties.Settings.Default.Save();
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Tries a JSON body first and retries as a form only when that attempt returned neither Ok
        /// nor a code. A code, when present, is copied to Global.ReferralCode.
        /// </summary>
        public static async Task<ShareSnapshot> FetchShareAsync()
        {
            var snap = await PostShareAsync(useJson: true);
            if (!snap.Ok && !snap.HasCode)
                snap = await PostShareAsync(useJson: false);
            if (snap.HasCode)
                Global.ReferralCode = snap.Code ?? "";
            return snap;
        }

        /// <summary>
        /// Sends the stored email, password, the "ensure" action and the portal token when set. Any
        /// exception becomes a not-Ok snapshot with a retry message.
        /// </summary>
        static async Task<ShareSnapshot> PostShareAsync(bool useJson)
        {
            try
            {
                var email = Global.username ?? "";
                var pass = Global.password ?? "";

                HttpContent content;
                if (useJson)
                {
                    var json = new Dictionary<string, object>
                    {
                        ["email"] = email,
                        ["password"] = pass,
                        ["action"] = "ensure",
                    };
                    if (!string.IsNullOrWhiteSpace(Global.PortalToken))
                        json["token"] = Global.PortalToken;
                    content = new StringContent(JsonSerializer.Serialize(json), Encoding.UTF8, "application/json");
                }
                else
                {
                    var pairs = new List<KeyValuePair<string, string>>
                    {
                        new("email", email),
                        new("password", pass),
                        new("action", "ensure"),
                    };
                    if (!string.IsNullOrWhiteSpace(Global.PortalToken))
                        pairs.Add(new("token", Global.PortalToken));
                    content = new FormUrlEncodedContent(pairs);
                }

                HttpResponseMessage response = await Client.PostAsync(Global.PortalPage("api/api_share.php"), content);
                // A 405 reply is retried as a GET carrying the action, email and token in the
                // query string; the password is not included there.
                if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
                {
                    var qs = "action=ensure";
                    if (!string.IsNullOrWhiteSpace(email))
                        qs += "&email=" + Uri.EscapeDataString(email);
                    if (!string.IsNullOrWhiteSpace(Global.PortalToken))
                        qs += "&token=" + Uri.EscapeDataString(Global.PortalToken);
                    response = await Client.GetAsync(Global.PortalPage("api/api_share.php?" + qs));
                }

                var raw = await response.Content.ReadAsStringAsync();
                return ShareCopy.Parse(raw);
            }
            catch
            {
                return new ShareSnapshot
                {
                    Ok = false,
                    Error = "Your invite code isn’t available yet. Try again in a moment.",
                };
            }
        }

        public static Task<UserPrefsResult?> GetUserPrefsAsync() => PostUserPrefsAsync("get");
        public static Task<UserPrefsResult?> SetUserPrefsAsync(bool marketingEmails, bool appAnalytics)
            => PostUserPrefsAsync("set", marketingEmails, appAnalytics);

        /// <summary>
        /// Without a username, and without either a password or a token, it returns null and sends
        /// nothing. A 401 or 400 reply also gives null; other replies are parsed regardless of
        /// status.
        /// </summary>
        static async Task<UserPrefsResult?> PostUserPrefsAsync(string action, bool? marketingEmails = null, bool? appAnalytics = null)
        {
            if (string.IsNullOrWhiteSpace(Global.username) || (string.IsNullOrWhiteSpace(Global.password) && string.IsNullOrWhiteSpace(Global.PortalToken)))
                return null;
            try
            {
                var json = new Dictionary<string, object>
                {
                    ["email"] = Global.username ?? "",
                    ["password"] = Global.password ?? "",
                    ["action"] = action,
                };
                if (!string.IsNullOrWhiteSpace(Global.PortalToken))
                    json["token"] = Global.PortalToken;
                // Values are sent only for "set" and only when both are supplied. news_offers is
                // encoded through PrivacyPrefs while analytics goes as a plain bool.
                if (action == "set" && marketingEmails.HasValue && appAnalytics.HasValue)
                {
                    json["news_offers"] = PrivacyPrefs.NewsOffersValue(marketingEmails.Value);
                    json["analytics"] = appAnalytics.Value;
                }
                var content = new StringContent(JsonSerializer.Serialize(json), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(Global.PortalPage("api/user_prefs.php"), content);
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest)
                    return null;
                var body = await response.Content.ReadAsStringAsync();
                return ParseUserPrefs(body);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a blank or malformed body. A present "ok" that is neither JSON true nor
        /// the string "true" gives Ok = false; for example {"ok":1} fails, while a body with no
        /// "ok" key counts as success.
        /// </summary>
        internal static UserPrefsResult? ParseUserPrefs(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind != JsonValueKind.True &&
                    !(ok.ValueKind == JsonValueKind.String && ok.GetString()!.Equals("true", StringComparison.OrdinalIgnoreCase)))
                    return new UserPrefsResult { Ok = false };

                // Missing fields default to true, so {"ok":true} yields Marketing and Analytics
                // both true.
                var marketing = true;
                var analytics = true;
                if (root.TryGetProperty("news_offers", out var news))
                    marketing = PrivacyPrefs.ParseNewsOffers(news.ValueKind == JsonValueKind.String ? news.GetString() : news.ToString());
                // Analytics accepts a JSON bool, a number (non-zero is true) or any other value
                // passed through PrivacyPrefs.ParseAnalytics.
                if (root.TryGetProperty("analytics", out var analyticsEl))
                    analytics = analyticsEl.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => analyticsEl.GetInt32() != 0,
                        _ => PrivacyPrefs.ParseAnalytics(analyticsEl.ToString()),
                    };

                return new UserPrefsResult { Ok = true, Marketing = marketing, Analytics = analytics };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on success and a user-facing message otherwise. A blank description is
        /// rejected before any request, and each field is sent under two names.
        /// </summary>
        public static async Task<string?> SubmitSupportAsync(string email, string area, string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return "Describe the issue before sending.";

            try
            {
                var pairs = new List<KeyValuePair<string, string>>
                {
                    new("email", email ?? ""),
                    new("username", email ?? ""),
                    new("support_area", area ?? ""),
                    new("area", area ?? ""),
                    new("message", description),
                    new("description", description),
                    new("device", "Windows"),
                    new("embed", "1"),
                };
                if (!string.IsNullOrWhiteSpace(Global.PortalToken))
                    pairs.Add(new("token", Global.PortalToken));
                var content = new FormUrlEncodedContent(pairs);
                var response = await Client.PostAsync(Global.PortalPage("support.php?embed=1"), content);
                return response.IsSuccessStatusCode
                    ? null
                    : "Couldn't send that just now. Opening Mivizo Support…";
            }
            catch
            {
                return "Couldn't send that just now. Opening Mivizo Support…";
            }
        }

        /// <summary>
        /// Converted text that is blank or under 200 characters, such as a short error page, is
        /// replaced by the fallback, as is any request failure.
        /// </summary>
        public static async Task<string> FetchLegalAsync(string url, string fallback)
        {
            try
            {
                var html = await Client.GetStringAsync(url);
                var plain = HtmlToPlainText(html);
                return string.IsNullOrWhiteSpace(plain) || plain.Length < 200 ? fallback : plain;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// True only for JSON true or the string "true" in any case; a number such as 1 counts as
        /// false.
        /// </summary>
        static bool ReadFlag(JsonElement root, string name)
        {
            if (!TryGetIgnoreCase(root, name, out var value))
                return false;
            if (value.ValueKind == JsonValueKind.True)
                return true;
            if (value.ValueKind == JsonValueKind.String)
                return value.GetString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
            return false;
        }

        /// <summary>
        /// Returns the first non-blank value among the names, trimmed. Non-string values use their
        /// JSON text, so a number 404 becomes "404".
        /// </summary>
        static string? ReadText(JsonElement root, params string[] names)
        {
            foreach (var name in names)
            {
                if (TryGetIgnoreCase(root, name, out var value))
                {
                    var s = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
                    if (!string.IsNullOrWhiteSpace(s))
                        return s.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Tries an exact match first, then scans the properties comparing names ordinally while
        /// ignoring case. Callers pass only roots of bodies starting with "{", which keeps
        /// EnumerateObject valid.
        /// </summary>
        static bool TryGetIgnoreCase(JsonElement root, string name, out JsonElement value)
        {
            if (root.TryGetProperty(name, out value))
                return true;
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Unlike ReadText, these keys match case-sensitively. A value of "true" and a value that
        /// is not a string (a numeric error code) are skipped. With no match the current
        /// Global.ReferralCode is returned, so callers keep the previous code.
        /// </summary>
        static string ReadReferral(JsonElement root)
        {
            // Key order sets priority: if both referralCode and code are present, referralCode
            // wins.
            foreach (var key in new[] { "referralCode", "referral_code", "inviteCode", "invite_code", "code" })
            {
                if (root.TryGetProperty(key, out var el))
                {
                    var v = el.ValueKind == JsonValueKind.String ? el.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(v) && !v.Equals("true", StringComparison.OrdinalIgnoreCase))
                        return v;
                }
            }
            return Global.ReferralCode;
        }

        /// <summary>
        /// Removes script and style blocks, turns block-level opening tags into newlines, strips
        /// other tags, then decodes entities and tidies whitespace. Tags are stripped before
        /// decoding, so encoded text such as "&amp;lt;b&amp;gt;" survives as visible characters.
        /// </summary>
        static string HtmlToPlainText(string html)
        {
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<script[\s\S]*?</script>", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<style[\s\S]*?</style>", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Only opening tags match, because the tag name must follow "<" directly; closing tags
            // such as "</p>" fall to the next step and become spaces.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<(br|p|div|h1|h2|h3|li|tr)[^>]*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", " ");
            html = System.Net.WebUtility.HtmlDecode(html);
            html = System.Text.RegularExpressions.Regex.Replace(html, @"[ \t]+", " ");
            // \s also matches newlines, so blank lines and indentation after a break collapse; for
            // example "\n \n\n  x" becomes "\nx".
            html = System.Text.RegularExpressions.Regex.Replace(html, @"\n\s+", "\n");
            return html.Trim();
        }
    }
}
