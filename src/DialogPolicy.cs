namespace TorroRel;

/// <summary>
/// App vs OS dialog policy.
/// </summary>
internal static class DialogPolicy
{
    public static bool AppDialogStampsWindow => false;
    /// <summary>Errors use the native OS dialog.</summary>
    public static bool ErrorsUseNativeOsDialog => true;
    /// <summary>No DoEvents pump for modals.</summary>
    public static bool UsesDoEventsModal => false;
    public static bool CogDrawerStampsConnect => false;
    public static bool DefersConnectPaintAfterDialog => false;
    public static bool MenuActionResumeUsesBeginInvoke => false;
    /// <summary>Menu actions close the account drawer before showing a dialog.</summary>
    public static bool MenuActionClosesDrawerFirst => true;
    /// <summary>
    /// Dialogs shown after a dismissal pass no owner window.
    /// </summary>
    public static bool DialogsUseNullOwnerAfterDismiss => true;
    public static bool WritesCrashLog => true;
    /// <summary>
    /// Only one modal is shown at a time, and a stale connect subscribe dialog is skipped.
    /// </summary>
    public static bool OneModalAtATime => true;
    public static bool SkipsStaleConnectSubscribeDialog => true;
}
