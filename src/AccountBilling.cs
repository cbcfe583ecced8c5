namespace TorroRel;

/// <summary>Which portal statuses count as a paid plan, and when Connect must wait for one.</summary>
internal static class AccountBilling
{
    static readonly string[] PaidStatuses = { "active", "trialing", "paid", "premium", "lifetime" };

    /// <summary>Trimmed and case-insensitive; blank, "unknown" and every other word are unpaid.</summary>
    public static bool IsPaidStatus(string? status) =>
        !string.IsNullOrWhiteSpace(status)
        && PaidStatuses.Contains(status!.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>A signed-in account that needs a plan subscribes first, unless fair use covers it.</summary>
    public static bool MustSubscribeBeforeConnect(bool loggedIn, bool needsPortalSubscribe, bool fairUseActive) =>
        loggedIn && needsPortalSubscribe && !fairUseActive;
}
