/*
 * Holds the text for the pane shown after signup. Its flags mark it as a native pane, not a portal
 * page or app dialog, painted without logo or circuit art.
 */
namespace TorroRel;

/// <summary>
/// Post-signup native pane. Sign-in or signup → this → Continue.
/// </summary>
internal static class SignupSuccessCopy
{
    public const string Title = "Success! You can now sign in";
    public const string Body =
        "Continue logs you into the app. A password is not required to connect. " +
        "You may get an email to set one if you want.";
    public const string Continue = "Continue";

    public static bool UsesNativePane => true;
    public static bool UsesPortalPage => false;
    public static bool UsesAppDialog => false;
    public static bool PaintsLogo => false;
    public static bool PaintsCircuit => false;
}
