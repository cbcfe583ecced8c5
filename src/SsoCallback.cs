using System.Text.Json;

namespace TorroRel;

/// <summary>
/// What a provider sign-in or checkout return carries: the provider's id token, or the portal's
/// own token, email, status, error, SSO ids and checkout session. Filled from the return URL
/// (TryParse) and from portal JSON (ApplyJson).
/// </summary>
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

    public bool IsAccountNotFound => LoginAuth.IsAccountNotFound(Error);

    public bool LooksPaid => AccountBilling.IsPaidStatus(Status);

    /// <summary>A status that is given and is neither paid nor "unknown".</summary>
    public bool LooksUnpaid =>
        !string.IsNullOrWhiteSpace(Status) && !LooksPaid
        && !Status.Trim().Equals("unknown", StringComparison.OrdinalIgnoreCase);

    static readonly string[] IdTokenKeys = { "id_token", "idToken", "identity_token", "identityToken" };
    static readonly string[] PortalTokenKeys = { "portalToken", "portal_token" };
    static readonly string[] StatusKeys = { "status", "subscription_status", "subscriptionStatus" };
    static readonly string[] AppleKeys = { "appleUserId", "apple_user_id" };
    static readonly string[] GoogleKeys = { "googleUserId", "google_user_id" };
    static readonly string[] CheckoutKeys = { "checkout", "checkout_session_id", "session_id" };

    /// <summary>
    /// Reads a return URL's query and fragment (a fragment value wins over the same key in the
    /// query). True when it carries any of the fields above; false for a blank or relative URL
    /// and for the provider's own sign-in pages.
    /// </summary>
    public static bool TryParse(string? url, out SsoCallback callback)
    {
        callback = new SsoCallback();
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || PortalWebBack.IsProviderAuth(url))
            return false;

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddPairs(values, uri.Query);
        AddPairs(values, uri.Fragment);
        string Pick(string[] keys) =>
            keys.Select(k => values.TryGetValue(k, out var v) ? v.Trim() : "").FirstOrDefault(v => v.Length > 0) ?? "";

        callback.IdToken = Pick(IdTokenKeys);
        callback.PortalToken = Pick(PortalTokenKeys);
        callback.Email = Pick(new[] { "email" });
        callback.Status = Pick(StatusKeys);
        callback.Error = Pick(new[] { "error" });
        callback.AppleUserId = Pick(AppleKeys);
        callback.GoogleUserId = Pick(GoogleKeys);
        callback.CheckoutSession = Pick(CheckoutKeys);
        var c = callback;
        return new[] { c.IdToken, c.PortalToken, c.Email, c.Status, c.Error, c.AppleUserId, c.GoogleUserId, c.CheckoutSession }
            .Any(v => v.Length > 0);
    }

    /// <summary>"signup" for a sign-up intent (signup, sign_up, sign-up, register), else "login".</summary>
    public static string TokenMode(string mode)
    {
        var m = (mode ?? "").Trim();
        return new[] { "signup", "sign_up", "sign-up", "register" }.Contains(m, StringComparer.OrdinalIgnoreCase)
            ? "signup"
            : "login";
    }

    public static bool IsAccountNotFoundHttp(int status) => status == 404;

    /// <summary>
    /// Copies the portal's JSON fields onto the callback; a field that is missing or blank leaves
    /// the value already held. Malformed JSON throws.
    /// </summary>
    public static void ApplyJson(string body, SsoCallback callback)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return;
        string? Read(params string[] keys)
        {
            foreach (var key in keys)
            {
                foreach (var prop in root.EnumerateObject())
                {
                    if (!prop.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Only strings and numbers count, so a flag such as "error": false is no error text.
                    var s = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.Number => prop.Value.GetRawText(),
                        _ => null,
                    };
                    if (!string.IsNullOrWhiteSpace(s))
                        return s!.Trim();
                }
            }
            return null;
        }

        callback.PortalToken = Read(PortalTokenKeys.Append("token").ToArray()) ?? callback.PortalToken;
        callback.Email = Read("email") ?? callback.Email;
        callback.Status = Read(StatusKeys) ?? callback.Status;
        callback.Error = Read("error") ?? callback.Error;
        callback.AppleUserId = Read(AppleKeys) ?? callback.AppleUserId;
        callback.GoogleUserId = Read(GoogleKeys) ?? callback.GoogleUserId;
        callback.CheckoutSession = Read(CheckoutKeys) ?? callback.CheckoutSession;
    }

    static void AddPairs(Dictionary<string, string> values, string part)
    {
        foreach (var pair in (part ?? "").TrimStart('?', '#').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split(new[] { '=' }, 2);
            values[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] =
                kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
    }
}
