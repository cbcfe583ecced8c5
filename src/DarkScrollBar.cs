using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// A slim scroll bar for dark surfaces. It shows only while the content is taller than the
/// viewport; Reveal brightens the thumb for a moment after a scroll. Dragging the thumb, clicking
/// the track and the wheel move Value and raise ScrollValueChanged.
/// </summary>
internal sealed class DarkScrollBar : Control
{
    private const int MinThumb = 24;
    private const int ThumbWidth = 6;
    private const int AwakeMs = 900;
    private const int WheelStep = 48;

    private readonly Timer _sleep = new() { Interval = AwakeMs };
    private int _viewport = 1;
    private int _maximum = 1;
    private int _value;
    private bool _awake;
    private int _dragFromY = -1;
    private int _dragFromValue;

    /// <summary>Raised when Value changes, except through SetValueSilent.</summary>
    public event EventHandler? ScrollValueChanged;

    public DarkScrollBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        Width = 12;
        Visible = false;
        _sleep.Tick += (_, _) =>
        {
            _sleep.Stop();
            _awake = false;
            Invalidate();
        };
    }

    /// <summary>The visible height of the content (at least 1).</summary>
    public int Viewport
    {
        get => _viewport;
        set
        {
            _viewport = Math.Max(1, value);
            RangeChanged();
        }
    }

    /// <summary>The full height of the content (at least 1).</summary>
    public int Maximum
    {
        get => _maximum;
        set
        {
            _maximum = Math.Max(1, value);
            RangeChanged();
        }
    }

    /// <summary>The scroll offset, kept within 0 and Maximum - Viewport.</summary>
    public int Value
    {
        get => _value;
        set
        {
            if (Store(value))
                ScrollValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>True when the content is taller than the viewport.</summary>
    public bool Needed => _maximum > _viewport;

    /// <summary>Moves the thumb to follow a scroll made elsewhere, without raising ScrollValueChanged.</summary>
    public void SetValueSilent(int value) => Store(value);

    /// <summary>Shows the bar with a bright thumb, which dims again shortly after.</summary>
    public void Reveal()
    {
        if (!Needed)
            return;
        Visible = true;
        _awake = true;
        _sleep.Stop();
        _sleep.Start();
        Invalidate();
    }

    /// <summary>Hides the bar at once.</summary>
    public void HideNow()
    {
        _sleep.Stop();
        _awake = false;
        _dragFromY = -1;
        Visible = false;
    }

    private int Range => Math.Max(0, _maximum - _viewport);

    private bool Store(int value)
    {
        int clamped = Math.Max(0, Math.Min(Range, value));
        if (clamped == _value)
            return false;
        _value = clamped;
        Invalidate();
        return true;
    }

    private void RangeChanged()
    {
        Store(_value);
        Visible = Needed;
        Invalidate();
    }

    private Rectangle Thumb()
    {
        int track = Math.Max(1, Height - 4);
        int h = Math.Min(track, Math.Max(MinThumb, (int)((long)track * _viewport / Math.Max(1, _maximum))));
        int top = 2 + (Range == 0 ? 0 : (int)((long)(track - h) * _value / Range));
        return new Rectangle((Width - ThumbWidth) / 2, top, ThumbWidth, h);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Needed)
            return;
        Rectangle thumb = Thumb();
        if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
        {
            _dragFromY = e.Y;
            _dragFromValue = _value;
            Capture = true;
        }
        else
        {
            // A click on the track pages towards the click.
            Value += e.Y < thumb.Top ? -_viewport : _viewport;
        }
        Reveal();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFromY < 0)
            return;
        int travel = Math.Max(1, Height - 4 - Thumb().Height);
        Value = _dragFromValue + (int)((long)(e.Y - _dragFromY) * Range / travel);
        Reveal();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragFromY = -1;
        Capture = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Value -= Math.Sign(e.Delta) * WheelStep;
        Reveal();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _sleep.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>The background is painted in OnPaint, under the thumb.</summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    /// <summary>Paints the surface behind the bar, a faint track and the thumb.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            Graphics g = e.Graphics;
            if (!SafeGdi.CanUse(g, ClientRectangle))
                return;
            MenuChrome.FillBehind(g, this);
            if (!Needed)
                return;
            UiTheme.EnableQuality(g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var track = new Rectangle((Width - ThumbWidth) / 2, 2, ThumbWidth, Math.Max(2, Height - 4));
            using (GraphicsPath path = UiTheme.RoundedRect(track, ThumbWidth / 2))
            using (var brush = new SolidBrush(Color.FromArgb(28, 255, 255, 255)))
                g.FillPath(brush, path);
            using (GraphicsPath path = UiTheme.RoundedRect(Thumb(), ThumbWidth / 2))
            using (var brush = new SolidBrush(Color.FromArgb(_awake || _dragFromY >= 0 ? 190 : 110, UiTheme.TextSecondary)))
                g.FillPath(brush, path);
        });
    }
}
