/*
 * Draws a round, owner-painted connect button whose look follows the Face property: a halo, a
 * filled disc, a ring, a power glyph and ConnectCaption's caption and hint. Setting Face updates
 * the accessible name, runs the spin timer only while connecting, and repaints. Each timer tick
 * turns the connecting arc a step. Mouse enter and leave set a hot flag that brightens the halo
 * and lightens the disc. OnPaintBackground does nothing, so OnPaint lays the backdrop itself
 * inside SafeGdi.Try.
 */
using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// The round home power button. Its ring and glyph take the face's colour (gold idle, yellow
/// with a turning arc while connecting, green connected) and it reads ConnectCaption's words for
/// the face: "CONNECT", or "CONNECTED" over "CLICK TO DISCONNECT".
/// </summary>
internal sealed class ConnectPowerButton : Control
{
    /// <summary>
    /// At 12 degrees every 30 ms the arc makes one full turn in 30 ticks, or 900 ms.
    /// </summary>
    private const int SpinTickMs = 30;
    private const int SpinStepDegrees = 12;
    /// <summary>
    /// The ring rectangle is inset by half this width, so the stroke lies inside the disc's edge.
    /// </summary>
    private const float RingWidth = 6f;

    private readonly Font _captionFont = UiTheme.HeadingSemi(ConnectHomeLayout.CaptionPoints);
    private readonly Font _hintFont = UiTheme.Body(ConnectHomeLayout.HintPoints);
    /// <summary>
    /// The timer is created stopped; only the Face setter starts it.
    /// </summary>
    private readonly Timer _spin = new() { Interval = SpinTickMs };
    private ConnectFace _face = ConnectFace.Idle;
    /// <summary>
    /// Start angle of the connecting arc in degrees, kept in 0 to 348 by the modulo in the tick
    /// handler.
    /// </summary>
    private int _spinAngle;
    private bool _hot;

    public ConnectPowerButton()
    {
        // SupportsTransparentBackColor must be on before BackColor can be set to Color.Transparent
        // below.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(ConnectHomeLayout.PowerWidth, ConnectHomeLayout.PowerHeight);
        AccessibleRole = AccessibleRole.PushButton;
        // The caption for the starting Idle face.
        AccessibleName = ConnectCaption.Primary(_face);
        _spin.Tick += (_, _) =>
        {
            // The angle wraps around, e.g. 348 + 12 = 360 becomes 0.
            _spinAngle = (_spinAngle + SpinStepDegrees) % 360;
            Invalidate();
        };
    }

    /// <summary>The face shown; a change repaints and starts or stops the connecting arc.</summary>
    public ConnectFace Face
    {
        get => _face;
        set
        {
            // Setting the same face again neither restarts the timer nor repaints.
            if (_face == value)
                return;
            _face = value;
            AccessibleName = ConnectCaption.Primary(value);
            // The angle is not reset, so a later connect resumes the arc where it stopped.
            _spin.Enabled = value == ConnectFace.Connecting;
            Invalidate();
        }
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

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _spin.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>The background is painted in OnPaint, under the disc.</summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            Graphics g = e.Graphics;
            if (!SafeGdi.CanUse(g, ClientRectangle))
                return;
            // The backdrop goes down first, so the corners outside the disc show the page behind.
            SafeGdi.Clear(g, UiTheme.PaintBackdrop(this));
            BackgroundCache.PaintChild(g, this, BackgroundFace.Connect);
            UiTheme.EnableQuality(g);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The disc is centred and leaves room for the soft halo around the ring.
            int d = Math.Max(8, Math.Min(Width, Height) - 12);
            // For a 200×180 control, d = 168 and the disc sits at (16, 6). The floor of 8 keeps
            // tiny controls drawable.
            var disc = new Rectangle((Width - d) / 2, (Height - d) / 2, d, d);
            Color tone = FaceColor(_face);

            // The halo is a 4 px ring 3 px outside the disc, at alpha 90 under the pointer and 45
            // otherwise.
            using (var halo = new Pen(Color.FromArgb(_hot ? 90 : 45, tone), 4f))
                g.DrawEllipse(halo, RectangleF.Inflate(disc, 3f, 3f));
            // Under the pointer the fill moves 8% of the way toward white.
            using (var fill = new SolidBrush(_hot ? Blend(UiTheme.NavyLight, Color.White, 0.08f) : UiTheme.NavyLight))
                g.FillEllipse(fill, disc);

            RectangleF ring = RectangleF.Inflate(disc, -RingWidth / 2, -RingWidth / 2);
            if (_face == ConnectFace.Connecting)
            {
                // While connecting, a faint full track (alpha 60) lies under a 90-degree arc that
                // starts at _spinAngle.
                using var track = new Pen(Color.FromArgb(60, tone), RingWidth);
                g.DrawEllipse(track, ring);
                using var arc = new Pen(tone, RingWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawArc(arc, ring, _spinAngle, 90f);
            }
            else
            {
                using var pen = new Pen(tone, RingWidth);
                g.DrawEllipse(pen, ring);
            }

            float cx = disc.X + d / 2f;
            float cy = disc.Y + d / 2f;
            // The glyph sits 16% of d above the centre, with a radius of 9% of d. For d = 168 it
            // is about 27 px up, with a radius of about 15 px.
            PaintPowerGlyph(g, new PointF(cx, cy - d * 0.16f), d * 0.09f, tone);

            TextFormatFlags centred = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // The caption starts 2% of d below the centre, with the hint just under it.
            var captionBox = new Rectangle(disc.X, (int)(cy + d * 0.02f), d, _captionFont.Height + 6);
            TextRenderer.DrawText(g, ConnectCaption.Primary(_face), _captionFont, captionBox, UiTheme.TextPrimary, centred);
            string hint = ConnectCaption.Hint(_face);
            // When ConnectCaption gives an empty hint, only the caption is drawn.
            if (hint.Length > 0)
            {
                var hintBox = new Rectangle(disc.X, captionBox.Bottom + 2, d, _hintFont.Height + 4);
                TextRenderer.DrawText(g, hint, _hintFont, hintBox, UiTheme.TextSecondary, centred);
            }
        });
    }

    /// <summary>
    /// Idle, and any value not listed, is gold.
    /// </summary>
    private static Color FaceColor(ConnectFace face) => face switch
    {
        ConnectFace.Connected => UiTheme.StatusGreen,
        ConnectFace.Connecting => UiTheme.StatusYellow,
        _ => UiTheme.Gold,
    };

    /// <summary>The power symbol: a ring open at the top with a bar through the opening.</summary>
    private static void PaintPowerGlyph(Graphics g, PointF centre, float radius, Color color)
    {
        // The stroke is 30% of the radius, never under 2 px.
        using var pen = new Pen(color, Math.Max(2f, radius * 0.3f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var box = new RectangleF(centre.X - radius, centre.Y - radius, radius * 2, radius * 2);
        // The arc runs from 300 through 240 degrees. This leaves a 60-degree gap centred on 270,
        // which is the top, since GDI+ angles turn clockwise with y pointing down.
        g.DrawArc(pen, box, 300f, 300f);
        // The bar runs from 1.25 radii above the centre to 0.15 radii above it, crossing the gap.
        g.DrawLine(pen, centre.X, centre.Y - radius * 1.25f, centre.X, centre.Y - radius * 0.15f);
    }

    /// <summary>
    /// Per-channel linear mix: t = 0 gives a and t = 1 gives b. The result is always opaque.
    /// </summary>
    private static Color Blend(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}
