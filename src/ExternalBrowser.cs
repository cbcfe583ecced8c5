/*
 * Opens external web pages in the user's default browser. Each helper either passes a fixed
 * absolute URL to Open, or builds a portal or checkout URL through Global first. Open dismisses
 * the connect drawer, quiets the cursor around the launch, and starts a shell process. Any failure
 * is shown in a native error dialog instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TorroRel;

/// <summary>Open marketing pages in the default browser, not in-app WebUI.</summary>
internal static class ExternalBrowser
{
    public static void Open(IWin32Window? owner, string? url)
    {
        // A null, empty or whitespace URL does nothing: no drawer dismiss and no error dialog.
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            // The drawer is dismissed inside the try, so a failure there is reported in the same
            // error dialog as a failed launch.
            ConnectDrawerLeave.Dismiss(owner);
            // SuppressesWaitCursor is a constant true, so the cursor is quieted both before and
            // after the process launch.
            if (StartupPaint.SuppressesWaitCursor)
                StartupLayered.QuietCursor(owner);
            Process.Start(StartInfo(url));
            if (StartupPaint.SuppressesWaitCursor)
                StartupLayered.QuietCursor(owner);
        }
        catch (Exception ex)
        {
            // The exception text is appended to the message, so the user sees the underlying
            // reason the launch failed.
            NativeOsDialog.Error(owner, "TorroRel", "Couldn't open your browser. " + ex.Message);
        }
    }

    /// <summary>
    /// The start that opens url in the default browser. On Windows UseShellExecute is needed, or
    /// Process.Start treats the string as a program path; Mono's shell launch never runs a
    /// handler, so under Mono xdg-open is started with the URL.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string url) =>
        Type.GetType("Mono.Runtime") is not null
            ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
            : new ProcessStartInfo(url) { UseShellExecute = true };

    /// <summary>
    /// pathAndQuery is relative to the portal base that Global.BrowserPortalUrl builds.
    /// </summary>
    public static void OpenPortal(IWin32Window? owner, string pathAndQuery) =>
        Open(owner, Global.BrowserPortalUrl(pathAndQuery));

    public static void OpenForgotPassword(IWin32Window? owner) =>
        OpenPortal(owner, "login.php?action=forgot_password&embed=1");

    public static void OpenFaq(IWin32Window? owner) =>
        Open(owner, "https://mivizo.com/faq");

    public static void OpenMarketingSupport(IWin32Window? owner) =>
        Open(owner, "https://mivizo.com/support");

    public static void OpenGuides(IWin32Window? owner) =>
        OpenPortal(owner, "installation-guides.php?embed=1");

    public static void OpenPrivacy(IWin32Window? owner) =>
        Open(owner, "https://mivizo.com/legal/privacy-policy");

    public static void OpenTerms(IWin32Window? owner) =>
        Open(owner, "https://mivizo.com/legal/device-terms-of-use");

    public static void OpenAccount(IWin32Window? owner) =>
        OpenPortal(owner, "account.php?embed=1");

    public static void OpenManagePlan(IWin32Window? owner) =>
        OpenPortal(owner, "manage-plan.php?embed=1");

    public static void OpenCancelPlan(IWin32Window? owner) =>
        OpenPortal(owner, "cancel-plan.php?embed=1");

    /// <summary>
    /// This is the only portal path here without the embed=1 query.
    /// </summary>
    public static void OpenBilling(IWin32Window? owner) =>
        OpenPortal(owner, "api/stripe_portal.php");

    /// <summary>
    /// By default monthly is false and coupon is null. Both are handed to Global.BrowserCheckoutUrl
    /// to build the checkout address.
    /// </summary>
    public static void OpenCheckout(IWin32Window? owner, bool monthly = false, string? coupon = null) =>
        Open(owner, Global.BrowserCheckoutUrl(monthly, coupon));
}
