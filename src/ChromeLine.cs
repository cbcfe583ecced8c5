namespace TorroRel;

/// <summary>
/// One centred home status line: a white caption ("Status: ", "IP Address: ") followed by its
/// value in a colour of its own.
/// </summary>
internal sealed class ChromeLine : Control
{
    private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

    private readonly Font _font = UiTheme.BodySemi(ConnectHomeLayout.StatusFontPoints);
    private string _caption = "";
    private string _value = "";
    private Color _valueColor = UiTheme.StatusRed;

    public ChromeLine()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        Size = new Size(360, ConnectHomeLayout.StatusLineHeight);
    }

    /// <summary>The value's colour; the caption stays in the primary text colour.</summary>
    public Color ValueColor
    {
        get => _valueColor;
        set
        {
            if (_valueColor == value)
                return;
            _valueColor = value;
            Invalidate();
        }
    }

    /// <summary>Shows caption and value (Text reads as both together) with the value in valueColor.</summary>
    public void Set(string caption, string value, Color valueColor)
    {
        _caption = caption ?? "";
        _value = value ?? "";
        _valueColor = valueColor;
        Text = _caption + _value;
        AccessibleName = Text;
        Invalidate();
    }

    /// <summary>The background is painted in OnPaint, under the text.</summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    /// <summary>
    /// Paints the home background crop, then caption and value side by side, centred as one run.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            Graphics g = e.Graphics;
            if (!SafeGdi.CanUse(g, ClientRectangle))
                return;
            SafeGdi.Clear(g, UiTheme.PaintBackdrop(this));
            BackgroundCache.PaintChild(g, this, BackgroundFace.Connect);
            // Measuring drops trailing spaces on some renderers, so the caption's closing space is
            // measured on its own as the gap before the value.
            string caption = _caption.TrimEnd();
            int gap = caption.Length < _caption.Length ? Measure(g, "a a") - Measure(g, "aa") : 0;
            int captionW = Measure(g, caption);
            int valueW = Measure(g, _value);
            int left = Math.Max(0, (Width - captionW - gap - valueW) / 2);
            TextRenderer.DrawText(g, caption, _font, new Rectangle(left, 0, captionW + 1, Height), UiTheme.TextPrimary, Flags);
            int valueLeft = left + captionW + gap;
            TextRenderer.DrawText(g, _value, _font, new Rectangle(valueLeft, 0, Math.Max(1, Width - valueLeft), Height),
                _valueColor, Flags | TextFormatFlags.EndEllipsis);
        });
    }

    private int Measure(Graphics g, string text) =>
        text.Length == 0 ? 0 : TextRenderer.MeasureText(g, text, _font, Size, Flags).Width;
}
