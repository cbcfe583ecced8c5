/*
 * Runs the whole signed-out side of the app inside one window. A splash overlay comes first, then
 * either a first-run guide or a sign-in panel, and after sign-in an embedded home view or a
 * sign-up success pane; each is added as a child control and swapped in place. Startup is staged:
 * the window can start layered or at zero opacity and stays concealed until the form has been
 * shown and the splash reports a painted frame. Email/password sign-in and provider sign-in both
 * end in EnterConnectOrSubscribeAsync. When the guide or home view closes, CoverAndPrepareSignIn
 * and then RevealPreparedSignIn bring the sign-in panel back under a busy cover.
 */
using CredentialManagement;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using TorroRel.Properties;

namespace TorroRel
{
    public class Login : StyledBackgroundForm
    {
        /// <summary>
        /// Cleared just before ShowSignUp is called, so the sign-up flow opens at most once from
        /// this request.
        /// </summary>
        private bool _openSignUpOnShow;
        /// <summary>
        /// Forces the first-run guide even when FirstRunGate would skip it; see NeedsFirstRun.
        /// </summary>
        private readonly bool _showFirstRun;
        /// <summary>
        /// Mirrors the eye toggle's state and decides whether txtPassword masks its text with '*'.
        /// </summary>
        private bool _passwordVisible;
        private FirstRunForm? _firstRun;
        private ConnectionForm? _home;
        private SignupSuccessPane? _signupSuccess;
        private SplashOverlay? _splash;
        private AuthCircuitSurface? _circuit;
        /// <summary>
        /// Set by the splash's Finished event; Login_Shown checks it because the splash can finish
        /// before the form is shown.
        /// </summary>
        private bool _splashDone;
        /// <summary>
        /// Once true, CreateParams and OnHandleCreated stop applying the layered style and
        /// concealment, and TryPresentSplash returns at once.
        /// </summary>
        private bool _splashRevealed;
        /// <summary>
        /// Set by the splash's Presented event; it is one of the three conditions passed to
        /// StartupPaint.CanRevealSplash.
        /// </summary>
        private bool _splashPainted;
        /// <summary>
        /// Only RevealSplashFrame sets this, and only Login_Shown calls that, so no reveal can
        /// happen before the form has been shown.
        /// </summary>
        private bool _allowPresent;
        /// <summary>
        /// Lets EnsureSignIn build the sign-in panel only once, whichever path (constructor, splash
        /// end, success pane or closing surface) reaches it first.
        /// </summary>
        private bool _signInBuilt;
        private TappableField? _emailField;
        private TappableField? _passwordField;
        private Label? _loginError;
        private IContainer? components;
        /// <summary>
        /// Loads and stores the saved username/password pair that prefills the fields and seeds
        /// Global.
        /// </summary>
        private readonly CredentialManager _credentialManager = new();
        public Login() : this(false) { }

        public Login(bool openSignUpOnShow) : this(openSignUpOnShow, false) { }

        /// <summary>
        /// Builds the circuit background, optionally the sign-in panel, and the splash in that
        /// order, so each later control stacks above the earlier ones before the first layout pass.
        /// </summary>
        public Login(bool openSignUpOnShow, bool showFirstRun)
        {
            _openSignUpOnShow = openSignUpOnShow;
            _showFirstRun = showFirstRun;
            // In this startup mode the form starts fully transparent; TryPresentSplash sets
            // Opacity back to 1 when it reveals the window.
            if (StartupPaint.OpacityZeroUntilReady) {
                Opacity = 0;
            }
            UseWaitCursor = false;
            Cursor = Cursors.Default;
            BackColor = UiTheme.Navy;

            // Pin runs again after InitializeComponent and after ApplyChrome, so the auth client
            // size is reapplied after each step that can change the window's size.
            AuthChrome.Pin(this);
            SuspendLayout();
            InitializeComponent();
            AuthChrome.Pin(this);
            UiTheme.ApplyChrome(this, "TorroRel");
            AuthChrome.Pin(this);
            BackColor = UiTheme.Navy;
            AttachCircuitSurface();
            // In the deferring mode the panel is built later by ContinueAfterSplash. Otherwise it
            // is built now and, in the hiding mode, kept invisible until the splash ends.
            if (!StartupPaint.DefersAuthChromeUntilSplashDone) {
                EnsureSignIn();
                if (StartupPaint.HidesAuthChromeUntilSplash) {
                    SetAuthChromeVisible(false);
                }
            }
            // Added last so the splash covers the circuit surface and any sign-in controls already
            // added.
            AttachSplash();
            ResumeLayout(true);
            Shown += Login_Shown;
            FormClosing += Login_FormClosing;
            Resize += Login_Resize;
        }

