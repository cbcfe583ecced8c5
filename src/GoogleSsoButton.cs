/*
 * Paints a white rounded pill with a blue "G" mark and the sign-in text, centred together as one
 * group. The text comes from SsoButtonCopy and the height from LoginLayout. Painting runs inside
 * SafeGdi.Try, skips surfaces ConnectResumePaint rejects, and lays the backdrop in both paint
 * methods.
 */
using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>"Sign in with Google" pill: white, with a blue "G" beside dark text, both centred.</summary>
internal sealed class GoogleSsoButton : Button
{
    /// <summary>
    /// The colour of the "G" mark.
    /// </summary>
    private static readonly Color MarkBlue = Color.FromArgb(0x42, 0x85, 0xF4);

    public GoogleSsoButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        // Near-black text for the white fill.
        ForeColor = Color.FromArgb(0x1F, 0x1F, 0x1F);
        Font = UiTheme.BodySemi(12f);
        Cursor = Cursors.Hand;
        Height = LoginLayout.SsoHeight;
        UseVisualStyleBackColor = false;
        Text = SsoButtonCopy.GoogleSignIn;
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
            using (var path = UiTheme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), UiTheme.ButtonCorner(Height)))
            {
                using var fill = new SolidBrush(Color.White);
                g.FillPath(fill, path);
            }

            const int mark = 22, gap = 8;
            var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, flags);
            // Mark, gap and measured text are centred as one block. With a width of 300 and text
            // 150 wide, the block is 180 wide, so the mark spans 60 to 82 and the text starts at
            // 90. If the text is too wide, the block starts at 0 instead of off the left edge.
            int left = Math.Max(0, (Width - (mark + gap + textSize.Width)) / 2);
            var markBox = new Rectangle(left, (Height - mark) / 2, mark, mark);
            TextRenderer.DrawText(g, "G", UiTheme.HeadingSemi(14f), markBox, MarkBlue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The text box runs to the right edge and is at least 1 px wide.
            var textBox = new Rectangle(markBox.Right + gap, 0, Math.Max(1, Width - markBox.Right - gap), Height);
            // A disabled button fades its text to alpha 110 and keeps the white fill.
            TextRenderer.DrawText(g, Text, Font, textBox, Enabled ? ForeColor : Color.FromArgb(110, ForeColor), flags);
        });
    }
}
