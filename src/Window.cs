/*
 * Custom WinForms controls and paint helpers for a navy-and-gold themed UI: a pill button, an
 * outlined text field with a painted cue, a password eye toggle, an on/off segmented pill, an
 * owner-drawn combo, framed panels and a hover-highlighted settings row. Most surfaces paint their
 * background through MenuChrome.FillBehind, which walks up the parent chain and paints the shared
 * background crop when a control named "pnlSettings" is found, and otherwise clears to
 * UiTheme.PaintBackdrop. Many paint paths run inside SafeGdi.Try and first check SafeGdi.CanUse,
 * returning without drawing when it fails. AuthCircuitSurface and AuthChrome share the fixed
 * 937×720 client size used as the fallback paint bounds and the pinned form size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorroRel;

/// <summary>Pill primary button.</summary>
internal sealed class GhostButton : Button
{
    public GhostButton()
    {
        // UserPaint hands all drawing to OnPaint, ResizeRedraw repaints the whole pill when the
        // size changes, and double buffering stops the backdrop-then-pill sequence from
        // flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.BorderColor = UiTheme.Navy;
        FlatAppearance.MouseOverBackColor = UiTheme.Navy;
        FlatAppearance.MouseDownBackColor = UiTheme.Navy;
        ForeColor = UiTheme.TextPrimary;
        BackColor = UiTheme.NavyLight;
        Cursor = Cursors.Hand;
        Font = UiTheme.BodySemi(11f);
        Height = 40;
        TabStop = true;
        UseVisualStyleBackColor = false;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The rounded region is rebuilt on every resize because ButtonCorner takes the current
        // Height, so a taller button gets a different corner radius and the old clip shape would
        // no longer fit.
        ApplyRoundedRegion();
    }

    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        // The background is the shared backdrop rather than BackColor, so the corners outside the
        // pill show the surface behind the button.
        MenuChrome.FillBehind(pevent.Graphics, this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(e.Graphics, ClientRectangle))
            {
                return;
            }

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The backdrop is painted again before the pill so the anti-aliased edges of the path
            // blend over it.
            MenuChrome.FillBehind(e.Graphics, this);
            using var outer = UiTheme.RoundedRect(ClientRectangle, UiTheme.ButtonCorner(Height));
            using var fill = new SolidBrush(BackColor);
            e.Graphics.FillPath(fill, outer);
            // The text is centred in the whole client rectangle in ForeColor, over the BackColor
            // pill fill.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        });
    }

    private void ApplyRoundedRegion()
    {
        MenuChrome.TryApplyRoundedRegion(this, UiTheme.ButtonCorner(Height));
    }
}

/// <summary>Gold-outlined field shell with inner TextBox.</summary>
internal sealed class TappableField : Panel
{
    /// <summary>
    /// Created only when a non-empty cue string is passed and null otherwise; the field keeps the
    /// reference for its own lifetime.
    /// </summary>
    private readonly FieldCuePainter? _cue;
    private bool _invalid;

    public TextBox Box { get; }

    /// <summary>
    /// Assigning the same value does nothing; a real change repaints so DrawGoldOutline swaps
    /// between the red and gold pens.
    /// </summary>
    public bool Invalid
    {
        get => _invalid;
        set
        {
            if (_invalid == value)
            {
                return;
            }

            _invalid = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The shell always has a fixed height of 44 and the caller's width; the inner box sits at y 10
    /// with height 24.
    /// </summary>
    public TappableField(TextBox box, int width, Image? trailing = null, Image? leading = null,
        Control? trailingControl = null, string? cue = null)
    {
        Box = box;
        Size = new Size(width, 44);
        BackColor = Color.Transparent;
        BackgroundImage = null;
        Cursor = Cursors.IBeam;

        // With a leading icon the text starts at x 44, after the 20-pixel icon placed at x 14
        // (ending at 34) plus a 10-pixel gap; without one it starts at x 16.
        var left = leading is null ? 16 : 44;
        // A trailing image or control occupies the 22-pixel slot at width − 34, which ends 12
        // pixels short of the right edge, so 40 pixels are reserved; otherwise 16.
        var rightPad = trailing is null && trailingControl is null ? 16 : 40;

        box.BorderStyle = BorderStyle.None;
        box.BackColor = UiTheme.NavyLight;
        box.ForeColor = UiTheme.TextPrimary;
        box.Font = UiTheme.Body(13f);

        if (!string.IsNullOrEmpty(cue))
        {
            // The native placeholder is blanked so it cannot draw alongside the text that
            // FieldCuePainter paints.
            box.PlaceholderText = "";
            _cue = new FieldCuePainter(box, cue);
        }

        // The outline is drawn in the panel's own Paint handler, so it sits beneath the inner box
        // and the icon children.
        Paint += DrawGoldOutline;

        box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        box.Location = new Point(left, 10);
        // Example: width 300 with a leading icon and nothing trailing gives 300 − 44 − 16 = 240;
        // very narrow shells still get at least 40.
        box.Size = new Size(Math.Max(40, width - left - rightPad), 24);
        Controls.Add(box);

        if (leading is not null)
        {
            var leadBox = new PictureBox
            {
                Image = leading,
                Size = new Size(20, 20),
                Location = new Point(14, 12),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Cursor = Cursors.IBeam,
            };
            // Clicking the icon moves focus to the text box, as a click on the shell does.
            leadBox.Click += (_, _) => box.Focus();
            Controls.Add(leadBox);
            // Bringing the icon to the front keeps it above the text box in the z-order.
            leadBox.BringToFront();
        }

        if (trailing is not null)
        {
            var trailBox = new PictureBox
            {
                Image = trailing,
                Size = new Size(22, 22),
                Location = new Point(width - 34, 11),
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.Transparent,
                Cursor = Cursors.Default,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            Controls.Add(trailBox);
            trailBox.BringToFront();
        }

        if (trailingControl is not null)
        {
            // A trailing control is forced to 22×22 in the same slot as a trailing image; if both
            // are passed, the control is added later and brought to the front.
            trailingControl.Size = new Size(22, 22);
            trailingControl.Location = new Point(width - 34, 11);
            trailingControl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(trailingControl);
            trailingControl.BringToFront();
        }

        // Click and MouseDown on the shell itself both send focus to the inner box.
        Click += (_, _) => box.Focus();
        MouseDown += (_, _) => box.Focus();
    }

    private void DrawGoldOutline(object? sender, PaintEventArgs e)
    {
        UiTheme.EnableQuality(e.Graphics);
        // The rectangle is one pixel smaller than the control so the 1.5-pixel pen is not clipped
        // at the right and bottom edges; the corner radius is 10.
        using var path = UiTheme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 10);
        using var brush = new SolidBrush(UiTheme.NavyLight);
        e.Graphics.FillPath(brush, path);
        using var pen = new Pen(Invalid ? UiTheme.StatusRed : UiTheme.Gold, 1.5f);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>Eye toggle drawn like the web password reveal control.</summary>
internal sealed class PasswordEyeToggle : Control
{
    /// <summary>
    /// The flag changes only through SetRevealed; nothing here touches a text box, so callers react
    /// to Click and read Revealed.
    /// </summary>
    public bool Revealed { get; private set; }

    public PasswordEyeToggle()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(22, 22);
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleName = "Show password";
    }

    /// <summary>
    /// Assigning the same state is a no-op; a change updates the accessible name to describe the
    /// next action and repaints the eye.
    /// </summary>
    public void SetRevealed(bool revealed)
    {
        if (Revealed == revealed)
        {
            return;
        }

        Revealed = revealed;
        AccessibleName = revealed ? "Hide password" : "Show password";
        Invalidate();
    }

    /// <summary>
    /// Background painting is empty because OnPaint clears the whole surface itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The surface is cleared to NavyLight, the field fill colour, so the toggle blends into a
        // TappableField.
        e.Graphics.Clear(UiTheme.NavyLight);
        UiTheme.EnableQuality(e.Graphics);
        // The eye is drawn in a 1-pixel inset box; at the default 22×22 size that is 19×19
        // starting at (1,1).
        MenuIcons.PaintPasswordEye(e.Graphics, new Rectangle(1, 1, Width - 3, Height - 3), Revealed);
    }

    protected override void OnClick(EventArgs e)
    {
        // The state flips before base.OnClick raises Click, so Click handlers already see the new
        // Revealed value.
        SetRevealed(!Revealed);
        base.OnClick(e);
    }
}

internal sealed class FieldLabel : Label
{
    public FieldLabel(string text, int width)
    {
        Text = text;
        Font = UiTheme.BodySemi(10f);
        ForeColor = UiTheme.TextSecondary;
        BackColor = Color.Transparent;
        Size = new Size(width, 20);
        TextAlign = ContentAlignment.MiddleLeft;
    }
}

internal sealed class BackChevron : PictureBox
{
    public BackChevron()
    {
        // The bundled back image is used when TryImage yields one; otherwise the generic chevron
        // is mirrored, and the image can stay null if both are unavailable.
        Image = UiTheme.TryImage(() => Properties.Resources.back) ?? Flip(UiTheme.Chevron());
        Size = new Size(32, 32);
        SizeMode = PictureBoxSizeMode.CenterImage;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = false;
    }

    private static Image? Flip(Image? source)
    {
        if (source is null)
        {
            return null;
        }

        // The mirror is drawn into a new Bitmap, so the image returned by UiTheme.Chevron is never
        // flipped in place. Drawing to mirrored corners works where RotateFlip does nothing
        // (libgdiplus under Mono).
        var flipped = new Bitmap(source.Width, source.Height);
        using (var g = Graphics.FromImage(flipped))
        {
            // The three points receive the source's upper-left, upper-right and lower-left
            // corners, so (0,0)→(W,0), (W,0)→(0,0) and (0,H)→(W,H), which is a horizontal mirror.
            g.DrawImage(source, new[] { new Point(source.Width, 0), new Point(0, 0), new Point(source.Width, source.Height) });
        }
        return flipped;
    }
}

/// <summary>Paints the cue text over an empty box after the native paint.</summary>
internal sealed class FieldCuePainter : NativeWindow
{
    /// <summary>
    /// The Win32 WM_PAINT message number, compared against each message the box receives.
    /// </summary>
    private const int WmPaint = 0x000F;
    private readonly Control _box;
    private readonly string _cue;

    public FieldCuePainter(Control box, string cue)
    {
        _box = box;
        _cue = cue;
        // The painter subclasses the box's window; the handle is reassigned whenever the box
        // recreates it, and the zero check avoids assigning twice.
        box.HandleCreated += (_, _) =>
        {
            if (Handle == IntPtr.Zero)
            {
                AssignHandle(box.Handle);
            }
        };
        // Releasing on destroy returns Handle to zero, so the HandleCreated handler can attach to
        // the recreated window.
        box.HandleDestroyed += (_, _) => ReleaseHandle();
        // Any text change invalidates the box so the cue appears or disappears on the next paint.
        box.TextChanged += (_, _) => box.Invalidate();
        // If the box already has a window, the painter attaches immediately instead of waiting for
        // HandleCreated.
        if (box.IsHandleCreated)
        {
            AssignHandle(box.Handle);
        }
    }

    protected override void WndProc(ref Message m)
    {
        // The native paint runs first and the cue is drawn over it, and only when FieldCue.Visible
        // accepts the current text.
        base.WndProc(ref m);
        if (m.Msg != WmPaint || !FieldCue.Visible(_box.Text))
        {
            return;
        }

        // A fresh Graphics for the box window is created for every paint message and disposed
        // right after drawing.
        using var graphics = Graphics.FromHwnd(Handle);
        TextRenderer.DrawText(graphics, _cue, UiTheme.Body(11f), _box.ClientRectangle,
            Color.FromArgb(0x8B, 0x94, 0xA8),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}

/// <summary>On/Off pills — gold fill for selected state.</summary>
internal sealed class OnOffPills : Panel
{
    private bool _on;
    private readonly Label _onLabel;
    private readonly Label _offLabel;

    /// <summary>
    /// Read-only view of the selection; it changes only through SetOn or a click on a segment.
    /// </summary>
    public bool On => _on;

    public event EventHandler? Changed;

    public OnOffPills(bool on, int width)
    {
        _on = on;
        Size = new Size(width, 36);
        BackColor = Color.Transparent;
        _onLabel = Segment("On");
        _offLabel = Segment("Off");
        // The 4-pixel inset on each side leaves width − 8 to split; width 200 gives two 96-pixel
        // halves at x 4 and x 100, while width 201 gives On 96 and Off 97, so any odd pixel goes
        // to Off.
        var half = (width - 8) / 2;
        _onLabel.Location = new Point(4, 4);
        _onLabel.Size = new Size(half, 28);
        _offLabel.Location = new Point(4 + half, 4);
        _offLabel.Size = new Size(width - 8 - half, 28);

        _onLabel.Click += (_, _) => SetOn(true);
        _offLabel.Click += (_, _) => SetOn(false);
        Controls.Add(_onLabel);
        Controls.Add(_offLabel);
        PaintStyle();
    }

    /// <summary>
    /// A click on the already selected segment changes nothing and raises no event; the
    /// constructor's initial value also raises no Changed.
    /// </summary>
    public void SetOn(bool on)
    {
        if (_on == on)
        {
            return;
        }

        _on = on;
        PaintStyle();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void PaintStyle()
    {
        // The selected segment's text uses OnGold to contrast with the gold pill, and the other
        // segment stays TextPrimary.
        _onLabel.ForeColor = _on ? UiTheme.OnGold : UiTheme.TextPrimary;
        _offLabel.ForeColor = !_on ? UiTheme.OnGold : UiTheme.TextPrimary;
        Invalidate();
    }

    private static Label Segment(string text) => new()
    {
        Text = text,
        Font = UiTheme.BodySemi(11f),
        TextAlign = ContentAlignment.MiddleCenter,
        Cursor = Cursors.Hand,
        BackColor = Color.Transparent,
    };

    /// <summary>
    /// The labels are transparent, so the dark track and gold pill painted here show through
    /// beneath their text.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Using a radius of Height / 2 (18 at the default height of 36) turns the track into a
        // full capsule.
        using var track = UiTheme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
        using var trackBrush = new SolidBrush(Color.FromArgb(0x20, 0x30, 0x50));
        e.Graphics.FillPath(trackBrush, track);

        var active = _on ? _onLabel : _offLabel;
        // The gold pill copies the active label's bounds, so it moves when the selection changes
        // and PaintStyle invalidates.
        var activeBounds = new Rectangle(active.Left, active.Top, active.Width, active.Height);
        using var activePath = UiTheme.RoundedRect(activeBounds, activeBounds.Height / 2);
        using var gold = new SolidBrush(UiTheme.Gold);
        e.Graphics.FillPath(gold, activePath);
    }
}

/// <summary>Dark settings combo — owner-drawn so the item list and chrome honour the navy theme
/// instead of falling back to the white system ComboBox.</summary>
internal sealed class DarkComboBox : ComboBox
{
    private const int WmPaint = 0x000F;
    private const int WmNcPaint = 0x0085;

    public DarkComboBox()
    {
        FlatStyle = FlatStyle.Flat;
        // OwnerDrawFixed routes every item, including the closed box's selected text, through
        // OnDrawItem.
        DrawMode = DrawMode.OwnerDrawFixed;
        IntegralHeight = false;
        BackColor = UiTheme.NavyLight;
        ForeColor = UiTheme.TextPrimary;
        Font = UiTheme.Body(12f);
        // DropDownList makes the box selection-only, with no editable text.
        DropDownStyle = ComboBoxStyle.DropDownList;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Clearing this extended-style bit drops the sunken client edge before the window is
            // created.
            cp.ExStyle &= ~0x200;   // WS_EX_CLIENTEDGE
            return cp;
        }
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The default background is drawn first, so an index of −1 (nothing to show) still gets a
        // cleared cell and a focus rectangle.
        e.DrawBackground();
        if (e.Index >= 0 && e.Index < Items.Count)
        {
            var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            // The selected row is filled gold with OnGold text; other rows keep the navy fill and
            // primary text.
            using var back = new SolidBrush(selected ? UiTheme.Gold : UiTheme.NavyLight);
            e.Graphics.FillRectangle(back, e.Bounds);
            // A null item renders as an empty string.
            TextRenderer.DrawText(e.Graphics, Items[e.Index]?.ToString() ?? "", Font, e.Bounds,
                selected ? UiTheme.OnGold : UiTheme.TextPrimary,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.EndEllipsis);
        }

        e.DrawFocusRectangle();
    }

    protected override void WndProc(ref Message m)
    {
        // The non-client paint is swallowed so the system 3D border is never drawn; the frame
        // below stands in for it. Only on Windows: under Mono a swallowed WM_NCPAINT stops every
        // later WM_PAINT, so a new selection never showed.
        if (m.Msg == WmNcPaint && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            // Suppress the system 3D border — we paint a flat navy frame after the native paint.
            m.Result = IntPtr.Zero;
            return;
        }

        base.WndProc(ref m);

        // After the native paint, a 2-pixel NavyLight rectangle inset by one pixel covers the edge
        // pixels; controls of 2 pixels or less in either dimension are skipped.
        if (m.Msg == WmPaint && Width > 2 && Height > 2)
        {
            using var g = Graphics.FromHwnd(Handle);
            using var border = new Pen(UiTheme.NavyLight, 2f);
            g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        }
    }
}

/// <summary>Dark multiline memo.</summary>
internal sealed class DarkMemo : TextBox
{
    public DarkMemo()
    {
        Multiline = true;
        BorderStyle = BorderStyle.None;
        BackColor = UiTheme.NavyLight;
        ForeColor = UiTheme.TextPrimary;
        Font = UiTheme.Body(12f);
        ScrollBars = ScrollBars.Vertical;
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Same bit cleared as in DarkComboBox so the memo has no sunken edge.
            cp.ExStyle &= ~0x200;   // WS_EX_CLIENTEDGE — flat, no 3D sunken border
            return cp;
        }
    }
}

internal sealed class GoldFrame : Panel
{
    public GoldFrame()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        BackColor = UiTheme.NavyLight;
        // The padding keeps docked children 12 pixels in from the sides and 10 from the top and
        // bottom, clear of the rounded gold edge.
        Padding = new Padding(12, 10, 12, 10);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        UiTheme.EnableQuality(e.Graphics);
        // The same rounded outline as TappableField, but always gold because this frame has no
        // invalid state.
        using var path = UiTheme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 10);
        using var brush = new SolidBrush(UiTheme.NavyLight);
        e.Graphics.FillPath(brush, path);
        using var pen = new Pen(UiTheme.Gold, 1.5f);
        e.Graphics.DrawPath(pen, path);
    }
}

internal sealed class ChevronBox : PictureBox
{
    public ChevronBox()
    {
        Image = UiTheme.Chevron();
        Size = new Size(16, 32);
        SizeMode = PictureBoxSizeMode.CenterImage;
        BackColor = Color.Transparent;
        TabStop = false;
    }
}

/// <summary>Settings sidebar row — translucent hover plate drawn behind the stock icon+label content.</summary>
internal sealed class MenuRow : Panel
{
    /// <summary>
    /// The hover flag is set only through SetHot from outside; the row itself handles no mouse
    /// events.
    /// </summary>
    private bool _hot;

    public MenuRow()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        Height = 52;
        Padding = new Padding(24, 10, 20, 10);
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
    }

    /// <summary>Invalidate only when the hover state actually flips.</summary>
    public void SetHot(bool on)
    {
        if (_hot == on)
        {
            return;
        }

        _hot = on;
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(e.Graphics))
            {
                return;
            }

            // The shared backdrop is always painted first, and the hover plate is added on top
            // only while hot and only when CanPaintSurface accepts the size.
            MenuChrome.FillBehind(e.Graphics, this);
            if (!_hot || !ConnectResumePaint.CanPaintSurface(Width, Height))
            {
                return;
            }

            // The plate is inset 10 pixels from each side and 4 from the top and bottom; a 300×52
            // row gives (10, 4, 280, 44), and Math.Max keeps the width at least 1.
            var inset = new Rectangle(10, 4, Math.Max(1, Width - 20), Height - 8);
            using var path = UiTheme.RoundedRect(inset, 10);
            using var wash = new SolidBrush(Color.FromArgb(28, 255, 255, 255));
            e.Graphics.FillPath(wash, path);
        });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            // A one-pixel divider runs along the bottom row from x 24 to Width − 20; rows narrower
            // than 24 or shorter than 2 pixels draw nothing.
            if (!SafeGdi.CanUse(e.Graphics) || Height < 2 || Width < 24)
            {
                return;
            }

            using var divider = new Pen(Color.FromArgb(28, 200, 210, 230));
            e.Graphics.DrawLine(divider, 24, Height - 1, Width - 20, Height - 1);
        });
    }
}

/// <summary>Paint the same shared-background crop behind chrome children as the Auth/Connected form.</summary>
internal static class MenuChrome
{
    /// <summary>
    /// The vertical inset used by StrokeDrawerEdge so its line stops before the rounded corners.
    /// </summary>
    public const int DrawerRadius = 18;

    public static void FillBehind(Graphics g, Control child)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(g) || child is null || child.IsDisposed)
            {
                return;
            }

            if (PaintIfInDrawer(g, child))
            {
                return;
            }

            // Outside the settings drawer, the control is cleared to the backdrop colour UiTheme
            // chooses for it.
            SafeGdi.Clear(g, UiTheme.PaintBackdrop(child));
        });
    }

    /// <summary>Paints the shared-background crop when the control sits inside the settings panel.</summary>
    public static bool PaintIfInDrawer(Graphics g, Control child)
    {
        if (!SafeGdi.CanUse(g) || child is null || child.IsDisposed)
        {
            return false;
        }

        // The walk begins at the child itself, so a control named "pnlSettings" matches as well as
        // any of its descendants.
        for (var node = child; node is not null; node = node.Parent)
        {
            if (node.Name == "pnlSettings")
            {
                // The child, not the matched ancestor, is passed, so the crop is taken for the
                // child's own area.
                BackgroundCache.PaintSharedChild(g, child);
                return true;
            }
        }

        return false;
    }

    public static void WireCircuit(Control panel)
    {
        panel.BackColor = Color.Transparent;
        // The panel becomes transparent, and each paint first fills it with the same backdrop as
        // the other chrome.
        panel.Paint += (_, e) => FillBehind(e.Graphics, panel);
    }

    public static void SoftenDrawer(Control drawer)
    {
        ClearRegion(drawer);
    }

    public static void ClearRegion(Control drawer)
    {
        SafeGdi.Try(() =>
        {
            if (drawer is null || drawer.IsDisposed)
            {
                return;
            }

            var previous = drawer.Region;
            drawer.Region = null;
            // The old region is detached before it is disposed, so the control never holds a
            // disposed region.
            previous?.Dispose();
        });
    }

    public static void TryApplyRoundedRegion(Control control, int radius)
    {
        SafeGdi.Try(() =>
        {
            if (control is null || control.IsDisposed)
            {
                return;
            }

            // The region is cleared first, so when a guard below fails the control ends up
            // unclipped rather than keeping a shape sized for its old bounds.
            ClearRegion(control);
            // A radius r needs at least 2r + 2 pixels in each dimension; a radius of 10 needs at
            // least 22×22.
            if (!ConnectResumePaint.CanPaintSurface(control.Width, control.Height)
                || radius < 1
                || control.Width < radius * 2 + 2
                || control.Height < radius * 2 + 2)
            {
                return;
            }

            using var path = UiTheme.RoundedRect(
                new Rectangle(0, 0, control.Width, control.Height),
                radius);
            // A path with fewer than four points is not turned into a region, leaving the control
            // unclipped.
            if (path.PointCount < 4)
            {
                return;
            }

            control.Region = new Region(path);
        });
    }

    public static void StrokeDrawerEdge(Graphics g, Control drawer)
    {
        SafeGdi.Try(() =>
        {
            if (!SafeGdi.CanUse(g) || drawer is null || drawer.IsDisposed
                || !ConnectResumePaint.CanPaintSurface(drawer.Width, drawer.Height))
            {
                return;
            }

            var right = drawer.Width - 1;
            var topCorner = DrawerRadius;
            // The line runs down the right edge from y 18 to Height − 18; drawers 36 pixels tall
            // or less get no line.
            var bottomCorner = drawer.Height - DrawerRadius;
            if (bottomCorner <= topCorner)
            {
                return;
            }

            using var edge = new Pen(Color.FromArgb(32, 255, 255, 255), 1f);
            g.DrawLine(edge, right, topCorner, right, bottomCorner);
        });
    }

    /// <summary>
    /// Builds a path rounded only on its right-hand corners, with a square left side; any bounds
    /// smaller than diameter + 2 fall back to a plain rectangle.
    /// </summary>
    public static GraphicsPath DrawerPath(Rectangle bounds, int radius)
    {
        // The diameter is at least 2; a radius of 18 gives 36, so the bounds need 38 pixels each
        // way before corners are rounded.
        var diameter = Math.Max(2, radius * 2);
        var path = new GraphicsPath();
        if (bounds.Width < diameter + 2 || bounds.Height < diameter + 2)
        {
            path.AddRectangle(bounds);
            return path;
        }

        // The trace goes along the top edge, through a quarter arc starting at 270°, down the
        // right edge, through a quarter arc from 0°, back along the bottom, and CloseFigure then
        // draws the straight left edge.
        path.AddLine(bounds.X, bounds.Y, bounds.Right - radius, bounds.Y);
        path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
        path.AddLine(bounds.Right, bounds.Y + radius, bounds.Right, bounds.Bottom - radius);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddLine(bounds.Right - radius, bounds.Bottom, bounds.X, bounds.Bottom);
        path.CloseFigure();
        return path;
    }
}

/// <summary>Paints the same shared background as Auth/Connected, cropped to this control.</summary>
internal sealed class CircuitPanel : Panel
{
    public CircuitPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Every background paint takes the shared crop or backdrop through FillBehind, so the
        // panel matches the chrome around it.
        SafeGdi.Try(() => MenuChrome.FillBehind(e.Graphics, this));
    }
}

internal class AuthCircuitSurface : Panel
{
    public AuthCircuitSurface()
    {
        // Opaque skips the system background erase; both paint hooks call PaintCircuit, which
        // covers the whole surface.
        SetStyle(ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.Opaque
                 | ControlStyles.UserPaint, true);
        BackColor = UiTheme.Navy;
        BackgroundImage = null; // Circuit is drawn in Paint.
        UseWaitCursor = false;
        Cursor = Cursors.Default;
    }

    public static Rectangle PaintBounds(Control control)
    {
        // Client areas of 8 pixels or less in either dimension fall back to the fixed 937×720
        // rectangle, the same size AuthChrome pins forms to.
        return control.ClientSize.Width > 8 && control.ClientSize.Height > 8
            ? control.ClientRectangle
            : new Rectangle(0, 0, 937, 720);
    }

    public static bool IsPaintSized(Control control)
    {
        // The thresholds are half of 937×720 rounded down, and they check the outer Width and
        // Height rather than the client size.
        return control.Width >= 468
               && control.Height >= 360;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        PaintCircuit(e.Graphics);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        PaintCircuit(e.Graphics);
    }

    protected void PaintCircuit(Graphics g)
    {
        try
        {
            // The shared background face is painted into the bounds and then finished; if either
            // call throws, the catch below fills navy instead.
            BackgroundCache.Paint(g, PaintBounds(this), BackgroundFace.Shared);
            BackgroundCache.FinishCircuit(g);
        }
        catch
        {
            // Minimized / zero-size surfaces fall back to a plain navy fill.
            SafeGdi.FillNavy(g);
        }
    }
}

internal static class AuthChrome
{
    /// <summary>
    /// A new Size is built on each read, so callers cannot alter the pinned dimensions.
    /// </summary>
    public static Size Client => new(937, 720);

    public static void Pin(Form form)
    {
        if (form is null || form.IsDisposed)
        {
            return;
        }

        var client = Client;
        // ClientSize is assigned only when it differs, and null or disposed forms are ignored.
        if (form.ClientSize.Width != client.Width || form.ClientSize.Height != client.Height)
        {
            form.ClientSize = client;
        }
    }
}
