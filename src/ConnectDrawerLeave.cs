namespace TorroRel;

/// <summary>Closes the home screen's side drawer before the app hands focus to another window.</summary>
internal static class ConnectDrawerLeave
{
    /// <summary>
    /// Finds the home screen from the owner (the home screen itself, a control inside it, or the
    /// shell window that hosts it) and closes its drawer at once. Does nothing when there is none.
    /// </summary>
    public static void Dismiss(IWin32Window? owner)
    {
        if (owner is not Control control)
            return;
        ConnectionForm? home = null;
        for (Control? node = control; node is not null && home is null; node = node.Parent)
            home = node as ConnectionForm;
        home ??= control.Controls.OfType<ConnectionForm>().FirstOrDefault();
        if (home is { IsDisposed: false })
            home.DismissDrawerBeforeLeave();
    }
}
