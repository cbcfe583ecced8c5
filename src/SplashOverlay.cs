using System.Diagnostics;
using System.Drawing.Imaging;

namespace TorroRel;

/// <summary>
/// The first frame: the stacked logo on the Shared face, fading in, holding and fading out per
/// SplashTiming. Without the logo file the splash is the bare face for the same time.
/// </summary>
internal sealed class SplashOverlay : Control
{
    private static Image? _logo;
    private static bool _logoLoaded;

    private readonly Timer _timer = new() { Interval = SplashTiming.TickMs };
    private readonly Stopwatch _clock = new();
    private bool _presented;
    private bool _finished;

    /// <summary>Raised once, after the first paint.</summary>
    public event EventHandler? Presented;

    /// <summary>Raised once, when fade-in, hold and fade-out have run.</summary>
    public event EventHandler? Finished;

    public SplashOverlay()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw, true);
        Name = "splash";
        BackColor = UiTheme.Navy;
        Cursor = Cursors.Default;
        TabStop = false;
        _timer.Tick += (_, _) => Tick();
    }

    public bool HasPaintSize => StartupPaint.SplashHasPaintSize(Width, Height);

    /// <summary>Covers the auth client area from the top-left corner.</summary>
    public void PinAuthSize() => Bounds = new Rectangle(Point.Empty, AuthChrome.Client);

    /// <summary>Starts the fade clock; later calls do nothing.</summary>
    public void Start()
    {
        if (_clock.IsRunning || _finished)
        {
            return;
        }

        _clock.Start();
        _timer.Start();
    }

    /// <summary>
    /// Logo opacity at <paramref name="elapsedMs"/> after Start: rising over FadeInMs, 1 for
    /// HoldMs, falling over FadeOutMs, then 0.
    /// </summary>
    internal static float Alpha(long elapsedMs)
    {
        if (elapsedMs <= 0)
        {
            return 0f;
        }

        if (elapsedMs < SplashTiming.FadeInMs)
        {
            return elapsedMs / (float)SplashTiming.FadeInMs;
        }

        var fadeOutAt = SplashTiming.FadeInMs + SplashTiming.HoldMs;
        if (elapsedMs < fadeOutAt)
        {
            return 1f;
        }

        return Math.Max(0f, 1f - (elapsedMs - fadeOutAt) / (float)SplashTiming.FadeOutMs);
    }

    /// <summary>
    /// The stacked logo from resources/images, knocked out on black, loaded once; null when the
    /// file is absent or unreadable (SplashTiming.NeverThrowsOnMissingStacked).
    /// </summary>
    internal static Image? Logo()
    {
        if (_logoLoaded && (_logo is null || SafeGdi.IsAlive(_logo)))
        {
            return _logo;
        }

        _logoLoaded = true;
        var source = SafeGdi.FromFile(BrandAsset.ImagePath(SplashTiming.StackedFile));
        var image = SafeGdi.FitMaxEdge(source, SplashImageGuard.MaxKnockOutEdge);
        if (!ReferenceEquals(image, source))
        {
            source?.Dispose();
        }

        if (SplashTiming.KnockOutStackedBlack)
        {
            image = SafeGdi.KnockOutBlack(image);
        }

        _logo = image;
        return _logo;
    }

    private void Tick()
    {
        if (_clock.ElapsedMilliseconds < SplashTiming.TotalMs)
        {
            Invalidate();
            return;
        }

        _timer.Stop();
        _clock.Stop();
        if (_finished)
        {
            return;
        }

        _finished = true;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(e.Graphics, ClientRectangle))
            {
                SafeGdi.FillNavy(e.Graphics);
                return;
            }

            BackgroundCache.Paint(e.Graphics, ClientRectangle, BackgroundFace.Shared);
            BackgroundCache.FinishCircuit(e.Graphics);
            var alpha = Alpha(_clock.ElapsedMilliseconds);
            var logo = Logo();
            if (alpha <= 0f || logo is null)
            {
                return;
            }

            var (x, y, w, h) = SplashTiming.LogoDest(logo.Width, logo.Height, Width, Height);
            using var fade = new ImageAttributes();
            fade.SetColorMatrix(new ColorMatrix { Matrix33 = alpha });
            UiTheme.EnableQuality(e.Graphics);
            e.Graphics.DrawImage(logo, new Rectangle(x, y, w, h), 0, 0, logo.Width, logo.Height,
                GraphicsUnit.Pixel, fade);
        });

        if (!_presented)
        {
            _presented = true;
            // Raised after this paint returns, so handlers never run inside WM_PAINT.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed)
                    {
                        Presented?.Invoke(this, EventArgs.Empty);
                    }
                }));
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