        protected override CreateParams CreateParams {
            get {
                var cp = base.CreateParams;
                // The layered style is only requested while the splash is unrevealed; a handle
                // created after the reveal gets the ordinary style.
                if (StartupPaint.LayeredUntilSplashPainted && !_splashRevealed) {
                    cp.ExStyle |= 0x80000; // WS_EX_LAYERED
                }
                return cp;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Both Conceal calls use the same condition as CreateParams, so a handle created after
            // the reveal is left visible.
            StartupLayered.ApplyNavyBrush(this);
            if (StartupPaint.LayeredUntilSplashPainted && !_splashRevealed) {
                StartupLayered.Conceal(this);
            }
            base.OnHandleCreated(e);
            if (StartupPaint.LayeredUntilSplashPainted && !_splashRevealed) {
                StartupLayered.Conceal(this);
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // Showing the form before the reveal forces a handle first so Conceal has a window to
            // act on. AttachSplash returns early if the splash already exists or has finished.
            if (value && StartupPaint.LayeredUntilSplashPainted && !_splashRevealed) {
                if (!IsHandleCreated) {
                    CreateHandle();
                }
                StartupLayered.Conceal(this);
                AttachSplash();
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Runs when the form is first shown. It permits presentation and tries the reveal. If the
        /// splash has already finished, ContinueAfterSplash is called here as well.
        /// </summary>
        private void Login_Shown(object? sender, EventArgs e)
        {
            AuthChrome.Pin(this);
            StartupLayered.QuietCursor(this);
            RevealSplashFrame();
            if (_splashDone) {
                ContinueAfterSplash();
            }
        }

        private void AttachCircuitSurface()
        {
            // Adds the fill-docked background at most once, and only in the mode that uses it;
            // SendToBack keeps it behind the sign-in panel and every surface added later.
            if (_circuit != null || !StartupPaint.LoginUsesCircuitSurface) {
                return;
            }
            _circuit = new AuthCircuitSurface {
                Name = "pnlAuthCircuit",
                Dock = DockStyle.Fill,
                Size = AuthChrome.Client
            };
            Controls.Add(_circuit);
            _circuit.SendToBack();
        }

        /// <summary>
        /// Setting _allowPresent here is what later lets OnSplashPresented's call to
        /// TryPresentSplash get past its guard.
        /// </summary>
        private void RevealSplashFrame()
        {
            _allowPresent = true;
            PinSplashAuthSize();
            _splash?.BringToFront();
            TryPresentSplash();
        }

        private void PinSplashAuthSize()
        {
            AuthChrome.Pin(this);
            _splash?.PinAuthSize();
        }

        private void OnSplashPresented()
        {
            _splashPainted = true;
            TryPresentSplash();
        }

        /// <summary>
        /// A reveal needs three things: presentation allowed, a splash with a paint size (or no
        /// splash at all), and a painted splash frame. Example: if Presented fires before Shown,
        /// _splashPainted is true but _allowPresent is false, so nothing happens until
        /// RevealSplashFrame calls again from Shown.
        /// </summary>
        private void TryPresentSplash()
        {
            if (_splashRevealed || !_allowPresent) {
                return;
            }
            PinSplashAuthSize();
            var hasPaintSize = _splash == null || _splash.HasPaintSize;
            if (!StartupPaint.CanRevealSplash(_allowPresent, hasPaintSize, _splashPainted)) {
                return;
            }
            // The flag is set before the reveal steps run, so any call that re-enters during them
            // returns at the first check.
            _splashRevealed = true;
            if (StartupPaint.LayeredUntilSplashPainted) {
                StartupLayered.Present(this);
            }
            if (StartupPaint.OpacityZeroUntilReady && Opacity < 1) {
                Opacity = 1;
            }
            if (StartupPaint.ReleasesAllowTransparencyAfterPresent) {
                StartupLayered.ReleaseLayered(this);
            }
            // The splash starts its run only after the window has been made visible.
            _splash?.Start();
            if (StartupPaint.PaintsSplashAfterPresent) {
                _splash?.Invalidate();
                Invalidate(true);
            }
        }

        private void AttachSplash()
        {
            // Builds the splash at most once and never after it has finished. Its Presented event
            // feeds TryPresentSplash, and its Finished event records completion and runs
            // ContinueAfterSplash.
            if (_splash != null || _splashDone) {
                return;
            }
            _splash = new SplashOverlay();
            _splash.PinAuthSize();
            _splash.Presented += (_, _) => OnSplashPresented();
            _splash.Finished += (_, _) => {
                _splashDone = true;
                ContinueAfterSplash();
            };
            Controls.Add(_splash);
            _splash.PinAuthSize();
            _splash.BringToFront();
        }

        /// <summary>
        /// The field is cleared before the control is removed and disposed, so later `_splash?.`
        /// calls see no splash.
        /// </summary>
        private void RemoveSplash()
        {
            if (_splash == null) {
                return;
            }

            var splash = _splash;
            _splash = null;
            if (Controls.Contains(splash)) {
                Controls.Remove(splash);
            }
            splash.Dispose();
        }

        /// <summary>
        /// A guide is needed only when none is open, and then only when the constructor forced it
        /// or FirstRunGate decides so from the three saved settings flags.
        /// </summary>
        private bool NeedsFirstRun() =>
            _firstRun == null && (_showFirstRun || FirstRunGate.ShouldShow(
                Settings.Default.HasSeenFirstRun,
                Settings.Default.AcceptedPrivacy,
                Settings.Default.HasSeenNotificationPrompt));

        /// <summary>
        /// Called once the splash is done. It either opens the first-run guide or prepares the
        /// sign-in panel, and then drops the splash over the chosen surface.
        /// </summary>
        private void ContinueAfterSplash()
        {
            StartupLayered.QuietCursor(this);
            if (StartupPaint.ReleasesAllowTransparencyAfterPresent) {
                StartupLayered.ReleaseLayered(this);
            }
            if (NeedsFirstRun()) {
                ShowFirstRun();
                PresentThenDropSplash(_firstRun);
                return;
            }
            // The splash is brought to the front before and after the panel is made visible, so it
            // still covers the panel while it changes state.
            EnsureSignIn();
            RestoreSignInChrome();
            _splash?.BringToFront();
            SetAuthChromeVisible(true);
            _splash?.BringToFront();
            PresentThenDropSplash(Controls["pnlSignIn"]);
            if (!_openSignUpOnShow) {
                return;
            }
            // Cleared before the call so that another run of ContinueAfterSplash does not open
            // sign-up a second time.
            _openSignUpOnShow = false;
            _ = ShowSignUp();
        }

        private void HideSplashCover()
        {
            // Only acts in the mode that reveals the next surface; the splash is hidden and sent
            // back before RemoveSplash disposes it.
            if (_splash == null || !StartupPaint.RevealsNextSurfaceAfterSplash) {
                return;
            }
            _splash.Visible = false;
            _splash.SendToBack();
        }

        /// <summary>
        /// Shows whichever surface sits under the splash: the guide if a live one exists, otherwise
        /// the sign-in chrome.
        /// </summary>
        private void RevealAuthSurface()
        {
            if (!StartupPaint.RevealsNextSurfaceAfterSplash) {
                return;
            }
            if (_firstRun is { IsDisposed: false }) {
                _firstRun.Visible = true;
                _firstRun.Enabled = true;
                // The guide takes the full client area only when both client dimensions exceed 8
                // pixels, so a near-empty size such as 0×0 during layout is not applied.
                if (ClientSize.Width > 8 && ClientSize.Height > 8) {
                    _firstRun.Bounds = ClientRectangle;
                }
                _firstRun.BringToFront();
                _firstRun.Invalidate(true);
            }
            else {
                SetAuthChromeVisible(true);
                _circuit?.SendToBack();
            }
            Invalidate(true);
            Update();
        }

        /// <summary>
        /// Builds the panel on first use, then prefills it from saved credentials.
        /// </summary>
        private void EnsureSignIn()
        {
            if (_signInBuilt) {
                return;
            }

            _signInBuilt = true;
            BuildSignIn();
            // When nothing is saved, the fields keep the empty text set by InitializeComponent and
            // Global is left unchanged.
            var saved = _credentialManager.RetrieveCredentials();
            if (saved.HasValue) {
                txtUsername.Text = saved.Value.Item1;
                txtPassword.Text = saved.Value.Item2;
                Global.username = saved.Value.Item1;
                Global.password = saved.Value.Item2;
            }

            // Restacks so the circuit is at the back and the splash ends up topmost; the guide, if
            // open, sits just below it.
            _circuit?.SendToBack();
            _splash?.BringToFront();
            _firstRun?.BringToFront();
            _splash?.BringToFront();
        }

        /// <summary>
        /// Builds a 360-pixel-wide panel with children at fixed vertical offsets inside it, plus a
        /// help button placed on the form itself.
        /// </summary>
        private void BuildSignIn()
        {
            var help = new HelpCircle { Name = "btnHelp", Anchor = AnchorStyles.Top | AnchorStyles.Right };
            help.Click += (_, _) => HelpSheet.Open(this);
            Controls.Add(help);

            var content = new Panel {
                Size = new Size(360, 720),
                BackColor = Color.Transparent,
                Name = "pnlSignIn"
            };
            content.Paint += (_, e) => BackgroundCache.PaintChild(e.Graphics, content, BackgroundFace.Shared);
            // Centres the 360×720 panel, clamped at zero. Example: a client of 800×700 gives x =
            // (800−360)/2 = 220 and y = max(0, (700−720)/2) = max(0, −10) = 0; the help button
            // goes to x = max(8, 800−48) = 752.
            void PositionContent() {
                content.Location = new Point(
                    Math.Max(0, (ClientSize.Width - 360) / 2),
                    Math.Max(0, (ClientSize.Height - content.Height) / 2));
                help.Location = new Point(Math.Max(8, ClientSize.Width - 48), 14);
            }
            PositionContent();
            // This Resize handler is added only once, because BuildSignIn runs only once under
            // _signInBuilt.
            Resize += (_, _) => PositionContent();
            Controls.Add(content);
            help.BringToFront();

            AddAuthWordmark(content, 28, 360);

            label1.Text = "Log In";
            label1.Font = UiTheme.Heading(26f);
            label1.ForeColor = UiTheme.TextPrimary;
            label1.BackColor = Color.Transparent;
            label1.Location = new Point(0, 96);
            label1.Size = new Size(360, 48);
            label1.TextAlign = ContentAlignment.MiddleCenter;
            content.Controls.Add(label1);

            var emailLabel = new FieldLabel("Email Address", 360) {
                Location = new Point(0, 164)
            };
            content.Controls.Add(emailLabel);

            txtUsername.Name = "txtUsername";
            txtUsername.PlaceholderText = "";
            var emailField = new TappableField(txtUsername, 360, MenuIcons.Envelope(), null, null,
                "Email / Username") {
                Location = new Point(0, 186)
            };
            emailField.Click += (_, _) => txtUsername.Focus();
            // Typing in either field clears the red error state set by ShowLoginError.
            emailField.Box.TextChanged += (_, _) => ClearLoginError();
            _emailField = emailField;
            content.Controls.Add(emailField);

            var passwordLabel = new FieldLabel("Password", 360) {
                Location = new Point(0, 246)
            };
            content.Controls.Add(passwordLabel);

            txtPassword.Name = "txtPassword";
            txtPassword.PlaceholderText = "";
            txtPassword.PasswordChar = '*';
            var eye = new PasswordEyeToggle();
            eye.Click += (_, _) => {
                _passwordVisible = eye.Revealed;
                // '\0' turns masking off so the password shows in plain text.
                txtPassword.PasswordChar = _passwordVisible ? '\0' : '*';
            };
            var passwordField = new TappableField(txtPassword, 360, null, null,
                eye, "Password") {
                Location = new Point(0, 268)
            };
            passwordField.Click += (_, _) => txtPassword.Focus();
            passwordField.Box.TextChanged += (_, _) => ClearLoginError();
            _passwordField = passwordField;
            content.Controls.Add(passwordField);

            _loginError = new Label {
                Text = "",
                Font = UiTheme.Body(10.5f),
                ForeColor = UiTheme.StatusRed,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(360, 22),
                Location = new Point(0, 316),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            content.Controls.Add(_loginError);

            linkLabel1.Text = "Forgot Password?";
            linkLabel1.Font = UiTheme.BodySemi(10.5f);
            linkLabel1.LinkColor = UiTheme.Gold;
            linkLabel1.ActiveLinkColor = UiTheme.GoldEnd;
            linkLabel1.VisitedLinkColor = UiTheme.Gold;
            linkLabel1.BackColor = Color.Transparent;
            linkLabel1.LinkBehavior = LinkBehavior.AlwaysUnderline;
            linkLabel1.AutoSize = false;
            // Sized to its text and placed against the right edge: Mono's LinkLabel draws no text
            // when TextAlign is not left-aligned.
            linkLabel1.TextAlign = ContentAlignment.MiddleLeft;
            linkLabel1.Size = new Size(Math.Min(360, linkLabel1.PreferredWidth), 24);
            // The link's right edge lines up with the panel's right edge at x = 360; for example,
            // a preferred width of 120 puts it at x = 240.
            linkLabel1.Location = new Point(360 - linkLabel1.Width, 338);
            linkLabel1.LinkClicked += this.linkLabel1_LinkClicked;
            content.Controls.Add(linkLabel1);

            button1.Text = "Log In";
            button1.ForeColor = Color.Black;
            button1.Font = UiTheme.HeadingSemi(14f);
            button1.Click += this.button1_Click;
            content.Controls.Add(button1);
            // With AcceptButton set, Enter clicks Log In, subject to the filter in
            // ProcessDialogKey.
            AcceptButton = button1;

            var divider = new OrDivider(360);
            content.Controls.Add(divider);

            var apple = new AppleSsoButton(true) { Text = "Sign in with Apple" };
            // The bool passed to SignInWithProvider selects Apple when true and Google when false.
            apple.Click += async (_, _) => await SignInWithProvider(true);
            var google = new GoogleSsoButton { Text = "Sign in with Google" };
            google.Click += async (_, _) => await SignInWithProvider(false);
            content.Controls.Add(apple);
            content.Controls.Add(google);

            // The buttons stack downward; each top comes from LoginLayout.Below applied to the
            // previous control's bottom, starting from the Log In button's bottom at 368 + 44 =
            // 412.
            button1.SetBounds(0, 368, 360, 44);
            divider.SetBounds(0, LoginLayout.Below(button1.Bottom), 360, 16);
            apple.SetBounds(0, LoginLayout.Below(divider.Bottom), 360, 44);
            google.SetBounds(0, LoginLayout.Below(apple.Bottom), 360, 44);

            var signUpRow = new Panel {
                Size = new Size(360, 28),
                Location = new Point(0, LoginLayout.SignUpTop),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent
            };
            var preface = new Label {
                Text = "New to Mivizo?",
                Font = UiTheme.Body(10.5f),
                ForeColor = UiTheme.TextSecondary,
                BackColor = Color.Transparent,
                AutoSize = true
            };
            linkLabel2.Text = "Sign Up";
            linkLabel2.Font = UiTheme.BodySemi(10.5f);
            linkLabel2.LinkColor = UiTheme.Gold;
            linkLabel2.ActiveLinkColor = UiTheme.GoldEnd;
            linkLabel2.VisitedLinkColor = UiTheme.Gold;
            linkLabel2.BackColor = Color.Transparent;
            linkLabel2.LinkBehavior = LinkBehavior.AlwaysUnderline;
            linkLabel2.AutoSize = true;
            linkLabel2.LinkClicked += this.linkLabel2_LinkClicked;
            signUpRow.Controls.Add(preface);
            signUpRow.Controls.Add(linkLabel2);
            // Positioning waits until the row's handle exists so PreferredSize can be measured.
            // Example: preface 100 and link 50 give a total of 156, so left = (360−156)/2 = 102
            // and the link starts at 102 + 100 + 6 = 208, one pixel higher than the preface.
            signUpRow.HandleCreated += (_, _) => {
                var prefaceWidth = preface.PreferredSize.Width;
                var linkWidth = linkLabel2.PreferredSize.Width;
                const int gap = 6;
                var totalWidth = prefaceWidth + gap + linkWidth;
                var left = Math.Max(0, (360 - totalWidth) / 2);
                preface.Location = new Point(left, 4);
                linkLabel2.Location = new Point(preface.Right + gap, 3);
            };
            content.Controls.Add(signUpRow);
        }

        /// <summary>
        /// Enter reaches the Log In button (AcceptButton) only from inside the sign-in panel; from
        /// the home screen, a portal view or the success pane laid over it, the key goes on to the
        /// focused control.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Before BuildSignIn, Controls["pnlSignIn"] is null, the pattern does not match, and
            // Enter goes to the base handling.
            if (keyData == Keys.Enter && Controls["pnlSignIn"] is { ContainsFocus: false }) {
                return false;
            }
            return base.ProcessDialogKey(keyData);
        }

        private async void button1_Click(object? sender, EventArgs e)
        {
            await TrySignInAsync();
        }

        /// <summary>
        /// Disables Log In for the whole attempt. The result goes one of three ways: open sign-up,
        /// show an inline error, or save credentials and continue to entitlement checks.
        /// </summary>
        private async Task TrySignInAsync()
        {
            button1.Enabled = false;
            button1.Text = "Signing in…";

            try {
                // The email is trimmed and lower-cased before it is sent, while the emptiness
                // check below uses the raw text and the password is sent as typed.
                var email = txtUsername.Text.Trim().ToLowerInvariant();
                var password = txtPassword.Text;
                if (string.IsNullOrWhiteSpace(txtUsername.Text) || string.IsNullOrWhiteSpace(txtPassword.Text)) {
                    ShowLoginError("Enter your email and password");
                    return;
                }

                BusyWait.Show(this, "Signing in…");
                Global.loadLocations();
                var result = await PortalClient.CanUserLoginAsync(email, password);
                // LoginAuth decides from the two result flags; the sign-up path returns through
                // the finally block, which restores the button unless a home view or success pane
                // is now visible.
                if (LoginAuth.OpenSignUp(result.Authenticated, result.AccountNotFound)) {
                    await ShowSignUp();
                    return;
                }
                if (LoginAuth.ShowInlineAuthError(result.Authenticated, result.AccountNotFound)) {
                    BusyWait.Hide(this);
                    ShowLoginError("Wrong email or password");
                    return;
                }

                ClearLoginError();
                // Clearing the provider IDs marks this session as password-based. Loggedin stays
                // false until EnterConnectOrSubscribeAsync sets it.
                Global.AppleUserId = "";
                Global.GoogleUserId = "";
                Global.username = email;
                Global.password = password;
                Global.Loggedin = false;
                _credentialManager.SaveCredentials(Global.username, Global.password);

                await PortalClient.PullUserPrefsAsync();
                await EnterConnectOrSubscribeAsync(afterSuccessfulCheckout: false);
            } finally {
                // The button and cover are reset only while the sign-in panel is still the active
                // surface. After a successful hand-off to home or the success pane, they are left
                // alone.
                if (!LeftLoginChrome()) {
                    BusyWait.Hide(this);
                    button1.Enabled = true;
                    button1.Text = "Log In";
                }
            }
        }

        /// <summary>
        /// Both fields are marked invalid because the message does not say which one is wrong.
        /// </summary>
        private void ShowLoginError(string message)
        {
            if (_emailField != null) {
                _emailField.Invalid = true;
            }
            if (_passwordField != null) {
                _passwordField.Invalid = true;
            }
            if (_loginError != null) {
                _loginError.Text = message;
                _loginError.Visible = true;
            }
        }

        private void ClearLoginError()
        {
            if (_emailField != null) {
                _emailField.Invalid = false;
            }
            if (_passwordField != null) {
                _passwordField.Invalid = false;
            }
            if (_loginError != null) {
                _loginError.Text = "";
                _loginError.Visible = false;
            }
        }

        private void SetSignInHelpVisible(bool visible)
        {
            var help = Controls["btnHelp"];
            if (help != null) {
                help.Visible = visible;
            }
        }

        /// <summary>
        /// Shows or hides every top-level child except the listed surfaces and overlays, which in
        /// practice means the sign-in panel and the help button. Showing also restacks the controls
        /// and repaints at once.
        /// </summary>
        private void SetAuthChromeVisible(bool visible)
        {
            foreach (Control control in Controls) {
                if (control is SplashOverlay or FirstRunForm or ConnectionForm or AuthCircuitSurface or SignupSuccessPane or PortalWebForm or BusyOverlay) {
                    continue;
                }
                control.Visible = visible;
            }
            if (visible) {
                // The help button stays hidden while a guide is open.
                SetSignInHelpVisible(_firstRun == null);
                _circuit?.SendToBack();
                _splash?.BringToFront();
                BusyWait.Raise(this);
                Invalidate(true);
                Update();
            }
        }

        private void linkLabel2_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            _ = ShowSignUp();
        }

        /// <summary>
        /// Resets the guide flags and covers the window, then discards any open guide. Its handlers
        /// are unhooked before it is disposed so its closing does not trigger sign-in preparation.
        /// A fresh guide is then built, and the cover lifts once it has painted.
        /// </summary>
        public void ReplayFirstRun()
        {
            FirstRunFlags.Reset();
            BusyWait.Show(this);
            if (_firstRun != null) {
                _firstRun.FormClosing -= FirstRun_FormClosing;
                _firstRun.FormClosed -= FirstRun_FormClosed;
                if (Controls.Contains(_firstRun)) {
                    Controls.Remove(_firstRun);
                }
                _firstRun.Dispose();
                _firstRun = null;
            }
            ShowFirstRun();
            BusyWait.HideAfterPresented(this, _firstRun);
        }

        private void ShowFirstRun()
        {
            // An already open guide is only restacked under the cover.
            if (_firstRun != null) {
                KeepCoverOver(_firstRun);
                return;
            }
            SetSignInHelpVisible(false);
            // The guide's Customise page saves the switches on the portal for the saved account,
            // so saved credentials seed Global before it opens (EnsureSignIn seeds them later).
            if (string.IsNullOrEmpty(Global.username) && _credentialManager.RetrieveCredentials() is { } saved) {
                Global.username = saved.username;
                Global.password = saved.password;
            }
            _firstRun = new FirstRunForm {
                BackColor = UiTheme.Navy
            };
            InAppPortal.PrepareEmbedded(_firstRun);
            _firstRun.FormClosing += FirstRun_FormClosing;
            _firstRun.FormClosed += FirstRun_FormClosed;
            Controls.Add(_firstRun);
            // Same 8-pixel guard as RevealAuthSurface: the guide fills the client area only when
            // that area has a usable size.
            if (ClientSize.Width > 8 && ClientSize.Height > 8) {
                _firstRun.Bounds = ClientRectangle;
            }
            _firstRun.Visible = true;
            _firstRun.Show();
            KeepCoverOver(_firstRun);
        }

        /// <summary>
        /// If another handler has already cancelled the close, nothing changes. Otherwise the
        /// sign-in panel is prepared under the busy cover while the guide is still on screen.
        /// </summary>
        private void FirstRun_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (e.Cancel) {
                return;
            }
            CoverAndPrepareSignIn();
        }

        /// <summary>
        /// The field is cleared first so NeedsFirstRun and ShowFirstRun see no open guide, and
        /// Choice is read before RemoveOutgoing disposes the form.
        /// </summary>
        private void FirstRun_FormClosed(object? sender, FormClosedEventArgs e)
        {
            var form = _firstRun;
            _firstRun = null;
            if (form == null) {
                return;
            }

            var choice = form.Choice;
            form.FormClosing -= FirstRun_FormClosing;
            form.FormClosed -= FirstRun_FormClosed;
            RemoveOutgoing(form);

            if (choice == FirstRunChoice.SignUp) {
                // The guide hid the help button; the sign-in panel beneath the sign-up flow gets
                // it back, as RevealPreparedSignIn does on the Log In path.
                SetSignInHelpVisible(true);
                _ = ShowSignUp();
            }
            else {
                RevealPreparedSignIn();
            }
        }

        /// <summary>
        /// A successful subscription skips the entitlement gate and shows the success pane. Any
        /// other outcome leaves the user logged out with the busy cover hidden.
        /// </summary>
        private async Task ShowSignUp()
        {
            var outcome = await SubscribeFlow.ShowAsync(this);
            if (outcome == SubscribeOutcome.Succeeded) {
                await EnterConnectOrSubscribeAsync(afterSuccessfulCheckout: true,
                    showSuccessPane: true);
                return;
            }
            Global.Loggedin = false;
            BusyWait.Hide(this);
        }

        private void linkLabel1_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            ExternalBrowser.OpenForgotPassword(this);
        }

        /// <summary>
        /// Signs in with a provider. If the account is missing and the user accepts the sign-up
        /// offer, it retries with sign-up intent, and a cancelled, failed or still-missing retry
        /// falls back to the sign-up flow. Only Paid or Unpaid continue. Example: missing account,
        /// offer accepted, retry returns Unpaid, so ShouldShow gets fromSubscribeWebView true and
        /// signupIntent true.
        /// </summary>
        private async Task SignInWithProvider(bool apple)
        {
            bool useSignup = false;
            bool unpaid = false;
            BusyWait.Show(this, "Signing in…");
            var sso = await SsoFlow.AuthenticateAsync(this, SsoIntent.Login, apple);
            if (sso == SsoFinish.AccountNotFound) {
                BusyWait.Hide(this);
                // If the user declines, the method returns with the busy cover already hidden.
                if (!SsoFlow.OfferSignUpAfterMissingAccount(this)) {
                    return;
                }
                useSignup = true;
                BusyWait.Show(this, "Signing in…");
                sso = await SsoFlow.AuthenticateAsync(this, SsoIntent.Signup, apple);
                if (sso == SsoFinish.Cancelled || sso == SsoFinish.Failed ||
                    sso == SsoFinish.AccountNotFound) {
                    await ShowSignUp();
                    return;
                }
            }

            // Any other finish, such as Cancelled or Failed on the first attempt, hides the cover
            // and stays on sign-in.
            if (sso != SsoFinish.Paid && sso != SsoFinish.Unpaid) {
                BusyWait.Hide(this);
                return;
            }
            unpaid = sso == SsoFinish.Unpaid;
            var showSuccess = SignupSuccessPolicy.ShouldShow(
                fromSubscribeWebView: unpaid,
                signupIntent: useSignup,
                afterCheckout: false,
                alreadyOnConnect: false);
            await EnterConnectOrSubscribeAsync(
                afterSuccessfulCheckout: false,
                showSuccessPane: showSuccess);
        }

        /// <summary>
        /// Unless a checkout has just succeeded, it first fetches servers, records entitlement
        /// (null when the check throws) and asks AccountBilling whether a subscription is required.
        /// A required subscription sends the user through SubscribeFlow and returns without opening
        /// home. Otherwise servers are loaded again, the user is marked logged in, and the success
        /// pane or home opens.
        /// </summary>
        private async Task EnterConnectOrSubscribeAsync(bool afterSuccessfulCheckout = false,
            bool showSuccessPane = false)
        {
            if (!afterSuccessfulCheckout) {
                BusyWait.Show(this, "Checking subscription…");
                try {
                    // Server fetch errors are swallowed at both fetch points, so a failed fetch
                    // does not stop the gate check or the opening of home.
                    if (!string.IsNullOrWhiteSpace(Global.username)) {
                        await Global.GetServersForEmailAsync(Global.username);
                    }
                } catch {
                }

                try {
                    var authorized = await PortalClient.IsUserAuthorized(Global.username, Global.password);
                    Global.LastConnectEntitlement = authorized;
                } catch {
                    Global.LastConnectEntitlement = null;
                }
                var gate = AccountBilling.MustSubscribeBeforeConnect(
                    loggedIn: true,
                    needsPortalSubscribe: Global.NeedsSubscribe(),
                    fairUseActive: false);
                if (gate) {
                    Global.Loggedin = false;
                    var outcome = await SubscribeFlow.ShowAsync(this);
                    if (outcome == SubscribeOutcome.Succeeded) {
                        Global.Loggedin = true;
                        PresentSignupSuccess();
                    }
                    else {
                        // Back at sign-in logged out: a later sign-up must not reuse this account's token.
                        Global.ClearSession();
                    }
                    return;
                }
            }
            BusyWait.Show(this, "Loading servers…");
            try {
                if (!string.IsNullOrWhiteSpace(Global.username)) {
                    await Global.GetServersForEmailAsync(Global.username);
                }
            } catch {
            }
            Global.Loggedin = true;
            if (showSuccessPane) {
                PresentSignupSuccess();
            }
            else {
                OpenHome();
            }
        }

        /// <summary>
        /// True when the home view or success pane is live and visible; TrySignInAsync's finally
        /// block uses it to leave the sign-in button alone after a hand-off.
        /// </summary>
        private bool LeftLoginChrome()
        {
            return (_home is { IsDisposed: false, Visible: true })
                || (_signupSuccess is { IsDisposed: false, Visible: true });
        }

        /// <summary>
        /// An existing pane is reused; otherwise the sign-in chrome is hidden and a pane fills the
        /// client area (when it is larger than 8×8). The cover lifts once the pane has painted.
        /// </summary>
        private void PresentSignupSuccess()
        {
            if (_signupSuccess is { IsDisposed: false }) {
                BusyWait.HideAfterPresented(this, _signupSuccess);
                return;
            }
            Global.Loggedin = true;
            EnsureSignIn();
            SetAuthChromeVisible(false);
            _signupSuccess = new SignupSuccessPane();
            InAppPortal.PrepareEmbedded(_signupSuccess);
            _signupSuccess.ContinueClicked += SignupSuccess_Continue;
            Controls.Add(_signupSuccess);
            AuthChrome.Pin(this);
            if (ClientSize.Width > 8 && ClientSize.Height > 8) {
                _signupSuccess.Bounds = ClientRectangle;
            }
            BusyWait.Raise(this);
            BusyWait.HideAfterPresented(this, _signupSuccess);
        }

        /// <summary>
        /// The pane is unhooked, removed and disposed before moving on. afterSuccessfulCheckout:
        /// true skips the gate, and the default showSuccessPane false means OpenHome runs.
        /// </summary>
        private async void SignupSuccess_Continue(object? sender, EventArgs e)
        {
            var pane = _signupSuccess;
            _signupSuccess = null;
            if (pane != null) {
                pane.ContinueClicked -= SignupSuccess_Continue;
                if (Controls.Contains(pane)) {
                    Controls.Remove(pane);
                }
                pane.Dispose();
            }
            Global.Loggedin = true;
            await EnterConnectOrSubscribeAsync(afterSuccessfulCheckout: true);
        }

        /// <summary>
        /// An existing live home view is reused. A new one is created hidden, fills the client area
        /// when that is usable, and shows once the busy cover lifts after it has painted.
        /// </summary>
        private void OpenHome()
        {
            if (_home is { IsDisposed: false }) {
                BusyWait.HideAfterPresented(this, _home);
                return;
            }
            BrandAsset.WarmConnect(new Size(937, 648));
            StartupLayered.QuietCursor(this);
            AuthChrome.Pin(this);
            _home = new ConnectionForm();
            _home.Visible = false;
            _home.BackColor = UiTheme.Navy;
            _home.FormClosing += Home_FormClosing;
            _home.FormClosed += Home_FormClosed;
            InAppPortal.PrepareEmbedded(_home);
            Controls.Add(_home);
            StartupLayered.ApplyNavyBrush(_home);
            AuthChrome.Pin(this);
            if (ClientSize.Width > 8 && ClientSize.Height > 8) {
                _home.Bounds = ClientRectangle;
            }
            BusyWait.Raise(this);
            BusyWait.HideAfterPresented(this, _home);
        }

        /// <summary>
        /// Same pattern as FirstRun_FormClosing: a cancelled close changes nothing, otherwise
        /// sign-in is prepared under the cover.
        /// </summary>
        private void Home_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (e.Cancel) {
                return;
            }
            CoverAndPrepareSignIn();
        }

