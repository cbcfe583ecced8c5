namespace TorroRel;

/// <summary>
/// The OS task dialog for questions, errors and notices (DialogPolicy.ErrorsUseNativeOsDialog).
/// Each call lifts the busy cover first, holds NativeDialogGate.InFlight while the dialog is
/// open, and returns which button was clicked.
/// </summary>
internal static class NativeOsDialog
{
    /// <summary>True when <paramref name="yes"/> was clicked; No or closing gives false.</summary>
    public static bool Confirm(IWin32Window? owner, string title, string body, string yes = "Yes", string no = "No") =>
        Show(owner, title, body, TaskDialogIcon.Warning, yes, no) == 0;

    /// <summary>True when the first choice was clicked; the second or closing gives false.</summary>
    public static bool Choose(IWin32Window? owner, string title, string body, string yes, string no) =>
        Show(owner, title, body, TaskDialogIcon.None, yes, no) == 0;

    public static void Error(IWin32Window? owner, string title, string body) =>
        Show(owner, title, body, TaskDialogIcon.Error, "OK");

    public static void Info(IWin32Window? owner, string title, string body) =>
        Show(owner, title, body, TaskDialogIcon.Information, "OK");

    /// <summary>Index (0, 1 or 2) of the button clicked, or -1 when the dialog was closed.</summary>
    public static int Pick(IWin32Window? owner, string title, string body, string first, string second, string third) =>
        Show(owner, title, body, TaskDialogIcon.None, first, second, third);

    private static int Show(IWin32Window? owner, string title, string body, TaskDialogIcon icon, params string[] buttons)
    {
        var control = owner as Control;
        if (BusyWaitChrome.ClearsBeforeDialog && control is { IsDisposed: false })
        {
            BusyWait.Hide(control);
            if (control.TopLevelControl is { } top && top != control)
            {
                BusyWait.Hide(top);
            }
        }

        var host = Host(owner);
        var wasInFlight = NativeDialogGate.InFlight;
        NativeDialogGate.InFlight = true;
        try
        {
            var choices = buttons.Select(text => new TaskDialogButton(text)).ToArray();
            // The owner window's title is the caption and the dialog title its heading, as the
            // notification ask shows them; without an owner the title is the caption.
            var caption = host is Form { Text.Length: > 0 } form ? form.Text : title;
            var page = new TaskDialogPage
            {
                Caption = caption,
                Heading = title == caption ? null : title,
                Text = body,
                Icon = icon,
                DefaultButton = choices[0],
            };
            foreach (var choice in choices)
            {
                page.Buttons.Add(choice);
            }

            var clicked = host is null
                ? TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen)
                : TaskDialog.ShowDialog(host, page, TaskDialogStartupLocation.CenterOwner);
            return Array.IndexOf(choices, clicked);
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            return -1;
        }
        finally
        {
            NativeDialogGate.InFlight = wasInFlight;
            StartupLayered.QuietCursor(host);
        }
    }

    /// <summary>
    /// The window that owns the dialog: a control's top-level form while it is shown, else none
    /// (the dialog then centres on the screen).
    /// </summary>
    private static IWin32Window? Host(IWin32Window? owner)
    {
        if (owner is not Control control)
        {
            return owner;
        }

        var top = control.IsDisposed ? null : control.TopLevelControl ?? control;
        return top is { IsDisposed: false, IsHandleCreated: true, Visible: true } ? top : null;
    }
}
