/*
 * Holds the fixed copy, flags, layout numbers and small pure helpers for first run and the startup
 * splash. It also has three pieces with side effects: FirstRunFlags.Reset clears the stored
 * first-run flags, PrivacyPrefsStore saves the optional toggles locally and then calls the portal
 * sync, and NativeNotificationAsk shows a task dialog. FirstRunGate.ShouldShow reads the same
 * three flags that Reset clears, so a reset makes first run show again. Most members are constant
 * policy properties that other screens read instead of hard-coding the rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorroRel;

/// <summary>Privacy and notification copy for first run.</summary>
internal static class FirstRunCopy
{
    public const string PrivacyTitle = "Your Privacy";
    public const string PrivacyBody =
        "Mivizo uses your account details to run the VPN on this PC. Please read our Privacy Policy before you continue.";
    public const string PrivacyPolicy = "Privacy Policy";
    public const string Accept = "Accept";
    public const string Customize = "Customise your privacy";
    public const string CustomizeTitle = "Customise your privacy";
    public const string Required = "Required";
    public const string BillingDetails = "Billing details";
    public const string UsernameEmail = "Username / account email";
    public const string RequiredCaption = "Needed to run the VPN and billing.";
    public const string Optional = "Optional";
    public const string Marketing = "Advertising and marketing emails";
    public const string Analytics = "Analytics to help improve the app";
    public const string Confirm = "Confirm";

    public const string NotificationsTitle = "Notifications";
    public const string NotificationsBody =
        "Mivizo can tell you when the VPN connects or disconnects on this PC.";
    public const string Allow = "Allow";
    public const string NotNow = "Not now";

    /// <summary>
    /// The order of the first-run screens, from first to last.
    /// </summary>
    public static readonly string[] Flow = { "Splash", "Privacy", "Welcome" };

    public static bool CustomizeIsLink => true;

    /// <summary>Native Windows notification ask shows after privacy Accept.</summary>
    public static bool HasCustomNotificationsSlide => false;

    /// <summary>
    /// Both checks are ordinal and case-sensitive. For example, "on this pc" fails because it is
    /// lowercase, and a text holding both "this PC" and "this Mac" also fails.
    /// </summary>
    public static bool UsesPcWording(string text) =>
        text.Contains("this PC", StringComparison.Ordinal) &&
        !text.Contains("this Mac", StringComparison.Ordinal);
}

/// <summary>Privacy toggles.</summary>
internal static class PrivacyPrefs
{
    /// <summary>Required toggles are locked on; optional toggles stay switchable.</summary>
    public static bool RequiredTogglesEnabled => false;

    /// <summary>
    /// Billing + username are recorded as required.
    /// </summary>
    public static bool BillingRequired => true;
    public static bool UsernameRequired => true;

    /// <summary>
    /// These entries are the exact title strings that RowIsLocked compares against, so renaming the
    /// copy constants keeps the match.
    /// </summary>
    public static readonly string[] RequiredRows =
        { FirstRunCopy.BillingDetails, FirstRunCopy.UsernameEmail };

    public static readonly string[] OptionalRows =
        { FirstRunCopy.Marketing, FirstRunCopy.Analytics };

    /// <summary>Required rows paint as locked (muted), not as greyed-out switches.</summary>
    public static bool RequiredRowsLookDisabled => true;

    /// <summary>
    /// Both optional toggles start switched on.
    /// </summary>
    public static bool DefaultMarketing => true;
    public static bool DefaultAnalytics => true;

    public const string PortalSyncPath = "api/user_prefs.php";

    /// <summary>
    /// PortalSyncPath is a non-empty constant, so this is true.
    /// </summary>
    public static bool HasPortalEndpoint => !string.IsNullOrWhiteSpace(PortalSyncPath);

    /// <summary>
    /// A title is locked only when it exactly equals one of the required titles under an ordinal
    /// compare. Case or spacing differences return false.
    /// </summary>
    public static bool RowIsLocked(string title)
    {
        foreach (var row in RequiredRows)
        {
            if (string.Equals(row, title, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A title is editable only when it is one of the two optional titles. A title that is neither
    /// locked nor editable returns false from both methods.
    /// </summary>
    public static bool RowIsEditable(string title)
    {
        foreach (var row in OptionalRows)
        {
            if (string.Equals(row, title, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>Marketing toggle string for the NewsOffers value.</summary>
    public static string NewsOffersValue(bool marketing) =>
        marketing ? "Subscribed" : "Unsubscribed";

    /// <summary>
    /// Input is trimmed and compared case-insensitively. "Subscribed", "1", "true" and "yes" give
    /// true, and any other value, null included, gives false. This accepts the NewsOffersValue
    /// output as well as boolean-style forms.
    /// </summary>
    public static bool ParseNewsOffers(string? value)
    {
        var trimmed = (value ?? "").Trim();
        return trimmed.Equals("Subscribed", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Explicit off values return false first. Then only "1", "true", "yes" and "on" return true,
    /// so unknown text, empty or null also gives false.
    /// </summary>
    public static bool ParseAnalytics(string? value)
    {
        var trimmed = (value ?? "").Trim();
        if (trimmed.Equals("0", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("false", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("no", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("off", StringComparison.OrdinalIgnoreCase))
            return false;

        return trimmed.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("on", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Native OS prompt — Windows notifications (no Mac equivalent).</summary>
internal static class NativeNotificationPrompt
{
    /// <summary>
    /// These alias the first-run copy, so both prompts show the same wording.
    /// </summary>
    public const string Title = FirstRunCopy.NotificationsTitle;
    public const string Body = FirstRunCopy.NotificationsBody;
    public const string Allow = FirstRunCopy.Allow;
    public const string NotNow = FirstRunCopy.NotNow;

    /// <summary>Show a real Windows dialog — no embedded first-run page for this ask.</summary>
    public static bool UsesOsDialog => true;

    /// <summary>Legacy toggle; prefer <see cref="UsesOsDialog"/>.</summary>
    public static bool UsesFirstRunSlide => false;
}

/// <summary>
/// First-paint rules shared by MainForm startup paint.
/// </summary>
internal static class StartupPaint
{
    /// <summary>WM_ERASEBKGND — never let Windows call OnPaintBackground on a layered window.</summary>
    public const int WmEraseBkgnd = 0x14;

    /// <summary>Hide auth chrome until Splash has painted.</summary>
    public static bool HidesAuthChromeUntilSplash => true;

    /// <summary>
    /// Fixed policy flags read by the startup paint code. None of them change at runtime.
    /// </summary>
    public static bool DefersAuthChromeUntilSplashDone => true;
    public static bool FirstFrameIsSplash => true;
    public static bool UsesOpaqueSplash => true;
    public static bool OpacityZeroUntilReady => true;
    public static bool LayeredUntilSplashPainted => true;
    public static bool UsesNavyClassBrush => true;
    public static bool SuppressesEraseWhite => true;
    public static bool KeepsSplashUntilNextReady => true;

    public static bool ConstructsProgressBar => false;
    public static bool WarmsCircuitBeforeRun => true;
    public static bool PaintsCircuitInOnPaint => true;

    /// <summary>Legacy flag — first-run pages still use the hero circuit painter.</summary>
    public static bool FirstRunPagesPaintCircuit => true;

    /// <summary>First-run Sign Up / Log In use the same hero circuit preview as the splash logo.</summary>
    public static bool LoginUsesCircuitSurface => true;

    public static bool PresentsOnlyAfterSplashSized => true;
    public static bool RevealsWithoutPaint => true;
    public static bool PresentsOnShownWhenSized => true;
    public static bool ReleasesAllowTransparencyAfterPresent => true;
    public static bool PaintsSplashAfterPresent => true;
    public static bool RestoresSourceOverAfterCircuit => true;
    public static bool RevealsNextSurfaceAfterSplash => true;
    public static bool BuildsFirstRunDuringSplash => false;
    public static bool UnlayersAfterSplash => true;

    public static bool SuppressesWaitCursor => true;
    public static bool ConnectAppliesNavyBrush => true;
    public static bool PortalClosePaintsHostFirst => true;

    /// <summary>
    /// For WM_ERASEBKGND the handler reports the message as handled, with result 1 (non-zero means
    /// the background was erased), so the default white erase is skipped. For every other message
    /// the result is zero and the caller goes on with normal processing.
    /// </summary>
    public static bool SwallowErase(int msg, out nint result)
    {
        if (msg != WmEraseBkgnd)
        {
            result = IntPtr.Zero;
            return false;
        }

        result = new IntPtr(1);
        return true;
    }

    /// <summary>
    /// Both minimums must be met. For example, 468×359 is too small.
    /// </summary>
    public static bool SplashHasPaintSize(int width, int height) =>
        width >= 468 && height >= 360;

    /// <summary>Present only after the full form has laid out.</summary>
    public static bool CanRevealSplash(bool allowPresent, bool splashSized, bool painted) =>
        allowPresent && splashSized && (RevealsWithoutPaint || painted);
}

/// <summary>
/// Splash timing + logo layout.
/// </summary>
internal static class SplashTiming
{
    /// <summary>
    /// A 16 ms tick is about 60 frames per second.
    /// </summary>
    public const int TickMs = 16;
    public const int FadeInMs = 420;
    public const int HoldMs = 480;
    public const int FadeOutMs = 420;
    /// <summary>
    /// 420 + 480 + 420 = 1320 ms for one full splash.
    /// </summary>
    public static int TotalMs => FadeInMs + HoldMs + FadeOutMs;

    public static bool PreservesAspect => true;
    public static bool PaintsLogoSourceOver => true;

    /// <summary>
    /// Stacked client logo: glyph + wordmark, knock-out black, no extra fill behind.
    /// </summary>
    public const string StackedFile = "MivizoStackedWhite.png";
    public const string StackedMd5 = "e9f69364c29beefd4fda5689374bbfb3";
    public const int StackedWidth = 220;
    public const int StackedHeight = 248;
    /// <summary>Pixels max R,G,B at or below this become transparent (catches dark fringe/noise).</summary>
    public const int KnockOutBlackMax = 18;
    public static bool UsesStackedLogo => true;
    public static bool KnockOutStackedBlack => true;
    public static bool CopiesStackedLogoToOutput => true;
    public static bool SkipsKnockOutWhenInvalid => true;
    public static bool NeverThrowsOnMissingStacked => true;

    /// <summary>
    /// Centers a fixed box on the canvas and fits the image inside it, keeping the aspect ratio.
    /// For example, a 3934×1031 image on a 937×720 canvas gives a 220×248 box at (358, 236). The
    /// scale is min(220/3934, 248/1031) ≈ 0.0559, so the image is drawn at 220×58 and positioned at
    /// (358, 331). When the image has a zero or negative dimension, the whole box is returned
    /// instead.
    /// </summary>
    public static (int X, int Y, int Width, int Height) LogoDest(
        int imageWidth,
        int imageHeight,
        int canvasWidth,
        int canvasHeight)
    {
        // UsesStackedLogo is true, so the 220×248 box is used and the 280×50 box is not.
        var boxW = UsesStackedLogo ? StackedWidth : 280;
        var boxH = UsesStackedLogo ? StackedHeight : 50;
        var boxX = (canvasWidth - boxW) / 2;
        var boxY = (canvasHeight - boxH) / 2;
        if (imageWidth <= 0 || imageHeight <= 0)
            return (boxX, boxY, boxW, boxH);

        var scale = Math.Min(boxW / (float)imageWidth, boxH / (float)imageHeight);
        // Math.Max keeps each drawn edge at least 1 pixel, even for extreme aspect ratios.
        var destW = Math.Max(1, (int)Math.Round(imageWidth * scale));
        var destH = Math.Max(1, (int)Math.Round(imageHeight * scale));
        return (
            boxX + (boxW - destW) / 2,
            boxY + (boxH - destH) / 2,
            destW,
            destH);
    }
}

/// <summary>
/// GDI+ decode limits before bitmap allocation — large logos (e.g. 3934×1031) must not
/// load at source size and spike CPU on splash / first-run.
/// </summary>
internal static class SplashImageGuard
{
    public const int MinEdge = 1;
    /// <summary>Max edge for knock-out resizes (single modest bitmap).</summary>
    public const int MaxKnockOutEdge = 2048;
    /// <summary>Hard cap for any CreateBitmap (GDI+ input pixel limit).</summary>
    public const int MaxBitmapEdge = 4096;

    /// <summary>
    /// Both edges must be in the range 1 to 4096 inclusive.
    /// </summary>
    public static bool CanCreateBitmap(int width, int height) =>
        width >= MinEdge && height >= MinEdge && width <= MaxBitmapEdge && height <= MaxBitmapEdge;

    /// <summary>
    /// Knock-out needs both edges at most 2048 on top of the bitmap limit. For example, 3000×1000
    /// can be created but cannot be knocked out.
    /// </summary>
    public static bool CanKnockOut(int width, int height) =>
        CanCreateBitmap(width, height) &&
        width <= MaxKnockOutEdge && height <= MaxKnockOutEdge;

    public static bool CanDrawImage(int width, int height) =>
        CanCreateBitmap(width, height);

    /// <summary>
    /// Exact match only. The swapped form 720×937 is tested separately.
    /// </summary>
    public static bool IsAuthClient(int width, int height) =>
        width == 937 && height == 720;

    public static bool IsSwappedAuthClient(int width, int height) =>
        width == 720 && height == 937;

    /// <summary>
    /// This checks the fixed pair 937×720, which is not the swapped size, so it returns true.
    /// </summary>
    public static bool AuthIsHomeWidth() =>
        !IsSwappedAuthClient(937, 720);
}

/// <summary>
/// Native privacy toggle chrome.
/// </summary>
internal static class PrivacySwitchChrome
{
    /// <summary>GDI+ pill track + thumb.</summary>
    public static bool OwnerDrawn => true;

    /// <summary>Clear backdrop behind the switch.</summary>
    public static bool TransparentBackdrop => true;

    public static bool LockedLooksDisabled => true;
}

/// <summary>First-run button and text layout.</summary>
internal static class FirstRunLayout
{
    /// <summary>
    /// Layout values in pixels, measured from the top or bottom of a first-run page.
    /// </summary>
    public const int BottomMargin = 48;
    public const int ButtonGap = 16;
    public const int LinkRow = 28;
    public const int ButtonHeight = 48;
    public const int PrivacyButtonWidth = 400;
    public const int WelcomeButtonWidth = 360;

    public const int TitleTop = 248;
    public const int BodyTop = 296;
    public const int PolicyTop = 372;
    public const int WelcomeArtTop = 108;
    public const int WelcomeHeadlineTop = 336;
    public const int WelcomeBodyTop = 380;

    public const int ChevronWidth = 12;
    public const int ChevronHeight = 18;

    public static bool GhostIsOutline => true;

    /// <summary>Lower primary tap zone (Accept / Log In / Confirm).</summary>
    public static int LowerPrimaryTop(int pageHeight) =>
        pageHeight - BottomMargin - ButtonHeight;

    /// <summary>Upper primary tap zone on Welcome (Sign Up with Log In beneath).</summary>
    public static int UpperPrimaryTop(int pageHeight) =>
        LowerPrimaryTop(pageHeight) - ButtonGap - ButtonHeight;

    /// <summary>
    /// Leaves room for the link row under Accept. For a 720 page: 720 − 48 − 28 − 48 = 596.
    /// </summary>
    public static int PrivacyAcceptTop(int pageHeight) =>
        pageHeight - BottomMargin - LinkRow - ButtonHeight;

    /// <summary>
    /// The Customise link sits 20 px above the bottom margin. For a 720 page this is 652.
    /// </summary>
    public static int PrivacyCustomizeTop(int pageHeight) =>
        pageHeight - BottomMargin - 20;

    public static int ConfirmTop(int pageHeight) =>
        LowerPrimaryTop(pageHeight);

    public static int WelcomeSignUpTop(int pageHeight) =>
        UpperPrimaryTop(pageHeight);

    public static int WelcomeLogInTop(int pageHeight) =>
        LowerPrimaryTop(pageHeight);

    /// <summary>
    /// The dots sit 36 px above Sign Up. For a 720 page: 560 − 36 = 524.
    /// </summary>
    public static int WelcomeDotsTop(int pageHeight) =>
        WelcomeSignUpTop(pageHeight) - 36;
}

/// <summary>
/// Replay first-run flags.
/// </summary>
internal static class FirstRunGate
{
    /// <summary>Optional internal debug — not wired to any visible Help row.</summary>
    public const string ResetArg = "--reset-first-run";
    public const string ResetEnv = "MIVIZO_RESET_FIRST_RUN";

    /// <summary>Not exposed in Help menu.</summary>
    public static bool ReplayAvailable => false;

    public const string ReplayHelp = "Replay first-run";

    /// <summary>
    /// This overload treats the notification prompt as already seen, so only the first two flags
    /// matter.
    /// </summary>
    public static bool ShouldShow(bool hasSeenFirstRun, bool acceptedPrivacy) =>
        ShouldShow(hasSeenFirstRun, acceptedPrivacy, hasSeenNotificationPrompt: true);

    /// <summary>
    /// First run shows when any one of the three flags is false.
    /// </summary>
    public static bool ShouldShow(bool hasSeenFirstRun, bool acceptedPrivacy, bool hasSeenNotificationPrompt) =>
        !hasSeenFirstRun || !acceptedPrivacy || !hasSeenNotificationPrompt;

    /// <summary>
    /// Checks run in this order: Shift held, then the environment value, then the arguments. Any
    /// one of them is enough, and a null args list only fails the last check.
    /// </summary>
    public static bool WantsReset(
        IEnumerable<string>? args,
        bool shiftHeld,
        string? envValue)
    {
        if (shiftHeld)
            return true;
        if (IsTruthy(envValue))
            return true;
        if (args == null)
            return false;
        foreach (var arg in args)
        {
            // The argument must match the reset flag exactly, ignoring case. Prefixes or values
            // after "=" do not match.
            if (string.Equals(arg, ResetArg, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Case-sensitive pattern: "1", "true", "TRUE", "yes" and "YES" pass, but mixed case such as
    /// "True" does not.
    /// </summary>
    private static bool IsTruthy(string? value) =>
        value is "1" or "true" or "TRUE" or "yes" or "YES";
}

internal static class FirstRunFlags
{
    /// <summary>
    /// Clears the three flags that ShouldShow reads and saves them at once, so the next check shows
    /// first run again.
    /// </summary>
    public static void Reset()
    {
        Properties.Settings.Default.HasSeenFirstRun = false;
        Properties.Settings.Default.AcceptedPrivacy = false;
        Properties.Settings.Default.HasSeenNotificationPrompt = false;
        Properties.Settings.Default.Save();
    }
}

/// <summary>Persist optional privacy toggles.</summary>
internal static class PrivacyPrefsStore
{
    /// <summary>
    /// Local settings are written and saved before the portal sync call, so they persist whatever
    /// the sync does.
    /// </summary>
    public static void SaveOptional(bool marketing, bool analytics)
    {
        Properties.Settings.Default.MarketingEmails = marketing;
        Properties.Settings.Default.AppAnalytics = analytics;
        Properties.Settings.Default.Save();
        PortalClient.SyncPrivacyPrefsAsync(marketing, analytics);
    }
}

/// <summary>Windows notification ask — not an embedded WebView slide.</summary>
internal static class NativeNotificationAsk
{
    /// <summary>
    /// Returns true only when the Allow button is the result. Not now, or any other close, gives
    /// false.
    /// </summary>
    public static bool Show(IWin32Window? owner)
    {
        try
        {
            var allow = new TaskDialogButton("Allow", enabled: true, allowCloseDialog: true);
            var notNow = new TaskDialogButton("Not now", enabled: true, allowCloseDialog: true);
            var page = new TaskDialogPage
            {
                Caption = "TorroRel",
                Heading = NativeNotificationPrompt.Title,
                Text = NativeNotificationPrompt.Body,
                Buttons = { allow, notNow },
                DefaultButton = allow,
                Icon = TaskDialogIcon.Information,
            };
            // With a null owner the ownerless overload is used, since the owner overload needs a
            // window.
            var result = owner != null
                ? TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner)
                : TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);
            return Equals(result, allow);
        }
        catch
        {
            // If the task dialog throws for any reason, a Yes/No message box asks the same
            // question, and Yes counts as Allow.
            var result = MessageBox.Show(
                owner,
                NativeNotificationPrompt.Body,
                NativeNotificationPrompt.Title,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            return result == DialogResult.Yes;
        }
    }
}
