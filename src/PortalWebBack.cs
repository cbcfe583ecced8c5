/*
 * Classifies the WebView's current URL by host and path to decide whether handling should stay
 * inside the WebView. StayInWebView applies rules in order: SSO capture always declines, provider
 * sign-in pages always stay, and the subscribe root or an empty history declines. After that, only
 * subscribe-flow pages stay. A URL that cannot be parsed as absolute is treated as a raw path with
 * no host.
 */
using System;

namespace TorroRel
{
    /// <summary>In-app subscribe and SSO pages stay inside the WebView.</summary>
    internal static class PortalWebBack
    {
        /// <summary>
        /// Example: captureSso false, canGoBack true, a URL ending in mobile/start_checkout.php. It
        /// is not a provider page and not the root, so IsSubscribeFlow returns true. The same
        /// inputs on signup.php return false.
        /// </summary>
        public static bool StayInWebView(bool captureSso, bool canGoBack, string currentUrl)
        {
            if (captureSso)
                return false;
            if (IsProviderAuth(currentUrl))
                return true;
            if (IsSubscribeRoot(currentUrl) || !canGoBack)
                return false;
            return IsSubscribeFlow(currentUrl);
        }

        public static bool IsSubscribeRoot(string? url)
        {
            var path = PathOf(url);
            // A relative string such as "mobile/signup.php" reaches here unchanged from PathOf,
            // which is why the exact-match case exists.
            return path.EndsWith("/mobile/signup.php", StringComparison.OrdinalIgnoreCase)
                   || path.Equals("mobile/signup.php", StringComparison.OrdinalIgnoreCase)
                   || path.EndsWith("/signup.php", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSubscribeFlow(string? url)
        {
            if (IsSubscribeRoot(url))
                return true;
            var path = PathOf(url);
            return path.Contains("start_checkout.php", StringComparison.OrdinalIgnoreCase)
                   || path.Contains("mobile/start_checkout.php", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Apple Sign-In / Google OAuth hosts (match Mivizo portal flow).</summary>
        public static bool IsProviderAuth(string? url)
        {
            var host = HostOf(url);
            var path = PathOf(url);
            if (host.Contains("appleid.apple.com", StringComparison.OrdinalIgnoreCase)
                || host.Contains("idmsa.apple.com", StringComparison.OrdinalIgnoreCase))
                return true;
            if (host.Contains("accounts.google.com", StringComparison.OrdinalIgnoreCase))
                return true;
            // Any host ending in google.com counts when the path contains an OAuth or sign-in
            // segment, such as /o/oauth2 or /signin.
            if (host.EndsWith("google.com", StringComparison.OrdinalIgnoreCase)
                && (path.Contains("/o/oauth", StringComparison.OrdinalIgnoreCase)
                    || path.Contains("/signin", StringComparison.OrdinalIgnoreCase)))
                return true;
            return false;
        }

        static string PathOf(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            // Input that is not an absolute URL is returned trimmed as-is, including any query
            // text.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return url.Trim();
            return (uri.AbsolutePath ?? "").Trim();
        }

        static string HostOf(string? url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return "";
            return uri.Host ?? "";
        }
    }
}
