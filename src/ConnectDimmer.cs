namespace TorroRel;

/// <summary>
/// The veil over the home screen while the side drawer is open. It lies over the shell window's
/// band to the right of the drawer, shows what was there when it was put up, dimmed by
/// SideMenuMotion's veil alpha, and raises Click when clicked (the home screen then closes the
/// drawer).
/// </summary>
internal sealed class ConnectDimmer : Control
{
    private Bitmap? _under;

    public ConnectDimmer()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        TabStop = false;
        Visible = false;
        AccessibleName = "Close menu";
        AccessibleRole = AccessibleRole.PushButton;
    }

    /// <summary>
    /// Covers screenBand (screen coordinates) inside the shell. The first time, or when the shell
    /// has changed size, the shell's picture is taken before the veil shows over it.
    /// </summary>
    public void Attach(Control shell, Rectangle screenBand)
    {
        if (shell is null || shell.IsDisposed || !shell.IsHandleCreated)
            return;
        Rectangle band = shell.RectangleToClient(screenBand);
        if (Parent != shell || _under is null || _under.Size != shell.ClientSize)
        {
            Visible = false;
            TakePicture(shell);
        }
        if (Parent != shell)
            shell.Controls.Add(this);
        Bounds = band;
        Visible = band.Width > 0 && band.Height > 0;
        BringToFront();
        Invalidate();
    }

    /// <summary>Takes the veil down and forgets the picture.</summary>
    public void Detach()
    {
        Visible = false;
        Parent?.Controls.Remove(this);
        DropPicture();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            DropPicture();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Copies the shell's client area from the screen after its pending paints; on failure the
    /// veil dims the plain backdrop instead.
    /// </summary>
    private void TakePicture(Control shell)
    {
        DropPicture();
        try
        {
            shell.Update();
            Size size = shell.ClientSize;
            if (!ConnectResumePaint.CanPaintSurface(size.Width, size.Height))
                return;
            Bitmap? shot = SafeGdi.CreateBitmap(size.Width, size.Height);
            if (shot is null)
                return;
            using (Graphics g = Graphics.FromImage(shot))
                g.CopyFromScreen(shell.PointToScreen(Point.Empty), Point.Empty, size);
            _under = shot;
        }
        catch
        {
            DropPicture();
        }
    }

    private void DropPicture()
    {
        _under?.Dispose();
        _under = null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            Graphics g = e.Graphics;
            if (!SafeGdi.CanUse(g, ClientRectangle))
                return;
            if (_under is not null && SafeGdi.IsAlive(_under))
                g.DrawImage(_under, ClientRectangle, Bounds, GraphicsUnit.Pixel);
            else
                SafeGdi.Clear(g, UiTheme.PaintBackdrop(Parent ?? this));
            using var veil = new SolidBrush(Color.FromArgb(SideMenuMotion.VeilAlpha, Color.Black));
            g.FillRectangle(veil, ClientRectangle);
        });
    }
}
