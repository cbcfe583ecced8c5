using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>Primary action: a gold pill (UiTheme.FillGold) with the text in ForeColor.</summary>
internal class GoldButton : Button
{
    public GoldButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        ForeColor = UiTheme.OnGold;
        Font = UiTheme.HeadingSemi(13f);
        Cursor = Cursors.Hand;
        Height = LoginLayout.ButtonHeight;
        UseVisualStyleBackColor = false;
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
            var pill = new Rectangle(0, 0, Width - 1, Height - 1);
            UiTheme.FillGold(g, pill, UiTheme.ButtonCorner(Height));
            // A disabled button (for example while signing in) keeps its gold and fades its text.
            var text = Enabled ? ForeColor : Color.FromArgb(110, ForeColor);
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        });
    }
}
