/*
 * Holds the sign-in panel's user-facing strings: field cues, primary button labels and inline
 * error texts.
 */
namespace TorroRel;

/// <summary>Sign-in copy.</summary>
internal static class LoginCopy
{
    public const string Title = "Log In";
    public const string Primary = "Log In";
    public const string PrimaryBusy = "Signing in…";
    public const string EmailCue = "Email / Username";
    public const string PasswordCue = "Password";
    public const string Forgot = "Forgot Password?";

    // Inline errors on the login panel (not modal).
    public const string AuthFailed = "Wrong email or password";
    public const string FieldsRequired = "Enter your email and password";
    /// <summary>
    /// PlanRequiredTitle and PlanRequiredBody form a title and body pair, unlike the single-line
    /// errors above.
    /// </summary>
    public const string PlanRequiredTitle = "Subscription required";
    public const string PlanRequiredBody =
        "An active Mivizo plan is required to connect. Subscribe to use Mivizo on this PC.";

    public static bool AuthFailedUsesModal => false;
}
