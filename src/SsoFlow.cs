namespace TorroRel;

/// <summary>
/// Sign in with Apple or Google: the portal's sign-in page in the in-app view, whose return URL
/// carries the provider's id token; the token is exchanged with the portal and the session
/// applied. Login gets Paid or Unpaid for a signed-in account.
/// </summary>
internal static class SsoFlow
{
    /// <summary>
    /// Closing the view gives Cancelled; a portal that knows no such identity gives
    /// AccountNotFound; a failed exchange shows its message and gives Failed. Otherwise the
    /// session is applied, the privacy preferences pulled, and the account's plan decides Paid or
    /// Unpaid (the pre-connect check when the portal named no status). The busy cover is up again
    /// when this returns.
    /// </summary>
    public static async Task<SsoFinish> AuthenticateAsync(Form owner, SsoIntent intent, bool apple)
    {
        var signup = intent == SsoIntent.Signup;
        var mode = SsoCallback.TokenMode(signup ? "signup" : "login");
        var title = SsoButtonCopy.Title(apple, signup);
        SsoCallback callback;
        using (var portal = new PortalWebForm(SignInUrl(apple, mode), title, captureSso: true))
        {
            await InAppPortal.ShowAsync(owner, portal, authChrome: true);
            BusyWait.Show(owner, "Signing in…");
            if (portal.DialogResult != DialogResult.OK || portal.Result is null)
                return SsoFinish.Cancelled;
            callback = portal.Result;
        }
        if (callback.IsAccountNotFound)
            return SsoFinish.AccountNotFound;

        SsoFinish finish;
        if (!string.IsNullOrWhiteSpace(callback.IdToken))
            finish = apple
                ? await PortalClient.ExchangeAppleIdTokenAsync(callback, mode)
                : await PortalClient.ExchangeGoogleIdTokenAsync(callback, mode);
        else
            // The portal already returned its own session in the URL.
            finish = callback.LooksPaid ? SsoFinish.Paid
                : callback.LooksUnpaid ? SsoFinish.NeedsPayment
                : SsoFinish.SignupReady;

        if (finish == SsoFinish.AccountNotFound)
            return finish;
        if (finish == SsoFinish.Failed)
        {
            NativeOsDialog.Error(owner, title,
                string.IsNullOrWhiteSpace(callback.Error) ? "Sign-in failed. Try again." : callback.Error);
            return finish;
        }

        ApplySession(callback);
        await PortalClient.PullUserPrefsAsync();
        if (finish == SsoFinish.Paid)
            return SsoFinish.Paid;
        if (finish == SsoFinish.NeedsPayment)
            return SsoFinish.Unpaid;
        return await PortalClient.HasActiveSubscriptionAsync(callback) ? SsoFinish.Paid : SsoFinish.Unpaid;
    }

    /// <summary>Asks whether to create an account for a sign-in the portal does not know.</summary>
    public static bool OfferSignUpAfterMissingAccount(IWin32Window owner) =>
        NativeOsDialog.Choose(owner, "No account found",
            "No account uses this sign-in yet. Create one now?", "Sign Up", "Not now");

    /// <summary>
    /// Makes the callback's account the session: email (trimmed, lowercased; a different account
    /// drops the password held), portal token, SSO ids (when the callback names one, both are
    /// replaced), status ("unknown" when blank) and signed in.
    /// </summary>
    public static void ApplySession(SsoCallback callback)
    {
        var email = (callback.Email ?? "").Trim().ToLowerInvariant();
        if (email.Length > 0)
        {
            if (!email.Equals(Global.username, StringComparison.OrdinalIgnoreCase))
                Global.password = "";
            Global.username = email;
        }
        if (!string.IsNullOrWhiteSpace(callback.PortalToken))
            Global.PortalToken = callback.PortalToken.Trim();
        if (!string.IsNullOrWhiteSpace(callback.AppleUserId) || !string.IsNullOrWhiteSpace(callback.GoogleUserId))
        {
            Global.AppleUserId = (callback.AppleUserId ?? "").Trim();
            Global.GoogleUserId = (callback.GoogleUserId ?? "").Trim();
        }
        Global.SubscriptionStatus = string.IsNullOrWhiteSpace(callback.Status) ? "unknown" : callback.Status.Trim();
        Global.Loggedin = true;
    }

    /// <summary>The portal's provider sign-in page; Google's names the web client id it must answer for.</summary>
    static string SignInUrl(bool apple, string mode) =>
        Global.PortalPage("sso.php?embed=1&app=windows&provider=" + (apple ? "apple" : "google") + "&mode=" + mode
            + (apple ? "" : "&client_id=" + Uri.EscapeDataString(GoogleOAuth.WebClientId)));
}
