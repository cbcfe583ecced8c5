using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// The mark on the Apple sign-in button: a plain white fruit shape drawn in the AppleSsoMark box
/// (21×26), kept at that size rather than stretched to the button.
/// </summary>
internal static class AppleLogoMark
{
    /// <summary>A new white-on-transparent bitmap of the mark; blank when GDI+ cannot draw it.</summary>
    public static Bitmap Bitmap()
    {
        var bmp = SafeGdi.CreateBitmap(AppleSsoMark.Width, AppleSsoMark.Height) ?? new Bitmap(1, 1);
        SafeGdi.Try(() =>
        {
            using var g = Graphics.FromImage(bmp);
            UiTheme.EnableQuality(g);
            g.Clear(Color.Transparent);
            // Drawn on the 21×26 grid and scaled when the box constants differ.
            g.ScaleTransform(AppleSsoMark.Width / 21f, AppleSsoMark.Height / 26f);
            using var brush = new SolidBrush(Color.White);
            using var body = new GraphicsPath();
            // Two overlapping lobes make the body, with a shallow dip at the top between them.
            body.AddEllipse(0.5f, 7.5f, 12.5f, 18f);
            body.AddEllipse(8f, 7.5f, 12.5f, 18f);
            body.FillMode = FillMode.Winding;
            g.FillPath(brush, body);
            using var stem = new Pen(Color.White, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(stem, 10.5f, 8.5f, 11.2f, 5f);
            // The leaf leans right from the top of the stem.
            var state = g.Save();
            g.TranslateTransform(14.2f, 3.6f);
            g.RotateTransform(-35f);
            g.FillEllipse(brush, -3.6f, -1.6f, 7.2f, 3.2f);
            g.Restore(state);
        });
        return bmp;
    }
}
