namespace TorroRel;

/// <summary>
/// On/off switch drawn as a pill track with a round thumb (PrivacySwitchChrome). A click flips
/// <see cref="On"/> before the Click handlers run; a locked switch keeps its state and raises no
/// Click.
/// </summary>
internal sealed class PrivacySwitch : Control
{
    private bool _on;
    private bool _locked;

    public PrivacySwitch()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(44, 24);
        BackColor = PrivacySwitchChrome.TransparentBackdrop ? Color.Transparent : UiTheme.Navy;
        Cursor = Cursors.Hand;
        TabStop = false;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    public bool On
    {
        get => _on;
        set
        {
            if (_on == value)
                return;
            _on = value;
            AccessibleDescription = value ? "On" : "Off";
            Invalidate();
        }
    }

    /// <summary>A locked switch shows its state but cannot be changed by a click.</summary>
    public bool Locked
    {
        get => _locked;
        set
        {
            if (_locked == value)
                return;
            _locked = value;
            Cursor = value ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }
    }

    protected override void OnClick(EventArgs e)
    {
        if (Locked)
            return;
        // The state flips before Click is raised, so Click handlers read the new On value.
        On = !On;
        base.OnClick(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => MenuChrome.FillBehind(e.Graphics, this);

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!PrivacySwitchChrome.OwnerDrawn || !ConnectResumePaint.CanPaintSurface(Width, Height))
                return;

            var g = e.Graphics;
            UiTheme.EnableQuality(g);
            // A locked switch is drawn at reduced strength so it reads as fixed.
            int alpha = Locked && PrivacySwitchChrome.LockedLooksDisabled ? 110 : 255;
            var track = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = UiTheme.RoundedRect(track, track.Height / 2))
            using (var fill = new SolidBrush(Color.FromArgb(alpha, On ? UiTheme.Gold : Color.FromArgb(0x3A, 0x46, 0x62))))
                g.FillPath(fill, path);

            // The thumb sits 3 px inside the track, at the right end when on.
            int size = Math.Max(1, Height - 6);
            int x = On ? Width - 3 - size : 3;
            using var thumb = new SolidBrush(Color.FromArgb(alpha, Color.White));
            g.FillEllipse(thumb, x, 3, size - 1, size - 1);
        });
    }
}
