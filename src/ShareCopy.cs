/*
 * Holds the share pane text, builds invite links and messages from a referral code, and turns the
 * portal's share JSON into a ShareSnapshot. Parse accepts both snake_case and camelCase keys
 * through FirstText, FirstInt and ReadFlag. Each helper takes the first listed key that yields a
 * usable value. DisplayUrl prefers a link supplied by the portal and otherwise builds one with
 * ShareUrl. The Pending properties are mutable static state shared by every caller.
 */
using System;
using System.Text.Json;

namespace TorroRel;

/// <summary>
/// Native Share pane copy, invite links and parsing of the portal share response.
/// </summary>
internal static class ShareCopy
{
    public const string Title = "TorroRel";
    public const string PageTitle = "Share Mivizo";
    public const string Url = "https://mivizo.example";
    /// <summary>Fallback invite link.</summary>
    public const string PortalSignup = "https://portal.mivizo.example/signup.php";
    public const string ApiPath = "api/api_share.php";
    public const string Text = $"Join TorroRel with my code";

    public const string CopyCode = "Copy code";
    public const string CopyLink = "Copy link";
    public const string Share = "Share Mivizo";
    public const string Copied = "Copied.";
    public const string Close = "Close";
    public const string CodeCaption = "Your invite code";
    public const string LinkCaption = "Share link";
    public const string SharesCaption = "Shares";
    public const string RewardCaption = "Current reward";

    public const string Loading = "Loading…";
    public const string Empty = "Your invite code isn’t available yet. Try again in a moment.";
    public const string PlaceholderCode = "————";
    public const string Body = "Share Mivizo. Friends use your invite code at checkout. The portal applies that code to your plan — more shares can mean a cheaper subscription.";
    public const string FallbackBody = "Share isn't available on this PC. Copy the Mivizo link instead.";

    public static bool OpensPortalDownloads => false;
    public static bool UsesCopyLinkFallback => false;
    public static bool UsesCustomPage => true;
    public static bool UsesOsShareUi => true;
    public static bool UsesPageCopyActions => true;
    public static bool PrefersShareApi => true;

    /// <summary>
    /// Whitespace-only codes count as absent, so "  " is handled like null everywhere this check is
    /// used.
    /// </summary>
    public static bool HasCode(string? referral) => !string.IsNullOrWhiteSpace(referral);

    /// <summary>
    /// Shows the trimmed code, or the dash placeholder when there is none.
    /// </summary>
    public static string DisplayCode(string? referral) =>
        HasCode(referral) ? referral!.Trim() : PlaceholderCode;

    /// <summary>Invite link from the referral code; the plain site link when there is none.</summary>
    public static string ShareUrl(string? referral, string? portalRoot = null)
    {
        // Without a code the plain site link is returned and portalRoot is ignored.
        if (!HasCode(referral))
            return Url;
        // The trailing slash is trimmed so the joined path has no double slash.
        string root = string.IsNullOrWhiteSpace(portalRoot)
            ? "https://portal.mivizo.example"
            : portalRoot!.TrimEnd('/');
        // The code is trimmed and escaped; for example, " AB 12 " becomes "AB%2012" in the query
        // value.
        return root + "/signup.php?invite=" + Uri.EscapeDataString(referral!.Trim());
    }

    public static string ShareMessage(string? referral, string? url = null)
    {
        // A code wins. A url is used only when there is no code, and the default site link comes
        // last.
        if (HasCode(referral))
            return $"Join TorroRel with my code {referral!.Trim()}";
        if (!string.IsNullOrWhiteSpace(url))
            return $"Get TorroRel at {url!.Trim()}";
        return $"Get TorroRel at {Url}";
    }

    public static string NativeShareUrl(string? shareUrl) =>
        !string.IsNullOrWhiteSpace(shareUrl) ? shareUrl!.Trim() : Url;

