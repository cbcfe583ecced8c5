/*
 * Recognizes, from a URL shown in the embedded portal, whether an account deletion has finished or
 * whether the deletion start page is showing. ShouldComplete first requires the URL's scheme and
 * host to match Global.PortalRoot(). It then merges the query and fragment into one
 * case-insensitive dictionary and looks for a truthy deletion flag or action=deleted.
 * IsDeleteStart calls ShouldComplete first, so a URL that reports completion is never also
 * reported as the start page.
 */
using System;
using System.Collections.Generic;

namespace TorroRel;

/// <summary>Detects a completed portal account deletion redirect.</summary>
internal static class DeleteAccountCompletion
{
    /// <summary>True when the current document indicates deletion already completed on the portal.</summary>
    public static bool ShouldComplete(string? url)
    {
        // Blank input and URLs on another scheme or host are rejected before any parsing, so the
        // same flags on a foreign site never count.
        if (string.IsNullOrWhiteSpace(url) || !IsPortalUrl(url))
        {
            return false;
        }

        var query = QueryOf(url);
        return HasDeletedFlag(query) || IsDeletedAction(query);
    }

    private static bool IsPortalUrl(string url)
    {
        // Only scheme and host are compared; port, path and query are ignored. If either string
        // fails to parse as an absolute URI, the result is false.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && Uri.TryCreate(Global.PortalRoot(), UriKind.Absolute, out var root)
            && string.Equals(uri.Scheme, root.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, root.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True on the delete-account CTA page before the user confirms.</summary>
    public static bool IsDeleteStart(string? url)
    {
        // Completion wins over the start page, so ".../delete-account.php?deleted=1" is treated as
        // finished, not as the start.
        if (string.IsNullOrWhiteSpace(url) || ShouldComplete(url))
        {
            return false;
        }

        var path = PathOf(url);
        // The exact-match branch covers a relative input, which PathOf returns trimmed with no
        // leading slash.
        return path.EndsWith("/delete-account.php", StringComparison.OrdinalIgnoreCase)
            || path.Equals("delete-account.php", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasDeletedFlag(Dictionary<string, string> query)
    {
        // Any one of the four keys with a truthy value is enough. Key lookup ignores case because
        // QueryOf builds the dictionary with an ignore-case comparer.
        return Truthy(Get(query, "deleted"))
            || Truthy(Get(query, "account_deleted"))
            || Truthy(Get(query, "deleted_account"))
            || Truthy(Get(query, "delete_complete"));
    }

    private static bool IsDeletedAction(Dictionary<string, string> query)
    {
        return Matches(Get(query, "action"), "deleted");
    }

    /// <summary>
    /// The value is trimmed and compared ignoring case, so " Yes " matches. "0", "no" and a key
    /// with no value do not.
    /// </summary>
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
        // With no usable absolute URL the dictionary stays empty, so every flag lookup returns
        // null and reads as false.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return values;
        }

        AddPairs(values, uri.Query);
        // Fragment pairs are added after the query, so a key present in both takes its fragment
        // value: "?deleted=0#deleted=1" yields "1". A bare "#" has length 1 and is skipped.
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
            // Splitting into at most two parts keeps any '=' inside the value. A pair with no '='
            // gets an empty value. '+' becomes a space before percent-decoding.
            var kv = pair.Split('=', 2);
            var key = kv[0];
            var value = kv.Length > 1 ? kv[1] : "";
            values[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }

    private static string? Get(Dictionary<string, string> query, string key) =>
        query.TryGetValue(key, out var value) ? value : null;
}
