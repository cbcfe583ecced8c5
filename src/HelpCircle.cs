/*
 * Draws a small round "?" button that turns gold while the pointer is over it; mouse enter and
 * leave flip a hot flag and repaint. The ring is drawn only when HelpGlyph.PaintsHomemadeCircle is
 * set. The question mark is always drawn, centred in the circle's box.
 */
namespace TorroRel;

/// <summary>Round "?" help button (HelpGlyph); turns gold under the pointer.</summary>
internal sealed class HelpCircle : Control
{
    private bool _hot;

    public HelpCircle()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        // At 32×32 the circle gets its full 22 px, since 32 - 4 = 28 is above the cap.
        Size = new Size(32, 32);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = false;
        AccessibleName = "Help";
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hot = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hot = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => MenuChrome.FillBehind(e.Graphics, this);

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!ConnectResumePaint.CanPaintSurface(Width, Height))
                return;

            var g = e.Graphics;
            UiTheme.EnableQuality(g);
            var color = _hot ? UiTheme.Gold : UiTheme.TextSecondary;
            // The circle is 22 px across (smaller controls shrink it), centred in the control.
            int d = Math.Max(8, Math.Min(22, Math.Min(Width, Height) - 4));
            // At 32×32 the circle sits at (5, 5). A 20×20 control gets a 16 px circle at (2, 2).
            var circle = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            if (HelpGlyph.PaintsHomemadeCircle)
            {
                using var pen = new Pen(color, 1.6f);
                g.DrawEllipse(pen, circle);
            }

            // Drawing into the circle's rectangle centres the mark on the ring, whether or not the
            // ring is painted.
            TextRenderer.DrawText(g, "?", UiTheme.BodySemi(9f), circle, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        });
    }
}
