/*
 * Holds the subscribe pane strings: plan name, promo toggle labels, coupon cue, and the annual and
 * monthly price cards. Annual is the default, and only the annual card shows the popular badge.
 */
namespace TorroRel;

/// <summary>
/// Subscribe pane copy and price card text.
/// </summary>
internal static class SubscribeCopy
{
    public const string Title = "Subscribe";
    public const string Plan = "High Speed VPN Service";
    public const string Popular = "Most popular";
    public const string Cta = "Subscribe";
    /// <summary>
    /// The trailing plus and minus mark the promo section's collapsed and expanded states.
    /// </summary>
    public const string PromoClosed = "Promo Code +";
    public const string PromoOpen = "Promo Code −";
    public const string CouponCue = "COUPON CODE";
    public const string Apply = "Apply";
    public const string Guarantee = "30-day money-back · up to 5 devices";
    public const string HaveAccount = "Already have an account?";
    public const string LogIn = "Log In";
    public const string Restore = "Restore Purchases";

    /// <summary>
    /// Prices are plain display text and none is derived from another, so changing AnnualPrice
    /// leaves AnnualYear as it is.
    /// </summary>
    public const string AnnualPrice = "$3.59";
    public const string AnnualPeriod = "per month";
    public const string AnnualBilling = $"Billed annually. Cancel anytime.";
    public const string AnnualYear = "$43.00/year";

    public const string MonthlyPrice = "$3.99";
    public const string MonthlyPeriod = "per month";
    public const string MonthlyBilling = "Billed monthly. Cancel anytime.";

    public static bool DefaultAnnual => true;
    public static bool ShowPopular(bool annual) => annual;
    public static bool UsesNativePage => false;
}
