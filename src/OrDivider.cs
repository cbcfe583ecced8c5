namespace TorroRel;

/// <summary>A thin rule with "or" in its middle, between the Log In button and the SSO buttons.</summary>
internal sealed class OrDivider : Control
{
    private const string Word = "or";

    public OrDivider(int width)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(width, LoginLayout.OrHeight);
        BackColor = Color.Transparent;
        ForeColor = UiTheme.TextMuted;
        Font = UiTheme.Body(10f);
        TabStop = false;
    }

    protected override void OnPaintBackground(PaintEventArgs e) => MenuChrome.FillBehind(e.Graphics, this);

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!ConnectResumePaint.CanPaintSurface(Width, Height))
                return;

            var g = e.Graphics;
            var text = TextRenderer.MeasureText(g, Word, Font, Size.Empty, TextFormatFlags.NoPadding);
            // The word is centred with a 12 px gap on each side; the rules fill the rest.
            int gap = 12;
            int textLeft = (Width - text.Width) / 2;
            int y = Height / 2;
            using (var pen = new Pen(Color.FromArgb(70, 200, 210, 230)))
            {
                g.DrawLine(pen, 0, y, Math.Max(0, textLeft - gap), y);
                g.DrawLine(pen, Math.Min(Width, textLeft + text.Width + gap), y, Width, y);
            }

            TextRenderer.DrawText(g, Word, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        });
    }
}
