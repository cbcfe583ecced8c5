using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// First-run pill: filled is the gold primary (Sign Up, Accept, Confirm), unfilled is the gold
/// outline beneath it (Log In, FirstRunLayout.GhostIsOutline).
/// </summary>
internal sealed class WelcomePill : Button
{
    private bool _filled;

    public WelcomePill(string text, bool filled)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Font = UiTheme.HeadingSemi(13f);
        Cursor = Cursors.Hand;
        Size = new Size(FirstRunLayout.WelcomeButtonWidth, FirstRunLayout.ButtonHeight);
        UseVisualStyleBackColor = false;
        Text = text;
        Filled = filled;
    }

    /// <summary>Gold fill with dark text when true; gold outline with light text when false.</summary>
    public bool Filled
    {
        get => _filled;
        set
        {
            _filled = value;
            ForeColor = value ? UiTheme.OnGold : UiTheme.TextPrimary;
            Invalidate();
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e) => MenuChrome.FillBehind(e.Graphics, this);

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!ConnectResumePaint.CanPaintSurface(Width, Height))
                return;

            var g = e.Graphics;
            // Mono does not call OnPaintBackground for a button, so the backdrop is laid here too.
            MenuChrome.FillBehind(g, this);
            UiTheme.EnableQuality(g);
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            int radius = UiTheme.ButtonCorner(Height);
            if (Filled)
            {
                UiTheme.FillGold(g, new Rectangle(0, 0, Width - 1, Height - 1), radius);
            }
            else if (FirstRunLayout.GhostIsOutline)
            {
                // The outline is inset by half the pen so the stroke stays inside the control.
                using var path = UiTheme.RoundedRect(new RectangleF(1f, 1f, Width - 3f, Height - 3f), radius - 1f);
                using var pen = new Pen(UiTheme.Gold, 1.6f);
                g.DrawPath(pen, path);
            }

            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        });
    }
}
