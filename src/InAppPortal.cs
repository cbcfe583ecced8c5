namespace TorroRel;

/// <summary>Hosting of forms inside the shell window.</summary>
internal static partial class InAppPortal
{
    /// <summary>
    /// Turns the form into a borderless child control (not top-level, not in the taskbar) that the
    /// shell can add to its Controls and size to its client area.
    /// </summary>
    public static void PrepareEmbedded(Form form)
    {
        form.TopLevel = false;
        form.FormBorderStyle = FormBorderStyle.None;
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = Point.Empty;
    }
}
