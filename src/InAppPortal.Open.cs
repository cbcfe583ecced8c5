namespace TorroRel;

/// <summary>Opens portal pages in the in-app view and waits until the view has closed.</summary>
internal static partial class InAppPortal
{
    /// <summary>
    /// Opens <paramref name="url"/> in a PortalWebForm over the owner's window and completes once
    /// it has closed; callers read DialogResult. The portal's delete page is watched for its
    /// deleted redirect (DeleteAccountCompletion), which closes the view with OK.
    /// </summary>
    public static async Task<PortalWebForm> OpenAsync(
        IWin32Window owner,
        string url,
        string title,
        bool authAfterReady = false,
        bool startHidden = false,
        bool authChrome = false)
    {
        var portal = new PortalWebForm(url, title, captureDelete: DeleteAccountCompletion.IsDeleteStart(url));
        await ShowAsync(owner, portal, authAfterReady, startHidden, authChrome);
        return portal;
    }

    /// <summary>
    /// Shows a portal view and completes when it closes. With a shell window the view is embedded
    /// over its whole client area (PortalPresentation.EmbedInExistingWindow), else it opens as its
    /// own window. authChrome gives the shell the sign-in size (AuthChrome), at once or, with
    /// authAfterReady, once the first page is ready; startHidden keeps the view behind the
    /// shell's surfaces until its first page has painted. The busy cover is lifted when the view
    /// comes up.
    /// </summary>
    internal static Task ShowAsync(
        IWin32Window? owner,
        PortalWebForm portal,
        bool authAfterReady = false,
        bool startHidden = false,
        bool authChrome = false)
    {
        var closed = new TaskCompletionSource<bool>();
        portal.FormClosed += (_, _) => closed.TrySetResult(true);
        portal.Disposed += (_, _) => closed.TrySetResult(true);

        var host = (owner as Control)?.TopLevelControl as Form;
        if (!PortalPresentation.EmbedInExistingWindow(host is { IsDisposed: false }))
        {
            if (authChrome)
                AuthChrome.Pin(portal);
            portal.StartPosition = FormStartPosition.CenterScreen;
            portal.Show();
            return closed.Task;
        }

        var shell = host!;
        void Fit(object? sender, EventArgs e)
        {
            if (!portal.IsDisposed)
                portal.Bounds = shell.ClientRectangle;
        }
        void Present()
        {
            if (authChrome && authAfterReady)
                AuthChrome.Pin(shell);
            Fit(null, EventArgs.Empty);
            BusyWait.Hide(shell);
            portal.BringToFront();
        }

        if (authChrome && !authAfterReady)
            AuthChrome.Pin(shell);
        PrepareEmbedded(portal);
        shell.Controls.Add(portal);
        Fit(null, EventArgs.Empty);
        shell.Resize += Fit;
        portal.FormClosed += (_, _) => shell.Resize -= Fit;
        if (startHidden)
        {
            portal.SendToBack();
            portal.FirstPainted += (_, _) => Present();
        }
        else if (authChrome && authAfterReady)
        {
            portal.FirstPainted += (_, _) => AuthChrome.Pin(shell);
        }
        portal.Show();
        if (!startHidden)
            Present();
        return closed.Task;
    }
}