        /// <summary>
        /// Clears the field before disposing the form so LeftLoginChrome and OpenHome no longer see
        /// a home view.
        /// </summary>
        private void Home_FormClosed(object? sender, FormClosedEventArgs e)
        {
            var form = _home;
            _home = null;
            if (form == null) {
                return;
            }
            form.FormClosing -= Home_FormClosing;
            form.FormClosed -= Home_FormClosed;
            RemoveOutgoing(form);
            RevealPreparedSignIn();
        }

        /// <summary>
        /// Covers the window, builds the panel if needed, resets the button and error, blanks both
        /// fields and shows the chrome. The cover stays up until RevealPreparedSignIn lifts it.
        /// </summary>
        internal void CoverAndPrepareSignIn()
        {
            BusyWait.Show(this);
            EnsureSignIn();
            RestoreSignInChrome();
            ClearSignInFields();
            SetAuthChromeVisible(true);
            AuthChrome.Pin(this);
            BusyWait.Raise(this);
        }

        private void RestoreSignInChrome()
        {
            if (button1 != null && !button1.IsDisposed) {
                button1.Enabled = true;
                button1.Text = "Log In";
            }
            ClearLoginError();
        }

        private void ClearSignInFields()
        {
            // The search is recursive because the text boxes sit inside TappableFields within the
            // panel; before BuildSignIn they are not found and nothing is cleared.
            var user = Controls.Find("txtUsername", true).FirstOrDefault();
            var pass = Controls.Find("txtPassword", true).FirstOrDefault();
            if (user != null) {
                user.Text = "";
            }
            if (pass != null) {
                pass.Text = "";
            }
        }

