/*
 * Runs a first-launch dialog with three full-size pages stacked in one form: a privacy notice, a
 * screen for the optional privacy toggles, and a three-slide welcome carousel with Sign Up and Log
 * In pills. The constructor builds all three pages up front, and ShowPage swaps which one is
 * visible. Saved settings decide the start page, and accepting privacy leads on to the welcome
 * page and a one-time notification prompt. Finish records the user's pick in Choice, saves the
 * first-run flags and closes the dialog with OK. The carousel's slide index is shared by the
 * arrows, the dots, swipe handling and the dot painting.
 */
using System.Drawing.Drawing2D;

namespace TorroRel;

/// <summary>
/// First-run: Privacy → Customize → Welcome (portal-styled pills, swipe + back on Welcome).
/// </summary>
internal sealed class FirstRunForm : Form
{
    /// <summary>
    /// Set only in Finish, so callers should read it only after the dialog returns OK.
    /// </summary>
    public FirstRunChoice Choice { get; private set; }

    /// <summary>
    /// The three page panels are built once in the constructor and never rebuilt; ShowPage only
    /// changes their visibility and z-order.
    /// </summary>
    private readonly Panel _privacyPage;
    private readonly Panel _customizePage;
    private readonly Panel _welcomePage;

    /// <summary>
    /// These welcome-page controls are fields, not locals, because ShowSlide and LayoutWelcome
    /// update them after the page is built.
    /// </summary>
    private readonly PictureBox _art = new();
    private readonly Label _headline = new();
    private readonly Label _body = new();
    private readonly Label[] _dots = new Label[3];
    /// <summary>
    /// Both switches are created here so the Customize page's Confirm handler can read their final
    /// On values.
    /// </summary>
    private readonly PrivacySwitch _marketing = new();
    private readonly PrivacySwitch _analytics = new();

    /// <summary>
    /// Tracks the visible page, so the Shown handler can tell whether the dialog opened straight on
    /// Welcome.
    /// </summary>
    private FirstRunPage _page;
    private int _slide;
    /// <summary>
    /// Holds a screen X coordinate from Cursor.Position, not a control-relative one, so a drag can
    /// start on one carousel control and end on another.
    /// </summary>
    private int _dragStartX;
    /// <summary>
    /// Set on mouse-down and cleared on mouse-up, so a mouse-up without a matching mouse-down
    /// cannot change the slide.
    /// </summary>
    private bool _dragging;

