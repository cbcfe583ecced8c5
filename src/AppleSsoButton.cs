using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TorroRel;

/// <summary>
/// "Sign in with Apple" pill: the AppleLogoMark at its own size beside the text, both centred.
/// Dark is a black pill with white text and mark; light is white with black.
/// </summary>
internal sealed class AppleSsoButton : Button
{
    private readonly bool _dark;
    private readonly Bitmap _mark = AppleLogoMark.Bitmap();

    public AppleSsoButton(bool dark)
    {
        _dark = dark;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        ForeColor = dark ? Color.White : Color.Black;
        Font = UiTheme.BodySemi(12f);
        Cursor = Cursors.Hand;
        Height = LoginLayout.SsoHeight;
        UseVisualStyleBackColor = false;
        Text = SsoButtonCopy.AppleSignIn;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _mark.Dispose();
        base.Dispose(disposing);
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
                using var fill = new SolidBrush(_dark ? Color.Black : Color.White);
                g.FillPath(fill, path);
                // A faint rim keeps the black pill apart from the navy behind it.
                using var rim = new Pen(_dark ? Color.FromArgb(60, 255, 255, 255) : Color.FromArgb(40, 0, 0, 0));
                g.DrawPath(rim, path);
            }

            const int gap = 8;
            var flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, flags);
            int total = AppleSsoMark.Width + gap + textSize.Width;
            int left = Math.Max(0, (Width - total) / 2);
            var markBox = new Rectangle(left, (Height - AppleSsoMark.Height) / 2, AppleSsoMark.Width, AppleSsoMark.Height);
            // The mark bitmap is white; the light style recolours it to the text colour.
            using (var tint = new ImageAttributes())
            {
                var c = ForeColor;
                tint.SetColorMatrix(new ColorMatrix(new[]
                {
                    new float[] { 0, 0, 0, 0, 0 },
                    new float[] { 0, 0, 0, 0, 0 },
                    new float[] { 0, 0, 0, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 },
                    new float[] { c.R / 255f, c.G / 255f, c.B / 255f, 0, 1 },
                }));
                g.DrawImage(_mark, markBox, 0, 0, _mark.Width, _mark.Height, GraphicsUnit.Pixel, tint);
            }

            var textBox = new Rectangle(markBox.Right + gap, 0, Math.Max(1, Width - markBox.Right - gap), Height);
            TextRenderer.DrawText(g, Text, Font, textBox, Enabled ? ForeColor : Color.FromArgb(110, ForeColor), flags);
        });
    }
}
