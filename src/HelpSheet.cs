using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// The help sheet: a card over the host window on a dimmed copy of the screen beneath
/// (HelpSheetCopy). Support opens the support page in the browser; Privacy Policy and Terms of
/// Use show the legal text in the card. Closing removes the sheet and leaves the host as it was.
/// </summary>
internal sealed class HelpSheet : Control
{
    private const int RowsWidth = 420;
    private const int HeaderHeight = 64;
    private const int RowHeight = 52;
    private const int DocWidth = 640;
    private const int DocHeight = 560;
    private const int Inset = 24;

    private readonly Control _host;
    private readonly Control? _hostHelp;
    private readonly bool _hostHelpWasVisible;
    private readonly Panel _card;
    private readonly Panel _rows;
    private readonly Label _title;
    private readonly BackChevron _back;
    private readonly PictureBox _close;
    private readonly DarkMemo _text;
    private Image? _beneath;
    private int _docRequest;
    private bool _showingDoc;

    /// <summary>
    /// Opens the sheet over <paramref name="owner"/>, or raises the one already open there.
    /// </summary>
    public static void Open(Control owner)
    {
        if (owner is null || owner.IsDisposed)
            return;

        var open = owner.Controls.OfType<HelpSheet>().FirstOrDefault();
        var sheet = open ?? new HelpSheet(owner);
        if (open is null)
            owner.Controls.Add(sheet);
        sheet.BringToFront();
        sheet.Focus();
    }

