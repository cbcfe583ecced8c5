namespace TorroRel;

/// <summary>
/// Paints what lies behind a round-cornered control, for the controls that draw their own
/// backdrop (Mono leaves a transparent plain Control unpainted). These controls check only their
/// own size before painting: under Mono a child's VisibleClipBounds is shifted by its position in
/// the parent, so SafeGdi.CanUse(g) turns away any child placed further out than its own size.
/// </summary>
internal static class ChromeBackdrop
{
    /// <summary>
    /// Inside the side menu, the drawer's crop; elsewhere the colour of the nearest opaque parent
    /// and, where that is navy, the shared background face behind the control.
    /// </summary>
    public static void Fill(Graphics g, Control control)
    {
        SafeGdi.Try(() =>
        {
            if (MenuChrome.PaintIfInDrawer(g, control))
                return;
            var behind = UiTheme.PaintBackdrop(control);
            g.Clear(behind);
            if (behind.ToArgb() == UiTheme.Navy.ToArgb())
                BackgroundCache.PaintChild(g, control, BackgroundFace.Shared);
        });
    }
}
