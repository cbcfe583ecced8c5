/*
 * Builds the icon images for the app's menus and paints small vector marks such as a gear, a
 * magnifying glass and a password eye. Each named menu icon first asks BrandAsset for a packaged
 * image by file name. If none comes back, it draws a colored rounded tile with a white glyph.
 * Tiles are drawn in a 34-unit design space and scaled to the pixel size BrandAsset reports. The
 * Paint methods draw straight into a caller's Graphics and bounds, so they work at any size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorroRel;

internal static class MenuIcons
{
    /// <summary>
    /// Corner radius of the rounded tile background, in 34-unit design space before scaling.
    /// </summary>
    public const int TileRadius = 5;

    /// <summary>
    /// Tile fill colors given as 0–1 channel fractions. Rgb turns each into a byte, so 0.773
    /// becomes round(197.115) = 197. Several fills share values, for example ResetFill and
    /// RequestFill.
    /// </summary>
    private static readonly Color AccountFill = Rgb(0.773, 0.361, 0.945);
    private static readonly Color ResetFill = Rgb(0.957, 0.827, 0.125);
    private static readonly Color ShareFill = Rgb(0.361, 0.545, 0.945);
    private static readonly Color SupportFill = Rgb(0.455, 0.361, 0.945);
    private static readonly Color FaqFill = Rgb(0.420, 0.550, 0.960);
    private static readonly Color GuidesFill = Rgb(0.330, 0.620, 0.900);
    private static readonly Color RequestFill = Rgb(0.957, 0.827, 0.125);
    private static readonly Color TermsFill = Rgb(0.400, 0.480, 0.920);
    private static readonly Color PrivacyFill = Rgb(0.520, 0.400, 0.900);
    private static readonly Color ManageFill = Rgb(0.361, 0.545, 0.945);
    private static readonly Color LockFill = Rgb(0.455, 0.361, 0.945);
    private static readonly Color BellFill = Rgb(0.773, 0.361, 0.945);

    /// <summary>
    /// Pixel edge of a square tile bitmap. Tile clamps it to at least 1 before allocating.
    /// </summary>
    public static int TileSize => BrandAsset.MenuTilePx();

    /// <summary>
    /// Power-style tile with its own fixed green fill. It is not built through FileOrTile, so no
    /// packaged file replaces it. The arc covers 290° of a circle centered at (17,17), and a
    /// vertical stroke runs from y 6 to 16.
    /// </summary>
    public static Image Connect() => Tile(g =>
    {
        using (var pill = UiTheme.RoundedRect(new Rectangle(0, 0, 33, 33), TileRadius))
        {
            using var brush = new SolidBrush(Color.FromArgb(42, 196, 138));
            g.FillPath(brush, pill);
        }
        using var pen = new Pen(Color.White, 2.1f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        g.DrawArc(pen, 8, 8, 18, 18, 125, 290);
        g.DrawLine(pen, 17, 6, 17, 16);
    });

    /// <summary>
    /// Fixed 20×20 muted envelope outline, drawn at real pixels rather than tile scale. If SafeGdi
    /// cannot make the bitmap, it draws onto a fresh 1×1 bitmap instead.
    /// </summary>
    public static Image Envelope()
    {
        var bmp = SafeGdi.CreateBitmap(20, 20) ?? new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        UiTheme.EnableQuality(g);
        using var pen = new Pen(UiTheme.TextMuted, 1.5f);
        pen.LineJoin = LineJoin.Round;
        var r = new Rectangle(2, 5, 16, 10);
        g.DrawRectangle(pen, r);
        g.DrawLine(pen, 2, 5, 10, 12);
        g.DrawLine(pen, 18, 5, 10, 12);
        return bmp;
    }

    /// <summary>
    /// Each menu icon pairs a packaged file name with a fallback fill and glyph. Terms and Privacy
    /// share the Doc glyph and differ only in fill.
    /// </summary>
    public static Image Account() => FileOrTile("Account.png", AccountFill, Person);

    public static Image ManagePlan() => FileOrTile("ManagePlan.png", ManageFill, Gear);

    public static Image ResetTrash() => FileOrTile("ResetVpnProfile.png", ResetFill, Trash);

    public static Image Share() => FileOrTile("ShareMivizo.png", ShareFill, ShareGlyph);

    public static Image Support() => FileOrTile("Support.png", SupportFill, QuestionCircle);

    public static Image Faq() => FileOrTile("FAQ.png", FaqFill, Question);

    public static Image Guides() => FileOrTile("InstallationGuides.png", GuidesFill, Book);

    public static Image Request() => FileOrTile("RequestSupport.png", RequestFill, Mail);

    public static Image Terms() => FileOrTile("TermsOfUse.png", TermsFill, Doc);

    public static Image Privacy() => FileOrTile("PrivacyPolicy.png", PrivacyFill, Doc);

    public static Image ResetPassword() => FileOrTile("ResetPassword.png", LockFill, Lock);

    public static Image Bell() => FileOrTile("Notifications.png", BellFill, DrawBell);

    /// <summary>
    /// Builds all twelve file-or-tile icons once inside SafeGdi.Try and discards the results.
    /// Connect, Envelope, the chevrons and the Apple mark are not included.
    /// </summary>
    public static void Warm()
    {
        SafeGdi.Try(() =>
        {
            _ = Account(); _ = ManagePlan(); _ = ResetTrash(); _ = Share();
            _ = Support(); _ = Faq(); _ = Guides(); _ = Request();
            _ = Terms(); _ = Privacy(); _ = ResetPassword(); _ = Bell();
        });
    }

    /// <summary>
    /// Gear centered in bounds: bars through the center form the teeth, a filled rim disc covers
    /// their inner parts, and a hub disc in the hole color punches the middle. For 22×22 bounds,
    /// outer = 11 − 0.4 = 10.6, rim ≈ 7.42 and hub ≈ 3.18.
    /// </summary>
    public static void PaintGear(Graphics g, Rectangle bounds, Color color, Color hole)
    {
        UiTheme.EnableQuality(g);
        float cx = bounds.X + bounds.Width / 2f;
        float cy = bounds.Y + bounds.Height / 2f;
        float outer = MathF.Min(bounds.Width, bounds.Height) / 2f - 0.4f;
        float rim = outer * 0.7f;
        float hub = outer * 0.3f;
        using var tooth = new SolidBrush(color);
        // The rotations must be undone before the discs are drawn. The ellipse fills use
        // untransformed cx and cy and would land off-center if the translation stayed in place.
        var state = g.Save();
        g.TranslateTransform(cx, cy);
        // Each bar spans the full diameter, so its two ends give two opposite teeth. The rotations
        // step in 60° increments from 60° to 360°.
        for (var i = 0; i < 6; i++)
        {
            g.RotateTransform(60f);
            g.FillRectangle(tooth, -outer * 0.2f, -outer, outer * 0.4f, outer * 2f);
        }
        g.Restore(state);
        g.FillEllipse(tooth, cx - rim, cy - rim, rim * 2f, rim * 2f);
        using var punch = new SolidBrush(hole);
        // Gear passes ManageFill here, so the hub matches the tile behind it and reads as a hole.
        g.FillEllipse(punch, cx - hub, cy - hub, hub * 2f, hub * 2f);
    }

    public static void PaintGlass(Graphics g, Rectangle bounds, Color color)
    {
        UiTheme.EnableQuality(g);
        using var pen = new Pen(color, 1.7f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        // The lens is 58% of the shorter side, but at least 9 px. For 16×16 bounds, 16 × 0.58 =
        // 9.28, which truncates to 9.
        int diameter = Math.Max(9, (int)(Math.Min(bounds.Width, bounds.Height) * 0.58f));
        var lens = new Rectangle(bounds.X + 1, bounds.Y + 1, diameter, diameter);
        g.DrawEllipse(pen, lens);
        int handleStart = lens.X + diameter;
        int handleTip = lens.Y + diameter;
        // The handle starts 2 px inside the lens's bounding-box corner and runs to the
        // bottom-right of bounds.
        g.DrawLine(pen, handleStart - 2, handleTip - 2, bounds.Right - 1, bounds.Bottom - 1);
    }

    /// <summary>
    /// Almond eye outline with an oval iris. The stroke is light when revealed and gray when
    /// hidden.
    /// </summary>
    public static void PaintPasswordEye(Graphics g, Rectangle bounds, bool revealed)
    {
        UiTheme.EnableQuality(g);
        var stroke = revealed
            ? Color.FromArgb(236, 240, 248)
            : Color.FromArgb(139, 148, 168);
        using var pen = new Pen(stroke, 1.7f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        pen.LineJoin = LineJoin.Round;
        float left = bounds.X;
        float top = bounds.Y;
        float width = bounds.Width;
        float height = bounds.Height;
        float cx = left + width / 2f;
        float cy = top + height / 2f;
        using (var path = new GraphicsPath())
        {
            // The upper and lower lids are two Béziers meeting at the left and right midpoints,
            // inset 1.2 px so the round caps stay inside bounds.
            path.AddBezier(
                new PointF(left + 1.2f, cy),
                new PointF(left + width * 0.28f, top + 1.2f),
                new PointF(left + width * 0.72f, top + 1.2f),
                new PointF(left + width - 1.2f, cy));
            path.AddBezier(
                new PointF(left + width - 1.2f, cy),
                new PointF(left + width * 0.72f, top + height - 1.2f),
                new PointF(left + width * 0.28f, top + height - 1.2f),
                new PointF(left + 1.2f, cy));
            g.DrawPath(pen, path);
        }
        // The iris radius is 22% of the width, but at least 3.2. A width of 20 gives 4.4. The oval
        // is 90% as tall as it is wide.
        float irisR = Math.Max(3.2f, width * 0.22f);
        g.DrawEllipse(pen, cx - irisR, cy - irisR * 0.9f, irisR * 2f, irisR * 1.8f);
        // PasswordReveal.UseSlash decides whether the diagonal strike-through is drawn for this
        // state. If it returns false, only the eye is drawn.
        if (!PasswordReveal.UseSlash(revealed))
            return;
        using var slash = new Pen(stroke, 1.85f);
        slash.StartCap = slash.EndCap = LineCap.Round;
        g.DrawLine(slash, left + 1.5f, top + height - 1.5f, left + width - 1.5f, top + 1.5f);
    }

    public static Image SpeedDown() => Chevron(down: true);

    public static Image SpeedUp() => Chevron(down: false);

    public static Image AppleMark() => AppleLogoMark.Bitmap();

    /// <summary>
    /// A packaged file wins. The drawn tile is built only when BrandAsset.MenuTile returns null.
    /// </summary>
    private static Image FileOrTile(string fileName, Color fill, Action<Graphics> glyph) =>
        BrandAsset.MenuTile(fileName) ?? Tile(fill, glyph);

    /// <summary>
    /// Fills the 33×33 rounded pill first, then lets the glyph draw on top in the same scaled
    /// space.
    /// </summary>
    private static Image Tile(Color fill, Action<Graphics> glyph) => Tile(g =>
    {
        using (var pill = UiTheme.RoundedRect(new Rectangle(0, 0, 33, 33), TileRadius))
        {
            using var brush = new SolidBrush(fill);
            g.FillPath(brush, pill);
        }
        glyph(g);
    });

    /// <summary>
    /// Allocates a square bitmap of TileSize pixels and runs the drawing callback with a transform
    /// from 34 design units to pixels.
    /// </summary>
    private static Bitmap Tile(Action<Graphics> draw)
    {
        int px = Math.Max(1, TileSize);
        var bmp = SafeGdi.CreateBitmap(px, px);
        // If allocation fails, a 1×1 bitmap is returned undrawn, so callers always get an image.
        if (bmp is null)
        {
            bmp = SafeGdi.CreateBitmap(1, 1) ?? new Bitmap(1, 1);
            return bmp;
        }

        SafeGdi.Try(() =>
        {
            using var g = Graphics.FromImage(bmp);
            UiTheme.EnableQuality(g);
            g.Clear(Color.Transparent);
            // At 68 px, scale = 2, and the 33-unit pill fills 66 px.
            float scale = px / 34f;
            g.ScaleTransform(scale, scale);
            draw(g);
        });
        return bmp;
    }

    private static Color Rgb(double r, double g, double b) =>
        Color.FromArgb(ToByte(r), ToByte(g), ToByte(b));

    /// <summary>
    /// Rounds, then clamps to 0–255, so fractions outside 0–1 saturate instead of wrapping.
    /// </summary>
    private static int ToByte(double unit) =>
        Math.Clamp((int)Math.Round(unit * 255), 0, 255);

    /// <summary>
    /// The glyph helpers draw in white, in 34-unit coordinates, onto an already scaled tile
    /// Graphics.
    /// </summary>
    private static void Person(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.8f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        g.DrawEllipse(pen, 12, 6, 10, 10);
        g.DrawArc(pen, 7, 18, 20, 14, 200, 140);
    }

    private static void Trash(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.7f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        g.DrawLine(pen, 10, 10, 24, 10);
        g.DrawLine(pen, 13, 10, 14, 7);
        g.DrawLine(pen, 21, 10, 20, 7);
        g.DrawLine(pen, 12, 10, 13, 26);
        g.DrawLine(pen, 22, 10, 21, 26);
        g.DrawLine(pen, 13, 26, 21, 26);
    }

    private static void ShareGlyph(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.8f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        g.DrawLine(pen, 12, 18, 17, 8);
        g.DrawLine(pen, 17, 8, 22, 8);
        g.DrawLine(pen, 17, 8, 17, 22);
        g.DrawLine(pen, 10, 16, 10, 26);
        g.DrawLine(pen, 10, 26, 24, 26);
        g.DrawLine(pen, 24, 26, 24, 16);
    }

    private static void Question(Graphics g)
    {
        using var font = new Font("Segoe UI Semibold", 14, FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, "?", font, new Rectangle(0, 0, 34, 34), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private static void QuestionCircle(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.7f);
        g.DrawEllipse(pen, 6, 6, 22, 22);
        Question(g);
    }

    private static void Book(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.7f);
        g.DrawRectangle(pen, 8, 7, 18, 20);
        g.DrawLine(pen, 17, 7, 17, 27);
    }

    private static void Mail(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.7f);
        g.DrawRectangle(pen, 7, 11, 20, 13);
        g.DrawLine(pen, 7, 11, 17, 19);
        g.DrawLine(pen, 27, 11, 17, 19);
    }

    private static void Lock(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.7f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        g.DrawArc(pen, 11, 7, 12, 10, 200, 140);
        g.DrawRectangle(pen, 9, 15, 16, 12);
    }

    /// <summary>
    /// Uses the gear painter in a 22-unit box inset 6 from the tile edge.
    /// </summary>
    private static void Gear(Graphics g) => PaintGear(g, new Rectangle(6, 6, 22, 22), Color.White, ManageFill);

    private static void DrawBell(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.7f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        g.DrawArc(pen, 10, 8, 14, 13, 200, 140);
        g.DrawLine(pen, 10, 17, 24, 17);
        g.DrawArc(pen, 15, 17, 4, 5, 0, 180);
    }

    private static void Doc(Graphics g)
    {
        using var pen = new Pen(Color.White, 1.7f);
        g.DrawRectangle(pen, 9, 6, 16, 22);
        g.DrawLine(pen, 12, 13, 21, 13);
        g.DrawLine(pen, 12, 17, 21, 17);
        g.DrawLine(pen, 12, 21, 19, 21);
    }

    /// <summary>
    /// 18×18 violet chevron. The down chevron points to y 12 and the up chevron to y 6, both
    /// centered on x 9.
    /// </summary>
    private static Image Chevron(bool down)
    {
        var bmp = SafeGdi.CreateBitmap(18, 18) ?? new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        UiTheme.EnableQuality(g);
        using var pen = new Pen(Color.FromArgb(155, 124, 255), 2.2f);
        pen.StartCap = pen.EndCap = LineCap.Round;
        if (down)
            g.DrawLines(pen, new[] { new Point(4, 6), new Point(9, 12), new Point(14, 6) });
        else
            g.DrawLines(pen, new[] { new Point(4, 12), new Point(9, 6), new Point(14, 12) });
        return bmp;
    }
}