    public FirstRunForm()
    {
        Text = "TorroRel";
        BackColor = UiTheme.Navy;
        ForeColor = Color.White;
        Font = UiTheme.Body(11f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = AuthChrome.Client;
        DoubleBuffered = true;

        try { Icon = Properties.Resources.normal; }
        catch { /* ignore */ }

        // All three pages are built before any is shown; ShowPage and LayoutWelcome depend on
        // these fields being assigned.
        _privacyPage = BuildPrivacyPage();
        _customizePage = BuildCustomizePage();
        _welcomePage = BuildWelcomePage();

        // Added in reverse order of the flow; the stacking does not matter much because ShowPage
        // brings the target to front and hides the others.
        Controls.Add(_welcomePage);
        Controls.Add(_customizePage);
        Controls.Add(_privacyPage);

        // The notification prompt is deferred until the window is on screen, and only when the
        // start page is Welcome; from the Privacy page it comes later through AcceptPrivacy.
        Shown += (_, _) =>
        {
            if (_page == FirstRunPage.Welcome) PromptNotificationsIfNeeded();
        };
        ShowPage(StartPage());
    }

    /// <summary>
    /// Background painting and OnPaint both draw the same cached background, and any failure falls
    /// back to a plain navy fill.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        try
        {
            BackgroundCache.Paint(e.Graphics, ClientRectangle, BackgroundFace.Shared);
            BackgroundCache.FinishCircuit(e.Graphics);
        }
        catch
        {
            SafeGdi.FillNavy(e.Graphics);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        try
        {
            BackgroundCache.Paint(e.Graphics, ClientRectangle, BackgroundFace.Shared);
            BackgroundCache.FinishCircuit(e.Graphics);
            base.OnPaint(e);
        }
        catch
        {
            SafeGdi.FillNavy(e.Graphics);
        }
    }

    protected override void WndProc(ref Message m)
    {
        // When this startup mode is active and SwallowErase claims the message, the reported
        // result is returned without letting the base class erase the window.
        if (StartupPaint.SuppressesEraseWhite &&
            StartupPaint.SwallowErase(m.Msg, out var handled))
        {
            m.Result = handled;
            return;
        }

        base.WndProc(ref m);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Keeps the welcome controls centred on the form's client width whenever the form is
        // resized.
        LayoutWelcome();
    }

    /// <summary>
    /// Customize is never a start page; once privacy has been accepted, the flow goes straight to
    /// Welcome.
    /// </summary>
    private static FirstRunPage StartPage()
    {
        if (!Properties.Settings.Default.AcceptedPrivacy) return FirstRunPage.Privacy;
        return FirstRunPage.Welcome;
    }

    /// <summary>
    /// Any value other than Welcome or Customize maps to the privacy panel.
    /// </summary>
    private Panel PageControl(FirstRunPage page) => page switch
    {
        FirstRunPage.Welcome => _welcomePage,
        FirstRunPage.Customize => _customizePage,
        _ => _privacyPage
    };

    /// <summary>
    /// Shows the target at full size before the old page is hidden. It undocks the target, sizes it
    /// to the client area (when the client is larger than 8×8), lays it out, paints it at once and
    /// raises it. Only then does it hide the others and re-dock, so the old page never leaves an
    /// empty gap.
    /// </summary>
    private void ShowPage(FirstRunPage page)
    {
        var target = PageControl(page);
        target.Dock = DockStyle.None;
        if (ClientSize.Width > 8 && ClientSize.Height > 8)
            target.Bounds = ClientRectangle;
        target.Visible = true;
        // The welcome positions come from the client size, so they are recomputed before the first
        // paint of that page.
        if (page == FirstRunPage.Welcome) LayoutWelcome();
        target.PerformLayout();
        BusyWait.PaintNow(target);
        target.BringToFront();
        _page = page;

        foreach (var other in new[] { _privacyPage, _customizePage, _welcomePage })
            if (other != target) other.Visible = false;

        // Re-docking to Fill keeps the page tracking the form size from now on, since its bounds
        // were set by hand above.
        target.Dock = DockStyle.Fill;
        BusyWait.PaintNow(target);
    }

    // ------------------------------------------------------------------
    // Privacy
    // ------------------------------------------------------------------

    private Panel BuildPrivacyPage()
    {
        var page = Page();
        AddHelp(page);
        WordmarkBox.Add(page, 28, 937, 200, 36);

        var title = AddCenteredTitle(page, "Your Privacy", 248);
        var body = AddCenteredBody(
            page,
            "Mivizo uses your account details to run the VPN on this PC. " +
            "Please read our Privacy Policy before you continue.",
            296,
            64);

        var policy = UiTheme.TextLink("Privacy Policy", (_, _) => ExternalBrowser.OpenPrivacy(this));
        policy.Font = UiTheme.BodySemi(12);
        page.Controls.Add(policy);

        var accept = AddPill(page, "Accept", filled: true, 0, (_, _) => AcceptPrivacy(keepDefaults: true));
        var customize = UiTheme.TextLink("Customise your privacy",
            (_, _) => ShowPage(FirstRunPage.Customize));
        customize.Font = UiTheme.BodySemi(12);
        page.Controls.Add(customize);

        // Only the controls whose position depends on the page size move here; title and body keep
        // fixed tops. If the page has no height yet, 720 is used. On a 937‑wide page the 400‑wide
        // Accept pill sits at (937 − 400) / 2 = 268, and Math.Max stops a narrow page from giving
        // a negative Left.
        void LayoutPage()
        {
            CenterWordmark(page);
            int w = page.Width;
            int h = page.Height > 0 ? page.Height : 720;
            title.Top = 248;
            body.Top = 296;
            body.Left = Math.Max(0, (w - body.Width) / 2);
            policy.Location = new Point(
                Math.Max(0, (w - policy.PreferredWidth) / 2), 372);
            accept.Width = 400;
            accept.Left = Math.Max(0, (w - accept.Width) / 2);
            accept.Top = FirstRunLayout.PrivacyAcceptTop(h);
            customize.Location = new Point(
                Math.Max(0, (w - customize.PreferredWidth) / 2),
                FirstRunLayout.PrivacyCustomizeTop(h));
        }

        page.Resize += (_, _) => LayoutPage();
        // Called once straight away because the page has no size yet when it is built; the Resize
        // handler covers later sizes.
        LayoutPage();
        return page;
    }

    // ------------------------------------------------------------------
    // Customize
    // ------------------------------------------------------------------

    private Panel BuildCustomizePage()
    {
        var page = Page();
        var back = new BackChevron { Location = new Point(12, 14) };
        back.Click += (_, _) => ShowPage(FirstRunPage.Privacy);
        page.Controls.Add(back);
        WordmarkBox.Add(page, 28, 937, 200, 36);

        // The rows are centred on a fixed 937‑pixel design width: left = (937 − 420) / 2 = 258.
        // They are not moved on resize, unlike the Confirm pill.
        const int blockW = 420;
        int left = (937 - blockW) / 2;

        AddCenteredTitle(page, "Customise your privacy", 108);

        // Each row helper returns the next y. From 168 the Required label takes 28, the two locked
        // rows end at 276, the note is placed there, and 40 more gives 316 for the Optional label.
        // The optional rows then start at 344.
        int y = 168;
        var required = SectionLabel("Required", left, y, blockW);
        page.Controls.Add(required);
        y += 28;

        y = AddLockedRow(page, "Billing details", left, y, blockW);
        y = AddLockedRow(page, "Username / account email", left, y, blockW);

        var note = new Label
        {
            Text = "Needed to run the VPN and billing.",
            Font = UiTheme.Body(10.5f),
            ForeColor = UiTheme.TextMuted,
            BackColor = Color.Transparent,
            Location = new Point(left, y),
            Size = new Size(blockW, 28)
        };
        page.Controls.Add(note);
        y += 40;

        var optional = SectionLabel("Optional", left, y, blockW);
        page.Controls.Add(optional);
        y += 28;

        // The switches start from the saved settings, so returning to this page shows the previous
        // choices.
        _marketing.On = Properties.Settings.Default.MarketingEmails;
        y = AddOptionalRow(page, "Advertising and marketing emails", _marketing, left, y, blockW);

        _analytics.On = Properties.Settings.Default.AppAnalytics;
        AddOptionalRow(page, "Analytics to help improve the app", _analytics, left, y, blockW);

        // The toggles are saved first, and keepDefaults is false so AcceptPrivacy does not
        // overwrite them with the defaults.
        var confirm = AddPill(page, "Confirm", true, 0, (_, _) =>
        {
            PrivacyPrefsStore.SaveOptional(_marketing.On, _analytics.On);
            AcceptPrivacy(keepDefaults: false);
        });

        void LayoutPage()
        {
            CenterWordmark(page);
            int height = page.Height > 0 ? page.Height : 720;
            confirm.Width = 400;
            confirm.Left = Math.Max(0, (page.Width - confirm.Width) / 2);
            confirm.Top = FirstRunLayout.ConfirmTop(height);
        }

        page.Resize += (_, _) => LayoutPage();
        LayoutPage();
        return page;
    }

    // ------------------------------------------------------------------
    // Welcome (Mivizo carousel + portal pills)
    // ------------------------------------------------------------------

    private Panel BuildWelcomePage()
    {
        var page = Page();
        WordmarkBox.Add(page, 28, 937, 200, 36);

        _art.SizeMode = PictureBoxSizeMode.Zoom;
        _art.BackColor = Color.Transparent;
        _art.Size = new Size(200, 200);
        page.Controls.Add(_art);
        // The art, headline and body share the swipe handlers with the page itself, so a drag
        // works wherever it starts on the carousel.
        BindSwipe(_art);

        _headline.Font = UiTheme.Heading(22);
        _headline.ForeColor = Color.White;
        _headline.BackColor = Color.Transparent;
        _headline.TextAlign = ContentAlignment.MiddleCenter;
        _headline.AutoSize = false;
        page.Controls.Add(_headline);
        BindSwipe(_headline);

        _body.Font = UiTheme.Body(12);
        _body.ForeColor = Color.White;
        _body.BackColor = Color.Transparent;
        _body.TextAlign = ContentAlignment.TopCenter;
        _body.AutoSize = false;
        page.Controls.Add(_body);
        BindSwipe(_body);

        var prev = Chevron(flip: true);
        // The names let LayoutWelcome find these arrows through Controls[...], since they are not
        // kept in fields.
        prev.Name = "btnPrev";
        prev.Click += (_, _) => ShowSlide(_slide - 1);
        var next = Chevron(flip: false);
        next.Name = "btnNext";
        next.Click += (_, _) => ShowSlide(_slide + 1);
        page.Controls.Add(prev);
        page.Controls.Add(next);

        for (var i = 0; i < 3; i++)
        {
            // The copy is needed because a for loop has one shared variable; capturing i would
            // make every dot see 3 after the loop.
            var index = i;
            _dots[i] = new Label
            {
                Size = new Size(12, 12),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
            // Each dot paints itself as active when its index matches the current slide, so
            // ShowSlide only has to invalidate the dots.
            _dots[i].Paint += (_, e) => PaintDot(e.Graphics, index == _slide);
            _dots[i].Click += (_, _) => ShowSlide(index);
            page.Controls.Add(_dots[i]);
        }

        var signUp = new WelcomePill("Sign Up", true);
        signUp.Click += (_, _) => Finish(FirstRunChoice.SignUp);
        var logIn = new WelcomePill("Log In", false);
        logIn.Click += (_, _) => Finish(FirstRunChoice.SignIn);
        page.Controls.Add(signUp);
        page.Controls.Add(logIn);

        page.MouseDown += SlideMouseDown;
        page.MouseMove += SlideMouseMove;
        page.MouseUp += SlideMouseUp;
        page.Resize += (_, _) => LayoutWelcome();

        // Fills the carousel with slide 0 before the page is first shown.
        ShowSlide(0);
        return page;
    }

    private void AcceptPrivacy(bool keepDefaults)
    {
        // The Accept button takes the default optional choices; Customize saves its own values
        // before calling in with false.
        if (keepDefaults)
            PrivacyPrefsStore.SaveOptional(
                PrivacyPrefs.DefaultMarketing,
                PrivacyPrefs.DefaultAnalytics);

        Properties.Settings.Default.AcceptedPrivacy = true;
        Properties.Settings.Default.Save();

        ShowPage(FirstRunPage.Welcome);
        // Runs after the switch to Welcome, so the prompt opens over the welcome page.
        PromptNotificationsIfNeeded();
    }

    private void PromptNotificationsIfNeeded()
    {
        // The prompt is shown once per installation; the answer and the seen flag are saved
        // together.
        if (Properties.Settings.Default.HasSeenNotificationPrompt) return;

        var enable = NativeNotificationAsk.Show(this);
        Properties.Settings.Default.ShowNotifications = enable;
        Properties.Settings.Default.HasSeenNotificationPrompt = true;
        Properties.Settings.Default.Save();
    }

    private void LayoutWelcome()
    {
        // Resize can reach this before BuildWelcomePage has assigned the field, because the
        // constructor sets ClientSize first.
        if (_welcomePage is null) return;

        // Everything is centred on the form's client width. At 937 the 560‑wide text starts at 188
        // and the 360‑wide pills at 288.
        int w = ClientSize.Width;
        const int textW = 560;
        int textLeft = Math.Max(0, (w - textW) / 2);
        const int pillW = 360;
        int pillLeft = Math.Max(0, (w - pillW) / 2);

        CenterWordmark(_welcomePage);

        // Falls back to the client height while the page has not been sized yet.
        int ph = _welcomePage.Height > 0 ? _welcomePage.Height : ClientSize.Height;

        _art.Location = new Point((w - _art.Width) / 2, 108);
        _headline.Size = new Size(textW, 40);
        _headline.Location = new Point(textLeft, 336);
        _body.Size = new Size(textW, 56);
        _body.Location = new Point(textLeft, 380);

        int dotsTop = FirstRunLayout.WelcomeDotsTop(ph);
        const int navW = 56;
        // The three dots sit in a 56‑wide strip. At width 937, navLeft is 440, the dots are at
        // 440, 462 and 484, the back arrow is at 412 and the next arrow at 506, with the arrows
        // raised 5 px to line up with the dots.
        int navLeft = (w - navW) / 2;

        var btnPrev = _welcomePage.Controls["btnPrev"];
        var btnNext = _welcomePage.Controls["btnNext"];
        if (btnPrev is not null)
            btnPrev.Location = new Point(navLeft - 28, dotsTop - 5);
        if (btnNext is not null)
            btnNext.Location = new Point(navLeft + navW + 10, dotsTop - 5);

        for (var i = 0; i < _dots.Length; i++)
        {
            if (_dots[i] is null) continue;
            _dots[i].Location = new Point(navLeft + i * 22, dotsTop);
        }

        foreach (Control c in _welcomePage.Controls)
        {
            // The pills are told apart by their Filled flag: the filled one goes to the Sign Up
            // row and the outline one to the Log In row.
            if (c is not WelcomePill pill) continue;
            pill.Size = new Size(pillW, 48);
            pill.Location = new Point(
                pillLeft,
                pill.Filled ? FirstRunLayout.WelcomeSignUpTop(ph) : FirstRunLayout.WelcomeLogInTop(ph));
        }
    }

    private void ShowSlide(int index)
    {
        // Clamping makes the arrows stop at the ends. Going back from slide 0 stays on 0, and
        // going forward from 2 stays on 2. Any index of 2 or more shows the last slide's text.
        _slide = Math.Clamp(index, 0, 2);
        _art.Image = WelcomeSlides.Image(_slide);
        _headline.Text = _slide switch
        {
            0 => "Why Mivizo",
            1 => "What a VPN does",
            _ => "One plan · 5 devices"
        };
        _body.Text = _slide switch
        {
            0 => "Australian-owned and no-logs. One Mivizo account works on this PC, the web, and your other devices.",
            1 => "A VPN opens a private tunnel from this PC to the internet, so nearby Wi-Fi and other networks see less of what you do.",
            _ => "One plan covers this PC and up to five devices. Sign Up on the Mivizo portal (Stripe) if you need a new plan."
        };
        foreach (var dot in _dots)
            dot?.Invalidate();
    }

    private void BindSwipe(Control control)
    {
        control.MouseDown += SlideMouseDown;
        control.MouseMove += SlideMouseMove;
        control.MouseUp += SlideMouseUp;
    }

    /// <summary>
    /// Mouse-down only records the start; the slide changes on mouse-up.
    /// </summary>
    private void SlideMouseDown(object? sender, MouseEventArgs e)
    {
        _dragging = true;
        _dragStartX = Cursor.Position.X;
    }

    private void SlideMouseMove(object? sender, MouseEventArgs e)
    {
    }

    /// <summary>
    /// A horizontal drag of at least 40 px picks the slide; shorter drags do nothing. Starting at
    /// screen X 500 and releasing at 450 gives −50, a leftward swipe, which moves to the next
    /// slide. Releasing at 545 gives +45 and moves back one slide.
    /// </summary>
    private void SlideMouseUp(object? sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        var delta = Cursor.Position.X - _dragStartX;
        if (delta <= -40) ShowSlide(_slide + 1);
        else if (delta >= 40) ShowSlide(_slide - 1);
    }

    private static void PaintDot(Graphics g, bool active)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The inactive colour is a half-transparent grey, so inactive dots show the background
        // through them.
        using var brush = new SolidBrush(active ? UiTheme.Gold : Color.FromArgb(120, 160, 170, 190));
        // A 10 px circle inset by 1 px inside the 12×12 dot label, so anti-aliased edges are not
        // clipped.
        g.FillEllipse(brush, 1, 1, 10, 10);
    }

    private static PictureBox Chevron(bool flip)
    {
        var box = new PictureBox
        {
            Size = new Size(12, 18),
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        box.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(Color.FromArgb(200, 220, 226, 236), 1.4f);
            pen.StartCap = pen.EndCap = LineCap.Round;
            // Draws a two-segment arrow tip in a 12×18 box. Unflipped, it runs (3,4)→(7,9)→(3,14)
            // and points right. Flipped, it runs (8,4)→(4,9)→(8,14) and points left.
            int x0 = flip ? 8 : 3;
            int dir = flip ? -1 : 1;
            e.Graphics.DrawLine(pen, x0, 4, x0 + dir * 4, 9);
            e.Graphics.DrawLine(pen, x0 + dir * 4, 9, x0, 14);
        };
        return box;
    }

    /// <summary>
    /// Marks every first-run step as done, including the notification prompt, whichever page the
    /// user ends on, so this dialog's flow is not repeated.
    /// </summary>
    private void Finish(FirstRunChoice choice)
    {
        Choice = choice;
        Properties.Settings.Default.HasSeenFirstRun = true;
        Properties.Settings.Default.AcceptedPrivacy = true;
        Properties.Settings.Default.HasSeenNotificationPrompt = true;
        Properties.Settings.Default.Save();
        DialogResult = DialogResult.OK;
        Close();
    }

    // ------------------------------------------------------------------
    // Layout helpers
    // ------------------------------------------------------------------

    private void AddHelp(Panel page)
    {
        var help = new HelpCircle
        {
            Name = "btnHelp",
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            // Placed from the page's current width; the right anchor then keeps it 48 px from the
            // right edge as the page grows to the client size.
            Location = new Point(Math.Max(8, page.Width - 48), 14)
        };
        help.Click += (_, _) => HelpSheet.Open(this);
        page.Controls.Add(help);
    }

    /// <summary>
    /// The label spans the whole 937‑pixel design width, and the title is centred by TextAlign
    /// rather than by position.
    /// </summary>
    private static Label AddCenteredTitle(Panel page, string text, int top)
    {
        var label = new Label
        {
            Text = text,
            Font = UiTheme.Heading(22),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(937, 40),
            Location = new Point(0, top),
            TextAlign = ContentAlignment.MiddleCenter
        };
        page.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// The fixed 480‑wide block starts at (937 − 480) / 2 = 228. The privacy page's layout
    /// re-centres it on the real page width.
    /// </summary>
    private static Label AddCenteredBody(Panel page, string text, int top, int height)
    {
        const int textW = 480;
        var body = new Label
        {
            Text = text,
            Font = UiTheme.Body(12),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            Size = new Size(textW, height),
            Location = new Point((937 - textW) / 2, top),
            TextAlign = ContentAlignment.TopCenter
        };
        page.Controls.Add(body);
        return body;
    }

    /// <summary>
    /// Both callers pass a top of 0 because their LayoutPage sets the real Top and re-centres the
    /// pill.
    /// </summary>
    private static WelcomePill AddPill(Panel page, string text, bool filled, int top, EventHandler onClick)
    {
        const int w = 400;
        var pill = new WelcomePill(text, filled)
        {
            Size = new Size(w, 48),
            Location = new Point((937 - w) / 2, top)
        };
        pill.Click += onClick;
        page.Controls.Add(pill);
        return pill;
    }

    private static Label SectionLabel(string text, int x, int y, int width) =>
        new()
        {
            Text = text,
            Font = UiTheme.BodySemi(11f),
            ForeColor = UiTheme.TextSecondary,
            BackColor = Color.Transparent,
            Location = new Point(x, y),
            Size = new Size(width, 24)
        };

    /// <summary>
    /// Each row is 40 px tall, and the switch sits 52 px in from the block's right edge and 6 px
    /// down. The title is cut to width − 64 so it does not run under the switch. Locked rows always
    /// show On and use muted text.
    /// </summary>
    private static int AddLockedRow(Panel page, string title, int x, int y, int width)
    {
        var sw = new PrivacySwitch { Locked = true, On = true, Location = new Point(x + width - 52, y + 6) };
        var label = RowTitle(title, x, y, width - 64, locked: true);
        page.Controls.Add(label);
        page.Controls.Add(sw);
        return y + 40;
    }

    /// <summary>
    /// Same geometry as a locked row, but it places an existing switch so its state can be read
    /// later.
    /// </summary>
    private static int AddOptionalRow(Panel page, string title, PrivacySwitch toggle, int x, int y, int width)
    {
        toggle.Location = new Point(x + width - 52, y + 6);
        var label = RowTitle(title, x, y, width - 64);
        page.Controls.Add(label);
        page.Controls.Add(toggle);
        return y + 40;
    }

    private static Label RowTitle(string title, int x, int y, int width, bool locked = false) =>
        new()
        {
            Text = title,
            Font = UiTheme.Body(12.5f),
            ForeColor = locked ? UiTheme.TextMuted : Color.White,
            BackColor = Color.Transparent,
            Location = new Point(x, y),
            Size = new Size(width, 36),
            TextAlign = ContentAlignment.MiddleLeft
        };

    /// <summary>
    /// Centres every wordmark on the page's current width at a fixed top of 28.
    /// </summary>
    private static void CenterWordmark(Panel page)
    {
        foreach (Control c in page.Controls)
        {
            if (c is not WordmarkBox logo) continue;
            logo.Location = new Point((page.Width - logo.Width) / 2, 28);
        }
    }

    /// <summary>
    /// Every page starts docked to fill; ShowPage undocks it only briefly while it sizes and paints
    /// it.
    /// </summary>
    private static Panel Page() => new AuthCircuitSurface
    {
        Dock = DockStyle.Fill
    };
}
