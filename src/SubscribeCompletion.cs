/*
 * Decides whether a URL in the embedded portal marks a finished paid subscription, and if so
 * builds an SsoCallback from it. ShouldComplete applies its checks in order. It first rejects
 * provider sign-in URLs and anything not on the portal's scheme and host. It then rejects an
 * unpaid return to the subscribe root. Finally it accepts the preferred account page, any truthy
 * checkout_complete flag, or the confirmation page when it carries a checkout id. Query and
 * fragment pairs are merged into one case-insensitive dictionary that every check reads.
 */
using System;
using System.Collections.Generic;

namespace TorroRel;

/// <summary>Detects a fully paid portal account return.</summary>
internal static class SubscribeCompletion
{
    public const string CheckoutCompleteKey = "checkout_complete";
    /// <summary>
    /// Matched as a substring of the path, not as an exact file name, in IsStripeConfirmation.
    /// </summary>
    public const string ConfirmationFile = "stripe_confirmation.php";

    /// <summary>Preferred portal destination after subscribing.</summary>
    public const string PreferredWatchUrl =
        "https://portal.vpnservice.example/mobile/account.php?embed=1&checkout_complete=1";

    /// <summary>When a navigation URL is a successful paid return, build a callback.</summary>
    public static bool ShouldComplete(string? url, out SsoCallback? callback)
    {
        callback = null;
        // Provider sign-in URLs are rejected before anything else, whatever flags they carry.
        if (string.IsNullOrWhiteSpace(url) || PortalWebBack.IsProviderAuth(url))
        {
            return false;
        }

        if (!IsPortalUrl(url))
        {
            return false;
        }

        // A subscribe-root URL is accepted only if it also carries checkout_complete or a
        // confirmation checkout id; a bare root return is rejected here.
        if (IsUnpaidSignupReturn(url))
        {
            return false;
        }

        // Any one of the three signals is enough; together they are the only ways this method
        // returns true.
        if (!IsPreferredWatch(url) && !IsCheckoutComplete(url) && !IsStripeConfirmation(url))
        {
            return false;
        }

        callback = FromPaidUrl(url);
        return true;
    }

    public static bool IsPreferredWatch(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var path = PathOf(url);
        // The path must end in /mobile/account.php (or equal the relative form), and both embed
        // and checkout_complete must be truthy. "account.php?embed=1&checkout_complete=1" passes,
        // while "embed=0" fails.
        if (!(path.EndsWith("/mobile/account.php", StringComparison.OrdinalIgnoreCase)
              || path.Equals("mobile/account.php", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var query = QueryOf(url);
        return HasEmbed(query) && Truthy(Get(query, CheckoutCompleteKey));
    }

    public static bool IsCheckoutComplete(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Ignores the path, so any URL with checkout_complete=1, true or yes counts, in the query
        // or in the fragment.
        return Truthy(Get(QueryOf(url), CheckoutCompleteKey));
    }

    public static bool IsStripeConfirmation(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // A substring test, so any path containing the file name qualifies, but only when a
        // checkout id is also present.
        if (!PathOf(url).Contains(ConfirmationFile, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return CheckoutId(url) is not null;
    }

    /// <summary>Public signup return on the base portal URL must stay on signup when payment did not finish.</summary>
    public static bool IsUnpaidSignupReturn(string? url)
    {
        if (!PortalWebBack.IsSubscribeRoot(url))
        {
            return false;
        }

        return !IsCheckoutComplete(url) && !IsStripeConfirmation(url);
    }

    public static string? CheckoutId(string? url)
    {
        var query = QueryOf(url);
        // Takes the first non-blank of checkout, checkout_session_id and session_id, in that
        // order. "?session_id=a&checkout=b" gives "b", and "?checkout=&session_id=c" gives "c".
        return First(Get(query, "checkout"), Get(query, "checkout_session_id"), Get(query, "session_id"));
    }

    private static SsoCallback FromPaidUrl(string url)
    {
        // Starts with status "active" and the URL's checkout id. If the URL also parses as an
        // SsoCallback, the token, email and user ids are copied, and its status replaces "active"
        // only when it is not blank.
        var result = new SsoCallback { CheckoutSession = CheckoutId(url), Status = "active" };
        if (SsoCallback.TryParse(url, out var parsed))
        {
            result.PortalToken = parsed.PortalToken;
            result.Email = parsed.Email;
            result.AppleUserId = parsed.AppleUserId;
            result.GoogleUserId = parsed.GoogleUserId;
            if (!string.IsNullOrWhiteSpace(parsed.Status))
            {
                result.Status = parsed.Status;
            }
        }
        return result;
    }

    private static bool IsPortalUrl(string url)
    {
        // Compares scheme and host only, ignoring port, path and query; a URL that does not parse
        // as absolute is rejected.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && Uri.TryCreate(Global.PortalRoot(), UriKind.Absolute, out var root)
            && string.Equals(uri.Scheme, root.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, root.Host, StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasEmbed(Dictionary<string, string> query) => Truthy(Get(query, "embed"));

    private static bool Truthy(string? value) => Matches(value, "1", "true", "yes");

    private static bool Matches(string? value, params string[] expected)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var item in expected)
        {
            if (string.Equals(value.Trim(), item, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static string PathOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return "";
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return url.Trim();
        }

        return (uri.AbsolutePath ?? "").Trim();
    }

    private static Dictionary<string, string> QueryOf(string? url)
    {
        // Keys compare ignoring case, so "Checkout_Complete=1" matches CheckoutCompleteKey.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return values;
        }

        AddPairs(values, uri.Query);
        // Fragment pairs are added after the query pairs and override them:
        // "?checkout=a#checkout=b" yields "b".
        if (!string.IsNullOrEmpty(uri.Fragment) && uri.Fragment.Length > 1)
        {
            AddPairs(values, uri.Fragment.TrimStart('#'));
        }

        return values;
    }

    private static void AddPairs(Dictionary<string, string> values, string query)
    {
        foreach (var pair in query.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps any '=' inside the value. A key with no '='
            // maps to an empty string, which Truthy treats as false.
            var kv = pair.Split('=', 2);
            var key = kv[0];
            var value = kv.Length > 1 ? kv[1] : "";
            values[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }

    private static string? Get(Dictionary<string, string> query, string key) =>
        query.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Whitespace-only values are skipped like null. The result is null only when all candidates
    /// are blank.
    /// </summary>
    private static string? First(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
