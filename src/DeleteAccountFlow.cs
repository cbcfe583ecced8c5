/*
 * Runs the account-deletion gate as a loop of native dialogs. It asks the user to cancel the plan
 * first, then confirms, then shows the in-app delete portal, and it reports true only when that
 * portal closes with OK. The static InFlight flag guards against a second run while one is open.
 * Every await uses ConfigureAwait(true) so each dialog is raised back on the UI context that owns
 * the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorroRel;

/// <summary>
/// Two-step native gate + in-app portal (no external browser).
/// </summary>
internal static class DeleteAccountFlow
{
    /// <summary>
    /// True for the whole of a RunAsync call, including every dialog and portal it shows.
    /// </summary>
    public static bool InFlight { get; private set; }

    public static async Task<bool> RunAsync(IWin32Window owner)
    {
        // A second call made while a run is open returns false at once and shows nothing.
        if (InFlight)
            return false;

        InFlight = true;
        try
        {
            return await RunCoreAsync(owner).ConfigureAwait(true);
        }
        finally
        {
            // This runs in finally, so the flag is cleared even when a dialog or portal throws,
            // and later calls are not blocked.
            InFlight = false;
        }
    }

    private static async Task<bool> RunCoreAsync(IWin32Window owner)
    {
        while (true)
        {
            var plan = NativeOsDialog.Pick(
                owner,
                "Cancel your plan first",
                "Deleting your Mivizo account does not cancel billing. Cancel your plan first or you may still be charged.\n\nIf your subscription is managed on another platform (Apple), please make sure you have cancelled the plan through there.",
                "Cancel plan",
                "Continue to delete",
                "Back");
            // Index 0 is the first button, "Cancel plan". After that portal closes, the loop goes
            // back and shows the same gate again.
            if (plan == 0)
            {
                await OpenCancelPlanAsync(owner).ConfigureAwait(true);
                continue;
            }

            // Index 1 is "Continue to delete". Any other value, such as Back, ends the flow with
            // false.
            if (plan != 1)
                return false;
            if (!NativeOsDialog.Confirm(
                    owner,
                    "Delete account",
                    "This permanently deletes your Mivizo account and cannot be undone."))
                return false;

            // Only a portal that closes with DialogResult.OK counts as a deletion. Any other close
            // ends the flow without the success dialog.
            if (!await ShowAsync(owner).ConfigureAwait(true))
                return false;
            NativeOsDialog.Info(owner, "Account deleted", "Your Mivizo account has been deleted.");
            return true;
        }
    }

    public static async Task<bool> ShowAsync(IWin32Window owner)
    {
        using var portal = await InAppPortal
            .OpenAsync(
                owner,
                Global.DeleteAccountUrl(),
                "Delete account",
                authAfterReady: false,
                startHidden: false,
                authChrome: true)
            .ConfigureAwait(true);
        return portal.DialogResult == DialogResult.OK;
    }

    private static async Task OpenCancelPlanAsync(IWin32Window owner)
    {
        // The portal's result is ignored here. It is disposed when it closes, and control then
        // returns to the gate loop.
        using var portal = await InAppPortal
            .OpenAsync(
                owner,
                Global.CancelPlanEmbedUrl(),
                "Cancel plan",
                authAfterReady: false,
                startHidden: false,
                authChrome: false)
            .ConfigureAwait(true);
    }
}
