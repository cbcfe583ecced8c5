namespace TorroRel;

/// <summary>
/// Shows the success pane after signup, a signup from the Subscribe page,
/// or a return from checkout — unless already on the connect screen.
/// </summary>
internal static class SignupSuccessPolicy
{
    public static bool ShouldShow(bool fromSubscribeWebView, bool signupIntent,
        bool afterCheckout, bool alreadyOnConnect)
    {
        // Being on the connect screen overrides every trigger. Otherwise any one trigger is
        // enough.
        if (alreadyOnConnect)
            return false;
        return fromSubscribeWebView || signupIntent || afterCheckout;
    }
}