        /// <summary>
        /// Null or already disposed forms are ignored; otherwise the form is detached from Controls
        /// before it is disposed.
        /// </summary>
        private void RemoveOutgoing(Form? outgoing)
        {
            if (outgoing == null || outgoing.IsDisposed) {
                return;
            }
            if (Controls.Contains(outgoing)) {
                Controls.Remove(outgoing);
            }
            outgoing.Dispose();
        }

        /// <summary>
        /// Lifts the cover once the sign-in panel has painted, then keeps the help button above the
        /// panel.
        /// </summary>
        private void RevealPreparedSignIn()
        {
            SetSignInHelpVisible(true);
            AuthChrome.Pin(this);
            _circuit?.SendToBack();
            var panel = Controls["pnlSignIn"];
            BusyWait.HideAfterPresented(this, panel);
            Controls["btnHelp"]?.BringToFront();
        }

        /// <summary>
        /// Paints the next surface at once, then keeps something over it: the live splash if there
        /// is one, otherwise the busy cover.
        /// </summary>
        private void KeepCoverOver(Control? next)
        {
            if (next is { IsDisposed: false }) {
                BusyWait.PaintNow(next);
            }
            if (_splash is { IsDisposed: false }) {
                _splash.BringToFront();
            }
            else {
                BusyWait.Raise(this);
            }
        }

