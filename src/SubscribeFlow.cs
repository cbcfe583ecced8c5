namespace TorroRel;

/// <summary>
/// Sign up / subscribe: the portal checkout in the in-app view; its paid return is confirmed with
/// the portal, which names the account and its plan.
/// </summary>
internal static class SubscribeFlow
{
    /// <summary>
    /// Closing the view gives Cancelled. A paid return applies the account's session
    /// (PortalClient.ApplyEmbedCheckoutAsync) and records the entitlement; Succeeded only when the
    /// plan is active, else Failed after saying so. The busy cover is down when this returns.
    /// </summary>
    public static async Task<SubscribeOutcome> ShowAsync(Form owner)
    {
        try
        {
            SsoCallback callback;
            using (var portal = new PortalWebForm(PortalClient.SignUpUrl(""), SubscribeCopy.Title, captureSubscribe: true))
            {
                await InAppPortal.ShowAsync(owner, portal, authChrome: true);
                if (portal.DialogResult != DialogResult.OK || portal.Result is null)
                    return SubscribeOutcome.Cancelled;
                callback = portal.Result;
            }

            BusyWait.Show(owner, "Checking subscription…");
            await PortalClient.ApplyEmbedCheckoutAsync(callback);
            var active = await PortalClient.HasActiveSubscriptionAsync(callback);
            Global.LastConnectEntitlement = active;
            if (active)
                return SubscribeOutcome.Succeeded;
            NativeOsDialog.Info(owner, SubscribeCopy.Title,
                "The checkout did not finish, so no plan is active yet. You can subscribe again at any time.");
            return SubscribeOutcome.Failed;
        }
        finally
        {
            BusyWait.Hide(owner);
        }
    }
}
