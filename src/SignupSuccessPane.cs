/*
 * Shows a borderless navy success page after signup, sized to AuthChrome.Client: a heading, a
 * dimmed explanation and a gold rounded Continue button stacked in one 460-pixel column. Clicking
 * the button raises ContinueClicked with the pane as sender, leaving navigation to the subscriber.
 * LayoutPane centers the column horizontally and takes each control's top from SignupSuccessLayout
 * for the current page height. It runs once in the constructor, again when the handle is created
 * and on every page resize. Erasing and painting both clear to navy, and WndProc can swallow erase
 * messages before the base handler sees them.
 */
using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>Post-signup success page with a Continue action.</summary>
internal sealed class SignupSuccessPane : Form
{
    /// <summary>
    /// Raised only from the Continue button's click, with this form as the sender rather than the
    /// button.
    /// </summary>
    public event EventHandler? ContinueClicked;

    private readonly Panel _page;
    private readonly Label _title;
    private readonly Label _body;
    private readonly SignupSuccessCta _continue;

    public SignupSuccessPane()
    {
        Text = "TorroRel";
        BackColor = UiTheme.Navy;
        ForeColor = Color.White;
        Font = UiTheme.Body(11f);
        FormBorderStyle = FormBorderStyle.None;
        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = AuthChrome.Client;
        DoubleBuffered = true;
        BackgroundImage = null;

        _page = new Panel
        {
            Name = "pnlSignupSuccess",
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Navy,
        };
        Controls.Add(_page);

        _title = new Label
        {
            Name = "lblSignupSuccessTitle",
            Text = "Success! You can now sign in",
            Font = UiTheme.HeadingSemi(23f),
            ForeColor = Color.White,
            BackColor = UiTheme.Navy,
            AutoSize = false,
            Size = new Size(460, 34),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        _page.Controls.Add(_title);
        // Mono draws no line that does not fit whole, and its stand-in for Segoe UI is wider and
        // taller: there the title steps down until it fits its box.
        while (Type.GetType("Mono.Runtime") is not null && _title.Font.Size > 8f
            && TextRenderer.MeasureText(_title.Text, _title.Font) is var size
            && (size.Width > _title.Width || size.Height > _title.Height))
        {
            _title.Font = UiTheme.HeadingSemi(_title.Font.Size - 1f);
        }

        _body = new Label
        {
            Name = "lblSignupSuccessBody",
            Text = "Continue logs you into the app. A password is not required to connect. You may get an email to set one if you want.",
            Font = UiTheme.Body(13f),
            ForeColor = Color.FromArgb(166, 255, 255, 255),
            BackColor = UiTheme.Navy,
            AutoSize = false,
            Size = new Size(460, 80),
            TextAlign = ContentAlignment.TopCenter,
        };
        _page.Controls.Add(_body);

        _continue = new SignupSuccessCta
        {
            Name = "btnSignupSuccessContinue",
            Text = "Continue",
            Size = new Size(460, 48),
        };
        _continue.Click += (_, _) => ContinueClicked?.Invoke(this, EventArgs.Empty);
        _page.Controls.Add(_continue);

        _page.Resize += (_, _) => LayoutPane();
        // The constructor's pass runs before the handle exists, so layout is repeated once it does
        // in case the page size has changed by then.
        HandleCreated += (_, _) => LayoutPane();
        LayoutPane();
    }

    private void LayoutPane()
    {
        // Before the panel has a size, a fallback of 937 by 720 is used; with that width the
        // column starts at (937 - 460) / 2 = 238.
        int w = _page.Width > 0 ? _page.Width : 937;
        int h = _page.Height > 0 ? _page.Height : 720;
        const int contentW = 460;
        // A page narrower than the column pins it to the left edge instead of giving a negative x.
        int left = Math.Max(0, (w - contentW) / 2);
        _title.Location = new Point(left, SignupSuccessLayout.TitleTop(h));
        _body.Location = new Point(left, SignupSuccessLayout.BodyTop(h));
        _continue.Location = new Point(left, SignupSuccessLayout.ContinueTop(h));
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(UiTheme.Navy);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing here as well fills the whole client area wherever no child control paints over
        // it.
        e.Graphics.Clear(UiTheme.Navy);
        base.OnPaint(e);
    }

    protected override void WndProc(ref Message m)
    {
        nint r;
        // When StartupPaint claims the message, its result is returned directly and base
        // processing is skipped, so the default erase never runs for it.
        if (StartupPaint.SuppressesEraseWhite && StartupPaint.SwallowErase(m.Msg, out r))
        {
            m.Result = r;
            return;
        }

        base.WndProc(ref m);
    }
}

/// <summary>Owner-drawn rounded gold CTA — TextRenderer path for ClearType glyph stability.</summary>
internal sealed class SignupSuccessCta : Button
{
    /// <summary>
    /// User painting with all painting in WM_PAINT and double buffering lets OnPaint draw the whole
    /// face; flat style with zero border and navy hover and press colours keeps the stock button
    /// look from showing.
    /// </summary>
    public SignupSuccessCta()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.BorderColor = UiTheme.Navy;
        FlatAppearance.MouseOverBackColor = UiTheme.Navy;
        FlatAppearance.MouseDownBackColor = UiTheme.Navy;
        ForeColor = Color.Black;
        BackColor = UiTheme.Navy;
        Cursor = Cursors.Hand;
        Font = UiTheme.HeadingSemi(13f);
        Height = 48;
        TabStop = true;
        UseVisualStyleBackColor = false;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The clipping region follows every size change so clicks and drawing stay inside the
        // rounded shape.
        ApplyRoundedRegion();
    }

    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        pevent.Graphics.Clear(UiTheme.Navy);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The rounded path is filled gold over a navy clear, so the corners outside the path show
        // the page colour; disabled text is drawn black at alpha 80 instead of solid black.
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        e.Graphics.Clear(UiTheme.Navy);
        using GraphicsPath p = UiTheme.RoundedRect(ClientRectangle, 10);
        using var fill = new SolidBrush(UiTheme.Gold);
        e.Graphics.FillPath(fill, p);
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            Enabled ? Color.Black : Color.FromArgb(80, Color.Black),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void ApplyRoundedRegion()
    {
        // A zero-size control cannot hold a rounded region, so it keeps whatever region it had
        // until a real size arrives.
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        using GraphicsPath p = UiTheme.RoundedRect(new Rectangle(0, 0, Width, Height), 10);
        // The old region is disposed only after the new one is assigned, so the control never
        // points at a disposed region.
        Region? old = Region;
        Region = new Region(p);
        old?.Dispose();
    }
}
