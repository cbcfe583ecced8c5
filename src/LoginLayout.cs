/*
 * Gives fixed vertical positions in logical pixels for the login stack. The divider and the Apple
 * and Google buttons are chained below the primary button with a 16px gap each. The sign-up link
 * is pinned to the bottom of a 720px content area.
 */
namespace TorroRel;

/// <summary>
/// Login panel geometry — 16px rhythm, single stack.
/// </summary>
internal static class LoginLayout
{
    public const int WordmarkTop = 28;
    public const int TitleTop = 96, TitleHeight = 48;

    public const int EmailLabelTop = 164;
    public const int EmailFieldTop = 186;
    public const int PasswordLabelTop = 246;
    public const int PasswordFieldTop = 268;
    /// <summary>Inline error above Forgot Password?.</summary>
    public const int ErrorTop = 316;
    public const int ForgotTop = 338;
    public const int ButtonTop = 368, ButtonHeight = 44;

    public const int OrHeight = 16;
    public const int SsoHeight = 44;
    public const int StackGap = 16;

    public const int SignUpHeight = 28;
    public const int SignUpBottomMargin = 28;

    public const int ContentHeight = 720;

    public static int Below(int previousBottom) => previousBottom + StackGap;
    public static int After(int top, int height) => top + height + StackGap;

    /// <summary>
    /// With ButtonTop 368 and height 44, OrTop is 428, AppleTop is 460 and GoogleTop is 520.
    /// </summary>
    public static int OrTop => After(ButtonTop, ButtonHeight);
    public static int AppleTop => After(OrTop, OrHeight);
    public static int GoogleTop => After(AppleTop, SsoHeight);
    /// <summary>
    /// SignUpTop = 720 - 28 - 28 = 664, so SignUpGap = 664 - (520 + 44) = 100. That gap shrinks as
    /// rows are added above.
    /// </summary>
    public static int SignUpTop => ContentHeight - SignUpBottomMargin - SignUpHeight;
    public static int SignUpGap => SignUpTop - (GoogleTop + SsoHeight);
}
