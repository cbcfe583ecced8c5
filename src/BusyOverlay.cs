using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// The busy cover: the owner's background under a black veil (BusyWaitChrome.VeilAlpha) with a
/// spinning gold arc and an optional caption. No progress bar and no wait cursor.
/// </summary>
internal sealed class BusyOverlay : Control
{
    private readonly Timer _timer = new() { Interval = BusyWaitChrome.TickMs };
    private readonly Stopwatch _clock = new();

    /// <summary>Counts Show calls, so a hide queued for an earlier wait leaves a newer one up.</summary>
    internal int Generation { get; set; }

    public BusyOverlay()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw, true);
        Name = "busyOverlay";
        BackColor = UiTheme.Navy;
        Cursor = Cursors.Default;
        UseWaitCursor = false;
        TabStop = false;
        _timer.Tick += (_, _) => Invalidate();
    }

    /// <summary>Starts or stops the spin together with visibility.</summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            _clock.Start();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
            _clock.Reset();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(e.Graphics, ClientRectangle))
            {
                return;
            }

            var g = e.Graphics;
            BackgroundCache.PaintChild(g, this, FindForm() is ConnectionForm ? BackgroundFace.Connect : BackgroundFace.Shared);
            BackgroundCache.FinishCircuit(g);
            using (var veil = new SolidBrush(Color.FromArgb(BusyWaitChrome.VeilAlpha, Color.Black)))
            {
                g.FillRectangle(veil, ClientRectangle);
            }

            UiTheme.EnableQuality(g);
            var size = UiDpi.Scale(BusyWaitChrome.SpinnerLogicalPx);
            var ring = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
            if (BusyWaitChrome.DrawsGoldArc)
            {
                var start = _clock.ElapsedMilliseconds % BusyWaitChrome.RevolutionMs * 360f / BusyWaitChrome.RevolutionMs;
                using var pen = new Pen(UiTheme.Gold, Math.Max(3f, size / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawArc(pen, ring, start - 90f, BusyWaitChrome.ArcSweep);
            }

            if (!string.IsNullOrEmpty(Text))
            {
                var caption = new Rectangle(0, ring.Bottom + 16, Width, 28);
                TextRenderer.DrawText(g, Text, UiTheme.Body(11f), caption, UiTheme.TextSecondary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPrefix);
            }
        });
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