    private HelpSheet(Control host)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.Selectable, true);
        _host = host;
        Name = "helpSheet";
        BackColor = UiTheme.Navy;
        Bounds = host.ClientRectangle;
        Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        if (HelpSheetCopy.HidesHostHelpWhileOpen)
        {
            _hostHelp = host.Controls.Find("btnHelp", true).FirstOrDefault(c => c.Visible);
            _hostHelpWasVisible = _hostHelp?.Visible ?? false;
            if (_hostHelp is not null)
            {
                _hostHelp.Visible = false;
                // Repainted now, so the copy below no longer shows the button.
                host.Update();
            }
        }

        _beneath = Snapshot(host);

        _card = new Panel { Name = "pnlHelpCard", BackColor = UiTheme.NavyLight };
        Controls.Add(_card);

        _title = new Label
        {
            Text = HelpSheetCopy.Title,
            Font = UiTheme.HeadingSemi(16f),
            ForeColor = UiTheme.TextPrimary,
            BackColor = Color.Transparent,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(56, 16),
        };
        _card.Controls.Add(_title);

        _back = new BackChevron { Location = new Point(12, 16), Visible = false, AccessibleName = "Back" };
        _back.Click += (_, _) => ShowRows();
        _card.Controls.Add(_back);

        _close = new PictureBox
        {
            Size = new Size(32, 32),
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            AccessibleName = "Close",
        };
        _close.Paint += (_, e) => PaintClose(e.Graphics, _close.ClientRectangle);
        _close.Click += (_, _) => CloseSheet();
        _card.Controls.Add(_close);

        _rows = new Panel { BackColor = UiTheme.NavyLight, Location = new Point(0, HeaderHeight) };
        // Dock Top stacks the last added row on top, so the rows are added bottom first.
        string privacy = HelpSheetCopy.Rows[0], terms = HelpSheetCopy.Rows[1];
        AddRow(terms, MenuIcons.Terms(), (_, _) => ShowLegal(terms, LegalDocuments.TermsAsync));
        AddRow(privacy, MenuIcons.Privacy(), (_, _) => ShowLegal(privacy, LegalDocuments.PrivacyAsync));
        AddRow(HelpSheetCopy.Support, MenuIcons.Support(),
            (_, _) => ExternalBrowser.Open(_host.FindForm() ?? _host, HelpSheetCopy.SupportUrl));
        _card.Controls.Add(_rows);

        _text = new DarkMemo { ReadOnly = true, Visible = false, TabStop = false, Location = new Point(Inset, HeaderHeight) };
        _card.Controls.Add(_text);

        _close.BringToFront();
        LayoutCard();
    }

    /// <summary>Escape steps back from a document, then closes; Enter and Tab stay in the sheet.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                if (_showingDoc) ShowRows();
                else CloseSheet();
                return true;
            case Keys.Enter:
            case Keys.Tab:
            case Keys.Tab | Keys.Shift:
                return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only clicks on the dimmed backdrop reach here; the card takes its own.
        if (HelpSheetCopy.BackdropDismisses)
            CloseSheet();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutCard();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        SafeGdi.Try(() =>
        {
            if (!ConnectResumePaint.CanPaintSurface(Width, Height))
                return;

            var g = e.Graphics;
            if (SafeGdi.IsAlive(_beneath))
                g.DrawImage(_beneath!, 0, 0, _beneath!.Width, _beneath.Height);
            else
                BackgroundCache.Paint(g, ClientRectangle, BackgroundFace.Shared);
            using (var veil = new SolidBrush(Color.FromArgb(SideMenuCopy.VeilAlpha, Color.Black)))
                g.FillRectangle(veil, ClientRectangle);

            // The card's own region has hard corners; this smooth edge is drawn just outside it.
            UiTheme.EnableQuality(g);
            using var path = UiTheme.RoundedRect(_card.Bounds, HelpSheetCopy.CardRadius());
            using var edge = new Pen(UiTheme.NavyLight, 1.5f);
            g.DrawPath(edge, path);
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _beneath?.Dispose();
            _beneath = null;
        }

        base.Dispose(disposing);
    }

    private void AddRow(string text, Image icon, EventHandler onClick)
    {
        var row = new MenuRow { Dock = DockStyle.Top, Height = RowHeight, Name = "helpRow" + text.Replace(" ", "") };
        var glyph = MenuGlyph.Create(icon);
        var label = new Label
        {
            Text = text,
            Font = UiTheme.BodySemi(12f),
            ForeColor = UiTheme.TextPrimary,
            BackColor = Color.Transparent,
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        var chevron = new ChevronBox { Dock = DockStyle.Right };
        row.Controls.Add(label);
        row.Controls.Add(chevron);
        row.Controls.Add(glyph);
        // A click or hover anywhere on the row counts, as on the side-menu rows.
        foreach (var part in new Control[] { row, label, chevron, glyph })
        {
            part.Click += onClick;
            part.MouseEnter += (_, _) => row.SetHot(true);
            part.MouseLeave += (_, _) => row.SetHot(false);
        }

        _rows.Controls.Add(row);
    }

    /// <summary>
    /// Shows the document view at once with a loading line, then the text when it arrives. A later
    /// Back or another document makes the earlier answer stale, and it is dropped.
    /// </summary>
    private async void ShowLegal(string title, Func<Task<string>> load)
    {
        int request = ++_docRequest;
        _title.Text = title;
        _text.Text = "Loading…";
        _showingDoc = true;
        _rows.Visible = false;
        _back.Visible = true;
        _text.Visible = true;
        LayoutCard();
        Focus();

        var text = await load();
        if (IsDisposed || request != _docRequest)
            return;
        // The documents may use bare line feeds; the multiline box needs CR LF.
        _text.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        _text.Select(0, 0);
    }

    private void ShowRows()
    {
        _docRequest++;
        _title.Text = HelpSheetCopy.Title;
        _showingDoc = false;
        _text.Visible = false;
        _back.Visible = false;
        _rows.Visible = true;
        LayoutCard();
        Focus();
    }

    private void CloseSheet()
    {
        _docRequest++;
        if (_hostHelp is { IsDisposed: false })
            _hostHelp.Visible = _hostHelpWasVisible;
        if (_host.Controls.Contains(this))
            _host.Controls.Remove(this);
        Dispose();
    }

    /// <summary>
    /// The list card fits its rows; the document card is larger, both kept 24 px inside the host
    /// and centred.
    /// </summary>
    private void LayoutCard()
    {
        if (_card is null)
            return;

        bool doc = _showingDoc;
        int w = Math.Max(200, Math.Min(doc ? DocWidth : RowsWidth, Width - 2 * Inset));
        int h = doc
            ? Math.Max(200, Math.Min(DocHeight, Height - 2 * Inset))
            : HeaderHeight + _rows.Controls.Count * RowHeight + 16;
        _card.Bounds = new Rectangle(Math.Max(0, (Width - w) / 2), Math.Max(0, (Height - h) / 2), w, h);
        _title.Size = new Size(Math.Max(1, w - 112), 32);
        _close.Location = new Point(w - 48, 16);
        _rows.Size = new Size(w, _rows.Controls.Count * RowHeight);
        _text.Size = new Size(Math.Max(1, w - 2 * Inset), Math.Max(1, h - HeaderHeight - Inset));
        MenuChrome.TryApplyRoundedRegion(_card, HelpSheetCopy.CardRadius());
        Invalidate();
    }

    private static void PaintClose(Graphics g, Rectangle bounds)
    {
        if (!HelpSheetCopy.CloseIsPaintedIcon)
            return;
        UiTheme.EnableQuality(g);
        using var pen = new Pen(UiTheme.TextSecondary, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var c = new PointF(bounds.Width / 2f, bounds.Height / 2f);
        const float arm = 6f;
        g.DrawLine(pen, c.X - arm, c.Y - arm, c.X + arm, c.Y + arm);
        g.DrawLine(pen, c.X - arm, c.Y + arm, c.X + arm, c.Y - arm);
    }

    /// <summary>
    /// What the host shows now, copied from the screen (drawing the host into a bitmap leaves out
    /// its children under Mono), to dim behind the card; null when it cannot be copied.
    /// </summary>
    private static Image? Snapshot(Control host)
    {
        Bitmap? bmp = null;
        try
        {
            if (!host.IsHandleCreated || !host.Visible)
                return null;
            bmp = SafeGdi.CreateBitmap(host.ClientSize.Width, host.ClientSize.Height);
            if (bmp is null)
                return null;
            using (var g = Graphics.FromImage(bmp))
                g.CopyFromScreen(host.PointToScreen(Point.Empty), Point.Empty, host.ClientSize);
            return bmp;
        }
        catch
        {
            bmp?.Dispose();
            return null;
        }
    }
}