    public static string DisplayUrl(ShareSnapshot snap, string? portalRoot = null)
    {
        // A share_url sent by the portal takes precedence over building a link from the code.
        if (!string.IsNullOrWhiteSpace(snap.ShareUrl))
            return snap.ShareUrl!.Trim();
        return ShareUrl(snap.Code, portalRoot);
    }

    public static ShareSnapshot Parse(string? json)
    {
        // An empty body returns a failed snapshot with the Empty message instead of throwing.
        if (string.IsNullOrWhiteSpace(json))
            return new ShareSnapshot { Ok = false, Error = Empty };
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Either key name may carry the success flag.
            bool ok = ReadFlag(root, "success") || ReadFlag(root, "ok");
            string? code = FirstText(root, "code", "referralCode", "referral_code", "inviteCode", "invite_code");
            // If the first value found is a status word such as "error", the lookup is redone with
            // only the referral-specific keys, which skips "code".
            if (LooksLikeErrorCode(code))
                code = FirstText(root, "referralCode", "referral_code", "inviteCode", "invite_code");
            string? shareUrl = FirstText(root, "share_url", "shareUrl");
            int? count = FirstInt(root, "share_count", "shareCount");
            string? reward = FirstText(root, "current_reward", "currentReward");
            string? discount = FirstText(root, "discountCode", "discount_code");
            bool billing = ReadFlag(root, "billing_pending", "billingPending");
            bool hasCode = HasCode(code);
            return new ShareSnapshot
            {
                Ok = ok || hasCode,
                Code = hasCode ? code!.Trim() : null,
                ShareUrl = string.IsNullOrWhiteSpace(shareUrl) ? null : shareUrl!.Trim(),
                ShareCount = count,
                CurrentReward = reward,
                DiscountCode = discount,
                BillingPending = billing,
                Error = hasCode ? null : Empty,
            };
        }
        catch
        {
            // Malformed JSON, or a root that is not an object (TryGetProperty throws on one),
            // gives the same failed snapshot.
            return new ShareSnapshot { Ok = false, Error = Empty };
        }
    }

    /// <summary>
    /// Only exact, case-sensitive matches count.
    /// </summary>
    static bool LooksLikeErrorCode(string? code) =>
        code == "true" || code == "false" || code == "account_not_found"
        || code == "error" || code == "unauthorized";

    static string? FirstText(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            if (!root.TryGetProperty(name, out JsonElement el))
                continue;
            // Strings must be non-blank and not "true" in any case. Numbers come back as their
            // JSON text, so 4821 gives "4821". Other kinds, such as booleans, move on to the next
            // key.
            if (el.ValueKind == JsonValueKind.String)
            {
                string? s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s) && !s!.Equals("true", StringComparison.OrdinalIgnoreCase))
                    return s.Trim();
            }
            else if (el.ValueKind == JsonValueKind.Number)
                return el.ToString();
        }
        return null;
    }

    static int? FirstInt(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            if (!root.TryGetProperty(name, out JsonElement el))
                continue;
            // Numbers with fractions or beyond int range fail TryGetInt32 and move on to the next
            // key. The string "12" parses to 12.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int n))
                return n;
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int m))
                return m;
        }
        return null;
    }

    static bool ReadFlag(JsonElement root, params string[] names)
    {
        foreach (string name in names)
        {
            if (!root.TryGetProperty(name, out JsonElement el))
                continue;
            // Only JSON true or the string "true" in any case counts. Values such as false, 1 or
            // "yes" move on to the next key, and when no key matches the result is false.
            if (el.ValueKind == JsonValueKind.True)
                return true;
            if (el.ValueKind == JsonValueKind.String &&
                el.GetString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true)
                return true;
        }
        return false;
    }

    /// <summary>Pending title/text/url consumed on first page paint.</summary>
    public static string PendingTitle { get; set; } = Title;
    /// <summary>
    /// Defaults to Text, the message with no code appended.
    /// </summary>
    public static string PendingText { get; set; } = Text;
    public static string PendingUrl { get; set; } = Url;
}