        /// <summary>
        /// The next surface is painted and brought forward while the splash still covers it, and
        /// only then is the splash hidden and disposed. A guide needs RevealAuthSurface; the
        /// sign-in path only restacks the circuit and help button.
        /// </summary>
        private void PresentThenDropSplash(Control? next)
        {
            AuthChrome.Pin(this);
            KeepCoverOver(next);
            BusyWait.PaintNow(next);
            next?.BringToFront();
            HideSplashCover();
            RemoveSplash();
            if (next is FirstRunForm) {
                RevealAuthSurface();
                return;
            }
            _circuit?.SendToBack();
            Controls["btnHelp"]?.BringToFront();
        }

        private void Login_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Only a user close while logged in with a live home view is intercepted. That close
            // is cancelled and handed to the home view; any other close reason proceeds.
            if (_home == null || _home.IsDisposed || !Global.Loggedin
                || e.CloseReason != CloseReason.UserClosing) {
                return;
            }

            e.Cancel = true;
            _home.HandleShellUserClose();
            return;
        }

        private void Login_Resize(object? sender, EventArgs e)
        {
            // Minimising while logged in with a live home view hides it to the tray.
            if (WindowState == FormWindowState.Minimized && _home is { IsDisposed: false } && Global.Loggedin) {
                _home.HideToTray();
            }
        }

