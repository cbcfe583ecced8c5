namespace TorroRel;

/// <summary>
/// SSO labels — "Sign in" on login, "Continue" on signup.
/// </summary>
internal static class SsoButtonCopy
{
    public const string AppleSignIn = "Sign in with Apple";
    public const string GoogleSignIn = "Sign in with Google";
    public const string AppleContinue = "Continue with Apple";
    public const string GoogleContinue = "Continue with Google";

    /// <summary>
    /// The signup flag picks the wording, e.g. Title(false, true) gives "Continue with Google".
    /// </summary>
    public static string Title(bool apple, bool signup)
        => apple ? (signup ? AppleContinue : AppleSignIn)
                 : (signup ? GoogleContinue : GoogleSignIn);
}