        /// <summary>
        /// Wired to Load in InitializeComponent; CheckForUpdates catches its own errors.
        /// </summary>
        private async void Login_Load(object? sender, EventArgs e)
        {
            await CheckForUpdates();
        }
        private async Task CheckForUpdates()
        {
            string url = Global.PortalPage("software/windows-version.json");
            using var client = new HttpClient();
            try {
                var json = await client.GetStringAsync(url);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var info = JsonSerializer.Deserialize<VersionInfo>(json, options);
                if (info?.LatestVersion == null || info.DownloadUrl == null) {
                    return;
                }
                if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var downloadUri)
                    || (downloadUri.Scheme != Uri.UriSchemeHttps && downloadUri.Scheme != Uri.UriSchemeHttp)) {
                    return;
                }
                // A missing assembly version counts as 0.0, so any published version compares as
                // newer.
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
                var latestVersion = new Version(info.LatestVersion);
                if (currentVersion < latestVersion) {
                    if (NativeOsDialog.Confirm(this, "Update available",
                        "A new version of TorroRel is available. Open the download now?")) {
                        System.Diagnostics.Process.Start(ExternalBrowser.StartInfo(downloadUri.AbsoluteUri));
                    }
                }
            } catch {
                // Continue normally if update check fails
                return;
            }
        }

        /// <summary>
        /// Disposes the designer container; the child surfaces are Controls and are disposed by the
        /// base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the fields and buttons that BuildSignIn later styles and positions, sizes the
        /// client to the auth size and hooks Load.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Login));
            txtUsername = new TextBox();
            txtPassword = new TextBox();
            button1 = new GoldButton();
            linkLabel1 = new System.Windows.Forms.LinkLabel();
            linkLabel2 = new System.Windows.Forms.LinkLabel();
            label1 = new Label();
            SuspendLayout();
            ClientSize = AuthChrome.Client;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "Login";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "TorroRel";
            Icon = (Icon)resources.GetObject("$this.Icon");
            Load += Login_Load;
            ResumeLayout(false);
        }

        private TextBox txtUsername;
        private TextBox txtPassword;
        private Button button1;
        private LinkLabel linkLabel1;
        private LinkLabel linkLabel2;
        private Label label1;

        /// <summary>
        /// The 200×36 wordmark centred across the sign-in panel at <paramref name="top"/>; its
        /// transparent box shows the panel's background crop.
        /// </summary>
        private void AddAuthWordmark(Control content, int top, int width)
        {
            var wordmark = WordmarkBox.Add(content, top, width, 200, 36);
            wordmark.Name = "picAuthWordmark";
            // The wordmark's accessible name reuses the form's title text.
            wordmark.AccessibleName = Text;
        }
    }
}
