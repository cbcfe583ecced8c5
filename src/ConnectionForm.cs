/*
 * Main window of a VPN client: it loads the server list, lets the user pick a location, starts and
 * stops the tunnel through a VPNServiceBridge, and polls the service every 500 ms to drive the
 * power button, the status and IP lines and the speed cards. Connect clicks, server switches and
 * the reconnect loop coordinate through shared flags (_handshakeInProgress, _reconnectInProgress,
 * _userStoppedVpn, _confirmedConnected) and the one-slot _connectGate, so only one start runs at a
 * time. Several counters (_statusEpoch, _connectWaitEpoch, _shareFetch) let async work notice that
 * newer work has replaced it and drop its result. A settings drawer slides over the window,
 * rebuilds its pages inside one scroll panel, and puts a click-to-close veil over the rest of the
 * window while it is open. A user close while signed in hides the window to the tray; a real exit
 * asks first and stops the VPN.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;

namespace TorroRel
{
    /// <summary>
    /// The form is either its own top-level window or hosted inside another form; Shell() resolves
    /// which, and all taskbar, tray, hide and restore work goes through that window rather than
    /// through this control.
    /// </summary>
    public class ConnectionForm : Form
    {
        /// <summary>
        /// Coarse state behind the status chrome and the public-IP lookup; the power button keeps
        /// its own ConnectFace, which also has a Connecting face.
        /// </summary>
        public enum VpnStates
        {
            Disconnected,
            Connected,
        }

        private VpnStates _vpnState = VpnStates.Disconnected;
        /// <summary>
        /// The setter raises OnVpnStateChanged only on a real change, so the 500 ms timer can
        /// assign Connected on every tick without starting a new public-IP lookup each time.
        /// </summary>
        public VpnStates VpnState
        {
            get => _vpnState;
            set
            {
                if (_vpnState != value)
                {
                    _vpnState = value;
                    OnVpnStateChanged();
                }
            }
        }

        /// <summary>
        /// Runs on each VpnState change. Connected shows green status and then awaits a public-IP
        /// lookup; Disconnected shows red status, clears the IP line and zeroes the speed cards.
        /// The epoch is taken before the await so that only the most recent change realigns the
        /// layout afterwards.
        /// </summary>
        private async void OnVpnStateChanged()
        {
            int epoch = Interlocked.Increment(ref _statusEpoch);
            if (VpnState == VpnStates.Connected)
            {
                SetStatusChrome("Connected", UiTheme.StatusGreen);
                await GetIpAndCity();
            }
            else
            {
                SetStatusChrome("Disconnected", UiTheme.StatusRed);
                SetIpChrome(null, false);
                ResetSpeeds();
            }
            // Example: Connected takes epoch 1 and awaits the IP lookup; a Disconnected that
            // arrives meanwhile takes epoch 2. When the first lookup finishes, 1 differs from 2
            // and that older call skips AlignHomeCentre.
            if (epoch == _statusEpoch && !IsDisposed)
                AlignHomeCentre();
        }

        /// <summary>
        /// Raised at most once, by NotifyFirstPainted, from whichever comes first: the Shown event
        /// or the first OnPaint.
        /// </summary>
        public event System.EventHandler? FirstPainted;

        private VPNServiceBridge vpn = new VPNServiceBridge();
        /// <summary>
        /// Measures the drawer slide; settingsTimer_Tick computes the drawer position from elapsed
        /// milliseconds, so a late or skipped tick still places the drawer where it should be at
        /// that moment.
        /// </summary>
        private readonly Stopwatch _slideClock = new Stopwatch();
        private Label lblStatus = new Label();
        private LocationList _locationList = new LocationList();
        private readonly Label lblDownCaption = new Label();
        private readonly Label lblUpCaption = new Label();
        /// <summary>
        /// One-slot gate around a tunnel start. ConnectSelectedServerAsync takes it unless called
        /// with alreadyLocked, which SwitchServerSerializedAsync passes because it already holds
        /// the gate; SemaphoreSlim is not reentrant, so waiting a second time would hang.
        /// </summary>
        private readonly SemaphoreSlim _connectGate = new SemaphoreSlim(1, 1);
        private readonly ChromeLine _statusLine = new();
        private readonly ChromeLine _ipLine = new();
        /// <summary>
        /// Last status word without any "Status:" prefix; SetIpChrome reads it so the IP line is
        /// colored to match the status line.
        /// </summary>
        private string _statusValue = "Disconnected";
        /// <summary>
        /// On-screen power button that replaces the designer's btnConnect; its Face also counts as
        /// evidence of a busy or live tunnel in ChangeSelectedServer.
        /// </summary>
        private readonly ConnectPowerButton _power = new();

        /// <summary>
        /// Order matters here: the control styles make this form paint its whole client area
        /// itself, the designer controls must exist before the wordmark, drawer, list, button and
        /// pills are installed over them, and AlignHomeCentre has to run after each of those is in
        /// place.
        /// </summary>
        public ConnectionForm()
        {
            Resize += ConnectionForm_Resize;
            FormClosing += ConnectionForm_FormClosing;
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.Opaque
                | ControlStyles.UserPaint,
                true);
            BackColor = UiTheme.Navy;
            UseWaitCursor = false;
            Cursor = Cursors.Default;

            // Prepares the home background at the same 937x648 client size set just below, before
            // any child control is created.
            BrandAsset.WarmConnect(new Size(937, 648));

            InitializeComponent();
            ClientSize = new Size(937, 648);
            BackColor = UiTheme.Navy;
            InstallHomeWordmark();
            BuildSettingsMenu();

            // The drawer is transparent to WinForms and paints itself: first the shared background
            // face, then its edge stroke, both inside SafeGdi.Try.
            pnlSettings.BackColor = Color.Transparent;
            BackgroundCache.EnableCheapBuffer(pnlSettings);
            pnlSettings.Paint += (_, e) => SafeGdi.Try(() =>
            {
                BackgroundCache.Paint(e.Graphics, pnlSettings.ClientRectangle, BackgroundFace.Shared);
                MenuChrome.StrokeDrawerEdge(e.Graphics, pnlSettings);
            });
            InstallLocationList();
            InstallConnectButton();
            LayoutSearchBar();
            InstallSpeedPills();
            // First alignment, once the wordmark, power button and pills exist; the second call
            // further down repeats it after the status and IP lines join panel2.
            AlignHomeCentre();

            panel2.BackColor = UiTheme.Navy;
            BackgroundCache.EnableOwnedPaint(panel2);
            BackgroundCache.EnableCheapBuffer(this);
            BackgroundImage = null;
            ResizePanelBackgroundImage();

            // Overrides the designer's 32x32; ImageList scales each image added later to this
            // size, so flags copied in during Load come out 28x28.
            imageList1.ImageSize = new Size(28, 28);
            imageList1.ColorDepth = ColorDepth.Depth32Bit;

            lblSettingsUsername.Text = Global.username;
            // The designer labels stay hidden; the two ChromeLine controls added below show status
            // and IP in their place.
            lblStatus.Visible = false;
            lbIPAddress.Visible = false;
            _statusLine.Size = new Size(360, 26);
            _ipLine.Size = new Size(360, 26);
            panel2.Controls.Add(_statusLine);
            panel2.Controls.Add(_ipLine);
            SetStatusChrome("Disconnected", UiTheme.StatusRed);
            SetIpChrome(null, false);
            _statusLine.BringToFront();
            _ipLine.BringToFront();
            AlignHomeCentre();
            SizeDrawer();

            notifyIcon1.MouseClick += NotifyIcon1_MouseClick;
            notifyIcon1.Text = "TorroRel";
            // Run once at startup, before any connect, so a block left by an earlier session does
            // not hold back traffic.
            LocalVpnProfile.RemoveLeftoverOutboundBlock();
            Shown += (_, _) => NotifyFirstPainted();
            // The home opens with focus on the power button, not in the search box: a focused
            // TextBox hides its placeholder, so "Search Location" would not show.
            Shown += (_, _) => ActiveControl = _power;
        }

        /// <summary>
        /// Parks the drawer off-screen at -width with no slide running, then loads the account's
        /// servers. Flags load only when the list is non-empty, then the default server is chosen
        /// from the saved LastServerID. Every failure ends in a dialog rather than an exception,
        /// and ResumeLayout runs on all paths.
        /// </summary>
        private async void ConnectionForm_Load(object sender, EventArgs e)
        {
            SizeDrawer();
            pnlSettings.Left = -pnlSettings.Width;
            PanelTargetX = -pnlSettings.Width;
            SlidingIn = false;
            settingsTimer.Interval = SideMenuMotion.TickMs;
            settingsTimer.Enabled = false;
            ResizePanelBackgroundImage();
            AlignHomeCentre();
            try
            {
                // Both must hold: the fetch must report success and Global.servers must have at
                // least one entry; an empty list falls through to the subscribe or error branches.
                if (await Global.GetServersForEmailAsync(Global.username)
                    && Global.servers.Count > 0)
                {
                    if (Directory.Exists("resources/images/countries"))
                    {
                        // FlagImages is static, so the disk is read once per process; a home
                        // window created later, for example after signing out and in again, reuses
                        // the cached images.
                        if (FlagImages.Count == 0)
                        {
                            foreach (string filePath in Directory.GetFiles("resources/images/countries"))
                            {
                                string country = Path.GetFileNameWithoutExtension(filePath);
                                // The key is the file name without extension; for example
                                // "resources/images/countries/japan.png" is stored under "japan",
                                // and FlagFor matches country names against keys like that.
                                FlagImages[country] = Image.FromFile(filePath);
                            }
                        }
                        foreach (KeyValuePair<string, Image> flagImage in FlagImages)
                        {
                            // Keys already in this form's image list are skipped, so the same flag
                            // is never added twice.
                            if (!imageList1.Images.ContainsKey(flagImage.Key))
                                imageList1.Images.Add(flagImage.Key, flagImage.Value);
                        }
                    }
                    listView1.SmallImageList = imageList1;
                    PopulateListView(Global.servers, txtSearch.Text);
                    // ServerPick chooses the server whose Id matches the saved LastServerID,
                    // falling back by its own rules; ChangeSelectedServer then draws the pill and
                    // highlights the row.
                    SelectedServer = ServerPick.ChooseDefault(Global.servers,
                        Properties.Settings.Default.LastServerID);
                    ChangeSelectedServer(SelectedServer);
                    // With no tunnel the IP line shows its disconnected placeholder; otherwise the
                    // lookup starts without being awaited so Load can finish.
                    if (VpnState == VpnStates.Disconnected)
                        SetIpChrome(null, false);
                    else
                        _ = GetIpAndCity();
                }
                else if (Global.NeedsSubscribe())
                {
                    OfferSubscribe(
                        "No locations",
                        "Couldn't load VPN locations. If this account is unpaid or complimentary without a connect entitlement, Subscribe on the Mivizo portal — Connect will not work until the portal returns servers.");
                }
                else
                {
                    NativeOsDialog.Error(this, "No locations", "Couldn't load locations. Check your internet and try again.");
                }
            }
            catch (Exception)
            {
                NativeOsDialog.Error(this, "Locations unavailable", "Mivizo couldn't load the server list. Check your internet and try again.");
            }
            ResumeLayout(false);
        }

        /// <summary>
        /// The navy brush is applied before base.OnHandleCreated raises HandleCreated, when
        /// StartupPaint asks for it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            if (StartupPaint.ConnectAppliesNavyBrush)
                StartupLayered.ApplyNavyBrush(this);
            base.OnHandleCreated(e);
        }

        /// <summary>
        /// The form is Opaque and user-painted, so this paints the whole client area: the cached
        /// background, or plain navy when SafeGdi.CanUse reports that the Graphics or rectangle
        /// cannot be used. Dead background images are dropped first.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            SafeGdi.DropDeadBackground(this);
            SafeGdi.Try(() =>
            {
                if (!SafeGdi.CanUse(e.Graphics, ClientRectangle))
                {
                    SafeGdi.FillNavy(e.Graphics);
                    return;
                }
                BackgroundCache.Paint(e.Graphics, ClientRectangle, BackgroundFace.Connect);
            });
        }

        /// <summary>
        /// Repaints the cached background, lets base.OnPaint raise Paint for any handlers, and then
        /// reports the first paint; NotifyFirstPainted makes later paints a no-op for the event.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            SafeGdi.DropDeadBackground(this);
            SafeGdi.Try(() =>
            {
                BackgroundCache.Paint(e.Graphics, ClientRectangle, BackgroundFace.Connect);
            });
            base.OnPaint(e);
            NotifyFirstPainted();
        }

        /// <summary>
        /// _firstPainted is set before the event is raised, so a handler that causes another paint
        /// cannot raise FirstPainted a second time.
        /// </summary>
        private void NotifyFirstPainted()
        {
            if (_firstPainted)
                return;
            _firstPainted = true;
            FirstPainted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each activation, including a return from the tray, checks the shared images and reloads
        /// or clears those SafeGdi reports as dead before repainting.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            RebindConnectSurfaces();
        }

        /// <summary>
        /// When StartupPaint enables it, SwallowErase may take an erase message and supply its
        /// result; such a message is answered here and never reaches base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            nint result;
            if (StartupPaint.SuppressesEraseWhite && StartupPaint.SwallowErase(m.Msg, out result))
            {
                m.Result = result;
                return;
            }
            base.WndProc(ref m);
        }

        private bool _firstPainted;

        /// <summary>
        /// Minimizing sends the window to the tray rather than the taskbar. Any other resize refits
        /// the drawer and the home layout, and moves the veil if the drawer is open.
        /// </summary>
        private void ConnectionForm_Resize(object? sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                HideToTray();
                return;
            }
            SizeDrawer();
            MenuChrome.SoftenDrawer(pnlSettings);
            AlignHomeCentre();
            if (SlidingIn && _connectBlock is not null && !_connectBlock.IsDisposed)
                PlaceConnectVeil();
        }

        /// <summary>
        /// Returns this form when it is top-level, otherwise the Form that hosts it; Signout_Menu
        /// relies on that host being the sign-in form.
        /// </summary>
        private Form Shell()
        {
            if (TopLevel)
                return this;
            return TopLevelControl is Form f ? f : this;
        }

        /// <summary>
        /// Hides the shell rather than this control. A minimized shell is set back to Normal before
        /// it is hidden. The "still running" balloon is shown at most once per form instance and
        /// only when notifications are enabled; the open veil is detached but kept for reuse.
        /// </summary>
        internal void HideToTray()
        {
            Form shell = Shell();
            shell.ShowInTaskbar = false;
            if (shell.WindowState == FormWindowState.Minimized)
                shell.WindowState = FormWindowState.Normal;
            shell.Hide();
            HideConnectVeil();
            if (!runningMessageShown && Properties.Settings.Default.ShowNotifications)
            {
                notifyIcon1.ShowBalloonTip(4000, "TorroRel",
                    "TorroRel is still running in the notification area.", ToolTipIcon.Info);
                runningMessageShown = true;
            }
        }

        /// <summary>
        /// A user close from the hosting shell hides to the tray while signed in, unless a real
        /// exit has been requested through _allowClose.
        /// </summary>
        internal void HandleShellUserClose()
        {
            if (!_allowClose && Global.Loggedin)
                HideToTray();
        }

        /// <summary>
        /// Reverses HideToTray: taskbar entry back, shown, set to Normal and activated. The veil is
        /// placed again if the drawer was left open.
        /// </summary>
        private void RestoreWindow()
        {
            Form shell = Shell();
            shell.ShowInTaskbar = true;
            shell.Show();
            // Mono recreates the window tree when ShowInTaskbar changes and stacks each level's
            // new child windows in reverse, so the home came back hidden under the sign-in chrome.
            if (Type.GetType("Mono.Runtime") is not null)
                RestackChildren(shell);
            shell.WindowState = FormWindowState.Normal;
            shell.Activate();
            if (SlidingIn)
                PlaceConnectVeil();
        }

        /// <summary>
        /// Puts every level's child windows back in Controls order through Mono's own
        /// UpdateChildrenZOrder; does nothing where that method is missing.
        /// </summary>
        private static void RestackChildren(Control parent)
        {
            // An exception from the reflective call is ignored for that control only, and the walk
            // still goes depth-first into its children.
            try
            {
                typeof(Control).GetMethod("UpdateChildrenZOrder", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic)?.Invoke(parent, null);
            }
            catch { }
            foreach (Control child in parent.Controls)
                RestackChildren(child);
        }

        /// <summary>
        /// Only the left button restores here; the right button is left to the tray icon's context
        /// menu.
        /// </summary>
        private void NotifyIcon1_MouseClick(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                RestoreWindow();
        }

        /// <summary>
        /// A double-click restores with any button.
        /// </summary>
        private void NotifyIcon1_MouseDoubleClick(object? sender, MouseEventArgs e)
        {
            RestoreWindow();
        }

        /// <summary>
        /// Three paths. A user close while signed in, with no exit requested, is cancelled and
        /// hidden to the tray. Any other close while signed in asks for confirmation and stops the
        /// VPN if the user agrees. When signed out, the VPN is stopped without asking.
        /// </summary>
        private void ConnectionForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing && Global.Loggedin)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            if (Global.Loggedin)
            {
                if (NativeOsDialog.Confirm(Shell(), "Exit TorroRel?",
                    "TorroRel will disconnect and close."))
                {
                    // Marked as a user stop before stopping, so the status timer and reconnect
                    // loop do not treat the stop as a dropped tunnel.
                    SuppressAutoReconnect();
                    vpn.StopVPN();
                }
                else
                {
                    e.Cancel = true;
                    // Declining cancels the close and clears _allowClose, so the next window close
                    // goes to the tray again instead of straight to this prompt.
                    _allowClose = false;
                }
            }
            else
            {
                SuppressAutoReconnect();
                vpn.StopVPN();
            }
        }

        /// <summary>
        /// Same painting as the form background, limited to panel2's client rectangle, with a navy
        /// fill when the Graphics cannot be used.
        /// </summary>
        private void panel2_Paint(object? sender, PaintEventArgs e)
        {
            SafeGdi.DropDeadBackground(panel2);
            SafeGdi.Try(() =>
            {
                if (!SafeGdi.CanUse(e.Graphics, panel2.ClientRectangle))
                {
                    SafeGdi.FillNavy(e.Graphics);
                    return;
                }
                BackgroundCache.Paint(e.Graphics, panel2.ClientRectangle, BackgroundFace.Connect);
            });
        }

        /// <summary>
        /// panel2 fills the right column, so each of its resizes rewarms the background at the new
        /// size and recentres the home.
        /// </summary>
        private void panel2_Resize(object? sender, EventArgs e)
        {
            ResizePanelBackgroundImage();
            AlignHomeCentre();
        }

        /// <summary>
        /// Only clears the panel's image and rewarms the cache; nothing is warmed when the panel is
        /// 1 px or smaller or the window is minimized, for example the 0x0 size a minimized window
        /// reports.
        /// </summary>
        private void ResizePanelBackgroundImage()
        {
            SafeGdi.DropDeadBackground(panel2);
            panel2.BackgroundImage = null;
            panel2.BackgroundImageLayout = ImageLayout.None;
            if (panel2.Width <= 1 || panel2.Height <= 1 || WindowState == FormWindowState.Minimized)
                return;
            BackgroundCache.Warm(panel2.ClientSize, BackgroundFace.Connect);
            panel2.Invalidate();
        }

        /// <summary>
        /// Called on each activation. Warms the background for panel2's current size, or 937x648
        /// when panel2 is under 2 px, drops dead backgrounds and pictures, and reloads the wordmark
        /// if needed.
        /// </summary>
        private void RebindConnectSurfaces()
        {
            SafeGdi.Try(() =>
            {
                if (IsDisposed)
                    return;
                Size want = panel2.ClientSize.Width >= 2 && panel2.ClientSize.Height >= 2
                    ? panel2.ClientSize
                    : new Size(937, 648);
                BrandAsset.WarmConnect(want);
                SafeGdi.DropDeadBackground(this);
                SafeGdi.DropDeadBackground(panel2);
                SafeGdi.DropDeadBackground(panel5);
                SafeGdi.DropDeadBackground(panel7);
                BackgroundImage = null;
                panel2.BackgroundImage = null;
                panel5.BackgroundImage = null;
                panel7.BackgroundImage = null;
                _homeWordmark?.ReloadIfDead();
                SafeGdi.DropDeadPicture(btnConnect);
                SafeGdi.DropDeadPicture(pictureBox4);
                // A dead flag image is cleared and then reassigned from the image list through
                // UpdateServerChrome.
                if (imgFlag.Image is not null && !SafeGdi.IsAlive(imgFlag.Image))
                {
                    imgFlag.Image = null;
                    if (SelectedServer is not null)
                        UpdateServerChrome(SelectedServer);
                }
                Invalidate(true);
            });
        }

        private void listView1_SelectedIndexChanged(object? sender, EventArgs e) { }

        /// <summary>
        /// The visible list is _locationList; it receives the servers, the search text, a flag
        /// lookup and the current selection, so rebuilding it keeps the selected row highlighted.
        /// </summary>
        private void PopulateListView(List<Server> servers, string filter = "")
        {
            _locationList.Bind(servers, filter, FlagFor, SelectedServer);
        }

        /// <summary>
        /// Tries three matches in turn: the exact key; the trimmed, lower-cased name with spaces
        /// turned into underscores; then a scan comparing each key case-insensitively against the
        /// raw name and, with its spaces turned into underscores, against that underscored form.
        /// For example "United Kingdom" tries "United Kingdom" and then "united_kingdom". Blank
        /// names and names that match nothing return null.
        /// </summary>
        private Image? FlagFor(string country)
        {
            if (string.IsNullOrWhiteSpace(country))
                return null;
            if (imageList1.Images.ContainsKey(country))
                return imageList1.Images[country];
            string underscored = country.Trim().Replace(' ', '_').ToLowerInvariant();
            if (imageList1.Images.ContainsKey(underscored))
                return imageList1.Images[underscored];
            foreach (string key in imageList1.Images.Keys)
            {
                if (string.Equals(key, country, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key.Replace(' ', '_'), underscored, StringComparison.OrdinalIgnoreCase))
                    return imageList1.Images[key];
            }
            return null;
        }

        private void listView1_DrawColumnHeader(object? sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Owner-draws a row: a filled inner rectangle inset 2 px, the flag ringed in white and
        /// scaled to 32x32 at the left, and the text in a 13-point font starting 40 px in, with
        /// both centred vertically in the row.
        /// </summary>
        private void listView1_DrawItem(object? sender, DrawListViewItemEventArgs e)
        {
            e.Bounds.Inflate(0, -10);
            e.DrawBackground();
            e.Graphics.FillRectangle(new SolidBrush(Global.clrBackgroundLight),
                e.Bounds.Left + 2, e.Bounds.Top + 2, e.Bounds.Width - 4, e.Bounds.Height - 4);
            if (e.Item.ImageIndex >= 0)
                e.Graphics.DrawImage(AddCircularBorder(imageList1.Images[e.Item.ImageIndex], 3, Color.White),
                    e.Bounds.Left + 2, e.Bounds.Top + (e.Bounds.Height - 32) / 2, 32, 32);
            using Font font = new Font(e.Item.Font.FontFamily, 13F);
            Rectangle textBounds = new Rectangle(e.Bounds.Left + 40, e.Bounds.Top + (e.Bounds.Height - font.Height) / 2,
                e.Bounds.Width, e.Bounds.Height);
            e.Graphics.DrawString(e.Item.Text, font, new SolidBrush(e.Item.ForeColor), textBounds);
        }

        /// <summary>
        /// Creates a new bitmap larger by twice the border in each direction, fills it with a
        /// circle in the border color and draws the image inset by the border. For example a 28x28
        /// image with border 3 gives a 34x34 bitmap with the image at (3,3). The caller owns the
        /// returned bitmap.
        /// </summary>
        public static Image AddCircularBorder(Image img, int borderWidth, Color borderColor)
        {
            Bitmap result = new Bitmap(img.Width + 2 * borderWidth, img.Height + 2 * borderWidth);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (Brush b = new SolidBrush(borderColor))
                    g.FillEllipse(b, 0, 0, result.Width, result.Height);
                g.DrawImage(img, borderWidth, borderWidth, img.Width, img.Height);
            }
            return result;
        }

        private void listView1_ItemActivate(object? sender, EventArgs e) { }

        /// <summary>
        /// A row tagged with an int is a server: the server with that Id is selected. A row tagged
        /// with a List&lt;Server&gt; is a group: any open server rows are removed and the group's
        /// servers are inserted under it, sorted by name. The removal runs backwards so RemoveAt
        /// does not skip rows, and the insert index is taken after it because removals above the
        /// group shift the group up.
        /// </summary>
        private void listView1_ItemSelectionChanged(object? sender, ListViewItemSelectionChangedEventArgs e)
        {
            if (listView1.SelectedItems.Count == 0)
                return;
            ListViewItem selected = listView1.SelectedItems[0];
            if (selected.Tag is int serverIdClicked)
            {
                Server? server = Global.servers.FirstOrDefault(s => s.Id == serverIdClicked);
                if (server is not null)
                    ChangeSelectedServer(server);
                return;
            }
            if (selected.Tag is not List<Server> serverList)
                return;
            for (int i = listView1.Items.Count - 1; i >= 0; i--)
            {
                if (listView1.Items[i].Tag is int)
                    listView1.Items.RemoveAt(i);
            }
            int index = listView1.Items.IndexOf(selected) + 1;
            foreach (Server server in serverList.OrderBy(s => s.Name ?? "", StringComparer.CurrentCultureIgnoreCase))
            {
                ListViewItem item = new ListViewItem(server.Name) { Tag = server.Id, ForeColor = Color.Silver };
                listView1.Items.Insert(index, item);
                index++;
            }
            expandedItem = selected;
        }

        private void panel3_Paint(object? sender, PaintEventArgs e) { }

        /// <summary>
        /// Every keystroke rebinds the location list with the new filter.
        /// </summary>
        private void tstSearch_TextChanged(object? sender, EventArgs e)
        {
            PopulateListView(Global.servers, txtSearch.Text);
        }

        private void listView1_MouseClick(object? sender, MouseEventArgs e) { }

        /// <summary>
        /// Central server pick for the list, Load and reset. Null falls back to the default server.
        /// While a tunnel is live or starting and the pick differs, the user is asked to confirm,
        /// and Cancel puts the list highlight back. The pill and SelectedServer change before the
        /// switch starts, so the switch connects to the new server. Picking the same server, or any
        /// pick while ReconnectPolicy sees nothing to stop, only changes the selection.
        /// </summary>
        private void ChangeSelectedServer(Server? newServer)
        {
            if (newServer is null)
            {
                newServer = ServerPick.ChooseDefault(Global.servers, 0);
                if (newServer is null)
                    return;
            }

            Server? previous = SelectedServer;
            // False when there is no previous server or its Id is null, because the "is int"
            // pattern fails on null.
            bool sameServer = previous?.Id is int oldId && newServer.Id == oldId;
            // Any of three sources marks a start in progress: the handshake flag, the button face,
            // or the bridge's own state.
            bool busy = _handshakeInProgress || _power.Face == ConnectFace.Connecting
                || vpn.connectionState == ConnectionState.Connecting;
            bool live = _confirmedConnected || _power.Face == ConnectFace.Connected
                || vpn.connectionState == ConnectionState.Connected;

            if (SwitchServerCopy.ShouldPrompt(live, busy, sameServer))
            {
                string fromLabel = LocationLabel.ServerRow(SelectedServer?.Country, SelectedServer?.Name);
                string toLabel = LocationLabel.ServerRow(newServer.Country, newServer.Name);
                if (!NativeOsDialog.Confirm(this, "Switch server",
                    SwitchServerCopy.Body(fromLabel, toLabel), "Switch", "Cancel"))
                {
                    if (SelectedServer is not null)
                        _locationList.SetSelected(SelectedServer);
                    return;
                }
            }

            // The bridge reporting Connected counts as busy here as well, so a tunnel this form
            // never confirmed is still stopped before connecting elsewhere.
            bool shouldDrop = ReconnectPolicy.ShouldStopVpnWhenChangingServer(
                _confirmedConnected, busy || vpn.connectionState == ConnectionState.Connected);

            UpdateServerChrome(newServer);
            SelectedServer = newServer;

            if (sameServer || !shouldDrop)
                return;
            _ = SwitchServerSerializedAsync();
        }

        /// <summary>
        /// Restyles the location pill for the server: the flag from the image list when the country
        /// key exists, the name in the heading font, then the pill layout and the list highlight.
        /// </summary>
        private void UpdateServerChrome(Server server)
        {
            if (!string.IsNullOrWhiteSpace(server.Country) && imageList1.Images.ContainsKey(server.Country))
                imgFlag.Image = imageList1.Images[server.Country];
            imgFlag.Size = new Size(26, 26);
            imgFlag.SizeMode = PictureBoxSizeMode.Zoom;
            lblLocation.Font = UiTheme.HeadingSemi(11f);
            lblLocation.ForeColor = UiTheme.OnGold;
            lblLocation.Text = server.Name;
            lblLocation.TextAlign = ContentAlignment.MiddleCenter;
            LayoutLocationPill();
            _locationList.SetSelected(server);
        }

        /// <summary>
        /// Stops the tunnel, waits for the service to leave "running", then connects to
        /// SelectedServer, all under one hold of _connectGate so a Connect click cannot interleave.
        /// SuppressAutoReconnect comes first so the stop is not read as a drop. _userStoppedVpn is
        /// cleared again just before the new connect. A failure leaves the screen disconnected,
        /// polling on and the error shown, as a failed Connect click does.
        /// </summary>
        private async Task SwitchServerSerializedAsync()
        {
            // Marks the coming stop as the user's before waiting on the gate, so a status tick
            // during the wait does not start a reconnect.
            SuppressAutoReconnect();
            await _connectGate.WaitAsync();
            try
            {
                timer1.Enabled = false;
                // Cleared on purpose: ConnectSelectedServerAsync returns at once while this flag
                // is set, and the switch must go on to connect.
                _handshakeInProgress = false;
                await vpn.StopVPN();
                await WaitUntilNotRunning();
                _confirmedConnected = false;
                ApplyDisconnectedUi();
                _userStoppedVpn = false;
                await ConnectSelectedServerAsync(alreadyLocked: true);
            }
            catch (Exception ex)
            {
                ApplyDisconnectedUi();
                NativeOsDialog.Error(this, "TorroRel", ErrorCopy.HumanizeConnect(ex.Message));
            }
            finally
            {
                _connectGate.Release();
            }
        }

        /// <summary>
        /// Polls the service up to 40 times, 100 ms apart, so about 4 seconds plus call time. Any
        /// status other than "running", null included, ends the wait at once; when time runs out it
        /// returns without error and the connect goes ahead.
        /// </summary>
        private async Task WaitUntilNotRunning()
        {
            for (int i = 0; i < 40; i++)
            {
                var (_, status) = await vpn.Status();
                if ((status ?? "").Trim() != "running")
                    return;
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Records that the user stopped the tunnel and cancels any running reconnect loop; an
        /// exception from Cancel is ignored.
        /// </summary>
        private void SuppressAutoReconnect()
        {
            _userStoppedVpn = true;
            _confirmedConnected = false;
            try
            {
                _reconnectCts?.Cancel();
            }
            catch { }
        }

        /// <summary>
        /// Resets every indicator to the idle state. Setting VpnState last may raise
        /// OnVpnStateChanged, which draws the same red status again. The balloon is shown only when
        /// asked for, which the user-disconnect paths do.
        /// </summary>
        private void ApplyDisconnectedUi(bool connectionAlert = false)
        {
            SetConnectFace(ConnectFace.Idle);
            notifyIcon1.Icon = Properties.Resources.disconnected_icon;
            connectToolStripMenuItem.Text = "Connect";
            SetStatusChrome("Disconnected", UiTheme.StatusRed);
            SetIpChrome(null, false);
            ResetSpeeds();
            VpnState = VpnStates.Disconnected;
            if (connectionAlert)
                NotifyConnectionAlert("Disconnected.", ToolTipIcon.Info);
        }

        /// <summary>
        /// While a stop is running the yellow Connecting face and icon are shown; the tray item
        /// already reads "Connect".
        /// </summary>
        private void ApplyDisconnectingUi()
        {
            SetConnectFace(ConnectFace.Connecting);
            notifyIcon1.Icon = Properties.Resources.connecting_icon;
            connectToolStripMenuItem.Text = "Connect";
            SetStatusChrome("Connecting", UiTheme.StatusYellow);
        }

        /// <summary>
        /// Switches every indicator to connected and shows a balloon with the selected server's
        /// name, or the app name when the server has none.
        /// </summary>
        private void ApplyConnectedUi()
        {
            SetConnectFace(ConnectFace.Connected);
            notifyIcon1.Icon = Properties.Resources.connected_icon;
            connectToolStripMenuItem.Text = "Disconnect";
            SetStatusChrome("Connected", UiTheme.StatusGreen);
            VpnState = VpnStates.Connected;
            string server = string.IsNullOrWhiteSpace(SelectedServer?.Name)
                ? "TorroRel"
                : SelectedServer!.Name!;
            NotifyConnectionAlert($"Connected — {server}", ToolTipIcon.Info);
        }

        /// <summary>Subtle tray balloon when connection state changes (respects notification settings).</summary>
        internal void NotifyConnectionAlert(string message, ToolTipIcon icon = ToolTipIcon.Info)
        {
            if (!Properties.Settings.Default.ShowNotifications || notifyIcon1 is null)
                return;
            // A failure to show the balloon is ignored, so a notification problem never interrupts
            // a connect or disconnect.
            try
            {
                notifyIcon1.ShowBalloonTip(2500, "TorroRel", message, icon);
            }
            catch { }
        }

        /// <summary>
        /// Shows the yellow in-progress face and clears the IP line, so an address from before the
        /// connect is not shown while it runs.
        /// </summary>
        private void ApplyConnectingUi(string status)
        {
            SetConnectFace(ConnectFace.Connecting);
            notifyIcon1.Icon = Properties.Resources.connecting_icon;
            SetStatusChrome(status.Contains("Reconnect", StringComparison.OrdinalIgnoreCase)
                ? "Connecting" : "Connecting",
                UiTheme.StatusYellow);
            SetIpChrome(null, false);
        }

        /// <summary>
        /// Runs an action on the UI thread from any thread. It does nothing once disposed and tries
        /// to create the handle if there is none. From another thread it is posted with
        /// BeginInvoke, so the caller does not wait, and an InvalidOperationException from a handle
        /// being torn down is ignored.
        /// </summary>
        private void OnUi(Action action)
        {
            if (IsDisposed || action is null)
                return;
            if (!IsHandleCreated)
            {
                try { CreateControl(); } catch { return; }
            }
            if (!IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                try { BeginInvoke(action); } catch (InvalidOperationException) { }
                return;
            }
            action();
        }

        /// <summary>
        /// Handler for the power button, the tray item and MenuConnect. _connectClickBusy drops a
        /// second click while one is running; ownsClick makes sure only the click that set the flag
        /// clears it. Otherwise the service status chooses between stopping, connecting or
        /// reporting an error, and any exception ends in the disconnected chrome with a readable
        /// message.
        /// </summary>
        private async void btnConnect_Click(object sender, EventArgs e)
        {
            bool ownsClick = false;
            try
            {
                // A click that arrives during another one only redraws the in-progress face when a
                // handshake or reconnect is running.
                if (_connectClickBusy)
                {
                    if (_handshakeInProgress || _reconnectInProgress)
                        ApplyConnectingUi(_reconnectInProgress ? "Reconnecting…" : "Connecting…");
                    return;
                }
                _connectClickBusy = ownsClick = true;

                if (_handshakeInProgress)
                {
                    ApplyConnectingUi("Connecting…");
                    return;
                }

                // A click during a reconnect cancels the loop and stops the tunnel, then shows the
                // disconnected chrome.
                if (_reconnectInProgress)
                {
                    SuppressAutoReconnect();
                    // Polling is paused during the stop so a tick cannot read a half-stopped
                    // status and flip the chrome; it resumes afterwards.
                    timer1.Enabled = false;
                    ApplyDisconnectingUi();
                    await vpn.StopVPN();
                    ApplyDisconnectedUi(true);
                    timer1.Enabled = true;
                    return;
                }

                // ConnectClickPolicy maps whether the status call succeeded, plus its output, to
                // Connect, Disconnect or another action.
                var (statusRc, statusOut) = await vpn.Status();
                ConnectClickAction action = ConnectClickPolicy.FromStatus(
                    statusRc == CommandResponse.Success, statusOut);
                switch (action)
                {
                    case ConnectClickAction.Disconnect:
                        SuppressAutoReconnect();
                        timer1.Enabled = false;
                        ApplyDisconnectingUi();
                        await vpn.StopVPN();
                        ApplyDisconnectedUi(true);
                        timer1.Enabled = true;
                        break;

                    case ConnectClickAction.Connect:
                        _userStoppedVpn = false;
                        await ConnectSelectedServerAsync();
                        break;

                    // Any other action means the service could not be used; the chrome goes idle
                    // and the service-unavailable message is shown with the status output.
                    default:
                        ApplyDisconnectedUi();
                        NativeOsDialog.Error(this, "TorroRel", ErrorCopy.ServiceUnavailable(statusOut));
                        break;
                }
            }
            catch (Exception ex)
            {
                ApplyDisconnectedUi();
                NativeOsDialog.Error(this, "TorroRel", ErrorCopy.HumanizeConnect(ex.Message));
            }
            finally
            {
                if (ownsClick)
                    _connectClickBusy = false;
            }
        }

        /// <summary>
        /// Checks the subscription, decodes the selected server's config and starts the tunnel,
        /// showing BusyWait throughout. Each call takes a fresh _connectWaitEpoch; its dialogs
        /// appear only while that epoch is still the latest, so a later connect, an opened drawer
        /// or a delete-account run silences them. In the finally block the gate is released only
        /// when this call took it.
        /// </summary>
        private async Task ConnectSelectedServerAsync(bool alreadyLocked = false)
        {
            if (!alreadyLocked)
                await _connectGate.WaitAsync();

            int epoch = Interlocked.Increment(ref _connectWaitEpoch);
            BusyWait.Show(this, "Checking subscription…");
            try
            {
                // Returns without a second start while a handshake is already running.
                if (_handshakeInProgress)
                    return;

                // Uses the stored credentials; the outcome is kept in
                // Global.LastConnectEntitlement for code elsewhere.
                if (!await PortalClient.IsUserAuthorized(Global.username, Global.password))
                {
                    Global.LastConnectEntitlement = false;
                    BusyWait.Hide(this);
                    if (CanOfferConnectSubscribe(epoch))
                        OfferSubscribe(
                            "Unable to connect",
                            "No active subscription found. Subscribe to use Mivizo on this PC.");
                    return;
                }
                Global.LastConnectEntitlement = true;

                // Without a selected server or its Base64 config there is nothing to start.
                if (SelectedServer is null || SelectedServer.Base64Data is null)
                {
                    BusyWait.Hide(this);
                    if (CanShowConnectDialog(epoch))
                        NativeOsDialog.Error(this, "TorroRel",
                            "Please select a server from the list, before connecting");
                    return;
                }

                // Stealth is turned off for servers whose names contain "Split Tunnel" or "UAE
                // Gateway", before the start.
                if (vpn.UseStealth)
                {
                    bool isSplitTunnelServer = SelectedServer.Name != null &&
                        (SelectedServer.Name.Contains("Split Tunnel") || SelectedServer.Name.Contains("UAE Gateway"));
                    if (isSplitTunnelServer)
                        vpn.UseStealth = false;
                }

                // Polling stops and the handshake flag is set before the first await that starts
                // the tunnel, so timer ticks and second clicks see the connect in progress.
                timer1.Enabled = false;
                _handshakeInProgress = true;
                _userStoppedVpn = false;
                ApplyConnectingUi("Connecting…");
                TapAdapter.TryEnsure();
                // The config is stored as Base64 UTF-8 text; a malformed value throws
                // FormatException, which reaches the catch of btnConnect_Click or
                // SwitchServerSerializedAsync.
                string ovpnContents = System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(SelectedServer.Base64Data!));
                // Kept for ReconnectUnexpectedDropAsync, which restarts the tunnel with this same
                // config after a drop.
                _activeConfig = ovpnContents;
                BusyWait.Show(this, "Connecting…");
                var (response, result) = await vpn.StartVPN(ovpnContents, Global.username, Global.password);
                BusyWait.Hide(this);
                // Only a confirmed start sets _confirmedConnected, which the drop and switch
                // policies need; the server is remembered only when it has an Id.
                if (response == CommandResponse.Success)
                {
                    _confirmedConnected = true;
                    ApplyConnectedUi();
                    if (SelectedServer.Id.HasValue)
                    {
                        Properties.Settings.Default.LastServerID = SelectedServer.Id.Value;
                        Properties.Settings.Default.Save();
                    }
                }
                else
                {
                    _confirmedConnected = false;
                    ApplyDisconnectedUi();
                    // A blank result falls back to the generic service-unavailable text; the extra
                    // argument tells the message whether the TAP adapter is missing.
                    if (CanShowConnectDialog(epoch))
                        NativeOsDialog.Error(this, "TorroRel",
                            ErrorCopy.HumanizeConnect(string.IsNullOrWhiteSpace(result) ? ErrorCopy.ServiceUnavailable(null) : result,
                                !TapAdapter.IsPresent()));
                }
            }
            finally
            {
                // Runs on every exit, early returns included: polling resumes, the busy overlay
                // goes and the handshake flag clears.
                timer1.Enabled = true;
                BusyWait.Hide(this);
                _handshakeInProgress = false;
                if (!alreadyLocked)
                    _connectGate.Release();
            }
        }

        private bool DrawerIsOpen => SlidingIn;

        /// <summary>
        /// Passes the drawer state, whether a native dialog or the delete-account flow is in
        /// progress, and whether this connect's epoch is still the latest to ConnectBusyPolicy.
        /// </summary>
        private bool CanOfferConnectSubscribe(int epoch) => ConnectBusyPolicy.ShouldOfferSubscribe(
            DrawerIsOpen, NativeDialogGate.InFlight, DeleteAccountFlow.InFlight,
            epoch == _connectWaitEpoch);

        private bool CanShowConnectDialog(int epoch) => CanOfferConnectSubscribe(epoch);

        /// <summary>
        /// Bumps the epoch so any connect still awaiting shows no dialog when it finishes, and
        /// hides the busy overlay at once; called when the drawer opens and before deleting the
        /// account.
        /// </summary>
        internal void AbandonConnectWait()
        {
            Interlocked.Increment(ref _connectWaitEpoch);
            BusyWait.Hide(this);
        }

        /// <summary>
        /// Incremented by each connect attempt and by AbandonConnectWait.
        /// </summary>
        private int _connectWaitEpoch;
        /// <summary>
        /// Incremented for each Share page request; only the response for the latest request is
        /// drawn.
        /// </summary>
        private int _shareFetch;

        /// <summary>
        /// Retries a dropped tunnel with the last config, only when ReconnectPolicy allows it and a
        /// config was saved. The loop runs on the thread pool with up to three attempts after the
        /// policy's delays, posting chrome changes through OnUi. SuppressAutoReconnect ends it
        /// early through the token and _userStoppedVpn, and the finally block always clears
        /// _reconnectInProgress.
        /// </summary>
        private async Task ReconnectUnexpectedDropAsync()
        {
            if (!ReconnectPolicy.ShouldRetryUnexpectedDrop(
                    _confirmedConnected, _handshakeInProgress, _userStoppedVpn, _reconnectInProgress)
                || string.IsNullOrWhiteSpace(_activeConfig))
                return;

            // Set before any await so timer1_Tick returns early and leaves the status alone while
            // the loop runs.
            _reconnectInProgress = true;
            _reconnectCts = new CancellationTokenSource();
            CancellationToken token = _reconnectCts.Token;

            try
            {
                // If the token is cancelled before the work starts, Task.Run throws
                // OperationCanceledException, which the catch below absorbs.
                await Task.Run(async () =>
                {
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        if (_userStoppedVpn || token.IsCancellationRequested)
                            return;
                        try
                        {
                            // The delay takes the token, so a user stop during a wait ends the
                            // loop at once rather than after the delay.
                            await Task.Delay(ReconnectPolicy.DelayBeforeAttempt(attempt), token);
                        }
                        catch (OperationCanceledException) { return; }
                        if (_userStoppedVpn || token.IsCancellationRequested)
                            return;

                        OnUi(() => ApplyConnectingUi("Reconnecting…"));
                        var (response, _) = await vpn.StartVPN(_activeConfig, Global.username, Global.password);
                        if (response == CommandResponse.Success)
                        {
                            OnUi(ApplyConnectedUi);
                            return;
                        }
                    }
                    // Reached only when all three attempts have failed. The tunnel is down, so a
                    // later server pick must not prompt or reconnect.
                    OnUi(() =>
                    {
                        _confirmedConnected = false;
                        ApplyDisconnectedUi();
                        if (Properties.Settings.Default.ShowNotifications)
                            notifyIcon1.ShowBalloonTip(4000, "TorroRel",
                                "Reconnection failed. The VPN dropped and could not be restored.",
                                ToolTipIcon.Warning);
                        NativeOsDialog.Error(this, "Reconnection failed",
                            "The VPN connection dropped and Mivizo could not reconnect. Tap Connect to try again.");
                    });
                }, token);
            }
            catch (OperationCanceledException) { }
            finally
            {
                _reconnectInProgress = false;
            }
        }

        /// <summary>
        /// Status poll every 500 ms (the designer interval), skipped while a handshake or reconnect
        /// owns the state. "running" refreshes the speed sample and forces the connected state and
        /// face. "terminated" either starts a reconnect or settles on idle.
        /// </summary>
        private async void timer1_Tick(object? sender, EventArgs e)
        {
            if (_handshakeInProgress || _reconnectInProgress)
                return;

            var (status_response, status_result) = await vpn.Status();
            if (status_response == CommandResponse.Success && (status_result ?? "").Trim() == "running")
            {
                try
                {
                    var (_, statistics_result) = await vpn.Statistics();
                    // The statistics text is read by line: the second comma-separated field of the
                    // fourth line is the read count, and that of the fifth line is the write
                    // count. More than four lines are required for both to exist; a line without a
                    // comma throws and is swallowed by the catch.
                    string[] lines = (statistics_result ?? "").Split("\r\n");
                    if (lines.Length > 4)
                    {
                        string readBytesText = lines[3].Split(',')[1];
                        string writeBytesText = lines[4].Split(',')[1];
                        if (long.TryParse(readBytesText, out var readBytes) &&
                            long.TryParse(writeBytesText, out var writeBytes))
                        {
                            // The int copies are clamped at int.MaxValue; the long values go to
                            // the speed sample unchanged.
                            tunTapReadBytes = (int)Math.Min(int.MaxValue, readBytes);
                            tunTapWriteBytes = (int)Math.Min(int.MaxValue, writeBytes);
                            ApplySpeedSample(readBytes, writeBytes);
                        }
                    }
                }
                catch { }
                if (VpnState != VpnStates.Connected)
                    VpnState = VpnStates.Connected;
                if (_power.Face != ConnectFace.Connected)
                    SetConnectFace(ConnectFace.Connected);
            }

            if (status_response == CommandResponse.Success && (status_result ?? "").Trim() == "terminated")
            {
                // A reconnect needs both a confirmed start and the Connected state, so a tunnel
                // that was never confirmed by this form does not trigger retries.
                if (ReconnectPolicy.ShouldRetryUnexpectedDrop(
                        _confirmedConnected && VpnState == VpnStates.Connected,
                        _handshakeInProgress, _userStoppedVpn, _reconnectInProgress)
                    && !string.IsNullOrWhiteSpace(_activeConfig))
                {
                    _ = ReconnectUnexpectedDropAsync();
                    return;
                }
                // If a reconnect is running, the terminated status is left alone.
                if (_reconnectInProgress)
                    return;
                if (VpnState != VpnStates.Disconnected)
                    VpnState = VpnStates.Disconnected;
                if (_power.Face != ConnectFace.Idle)
                    SetConnectFace(ConnectFace.Idle);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or "Gb" is reached, with one decimal. For
        /// example 1,572,864 bytes gives 1536 then 1.5, so "1.5 Mb"; anything beyond Gb stays in
        /// Gb.
        /// </summary>
        private string ConvertBytesToReadableString(long bytes)
        {
            string[] sizes = { "B", "Kb", "Mb", "Gb" };
            int order = 0;
            double formattedBytes = bytes;
            while (formattedBytes >= 1024 && order < sizes.Length - 1)
            {
                order++;
                formattedBytes /= 1024;
            }
            return $"{formattedBytes:F1} {sizes[order]}";
        }

        /// <summary>
        /// Looks up the public address and writes it to the IP line, reading VpnState after the
        /// await so the line matches the state at that moment. Returns empty strings if the form
        /// was disposed during the lookup or the lookup failed; on failure the error goes to the
        /// console and the line shows its placeholder.
        /// </summary>
        private async Task<(string, string)> GetIpAndCity()
        {
            try
            {
                var (ipAddress, city) = await PublicIp.FetchAsync();
                if (IsDisposed)
                    return ("", "");
                bool connected = VpnState == VpnStates.Connected;
                SetIpChrome(ipAddress, connected);
                return (ipAddress, city);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred: {ex.Message}");
                SetIpChrome(null, VpnState == VpnStates.Connected);
                return ("", "");
            }
        }

        private class IpInfo
        {
            public string? ip { get; set; }
            public string? city { get; set; }
        }

        private void lbIPAddress_Click(object? sender, EventArgs e) { }

        /// <summary>
        /// Closes the veil and removes the tray icon on every close.
        /// </summary>
        private void ConnectionForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            DisposeConnectVeil();
            // Every close leaves the tray, a sign-out's as well as Quit's: under Mono the closed
            // home is not disposed, and a tray icon left to the finalizer hangs the exiting process.
            notifyIcon1.Visible = false;
            // The thread's message loop ends only while still signed in and when this form is its
            // own top-level window; otherwise the loop keeps running for the window that remains.
            if (Global.Loggedin && TopLevel)
                Application.ExitThread();
        }

        /// <summary>
        /// Static and case-insensitive: shared by all instances of the form and keyed by file name,
        /// as filled in Load.
        /// </summary>
        private static readonly Dictionary<string, Image> FlagImages = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Moves the drawer to its position for the elapsed time, moves the veil with its edge, and
        /// on reaching DurationMs stops and settles the final state. Any exception stops the timer
        /// and snaps the drawer to its end position.
        /// </summary>
        private void settingsTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                int elapsed = (int)_slideClock.ElapsedMilliseconds;
                pnlSettings.Left = SideMenuMotion.LeftAt(_slideFrom, PanelTargetX, elapsed);
                PlaceConnectVeil();
                if (elapsed >= SideMenuMotion.DurationMs)
                {
                    settingsTimer.Stop();
                    FinishDrawerSlide();
                }
            }
            catch
            {
                settingsTimer.Stop();
                SnapDrawer();
            }
        }

        private void TermsOfUse_Menu(object? sender, EventArgs e) => ExternalBrowser.OpenTerms(this);

        private void PrivacyPolicy_Menu(object? sender, EventArgs e) => ExternalBrowser.OpenPrivacy(this);

        private void Support_Menu(object? sender, EventArgs e) => OpenSupportHub(sender, e);

        /// <summary>
        /// Order matters: the drawer closes, reconnects are stopped, and _allowClose lets
        /// FormClosing take the exit path instead of the tray. Credentials and session are then
        /// cleared, and a hosting sign-in form is prepared before Close. Once Global.Loggedin is
        /// false, FormClosing stops the VPN without asking.
        /// </summary>
        private void Signout_Menu(object? sender, EventArgs e)
        {
            DismissDrawerBeforeLeave();
            SuppressAutoReconnect();
            _allowClose = true;
            var creds = new CredentialManager();
            creds.ClearCredentials();
            Global.ClearSession();
            if (Shell() is Login login)
                login.CoverAndPrepareSignIn();
            Close();
        }

        /// <summary>
        /// The tray item goes through the power-button handler, so it shares the same busy guards
        /// and status check.
        /// </summary>
        private void connectToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            btnConnect_Click(this, e);
        }

        private void Account_Menu(object? sender, EventArgs e) => ExternalBrowser.OpenAccount(this);

        /// <summary>
        /// Silences any pending connect dialog first; the account is signed out only when the
        /// delete flow reports success.
        /// </summary>
        private async void DeleteAccount_Menu(object? sender, EventArgs e)
        {
            AbandonConnectWait();
            if (await DeleteAccountFlow.RunAsync(this))
                Signout_Menu(this, EventArgs.Empty);
        }

        /// <summary>
        /// This handler and the two after it open the subscribe flow instead of the portal page
        /// when Global.NeedsSubscribe reports there is no plan to manage.
        /// </summary>
        private void ManagePlan_Menu(object? sender, EventArgs e)
        {
            if (Global.NeedsSubscribe())
            {
                OpenSubscribe();
                return;
            }
            ExternalBrowser.OpenManagePlan(this);
        }

        private void CancelPlan_Menu(object? sender, EventArgs e)
        {
            if (Global.NeedsSubscribe())
            {
                OpenSubscribe();
                return;
            }
            ExternalBrowser.OpenCancelPlan(this);
        }

        private void Billing_Menu(object? sender, EventArgs e)
        {
            if (Global.NeedsSubscribe())
            {
                OpenSubscribe();
                return;
            }
            ExternalBrowser.OpenBilling(this);
        }

        private void Subscribe_Menu(object? sender, EventArgs e) => OpenSubscribe();

        /// <summary>
        /// Offered only when ConnectBusyPolicy allows it; the epoch argument is true because this
        /// offer is not tied to a connect attempt.
        /// </summary>
        private void OfferSubscribe(string title, string message)
        {
            if (!ConnectBusyPolicy.ShouldOfferSubscribe(
                    DrawerIsOpen, NativeDialogGate.InFlight, DeleteAccountFlow.InFlight, true))
                return;
            BusyWait.Hide(this);
            if (NativeOsDialog.Choose(this, title, message, "Subscribe", "Not now"))
                OpenSubscribe();
        }

        /// <summary>
        /// The drawer is closed without animation before the subscribe flow opens.
        /// </summary>
        private async void OpenSubscribe()
        {
            DismissDrawerBeforeLeave();
            await SubscribeFlow.ShowAsync(this);
        }

        private WordmarkBox? _homeWordmark;

        /// <summary>
        /// The designer logo is hidden and replaced by a 210x36 WordmarkBox on panel2, which
        /// AlignHomeCentre centres at the top.
        /// </summary>
        private void InstallHomeWordmark()
        {
            pictureBox4.Visible = false;
            _homeWordmark = new WordmarkBox(210, 36) { AccessibleName = "TorroRel", BackColor = Color.Transparent };
            panel2.Controls.Add(_homeWordmark);
            _homeWordmark.BringToFront();
        }

        /// <summary>
        /// The designer ListView is hidden and disabled; _locationList fills panel1 instead, and
        /// its selections go through ChangeSelectedServer like any other pick.
        /// </summary>
        private void InstallLocationList()
        {
            listView1.Visible = false;
            listView1.Enabled = false;
            listView1.Dock = DockStyle.None;
            _locationList.Dock = DockStyle.Fill;
            _locationList.ServerSelected += (_, server) => ChangeSelectedServer(server);
            panel1.Controls.Add(_locationList);
            _locationList.BringToFront();
        }

        // Nav-blue header; Search panel holds the rounded navy field (no outer chrome).
        private void LayoutSearchBar()
        {
            const int headerH = 72;
            const int fieldH = 42;
            const int iconSize = 22;
            const int horizPad = 16;

            panel3.Height = headerH;
            panel3.Padding = Padding.Empty;
            panel3.BackColor = UiTheme.Navy;

            // The menu glyph is moved from the header panel into the search field panel so it sits
            // inside the rounded field.
            if (pictureBox2.Parent != panel4)
            {
                panel3.Controls.Remove(pictureBox2);
                panel4.Controls.Add(pictureBox2);
            }

            panel4.Dock = DockStyle.None;
            panel4.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panel4.Location = new Point(0, 12);
            panel4.Size = new Size(Math.Max(80, panel3.Width), fieldH);
            panel4.BackColor = Color.Transparent;
            // Every handler is removed before it is added because AlignHomeCentre calls this
            // method on each resize; that keeps each one attached exactly once.
            panel4.Paint -= DrawSearchField;
            panel4.Paint += DrawSearchField;

            pictureBox2.Image = null;
            pictureBox2.Size = new Size(iconSize, iconSize);
            pictureBox2.Location = new Point(16, 10);
            pictureBox2.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox2.BackColor = Color.Transparent;
            pictureBox2.Cursor = Cursors.Hand;
            pictureBox2.Paint -= DrawMenuGlyph;
            pictureBox2.Paint += DrawMenuGlyph;

            txtSearch.PlaceholderText = "Search Location";
            txtSearch.Font = UiTheme.Body(12.5f);
            txtSearch.BorderStyle = BorderStyle.None;
            txtSearch.BackColor = UiTheme.NavyLight;
            txtSearch.ForeColor = UiTheme.TextPrimary;
            // Places the text box after a slot for the menu icon, 16 + 22 + 10 = 48 px, and
            // centres it in the 42 px field. For example a 23 px text height gives top max(4, 9) =
            // 9. With a 327 px field, width = 327 - 48 - 20 - 16 - 8 = 235.
            int textH = TextRenderer.MeasureText("Ag", txtSearch.Font).Height;
            int iconSlot = horizPad + iconSize + 10;
            txtSearch.Location = new Point(iconSlot, Math.Max(4, (fieldH - textH) / 2));
            txtSearch.Size = new Size(Math.Max(40, panel4.Width - iconSlot - 20 - horizPad - 8), textH);

            pictureBox3.Image = null;
            pictureBox3.Size = new Size(20, 20);
            // The magnifier sits 36 px from the field's right edge, for example at 291 in a 327 px
            // field, but never left of the icon slot.
            pictureBox3.Location = new Point(Math.Max(iconSlot, panel4.Width - horizPad - 20), 11);
            pictureBox3.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox3.BackColor = Color.Transparent;
            pictureBox3.Paint -= DrawSearchGlass;
            pictureBox3.Paint += DrawSearchGlass;
            pictureBox3.Click -= FocusSearchBox;
            pictureBox3.Click += FocusSearchBox;

            pictureBox2.BringToFront();
            pictureBox3.BringToFront();
            panel3.Paint -= DrawSearchHeaderRule;
            panel3.Paint += DrawSearchHeaderRule;
        }

        private void FocusSearchBox(object? sender, EventArgs e) => txtSearch.Focus();

        /// <summary>
        /// Clears to the field color and paints the gear vector inside a 1 px inset.
        /// </summary>
        private void DrawMenuGlyph(object? sender, PaintEventArgs e)
        {
            SafeGdi.Try(() =>
            {
                UiTheme.EnableQuality(e.Graphics);
                e.Graphics.Clear(UiTheme.NavyLight);
                MenuIcons.PaintGear(e.Graphics,
                    new Rectangle(1, 1, pictureBox2.Width - 2, pictureBox2.Height - 2),
                    Color.White, UiTheme.NavyLight);
            });
        }

        /// <summary>
        /// Skips drawing when the Graphics or the 20x20 surface cannot be used; otherwise clears to
        /// the field color and draws the magnifier.
        /// </summary>
        private void DrawSearchGlass(object? sender, PaintEventArgs e)
        {
            SafeGdi.Try(() =>
            {
                if (!SafeGdi.CanUse(e.Graphics) || !ConnectResumePaint.CanPaintSurface(pictureBox3.Width, pictureBox3.Height))
                    return;
                UiTheme.EnableQuality(e.Graphics);
                SafeGdi.Clear(e.Graphics, UiTheme.NavyLight);
                MenuIcons.PaintGlass(e.Graphics,
                    new Rectangle(0, 0, pictureBox3.Width - 1, pictureBox3.Height - 1),
                    Color.White);
            });
        }

        /// <summary>
        /// Draws a pill whose radius is half the panel height, at least 8; a 42 px field gets
        /// radius 21, so its ends are fully round.
        /// </summary>
        private void DrawSearchField(object? sender, PaintEventArgs e)
        {
            SafeGdi.Try(() =>
            {
                if (!SafeGdi.CanUse(e.Graphics, panel4.ClientRectangle))
                    return;
                UiTheme.EnableQuality(e.Graphics);
                SafeGdi.Clear(e.Graphics, UiTheme.Navy);
                int radius = Math.Max(8, panel4.Height / 2);
                using var path = UiTheme.RoundedRect(
                    new Rectangle(0, 0, Math.Max(2, panel4.Width - 1), Math.Max(2, panel4.Height - 1)), radius);
                using var fill = new SolidBrush(UiTheme.NavyLight);
                e.Graphics.FillPath(fill, path);
            });
        }

        /// <summary>
        /// A 1 px light rule 8 px above the header's bottom, inset 4 px at each end; a 72 px header
        /// puts it at y = 64.
        /// </summary>
        private void DrawSearchHeaderRule(object? sender, PaintEventArgs e)
        {
            SafeGdi.Try(() =>
            {
                if (!SafeGdi.CanUse(e.Graphics) || panel3.Width < 8)
                    return;
                UiTheme.EnableQuality(e.Graphics);
                using var pen = new Pen(Color.FromArgb(200, 214, 228), 1f);
                int y = panel3.Height - 8;
                e.Graphics.DrawLine(pen, 4, y, panel3.Width - 4, y);
            });
        }

        /// <summary>
        /// Strips a leading "Status:", any case, so "Status: Connected" and "Connected" are stored
        /// alike. Both lines are recolored for the state through StatusChrome.ForState.
        /// </summary>
        private void SetStatusChrome(string state, Color color)
        {
            string value = state.StartsWith("Status:", StringComparison.OrdinalIgnoreCase)
                ? state.Substring(7).Trim() : state;
            _statusValue = value;
            _statusLine.Set("Status: ", value, StatusChrome.ForState(value));
            _ipLine.ValueColor = StatusChrome.ForState(value);
        }

        /// <summary>
        /// PublicIp.DisplayAddress chooses the text for the address and state; the color follows
        /// the last status set.
        /// </summary>
        private void SetIpChrome(string? ip, bool connected)
        {
            string display = PublicIp.DisplayAddress(ip, connected);
            _ipLine.Set("IP Address: ", display, StatusChrome.ForState(_statusValue));
        }

        /// <summary>
        /// The first sample after a reset shows "0 Bytes" and only seeds the counters. Later
        /// samples send the byte change and the elapsed seconds to SpeedMeter; for example a write
        /// count from 1,000,000 to 1,250,000 over 0.5 s gives a 250,000 byte delta over 0.5 s.
        /// lblDown uses the write counter and lblUp the read counter. The labels are hidden; panel7
        /// is repainted to show their text.
        /// </summary>
        private void ApplySpeedSample(long readBytes, long writeBytes)
        {
            DateTime now = DateTime.UtcNow;
            if (_haveStatsSample)
            {
                double seconds = (now - _lastStatsAt).TotalSeconds;
                lblDown.Text = SpeedMeter.Display(SpeedMeter.BytesDeltaToBitsPerSecond(
                    writeBytes - _lastWriteBytes, seconds));
                lblUp.Text = SpeedMeter.Display(SpeedMeter.BytesDeltaToBitsPerSecond(
                    readBytes - _lastReadBytes, seconds));
            }
            else
            {
                lblDown.Text = "0 Bytes";
                lblUp.Text = "0 Bytes";
            }
            _lastReadBytes = readBytes;
            _lastWriteBytes = writeBytes;
            _lastStatsAt = now;
            _haveStatsSample = true;
            panel7.Invalidate();
        }

        private void OpenPortal(string url, EventArgs e)
        {
            ExternalBrowser.Open(this, url);
        }

        private void SizeDrawer()
        {
            // DeviceDpi is read through reflection: Mono's Control has no such property.
            int width = SideMenuMotion.DrawerWidth(panel1.Width, ClientSize.Width,
                (int?)typeof(Control).GetProperty("DeviceDpi")?.GetValue(this) ?? 96);
            // The drawer is always as tall as the client area. Only while it is closed and not
            // sliding is it parked at -width, so a width change never leaves part of it on screen.
            pnlSettings.Height = ClientSize.Height;
            if (pnlSettings.Width != width)
                pnlSettings.Width = width;
            if (!SlidingIn && !settingsTimer.Enabled)
            {
                pnlSettings.Left = -pnlSettings.Width;
                PanelTargetX = -pnlSettings.Width;
            }
        }

        /// <summary>
        /// Starts the slide from the drawer's current Left, so reversing halfway continues from
        /// where it is instead of jumping.
        /// </summary>
        private void BeginDrawerSlide()
        {
            pnlSettings.Visible = true;
            pnlSettings.BringToFront();
            _slideFrom = pnlSettings.Left;
            _slideClock.Restart();
            settingsTimer.Interval = SideMenuMotion.TickMs;
            settingsTimer.Start();
        }

        /// <summary>
        /// Pins the drawer to its target; after a close, the veil is removed and the home controls
        /// are enabled again.
        /// </summary>
        private void FinishDrawerSlide()
        {
            pnlSettings.Left = PanelTargetX;
            pnlSettings.Visible = true;
            pnlSettings.BringToFront();
            if (!SlidingIn)
                UnblockConnectCanvas();
        }

        /// <summary>
        /// Flips the drawer. Opening silences pending connect dialogs, warms the icons, makes sure
        /// the root page shows, targets Left 0 and blocks the home. Closing targets -width, and the
        /// home is unblocked when the slide finishes. Any exception snaps the drawer to its end
        /// state.
        /// </summary>
        private void Toggle_Settings(object? sender, EventArgs e)
        {
            try
            {
                SlidingIn = !SlidingIn;
                SizeDrawer();
                if (SlidingIn)
                {
                    AbandonConnectWait();
                    SafeGdi.Try(MenuIcons.Warm);
                    // The root page is rebuilt unless it is already showing, so a drawer closed on
                    // a sub-page reopens at the root.
                    if (!_menuRootReady || _menuPage != "root")
                        ShowMenuRoot();
                    PanelTargetX = 0;
                    pnlSettings.Visible = true;
                    pnlSettings.BringToFront();
                    BlockConnectCanvas();
                }
                else
                {
                    PanelTargetX = -pnlSettings.Width;
                }
                BeginDrawerSlide();
            }
            catch
            {
                SnapDrawer();
            }
        }

        /// <summary>
        /// Skips the animation: stops the timer and places the drawer at its open or hidden
        /// position, at least 1 px off-screen when hidden, with the matching block state.
        /// </summary>
        private void SnapDrawer()
        {
            try
            {
                settingsTimer.Stop();
                pnlSettings.Visible = true;
                pnlSettings.Left = SlidingIn ? 0 : -Math.Max(1, pnlSettings.Width);
                pnlSettings.BringToFront();
                if (SlidingIn)
                    BlockConnectCanvas();
                else
                    UnblockConnectCanvas();
            }
            catch { }
        }

        /// <summary>
        /// Closes the drawer at once with no slide and drops the veil. Used before leaving the
        /// window for a browser, share sheet, subscribe flow or sign-out. It re-enables the home
        /// controls directly, and any exception is ignored.
        /// </summary>
        internal void DismissDrawerBeforeLeave()
        {
            try
            {
                BusyWait.Hide(this);
                if (IsDisposed)
                    return;
                settingsTimer.Stop();
                SlidingIn = false;
                SizeDrawer();
                int hidden = -Math.Max(1, pnlSettings.Width);
                PanelTargetX = hidden;
                pnlSettings.Left = hidden;
                MenuChrome.ClearRegion(pnlSettings);
                DisposeConnectVeil();
                pnlSettings.Visible = false;
                btnConnect.Enabled = true;
                _power.Enabled = true;
                panel5.Enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// The busy overlay is hidden before the veil goes up; the veil and the disabled controls
        /// keep clicks off the home while the drawer is open.
        /// </summary>
        private void BlockConnectCanvas()
        {
            SafeGdi.Try(() =>
            {
                BusyWait.Hide(this);
                PlaceConnectVeil();
                btnConnect.Enabled = false;
                _power.Enabled = false;
                panel5.Enabled = false;
            });
        }

        private void UnblockConnectCanvas()
        {
            SafeGdi.Try(() =>
            {
                MenuChrome.ClearRegion(pnlSettings);
                DisposeConnectVeil();
                MenuChrome.SoftenDrawer(pnlSettings);
                btnConnect.Enabled = true;
                _power.Enabled = true;
                panel5.Enabled = true;
            });
        }

        /// <summary>
        /// Screen band to the right of the drawer's current edge, clamped to the client area.
        /// Example: client at screen x 100, width 937, drawer Left 0 and width 347 gives left 447
        /// and width 590. Mid-slide at Left -200 the band starts 147 px into the client.
        /// </summary>
        private Rectangle ConnectVeilScreen()
        {
            Rectangle client = RectangleToScreen(ClientRectangle);
            int leftInMain = Math.Max(0, pnlSettings.Left + pnlSettings.Width);
            int left = client.Left + leftInMain;
            left = Math.Min(client.Right, Math.Max(client.Left, left));
            return new Rectangle(left, client.Top, Math.Max(0, client.Right - left), client.Height);
        }

        /// <summary>
        /// Only while the drawer is open and the handle exists. The dimmer is created once,
        /// collapses the drawer when clicked, and hooks the shell's moves and resizes; each call
        /// re-attaches it over the current band.
        /// </summary>
        private void PlaceConnectVeil()
        {
            if (!SlidingIn || IsDisposed || !IsHandleCreated)
                return;
            BusyWait.Hide(this);
            Rectangle band = ConnectVeilScreen();
            if (_connectBlock is null || _connectBlock.IsDisposed)
            {
                var veil = new ConnectDimmer();
                veil.Click += (_, _) => CollapseSideMenu();
                _connectBlock = veil;
                HookShellForVeil(true);
            }
            _connectBlock.Attach(Shell(), band);
        }

        /// <summary>
        /// Detaches the dimmer but keeps it, so PlaceConnectVeil can reuse it when the window comes
        /// back.
        /// </summary>
        private void HideConnectVeil()
        {
            if (_connectBlock is not null && !_connectBlock.IsDisposed)
                _connectBlock.Detach();
        }

        /// <summary>
        /// Unhooks the shell first, then clears the field before disposing, so a re-entrant call
        /// finds nothing to dispose; errors from detach or dispose are ignored.
        /// </summary>
        private void DisposeConnectVeil()
        {
            HookShellForVeil(false);
            var veil = _connectBlock;
            _connectBlock = null;
            if (veil is null)
                return;
            try
            {
                veil.Detach();
                veil.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Always removes both handlers before adding them, so repeated calls never leave the veil
        /// hooked twice.
        /// </summary>
        private void HookShellForVeil(bool on)
        {
            Form shell = Shell();
            shell.LocationChanged -= ShellMovedForVeil;
            shell.Resize -= ShellMovedForVeil;
            if (on)
            {
                shell.LocationChanged += ShellMovedForVeil;
                shell.Resize += ShellMovedForVeil;
            }
        }

        private void ShellMovedForVeil(object? sender, EventArgs e)
        {
            if (SlidingIn)
                PlaceConnectVeil();
        }

        private void quitToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            // Marks the stop as the user's and sets _allowClose so FormClosing takes the
            // confirm-and-stop path instead of the tray.
            SuppressAutoReconnect();
            _allowClose = true;
            // Mono closes each open form right after its FormClosing, the sign-in shell before
            // this one, and the exit prompt then returns unanswered; there this form closes (and
            // asks) first.
            if (!TopLevel && IsHandleCreated && Type.GetType("Mono.Runtime") is not null)
            {
                Close();
                // If the user declined the exit prompt, the form is still alive and the
                // application keeps running.
                if (!IsDisposed)
                    return;
            }
            Application.Exit();
        }

        private void showWindowToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            RestoreWindow();
        }

        /// <summary>
        /// Components created with the container, such as the tray icon, timers and image list, are
        /// disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Much of it is replaced at run time: btnConnect, listView1 and the
        /// designer labels are hidden, pnlSettings is moved onto the form and refilled, and panel5
        /// and panel7 are resized and repainted. timer1 gets its 500 ms interval here and is
        /// enabled by the connect and disconnect paths.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConnectionForm));
            contextMenuStrip1 = new ContextMenuStrip(components);
            showWindowToolStripMenuItem = new ToolStripMenuItem();
            connectToolStripMenuItem = new ToolStripMenuItem();
            quitToolStripMenuItem = new ToolStripMenuItem();
            notifyIcon1 = new NotifyIcon(components);
            panel1 = new Panel();
            listView1 = new ListView();
            flag = new ColumnHeader();
            panel3 = new Panel();
            panel4 = new Panel();
            txtSearch = new TextBox();
            pictureBox3 = new PictureBox();
            pictureBox2 = new PictureBox();
            pnlSettings = new Panel();
            panel11 = new Panel();
            panel17 = new Panel();
            pictureBox16 = new PictureBox();
            label7 = new Label();
            pictureBox17 = new PictureBox();
            panel16 = new Panel();
            pictureBox14 = new PictureBox();
            label6 = new Label();
            pictureBox15 = new PictureBox();
            panel15 = new Panel();
            pictureBox12 = new PictureBox();
            label5 = new Label();
            pictureBox13 = new PictureBox();
            panel14 = new Panel();
            pictureBox10 = new PictureBox();
            label4 = new Label();
            pictureBox11 = new PictureBox();
            panel12 = new Panel();
            pictureBox7 = new PictureBox();
            label2 = new Label();
            pictureBox6 = new PictureBox();
            panel10 = new Panel();
            pictureBox18 = new PictureBox();
            lblSettingsUsername = new Label();
            pictureBox5 = new PictureBox();
            panel9 = new Panel();
            pictureBox4 = new PictureBox();
            panel2 = new Panel();
            lbIPAddress = new Label();
            panel7 = new Panel();
            lblUp = new Label();
            lblDown = new Label();
            btnConnect = new PictureBox();
            panel5 = new Panel();
            lblLocation = new Label();
            imgFlag = new PictureBox();
            imageList1 = new ImageList(components);
            timer1 = new System.Windows.Forms.Timer(components);
            settingsTimer = new System.Windows.Forms.Timer(components);
            contextMenuStrip1.SuspendLayout();
            panel1.SuspendLayout();
            panel3.SuspendLayout();
            panel4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox3).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox2).BeginInit();
            pnlSettings.SuspendLayout();
            panel11.SuspendLayout();
            panel17.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox16).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox17).BeginInit();
            panel16.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox14).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox15).BeginInit();
            panel15.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox12).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox13).BeginInit();
            panel14.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox10).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox11).BeginInit();
            panel12.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox7).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox6).BeginInit();
            panel10.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox18).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox5).BeginInit();
            panel9.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox4).BeginInit();
            panel2.SuspendLayout();
            panel7.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)btnConnect).BeginInit();
            panel5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)imgFlag).BeginInit();
            SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { showWindowToolStripMenuItem, connectToolStripMenuItem, quitToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(151, 70);
            // 
            // showWindowToolStripMenuItem
            // 
            showWindowToolStripMenuItem.Name = "showWindowToolStripMenuItem";
            showWindowToolStripMenuItem.Size = new Size(150, 22);
            showWindowToolStripMenuItem.Text = "Show Window";
            showWindowToolStripMenuItem.Click += showWindowToolStripMenuItem_Click;
            // 
            // connectToolStripMenuItem
            // 
            connectToolStripMenuItem.Name = "connectToolStripMenuItem";
            connectToolStripMenuItem.Size = new Size(150, 22);
            connectToolStripMenuItem.Text = "Connect";
            connectToolStripMenuItem.Click += connectToolStripMenuItem_Click;
            // 
            // quitToolStripMenuItem
            // 
            quitToolStripMenuItem.Name = "quitToolStripMenuItem";
            quitToolStripMenuItem.Size = new Size(150, 22);
            quitToolStripMenuItem.Text = "Quit";
            quitToolStripMenuItem.Click += quitToolStripMenuItem_Click;
            // 
            // notifyIcon1
            // 
            notifyIcon1.ContextMenuStrip = contextMenuStrip1;
            notifyIcon1.Icon = (Icon)resources.GetObject("notifyIcon1.Icon");
            notifyIcon1.Text = "TorroRel";
            notifyIcon1.Visible = true;
            notifyIcon1.MouseDoubleClick += NotifyIcon1_MouseDoubleClick;
            // 
            // panel1
            // 
            panel1.BackColor = Color.FromArgb(11, 27, 51);
            panel1.Controls.Add(listView1);
            panel1.Controls.Add(panel3);
            panel1.Dock = DockStyle.Left;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Padding = new Padding(10, 10, 10, 0);
            panel1.Size = new Size(347, 648);
            panel1.TabIndex = 1;
            // 
            // listView1
            // 
            listView1.BackColor = Color.FromArgb(11, 27, 51);
            listView1.BorderStyle = BorderStyle.None;
            listView1.Columns.AddRange(new ColumnHeader[] { flag });
            listView1.Dock = DockStyle.Fill;
            listView1.Font = new Font("Segoe UI Semibold", 14.25F, FontStyle.Bold);
            listView1.ForeColor = Color.White;
            listView1.FullRowSelect = true;
            listView1.HeaderStyle = ColumnHeaderStyle.None;
            listView1.LabelWrap = false;
            listView1.Location = new Point(10, 110);
            listView1.MultiSelect = false;
            listView1.Name = "listView1";
            listView1.OwnerDraw = true;
            listView1.Size = new Size(327, 538);
            listView1.TabIndex = 1;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Details;
            listView1.ItemSelectionChanged += listView1_ItemSelectionChanged;
            listView1.SelectedIndexChanged += listView1_SelectedIndexChanged;
            listView1.MouseClick += listView1_MouseClick;
            // 
            // flag
            // 
            flag.Text = "Country";
            flag.Width = 230;
            // 
            // panel3
            // 
            panel3.Controls.Add(panel4);
            panel3.Controls.Add(pictureBox2);
            panel3.Dock = DockStyle.Top;
            panel3.Location = new Point(10, 10);
            panel3.Name = "panel3";
            panel3.Size = new Size(327, 100);
            panel3.TabIndex = 0;
            panel3.Paint += panel3_Paint;
            // 
            // panel4
            // 
            panel4.BackColor = Color.FromArgb(20, 40, 74);
            panel4.Controls.Add(txtSearch);
            panel4.Controls.Add(pictureBox3);
            panel4.Dock = DockStyle.Bottom;
            panel4.Location = new Point(0, 56);
            panel4.Name = "panel4";
            panel4.Size = new Size(327, 44);
            panel4.TabIndex = 1;
            // 
            // txtSearch
            // 
            txtSearch.BackColor = Color.FromArgb(20, 40, 74);
            txtSearch.BorderStyle = BorderStyle.None;
            txtSearch.Font = new Font("Segoe UI", 12.5F);
            txtSearch.ForeColor = Color.White;
            txtSearch.Location = new Point(14, 12);
            txtSearch.Name = "txtSearch";
            txtSearch.PlaceholderText = "Search Location";
            txtSearch.Size = new Size(266, 22);
            txtSearch.TabIndex = 1;
            txtSearch.TextChanged += tstSearch_TextChanged;
            // 
            // pictureBox3
            // 
            pictureBox3.Image = Properties.Resources.Magnify;
            pictureBox3.Location = new Point(292, 13);
            pictureBox3.Name = "pictureBox3";
            pictureBox3.Size = new Size(18, 18);
            pictureBox3.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox3.TabIndex = 0;
            pictureBox3.TabStop = false;
            // 
            // pictureBox2
            // 
            pictureBox2.Image = Properties.Resources.gear_solid;
            pictureBox2.Location = new Point(4, 12);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new Size(28, 28);
            pictureBox2.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox2.TabIndex = 0;
            pictureBox2.TabStop = true;
            pictureBox2.AccessibleName = "Settings";
            pictureBox2.Cursor = Cursors.Hand;
            pictureBox2.Click += Toggle_Settings;
            // 
            // pnlSettings
            // 
            pnlSettings.BackColor = Color.FromArgb(11, 27, 51);
            pnlSettings.Controls.Add(panel11);
            pnlSettings.Controls.Add(panel10);
            pnlSettings.Controls.Add(panel9);
            pnlSettings.Location = new Point(-300, 0);
            pnlSettings.Name = "pnlSettings";
            pnlSettings.Size = new Size(347, 648);
            pnlSettings.TabIndex = 8;
            // 
            // panel11
            // 
            panel11.Controls.Add(panel17);
            panel11.Controls.Add(panel16);
            panel11.Controls.Add(panel15);
            panel11.Controls.Add(panel14);
            panel11.Controls.Add(panel12);
            panel11.Dock = DockStyle.Fill;
            panel11.Location = new Point(0, 194);
            panel11.Name = "panel11";
            panel11.Padding = new Padding(0, 20, 0, 0);
            panel11.Size = new Size(347, 454);
            panel11.TabIndex = 3;
            // 
            // panel17
            // 
            panel17.Controls.Add(pictureBox16);
            panel17.Controls.Add(label7);
            panel17.Controls.Add(pictureBox17);
            panel17.Dock = DockStyle.Top;
            panel17.Location = new Point(0, 228);
            panel17.Name = "panel17";
            panel17.Padding = new Padding(30, 10, 30, 10);
            panel17.Size = new Size(347, 52);
            panel17.TabIndex = 5;
            panel17.Click += Signout_Menu;
            // 
            // pictureBox16
            // 
            pictureBox16.Dock = DockStyle.Right;
            pictureBox16.Image = Properties.Resources.right;
            pictureBox16.Location = new Point(309, 10);
            pictureBox16.Name = "pictureBox16";
            pictureBox16.Size = new Size(8, 32);
            pictureBox16.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox16.TabIndex = 2;
            pictureBox16.TabStop = false;
            pictureBox16.Click += Signout_Menu;
            // 
            // label7
            // 
            label7.Dock = DockStyle.Left;
            label7.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            label7.ForeColor = Color.White;
            label7.Location = new Point(62, 10);
            label7.Name = "label7";
            label7.Padding = new Padding(10, 0, 0, 0);
            label7.Size = new Size(151, 32);
            label7.TabIndex = 1;
            label7.Text = "Log Out";
            label7.TextAlign = ContentAlignment.MiddleLeft;
            label7.Click += Signout_Menu;
            // 
            // pictureBox17
            // 
            pictureBox17.Dock = DockStyle.Left;
            pictureBox17.Image = Properties.Resources.exit;
            pictureBox17.Location = new Point(30, 10);
            pictureBox17.Name = "pictureBox17";
            pictureBox17.Size = new Size(32, 32);
            pictureBox17.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox17.TabIndex = 0;
            pictureBox17.TabStop = false;
            pictureBox17.Click += Signout_Menu;
            // 
            // panel16
            // 
            panel16.Controls.Add(pictureBox14);
            panel16.Controls.Add(label6);
            panel16.Controls.Add(pictureBox15);
            panel16.Dock = DockStyle.Top;
            panel16.Location = new Point(0, 176);
            panel16.Name = "panel16";
            panel16.Padding = new Padding(30, 10, 30, 10);
            panel16.Size = new Size(347, 52);
            panel16.TabIndex = 4;
            panel16.Click += PrivacyPolicy_Menu;
            // 
            // pictureBox14
            // 
            pictureBox14.Dock = DockStyle.Right;
            pictureBox14.Image = Properties.Resources.right;
            pictureBox14.Location = new Point(309, 10);
            pictureBox14.Name = "pictureBox14";
            pictureBox14.Size = new Size(8, 32);
            pictureBox14.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox14.TabIndex = 2;
            pictureBox14.TabStop = false;
            pictureBox14.Click += PrivacyPolicy_Menu;
            // 
            // label6
            // 
            label6.Dock = DockStyle.Left;
            label6.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            label6.ForeColor = Color.White;
            label6.Location = new Point(62, 10);
            label6.Name = "label6";
            label6.Padding = new Padding(10, 0, 0, 0);
            label6.Size = new Size(151, 32);
            label6.TabIndex = 1;
            label6.Text = "Privacy Policy";
            label6.TextAlign = ContentAlignment.MiddleLeft;
            label6.Click += PrivacyPolicy_Menu;
            // 
            // pictureBox15
            // 
            pictureBox15.Dock = DockStyle.Left;
            pictureBox15.Image = Properties.Resources.pp;
            pictureBox15.Location = new Point(30, 10);
            pictureBox15.Name = "pictureBox15";
            pictureBox15.Size = new Size(32, 32);
            pictureBox15.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox15.TabIndex = 0;
            pictureBox15.TabStop = false;
            pictureBox15.Click += PrivacyPolicy_Menu;
            // 
            // panel15
            // 
            panel15.Controls.Add(pictureBox12);
            panel15.Controls.Add(label5);
            panel15.Controls.Add(pictureBox13);
            panel15.Dock = DockStyle.Top;
            panel15.Location = new Point(0, 124);
            panel15.Name = "panel15";
            panel15.Padding = new Padding(30, 10, 30, 10);
            panel15.Size = new Size(347, 52);
            panel15.TabIndex = 3;
            panel15.Click += TermsOfUse_Menu;
            // 
            // pictureBox12
            // 
            pictureBox12.Dock = DockStyle.Right;
            pictureBox12.Image = Properties.Resources.right;
            pictureBox12.Location = new Point(309, 10);
            pictureBox12.Name = "pictureBox12";
            pictureBox12.Size = new Size(8, 32);
            pictureBox12.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox12.TabIndex = 2;
            pictureBox12.TabStop = false;
            pictureBox12.Click += TermsOfUse_Menu;
            // 
            // label5
            // 
            label5.Dock = DockStyle.Left;
            label5.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            label5.ForeColor = Color.White;
            label5.Location = new Point(62, 10);
            label5.Name = "label5";
            label5.Padding = new Padding(10, 0, 0, 0);
            label5.Size = new Size(151, 32);
            label5.TabIndex = 1;
            label5.Text = "Terms of Use";
            label5.TextAlign = ContentAlignment.MiddleLeft;
            label5.Click += TermsOfUse_Menu;
            // 
            // pictureBox13
            // 
            pictureBox13.Dock = DockStyle.Left;
            pictureBox13.Image = Properties.Resources.tos;
            pictureBox13.Location = new Point(30, 10);
            pictureBox13.Name = "pictureBox13";
            pictureBox13.Size = new Size(32, 32);
            pictureBox13.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox13.TabIndex = 0;
            pictureBox13.TabStop = false;
            pictureBox13.Click += TermsOfUse_Menu;
            // 
            // panel14
            // 
            panel14.Controls.Add(pictureBox10);
            panel14.Controls.Add(label4);
            panel14.Controls.Add(pictureBox11);
            panel14.Dock = DockStyle.Top;
            panel14.Location = new Point(0, 72);
            panel14.Name = "panel14";
            panel14.Padding = new Padding(30, 10, 30, 10);
            panel14.Size = new Size(347, 52);
            panel14.TabIndex = 2;
            panel14.Click += Support_Menu;
            // 
            // pictureBox10
            // 
            pictureBox10.Dock = DockStyle.Right;
            pictureBox10.Image = Properties.Resources.right;
            pictureBox10.Location = new Point(309, 10);
            pictureBox10.Name = "pictureBox10";
            pictureBox10.Size = new Size(8, 32);
            pictureBox10.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox10.TabIndex = 2;
            pictureBox10.TabStop = false;
            pictureBox10.Click += Support_Menu;
            // 
            // label4
            // 
            label4.Dock = DockStyle.Left;
            label4.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            label4.ForeColor = Color.White;
            label4.Location = new Point(62, 10);
            label4.Name = "label4";
            label4.Padding = new Padding(10, 0, 0, 0);
            label4.Size = new Size(151, 32);
            label4.TabIndex = 1;
            label4.Text = "Request Support";
            label4.TextAlign = ContentAlignment.MiddleLeft;
            label4.Click += Support_Menu;
            // 
            // pictureBox11
            // 
            pictureBox11.Dock = DockStyle.Left;
            pictureBox11.Image = Properties.Resources.Support;
            pictureBox11.Location = new Point(30, 10);
            pictureBox11.Name = "pictureBox11";
            pictureBox11.Size = new Size(32, 32);
            pictureBox11.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox11.TabIndex = 0;
            pictureBox11.TabStop = false;
            pictureBox11.Click += Support_Menu;
            // 
            // panel12
            // 
            panel12.Controls.Add(pictureBox7);
            panel12.Controls.Add(label2);
            panel12.Controls.Add(pictureBox6);
            panel12.Dock = DockStyle.Top;
            panel12.Location = new Point(0, 20);
            panel12.Name = "panel12";
            panel12.Padding = new Padding(30, 10, 30, 10);
            panel12.Size = new Size(347, 52);
            panel12.TabIndex = 0;
            panel12.Click += Account_Menu;
            // 
            // pictureBox7
            // 
            pictureBox7.Dock = DockStyle.Right;
            pictureBox7.Image = Properties.Resources.right;
            pictureBox7.Location = new Point(309, 10);
            pictureBox7.Name = "pictureBox7";
            pictureBox7.Size = new Size(8, 32);
            pictureBox7.SizeMode = PictureBoxSizeMode.CenterImage;
            pictureBox7.TabIndex = 2;
            pictureBox7.TabStop = false;
            pictureBox7.Click += Account_Menu;
            // 
            // label2
            // 
            label2.Dock = DockStyle.Left;
            label2.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            label2.ForeColor = Color.White;
            label2.Location = new Point(61, 10);
            label2.Name = "label2";
            label2.Padding = new Padding(10, 0, 0, 0);
            label2.Size = new Size(151, 32);
            label2.TabIndex = 1;
            label2.Text = "Account";
            label2.TextAlign = ContentAlignment.MiddleLeft;
            label2.Click += Account_Menu;
            // 
            // pictureBox6
            // 
            pictureBox6.Dock = DockStyle.Left;
            pictureBox6.Image = Properties.Resources.account;
            pictureBox6.Location = new Point(30, 10);
            pictureBox6.Name = "pictureBox6";
            pictureBox6.Size = new Size(31, 32);
            pictureBox6.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox6.TabIndex = 0;
            pictureBox6.TabStop = false;
            pictureBox6.Click += Account_Menu;
            // 
            // panel10
            // 
            panel10.Controls.Add(pictureBox18);
            panel10.Controls.Add(lblSettingsUsername);
            panel10.Controls.Add(pictureBox5);
            panel10.Dock = DockStyle.Top;
            panel10.Location = new Point(0, 82);
            panel10.Name = "panel10";
            panel10.Size = new Size(347, 112);
            panel10.TabIndex = 2;
            // 
            // pictureBox18
            // 
            pictureBox18.Dock = DockStyle.Left;
            pictureBox18.Image = Properties.Resources.back;
            pictureBox18.Location = new Point(0, 0);
            pictureBox18.Name = "pictureBox18";
            pictureBox18.Size = new Size(44, 89);
            pictureBox18.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox18.TabIndex = 3;
            pictureBox18.TabStop = false;
            pictureBox18.Click += Toggle_Settings;
            // 
            // lblSettingsUsername
            // 
            lblSettingsUsername.Dock = DockStyle.Bottom;
            lblSettingsUsername.Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold);
            lblSettingsUsername.ForeColor = Color.White;
            lblSettingsUsername.Location = new Point(0, 89);
            lblSettingsUsername.Name = "lblSettingsUsername";
            lblSettingsUsername.Size = new Size(347, 23);
            lblSettingsUsername.TabIndex = 2;
            lblSettingsUsername.Text = "Username";
            lblSettingsUsername.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // pictureBox5
            // 
            pictureBox5.Image = Properties.Resources.avatar;
            pictureBox5.Location = new Point(140, 14);
            pictureBox5.Name = "pictureBox5";
            pictureBox5.Size = new Size(59, 60);
            pictureBox5.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox5.TabIndex = 1;
            pictureBox5.TabStop = false;
            // 
            // panel9
            // 
            panel9.Controls.Add(pictureBox4);
            panel9.Dock = DockStyle.Top;
            panel9.Location = new Point(0, 0);
            panel9.Name = "panel9";
            panel9.Size = new Size(347, 82);
            panel9.TabIndex = 1;
            // 
            // pictureBox4
            // 
            pictureBox4.Image = Properties.Resources.mivizo_logo_white;
            pictureBox4.Location = new Point(94, 32);
            pictureBox4.Name = "pictureBox4";
            pictureBox4.Size = new Size(154, 24);
            pictureBox4.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox4.TabIndex = 1;
            pictureBox4.TabStop = false;
            // 
            // panel2
            // 
            panel2.BackgroundImage = null;
            panel2.BackgroundImageLayout = ImageLayout.None;
            panel2.Controls.Add(pnlSettings);
            panel2.Controls.Add(lbIPAddress);
            panel2.Controls.Add(panel7);
            panel2.Controls.Add(btnConnect);
            panel2.Controls.Add(panel5);
            panel2.Dock = DockStyle.Fill;
            panel2.Location = new Point(347, 0);
            panel2.Name = "panel2";
            panel2.Size = new Size(590, 648);
            panel2.TabIndex = 2;
            panel2.Paint += panel2_Paint;
            panel2.Resize += panel2_Resize;
            // 
            // lbIPAddress
            // 
            lbIPAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbIPAddress.BackColor = Color.Transparent;
            lbIPAddress.Font = new Font("Segoe UI Semibold", 14.25F, FontStyle.Bold);
            lbIPAddress.ForeColor = Color.FromArgb(64, 224, 232);
            lbIPAddress.Location = new Point(184, 68);
            lbIPAddress.Name = "lbIPAddress";
            lbIPAddress.Size = new Size(235, 25);
            lbIPAddress.TabIndex = 6;
            lbIPAddress.Text = "—";
            lbIPAddress.TextAlign = ContentAlignment.MiddleCenter;
            lbIPAddress.Click += lbIPAddress_Click;
            // 
            // panel7
            // 
            panel7.Anchor = AnchorStyles.Bottom;
            panel7.BackColor = Color.Transparent;
            panel7.BackgroundImage = null;
            panel7.BackgroundImageLayout = ImageLayout.None;
            panel7.Controls.Add(lblUp);
            panel7.Controls.Add(lblDown);
            panel7.Location = new Point(131, 553);
            panel7.Name = "panel7";
            panel7.Padding = new Padding(0);
            panel7.Size = new Size(337, 74);
            panel7.TabIndex = 5;
            // 
            // lblUp
            // 
            lblUp.Dock = DockStyle.Right;
            lblUp.Font = new Font("Segoe UI Semibold", 14.25F, FontStyle.Bold);
            lblUp.ForeColor = Color.White;
            lblUp.Location = new Point(234, 10);
            lblUp.Name = "lblUp";
            lblUp.Padding = new Padding(0, 28, 0, 0);
            lblUp.Size = new Size(93, 64);
            lblUp.TabIndex = 1;
            lblUp.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblDown
            // 
            lblDown.Dock = DockStyle.Left;
            lblDown.Font = new Font("Segoe UI Semibold", 14.25F, FontStyle.Bold);
            lblDown.ForeColor = Color.White;
            lblDown.Location = new Point(40, 10);
            lblDown.Name = "lblDown";
            lblDown.Padding = new Padding(0, 28, 0, 0);
            lblDown.Size = new Size(94, 64);
            lblDown.TabIndex = 0;
            lblDown.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnConnect
            // 
            btnConnect.Anchor = AnchorStyles.None;
            btnConnect.BackColor = Color.Transparent;
            btnConnect.Cursor = Cursors.Hand;
            btnConnect.Image = Properties.Resources.disconnected;
            btnConnect.Location = new Point(190, 122);
            btnConnect.MinimumSize = new Size(229, 232);
            btnConnect.Name = "btnConnect";
            btnConnect.Size = new Size(229, 232);
            btnConnect.SizeMode = PictureBoxSizeMode.Zoom;
            btnConnect.TabIndex = 4;
            btnConnect.TabStop = true;
            btnConnect.AccessibleName = "Connect";
            btnConnect.Click += btnConnect_Click;
            // 
            // panel5
            // 
            panel5.Anchor = AnchorStyles.Bottom;
            panel5.BackColor = Color.Transparent;
            panel5.BackgroundImage = null;
            panel5.BackgroundImageLayout = ImageLayout.None;
            panel5.Controls.Add(lblLocation);
            panel5.Controls.Add(imgFlag);
            panel5.Location = new Point(131, 453);
            panel5.Name = "panel5";
            panel5.Padding = new Padding(8, 0, 60, 0);
            panel5.Size = new Size(337, 63);
            panel5.TabIndex = 3;
            // 
            // lblLocation
            // 
            lblLocation.Dock = DockStyle.Fill;
            lblLocation.Font = new Font("Segoe UI Black", 14.25F, FontStyle.Bold);
            lblLocation.ForeColor = Color.FromArgb(25, 33, 72);
            lblLocation.Location = new Point(58, 0);
            lblLocation.Name = "lblLocation";
            lblLocation.Size = new Size(219, 63);
            lblLocation.TabIndex = 8;
            lblLocation.Text = "";
            lblLocation.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // imgFlag
            // 
            imgFlag.Dock = DockStyle.Left;
            imgFlag.Image = Properties.Resources.australia;
            imgFlag.Location = new Point(8, 0);
            imgFlag.Margin = new Padding(3, 6, 3, 6);
            imgFlag.Name = "imgFlag";
            imgFlag.Padding = new Padding(0, 7, 0, 8);
            imgFlag.Size = new Size(50, 63);
            imgFlag.SizeMode = PictureBoxSizeMode.Zoom;
            imgFlag.TabIndex = 7;
            imgFlag.TabStop = false;
            // 
            // imageList1
            // 
            imageList1.ColorDepth = ColorDepth.Depth32Bit;
            imageList1.ImageSize = new Size(32, 32);
            imageList1.TransparentColor = Color.Transparent;
            // 
            // timer1
            // 
            timer1.Interval = 500;
            timer1.Tick += timer1_Tick;
            // 
            // settingsTimer
            // 
            settingsTimer.Tick += settingsTimer_Tick;
            // 
            // ConnectionForm
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = false;
            BackColor = Color.FromArgb(11, 27, 51);
            ClientSize = new Size(937, 648);
            Controls.Add(panel2);
            Controls.Add(panel1);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = true;
            MinimumSize = new Size(900, 620);
            Name = "ConnectionForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "TorroRel";
            FormClosed += ConnectionForm_FormClosed;
            Load += ConnectionForm_Load;
            contextMenuStrip1.ResumeLayout(false);
            panel1.ResumeLayout(false);
            panel3.ResumeLayout(false);
            panel4.ResumeLayout(false);
            panel4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox3).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox2).EndInit();
            pnlSettings.ResumeLayout(false);
            panel11.ResumeLayout(false);
            panel17.ResumeLayout(false);
            panel17.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox16).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox17).EndInit();
            panel16.ResumeLayout(false);
            panel16.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox14).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox15).EndInit();
            panel15.ResumeLayout(false);
            panel15.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox12).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox13).EndInit();
            panel14.ResumeLayout(false);
            panel14.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox10).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox11).EndInit();
            panel12.ResumeLayout(false);
            panel12.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox7).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox6).EndInit();
            panel10.ResumeLayout(false);
            panel10.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox18).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox5).EndInit();
            panel9.ResumeLayout(false);
            panel9.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox4).EndInit();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel7.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)btnConnect).EndInit();
            panel5.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)imgFlag).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// The designer picture button is hidden and disabled; the ConnectPowerButton takes its
        /// click handler, attached once, and starts on the idle face.
        /// </summary>
        private void InstallConnectButton()
        {
            btnConnect.Visible = false;
            btnConnect.Enabled = false;
            btnConnect.Image = null;
            btnConnect.SizeMode = PictureBoxSizeMode.CenterImage;
            _power.Cursor = Cursors.Hand;
            _power.Click -= btnConnect_Click;
            _power.Click += btnConnect_Click;
            if (!panel2.Controls.Contains(_power))
                panel2.Controls.Add(_power);
            _power.BringToFront();
            SetConnectFace(ConnectFace.Idle);
        }

        private void SetConnectFace(ConnectFace face) => _power.Face = face;

        /// <summary>
        /// The speed labels stay hidden, but their Text is still set and read: DrawSpeedCards
        /// paints from lblDown.Text and lblUp.Text. The location pill and the cards are painted by
        /// the handlers attached here.
        /// </summary>
        private void InstallSpeedPills()
        {
            panel7.BackgroundImage = null;
            panel7.BackgroundImageLayout = ImageLayout.None;
            panel7.Padding = Padding.Empty;
            panel7.Size = new Size(368, 96);
            BackgroundCache.EnableCheapBuffer(panel7);

            lblDown.Visible = false;
            lblUp.Visible = false;
            lblDownCaption.Visible = false;
            lblUpCaption.Visible = false;
            lblDown.Text = "0 Bytes";
            lblUp.Text = "0 Bytes";

            panel5.BackgroundImage = null;
            panel5.BackgroundImageLayout = ImageLayout.None;
            panel5.Padding = Padding.Empty;
            imgFlag.Dock = DockStyle.None;
            imgFlag.Size = new Size(26, 26);
            imgFlag.Padding = Padding.Empty;
            imgFlag.SizeMode = PictureBoxSizeMode.Zoom;
            lblLocation.Dock = DockStyle.None;
            lblLocation.AutoSize = false;
            lblLocation.AutoEllipsis = true;
            lblLocation.TextAlign = ContentAlignment.MiddleCenter;
            panel5.Paint -= DrawLocationPill;
            panel5.Paint += DrawLocationPill;
            panel7.Paint -= DrawSpeedCards;
            panel7.Paint += DrawSpeedCards;

            ResetSpeeds();
        }

        /// <summary>
        /// Paints the part of the background under panel7 so the cards blend in, then the two cards
        /// with a 4 px inset at top and bottom; when the surface cannot be used it fills navy.
        /// </summary>
        private void DrawSpeedCards(object? sender, PaintEventArgs e)
        {
            SafeGdi.DropDeadBackground(panel7);
            SafeGdi.Try(() =>
            {
                if (!SafeGdi.CanUse(e.Graphics) || !ConnectResumePaint.CanPaintSurface(panel7.Width, panel7.Height))
                {
                    SafeGdi.FillNavy(e.Graphics);
                    return;
                }
                BackgroundCache.PaintChild(e.Graphics, panel7, BackgroundFace.Connect);
                var rc = new Rectangle(0, 4, panel7.Width, panel7.Height - 8);
                SpeedCardPaint.Draw(e.Graphics, rc, lblDown.Text, lblUp.Text);
            });
        }

        /// <summary>
        /// Fills the whole panel with a gold capsule whose radius comes from ConnectHomeLayout for
        /// the panel height.
        /// </summary>
        private void DrawLocationPill(object? sender, PaintEventArgs e)
        {
            SafeGdi.DropDeadBackground(panel5);
            SafeGdi.Try(() =>
            {
                var rc = new Rectangle(0, 0, panel5.Width, panel5.Height);
                if (!SafeGdi.CanUse(e.Graphics, rc))
                {
                    SafeGdi.FillNavy(e.Graphics);
                    return;
                }
                UiTheme.EnableQuality(e.Graphics);
                UiTheme.FillGold(e.Graphics, rc, ConnectHomeLayout.CapsuleRadius(rc.Height));
            });
        }

        /// <summary>
        /// Puts the 26 px flag 12 px from the left, centred vertically: for a 56 px pill, (56 - 26)
        /// / 2 = 15. The label covers the whole pill with FlagSlot padding on both sides, so the
        /// name stays centred. Skipped while the pill is under 2 px.
        /// </summary>
        private void LayoutLocationPill()
        {
            int w = panel5.Width;
            int h = panel5.Height;
            if (w < 2 || h < 2)
                return;
            imgFlag.Size = new Size(26, 26);
            imgFlag.Location = new Point(12, Math.Max(0, (h - imgFlag.Height) / 2));
            int flagReserve = ConnectHomeLayout.FlagSlot;
            lblLocation.Bounds = new Rectangle(0, 0, w, h);
            lblLocation.Padding = new Padding(flagReserve, 0, flagReserve, 0);
            lblLocation.TextAlign = ContentAlignment.MiddleCenter;
            lblLocation.BringToFront();
            imgFlag.BringToFront();
            MenuChrome.TryApplyRoundedRegion(panel5, ConnectHomeLayout.CapsuleRadius(h));
        }

        /// <summary>
        /// Clearing _haveStatsSample makes the next sample start over at zero rather than compute a
        /// rate from counters of an earlier tunnel.
        /// </summary>
        private void ResetSpeeds()
        {
            _haveStatsSample = false;
            _lastReadBytes = 0;
            _lastWriteBytes = 0;
            lblDown.Text = "0 Bytes";
            lblUp.Text = "0 Bytes";
            panel7.Invalidate();
        }

        private void AlignHomeCentre()
        {
            const int topGap = 30;
            const int statusGap = 4;

            int workH = Math.Max(1, panel2.Height);
            int mid = Math.Max(1, panel2.Width / 2);

            int wordmarkBottom = topGap;
            if (_homeWordmark is not null)
            {
                _homeWordmark.Left = mid - _homeWordmark.Width / 2;
                _homeWordmark.Top = topGap;
                wordmarkBottom = _homeWordmark.Bottom;
                _homeWordmark.BringToFront();
            }

            _power.Anchor = AnchorStyles.None;
            _power.Size = new Size(211, 228);
            int powerTop = ConnectHomeLayout.PowerTop(workH);
            _power.Location = new Point(mid - _power.Width / 2, powerTop);
            _power.BringToFront();

            int stackTop = ConnectHomeLayout.StatusTop(wordmarkBottom, powerTop);
            const int chromeW = 360;
            const int chromeH = 26;
            _statusLine.Width = chromeW;
            _ipLine.Width = chromeW;
            _statusLine.Height = chromeH;
            _ipLine.Height = chromeH;
            _statusLine.Left = mid - chromeW / 2;
            _ipLine.Left = mid - chromeW / 2;
            _statusLine.Top = stackTop;
            _ipLine.Top = stackTop + chromeH + statusGap;
            _statusLine.BringToFront();
            _ipLine.BringToFront();
            if (SlidingIn)
                PlaceConnectVeil();

            panel5.Anchor = AnchorStyles.None;
            panel7.Anchor = AnchorStyles.None;
            panel5.Width = 368;
            panel5.Height = 56;
            panel5.Left = mid - panel5.Width / 2;
            panel5.Top = ConnectHomeLayout.PillTop(workH);
            panel7.Size = new Size(368, 96);
            panel7.Left = panel5.Left;
            panel7.Top = ConnectHomeLayout.CardsTop(workH);
            LayoutLocationPill();
            LayoutSearchBar();
        }

        /// <summary>
        /// Moves the drawer onto the form so it covers both columns, and replaces the designer
        /// rows. It adds a header with a back chevron and title, a scrolling body with a custom
        /// bar, a toast, and a gold footer button whose action is swapped through _footerClick.
        /// </summary>
        private void BuildSettingsMenu()
        {
            pnlSettings.Parent = this;
            SizeDrawer();
            pnlSettings.Left = -pnlSettings.Width;
            PanelTargetX = -pnlSettings.Width;
            pnlSettings.BringToFront();
            pnlSettings.BackColor = Color.Transparent;
            MenuChrome.SoftenDrawer(pnlSettings);

            panel11.Controls.Clear();
            panel11.Padding = new Padding(0, 4, 0, 8);

            MenuChrome.WireCircuit(panel9);
            MenuChrome.WireCircuit(panel10);
            MenuChrome.WireCircuit(panel11);

            pictureBox4.Visible = false;
            pictureBox18.Visible = false;
            pictureBox5.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox5.Size = new Size(56, 56);
            pictureBox5.BackColor = Color.Transparent;
            lblSettingsUsername.Font = UiTheme.Body(11f);
            lblSettingsUsername.ForeColor = UiTheme.TextSecondary;
            lblSettingsUsername.BackColor = Color.Transparent;
            lblSettingsUsername.Dock = DockStyle.None;
            lblSettingsUsername.TextAlign = ContentAlignment.MiddleCenter;
            lblSettingsUsername.AutoEllipsis = true;
            panel10.Resize += (_, _) => LayoutAvatarStack();
            LayoutAvatarStack();

            panel9.Controls.Clear();
            panel9.Height = 52;
            var back = new BackChevron { Location = new Point(12, 10) };
            back.Click += (_, _) => NavigateMenuBack();
            _menuTitle = new Label
            {
                Text = "User Profile",
                Font = UiTheme.HeadingSemi(14f),
                ForeColor = UiTheme.TextPrimary,
                BackColor = Color.Transparent,
                AutoSize = false,
                Size = new Size(panel9.Width, 32),
                Location = new Point(0, 10),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                TextAlign = ContentAlignment.MiddleCenter
            };
            panel9.Controls.Add(_menuTitle);
            panel9.Controls.Add(back);
            back.BringToFront();
            panel9.Resize += (_, _) => LayoutMenuHeader();
            LayoutMenuHeader();

            _menuBody = new WheelScrollPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            _menuBar = new DarkScrollBar();
            // The custom bar and the body scroll each other: moving the bar sets
            // AutoScrollPosition, and any scroll, wheel, layout or content change resyncs the bar.
            _menuBar.ScrollValueChanged += (_, _) =>
            {
                if (_menuBody is not null)
                    _menuBody.AutoScrollPosition = new Point(0, _menuBar.Value);
            };
            _menuBody.Scroll += (_, _) => SyncMenuBar(true);
            _menuBody.MouseWheel += (_, _) => SyncMenuBar(true);
            _menuBody.ControlAdded += (_, _) => SyncMenuBar(false);
            _menuBody.ControlRemoved += (_, _) => SyncMenuBar(false);
            _menuBody.Resize += (_, _) => SyncMenuBar(false);
            panel11.Controls.Add(_menuBody);

            _menuToast = new MenuToast();
            panel11.Controls.Add(_menuToast);
            panel11.Controls.Add(_menuBar);
            _menuBar.BringToFront();

            _logOut = new GoldButton
            {
                Text = "Log Out",
                Dock = DockStyle.Fill,
                ForeColor = Color.Black
            };
            // The footer button always calls Footer_Click; pages change what it does by rebinding
            // _footerClick rather than rewiring the button's Click.
            _footerClick = Signout_Menu;
            _logOut.Click += Footer_Click;
            var logoutWrap = new CircuitPanel
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                Padding = new Padding(24, 14, 24, 14)
            };
            logoutWrap.Controls.Add(_logOut);
            _logoutWrap = logoutWrap;
            pnlSettings.Controls.Add(logoutWrap);
            logoutWrap.BringToFront();

            ShowMenuRoot();
        }

        /// <summary>
        /// Current drawer page: "root", "account", "share", "support", "request" or
        /// "notifications"; it decides the back target and whether a late Share response is drawn.
        /// </summary>
        private string _menuPage = "root";

        private void SetMenuTitle(string title)
        {
            if (_menuTitle is not null)
                _menuTitle.Text = title;
            LayoutMenuHeader();
        }

        /// <summary>
        /// The title spans the full header width and is centred; the chevron is pinned at (12,10).
        /// An invisible 32 px "hdrSpacer" is added once on the right and placed 44 px from the
        /// right edge.
        /// </summary>
        private void LayoutMenuHeader()
        {
            if (_menuTitle is null) return;
            _menuTitle.Bounds = new Rectangle(0, 10, panel9.Width, 32);
            _menuTitle.TextAlign = ContentAlignment.MiddleCenter;
            foreach (Control c in panel9.Controls)
            {
                if (c is BackChevron)
                {
                    c.Location = new Point(12, 10);
                    c.BringToFront();
                }
            }
            var hasSpacer = panel9.Controls.OfType<Control>().Any(c => c.Name == "hdrSpacer");
            if (!hasSpacer)
            {
                panel9.Controls.Add(new Panel
                {
                    Name = "hdrSpacer",
                    Size = new Size(32, 32),
                    BackColor = Color.Transparent,
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                });
            }
            foreach (Control c in panel9.Controls)
            {
                if (c.Name == "hdrSpacer")
                {
                    c.Location = new Point(Math.Max(0, panel9.Width - 44), 10);
                    c.BringToFront();
                }
            }
        }

        /// <summary>
        /// Centres the 56 px avatar, at least 8 px from the left, and places the name 6 px below it
        /// with 12 px margins.
        /// </summary>
        private void LayoutAvatarStack()
        {
            int w = panel10.Width;
            pictureBox5.Size = new Size(56, 56);
            pictureBox5.Location = new Point(Math.Max(8, (w - 56) / 2), 10);
            lblSettingsUsername.Bounds = new Rectangle(12, pictureBox5.Bottom + 6, Math.Max(8, w - 24), 24);
            lblSettingsUsername.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Keeps the 12 px bar on the right edge, sized to the panel, with Maximum at least the
        /// viewport. Its value is the absolute scroll offset, because AutoScrollPosition reports
        /// negative values. The bar hides when the content fits, and reveal is true only for user
        /// scrolling.
        /// </summary>
        private void SyncMenuBar(bool reveal)
        {
            if (_menuBar is null || _menuBody is null) return;
            _menuBar.Bounds = new Rectangle(Math.Max(0, panel11.Width - 12), 0, 12, panel11.Height);
            int contentH = Math.Abs(_menuBody.DisplayRectangle.Height);
            int viewport = Math.Max(1, _menuBody.ClientSize.Height);
            _menuBar.Viewport = viewport;
            _menuBar.Maximum = Math.Max(viewport, contentH);
            _menuBar.SetValueSilent(Math.Abs(_menuBody.AutoScrollPosition.Y));
            if (!_menuBar.Needed)
                _menuBar.HideNow();
            else if (reveal)
                _menuBar.Reveal();
            _menuBar.BringToFront();
        }

        private void FinishMenuPage() => SyncMenuBar(false);

        /// <summary>
        /// SideMenuCopy.BackTarget maps the current page to the page it returns to; "close"
        /// collapses the drawer and unknown targets go to the root.
        /// </summary>
        private void NavigateMenuBack()
        {
            switch (SideMenuCopy.BackTarget(_menuPage))
            {
                case "account":  ShowAccountPage(); break;
                case "support":  ShowSupportPage(); break;
                case "close":
                    CollapseSideMenu();
                    break;
                default:         ShowMenuRoot(); break;
            }
        }

        /// <summary>
        /// Clears the body for a new page; returns false if the body is missing or disposed, so
        /// callers add nothing.
        /// </summary>
        private bool BeginMenuRebuild()
        {
            if (_menuBody is null || _menuBody.IsDisposed)
                return false;
            SafeGdi.Try(() => _menuBody.Controls.Clear());
            return _menuBody is not null && !_menuBody.IsDisposed;
        }

        /// <summary>
        /// Controls docked Top that are added later appear above earlier ones, so the rows show on
        /// screen in the reverse of this call order: Account first, Support last. The footer is
        /// rebound to sign-out.
        /// </summary>
        private void ShowMenuRoot()
        {
            SafeGdi.Try(() =>
            {
                _menuPage = "root";
                _menuRootReady = true;
                SetMenuTitle("User Profile");
                if (_logoutWrap is not null)
                    _logoutWrap.Visible = true;
                if (!BeginMenuRebuild() || _menuBody is null) return;

                BindFooter("Log Out", Signout_Menu);
                AddMenuRow(_menuBody, "Support", MenuIcons.Support(), (_, _) => ShowSupportPage());
                AddMenuRow(_menuBody, "Share Mivizo", MenuIcons.Share(), (_, _) => ShowSharePage());
                AddMenuRow(_menuBody, "Reset VPN Profile", MenuIcons.ResetTrash(), ResetVpnProfile);
                AddMenuRow(_menuBody, "Account", MenuIcons.Account(), (_, _) => ShowAccountPage());
                FinishMenuPage();
            });
        }

        /// <summary>
        /// Rows appear bottom-up as in ShowMenuRoot; the footer is hidden on this page.
        /// </summary>
        private void ShowAccountPage()
        {
            SafeGdi.Try(() =>
            {
                _menuPage = "account";
                SetMenuTitle("Account Settings");
                HideLogout();
                if (!BeginMenuRebuild() || _menuBody is null) return;

                AddMenuRow(_menuBody, "Delete account", MenuIcons.ResetTrash(), DeleteAccount_Menu);
                AddMenuRow(_menuBody, "Manage Plan", MenuIcons.ManagePlan(), ManagePlan_Menu);
                AddMenuRow(_menuBody, "Reset Password", MenuIcons.ResetPassword(), (_, _) => ExternalBrowser.OpenForgotPassword(this));
                AddMenuRow(_menuBody, "Notifications", MenuIcons.Bell(), (_, _) => ShowNotificationsPage());
                AddMenuRow(_menuBody, "Account Management", MenuIcons.Account(), Account_Menu);
                FinishMenuPage();
            });
        }

        /// <summary>
        /// Shows a loading state at once, then starts a fetch tagged with a new counter value;
        /// unchecked lets the counter wrap rather than throw.
        /// </summary>
        private void ShowSharePage()
        {
            _menuPage = "share";
            SetMenuTitle("Share Mivizo");
            HideLogout();
            PaintSharePage(null, loading: true);
            int fetch = unchecked(++_shareFetch);
            _ = LoadSharePageAsync(fetch);
        }

        /// <summary>
        /// A failed fetch becomes an error snapshot. If no code came back and the fetch was not OK,
        /// a referral code already held in Global is used instead. The result is drawn only if no
        /// newer request started and the drawer is still on the Share page.
        /// </summary>
        private async Task LoadSharePageAsync(int fetch)
        {
            ShareSnapshot snap;
            try
            {
                snap = await PortalClient.FetchShareAsync();
            }
            catch
            {
                snap = new ShareSnapshot { Ok = false, Error = "Your invite code isn’t available yet. Try again in a moment." };
            }
            if (!snap.HasCode && ShareCopy.HasCode(Global.ReferralCode) && !snap.Ok)
            {
                snap = new ShareSnapshot
                {
                    Ok = true,
                    Code = Global.ReferralCode.Trim(),
                    ShareUrl = ShareCopy.ShareUrl(Global.ReferralCode, Global.PortalRoot())
                };
            }
            OnUi(() =>
            {
                if (fetch != _shareFetch || _menuPage != "share")
                    return;
                PaintSharePage(snap, false);
            });
        }

        /// <summary>
        /// Rebuilds the Share page. Because each Top-docked control appears above earlier ones, it
        /// reads top to bottom as: body text, invite code caption and box, share link caption and
        /// link, optional shares and reward, then the copy and share buttons. Each caption is added
        /// just after its value so it shows above it.
        /// </summary>
        private void PaintSharePage(ShareSnapshot? snap, bool loading)
        {
            if (!BeginMenuRebuild() || _menuBody is null)
                return;
            HideLogout();

            if (loading)
            {
                AddMutedLine("Loading…", 40);
                AddShareBody();
                FinishMenuPage();
                return;
            }

            if (snap is null || !snap.HasCode)
            {
                AddMutedLine(snap?.Error
                    ?? "Your invite code isn’t available yet. Try again in a moment.", 64);
                AddShareBody();
                FinishMenuPage();
                return;
            }

            string code = snap.Code!.Trim();
            string display = ShareCopy.DisplayUrl(snap, Global.PortalRoot());
            string shareTarget = ShareCopy.NativeShareUrl(snap.ShareUrl);

            var share = new GhostButton
            {
                Text = "Share Mivizo",
                Height = 44,
                Font = UiTheme.HeadingSemi(13f),
                ForeColor = Color.White,
                BackColor = UiTheme.NavyLight
            };
            // The drawer closes before the native share opens, so nothing stays over the window
            // afterwards.
            share.Click += (_, _) =>
            {
                DismissDrawerBeforeLeave();
                NativeShare.TryShare(this, "TorroRel",
                    ShareCopy.ShareMessage(code, shareTarget), shareTarget);
            };

            var copy = new GoldButton { Text = "Copy code", Height = 44, ForeColor = Color.Black };
            copy.Click += (_, _) => CopyShareField(code, copy, "Copy code");

            _menuBody.Controls.Add(PadTop(share, new Padding(24, 6, 24, 16)));
            _menuBody.Controls.Add(PadTop(copy, new Padding(24, 12, 24, 6)));

            if (!string.IsNullOrWhiteSpace(snap.CurrentReward))
            {
                AddShareValue(snap.CurrentReward!, false);
                AddShareCaption("Current reward");
            }
            if (snap.ShareCount is int shares)
            {
                AddShareValue(shares.ToString(), false);
                AddShareCaption("Shares");
            }
            AddShareValue(display, muted: true);
            AddShareCaption("Share link");

            _menuBody.Controls.Add(PadTop(SelectableGoldCode(code),
                new Padding(24, 0, 24, 8)));
            AddShareCaption("Your invite code");

            AddShareBody();
            FinishMenuPage();
        }

        private void AddShareBody()
        {
            AddBodyLine("Share Mivizo. Friends use your invite code at checkout. The portal applies that code to your plan — more shares can mean a cheaper subscription.",
                132, UiTheme.TextMuted);
        }

        private void AddShareCaption(string text)
        {
            if (_menuBody is null)
                return;
            _menuBody.Controls.Add(new Label
            {
                Text = text,
                Font = UiTheme.BodySemi(11f),
                ForeColor = UiTheme.TextSecondary,
                BackColor = Color.Transparent,
                Dock = DockStyle.Top,
                Height = 26,
                Padding = new Padding(24, 8, 24, 0),
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        private void AddShareValue(string text, bool muted = false)
        {
            if (_menuBody is null)
                return;
            _menuBody.Controls.Add(new Label
            {
                Text = text,
                Font = UiTheme.Body(11f),
                ForeColor = muted ? UiTheme.TextSecondary : UiTheme.TextPrimary,
                BackColor = Color.Transparent,
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(24, 0, 24, 2),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            });
        }

        /// <summary>
        /// Read-only box so the code can be selected; a click or focus selects all of it.
        /// </summary>
        private static TextBox SelectableGoldCode(string code)
        {
            var box = new TextBox
            {
                Text = code,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Font = UiTheme.HeadingSemi(22f),
                ForeColor = UiTheme.Gold,
                BackColor = Color.FromArgb(11, 27, 51),
                TextAlign = HorizontalAlignment.Center,
                Cursor = Cursors.IBeam,
                Height = 36
            };
            box.Click += (_, _) => box.SelectAll();
            box.GotFocus += (_, _) => box.SelectAll();
            return box;
        }

        /// <summary>
        /// Copies the text and shows "Copied." for 1.2 s; the one-shot timer stops and disposes
        /// itself, and restores the text only if the button still exists. A clipboard failure
        /// leaves the button unchanged.
        /// </summary>
        private static void CopyShareField(string text, Button button, string restore)
        {
            try { Clipboard.SetText(text); } catch { return; }
            button.Text = "Copied.";
            var timer = new System.Windows.Forms.Timer { Interval = 1200 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                if (!button.IsDisposed)
                    button.Text = restore;
            };
            timer.Start();
        }

        /// <summary>
        /// Each section header is added after its rows so that, docked Top, it appears above them;
        /// the "Support" section ends up above "Legal".
        /// </summary>
        private void ShowSupportPage()
        {
            _menuPage = "support";
            SetMenuTitle("Support");
            HideLogout();
            if (!BeginMenuRebuild() || _menuBody is null) return;

            AddMenuRow(_menuBody, "Privacy Policy", MenuIcons.Privacy(), PrivacyPolicy_Menu);
            AddMenuRow(_menuBody, "Terms of Use", MenuIcons.Terms(), TermsOfUse_Menu);
            AddSectionHeader("Legal");
            AddMenuRow(_menuBody, "Request Support", MenuIcons.Request(), (_, _) => ShowRequestSupportPage());
            AddMenuRow(_menuBody, "Installation Guides", MenuIcons.Guides(), (_, _) => ExternalBrowser.OpenGuides(this));
            AddMenuRow(_menuBody, "FAQ", MenuIcons.Faq(), (_, _) => ExternalBrowser.OpenFaq(this));
            AddSectionHeader("Support");
            FinishMenuPage();
        }

        /// <summary>
        /// The footer stays visible here and is rebound as "Send". Index 0 is the "Select one"
        /// placeholder and is rejected. The footer is disabled during the submit so it cannot be
        /// sent twice; a null error means the request was accepted, and the form is then cleared.
        /// </summary>
        private void ShowRequestSupportPage()
        {
            _menuPage = "request";
            SetMenuTitle("Request Support");
            if (!BeginMenuRebuild() || _menuBody is null) return;

            var area = new DarkComboBox { Dock = DockStyle.Fill };
            area.Items.AddRange(new object[] { "Select one", "Connections", "Billing", "Downloads", "Functions/Device Bugs" });
            area.SelectedIndex = 0;

            var description = new DarkMemo { Dock = DockStyle.Fill, PlaceholderText = "Describe your issue..." };
            var descBox = new GoldFrame
            {
                Dock = DockStyle.Top,
                Height = 132,
                Padding = new Padding(10, 8, 10, 8)
            };
            descBox.Controls.Add(description);

            var areaBox = new GoldFrame
            {
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(10, 8, 10, 8)
            };
            areaBox.Controls.Add(area);

            _menuBody.Controls.Add(PadTop(descBox, new Padding(24, 4, 24, 8)));
            AddMutedLine("Description", 24);
            _menuBody.Controls.Add(PadTop(areaBox, new Padding(24, 4, 24, 8)));
            AddMutedLine("Support area", 24);

            BindFooter("Send", async (_, _) =>
            {
                string selected = area.SelectedItem?.ToString() ?? "";
                if (area.SelectedIndex <= 0)
                {
                    ShowMenuToast("Select a support area.", false);
                    return;
                }
                if (_logOut is not null)
                    _logOut.Enabled = false;

                try
                {
                    string? error = await PortalClient.SubmitSupportAsync(
                        Global.username, selected, description.Text.Trim());
                    if (error == null)
                    {
                        area.SelectedIndex = 0;
                        description.Text = "";
                        ShowMenuToast("Thanks — Mivizo Support has your request.", true);
                    }
                    else
                        ShowMenuToast(error, false);
                }
                finally
                {
                    if (_logOut is not null)
                        _logOut.Enabled = true;
                }
            });

            FinishMenuPage();
        }

        /// <summary>
        /// The toggle stores toggle.On as read in its click handler, saves the setting and rebuilds
        /// the page so the explanation text matches.
        /// </summary>
        private void ShowNotificationsPage()
        {
            _menuPage = "notifications";
            SetMenuTitle("Notifications");
            HideLogout();
            if (!BeginMenuRebuild() || _menuBody is null) return;

            bool on = Properties.Settings.Default.ShowNotifications;
            AddMutedLine(on
                ? "Connection alerts are on. Mivizo can tell you when the VPN connects or disconnects."
                : "Connection alerts are off. Turn them on to hear when the VPN connects or disconnects.",
                72);

            var toggle = new PrivacySwitch { On = on };
            toggle.Click += (_, _) =>
            {
                Properties.Settings.Default.ShowNotifications = toggle.On;
                Properties.Settings.Default.Save();
                ShowNotificationsPage();
            };
            var row = new CircuitPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(24, 10, 24, 10) };
            toggle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            toggle.Location = new Point(Math.Max(8, row.Width - 24 - toggle.Width), 12);
            row.Resize += (_, _) => toggle.Location = new Point(Math.Max(8, row.Width - 24 - toggle.Width), 12);
            var lbl = new Label
            {
                Text = "Connection alerts",
                Font = UiTheme.BodySemi(12f),
                ForeColor = UiTheme.TextPrimary,
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            row.Controls.Add(lbl);
            row.Controls.Add(toggle);
            toggle.BringToFront();

            _menuBody.Controls.Add(row);
            FinishMenuPage();
        }

        /// <summary>
        /// Forwards the footer click to the current page's handler; on pages that hide the footer
        /// the handler is null and nothing runs.
        /// </summary>
        private void Footer_Click(object? sender, EventArgs e)
        {
            _footerClick?.Invoke(sender ?? this, e);
        }

        /// <summary>
        /// Rebinds the footer's action and label and shows it; HideLogout below does the reverse.
        /// </summary>
        private void BindFooter(string text, EventHandler handler)
        {
            _footerClick = handler;
            if (_logOut is not null)
                _logOut.Text = text;
            if (_logoutWrap is not null)
                _logoutWrap.Visible = true;
        }

        private void HideLogout()
        {
            _footerClick = null;
            if (_logoutWrap is not null)
                _logoutWrap.Visible = false;
        }

        /// <summary>
        /// A Top-docked caption with 14 px of top padding, placed before the rows it names.
        /// </summary>
        private void AddSectionHeader(string text)
        {
            if (_menuBody is null) return;
            _menuBody.Controls.Add(new Label
            {
                Text = text,
                Font = UiTheme.BodySemi(11f),
                ForeColor = UiTheme.TextSecondary,
                Dock = DockStyle.Top,
                Height = 36,
                Padding = new Padding(24, 14, 24, 0),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        private void AddMutedLine(string text, int height)
        {
            AddBodyLine(text, height, UiTheme.TextMuted);
        }

        /// <summary>
        /// A Top-docked label with 24 px side padding; the caller picks the height, since the label
        /// does not wrap to fit.
        /// </summary>
        private void AddBodyLine(string text, int height, Color color)
        {
            if (_menuBody is null) return;
            _menuBody.Controls.Add(new Label
            {
                Text = text,
                Font = UiTheme.Body(10.5f),
                ForeColor = color,
                Dock = DockStyle.Top,
                Height = height,
                Padding = new Padding(24, 2, 24, 2),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        /// <summary>
        /// Hosts a control in a Top-docked panel of a fixed height, with the child filling the
        /// padded area.
        /// </summary>
        private static Panel WrapTop(Control child, int height, Padding padding)
        {
            var host = new CircuitPanel { Dock = DockStyle.Top, Height = height, Padding = padding };
            child.Dock = DockStyle.Fill;
            host.Controls.Add(child);
            return host;
        }

        /// <summary>
        /// Like WrapTop but sized from the child: height = child height + vertical padding, for
        /// example 44 + 6 + 16 = 66 for the share button.
        /// </summary>
        private static Panel PadTop(Control child, Padding padding)
        {
            var host = new CircuitPanel
            {
                Dock = DockStyle.Top,
                Height = child.Height + padding.Vertical,
                Padding = padding
            };
            child.Dock = DockStyle.Fill;
            host.Controls.Add(child);
            return host;
        }

        /// <summary>
        /// Closes the drawer, then runs the same handler as the power button.
        /// </summary>
        private void MenuConnect(object? sender, EventArgs e)
        {
            DismissDrawerBeforeLeave();
            btnConnect_Click(this, EventArgs.Empty);
        }

        private void OpenSupportHub(object? sender, EventArgs e)
        {
            ShowSupportPage();
        }

        /// <summary>
        /// Goes through Toggle_Settings so closing always animates and unblocks the home the same
        /// way; does nothing when already closed.
        /// </summary>
        private void CollapseSideMenu()
        {
            if (SlidingIn)
                Toggle_Settings(this, EventArgs.Empty);
        }

        private void OpenPortalFromMenu(string url, string title)
        {
            ExternalBrowser.Open(this, url);
        }

        /// <summary>
        /// After confirmation, stops reconnects and asks the service to reset its profile. A
        /// service answering "Invalid Command" is sent a plain stop instead, and an unreachable
        /// service or any exception counts as a missing service. Local files and the outbound block
        /// are cleared in every case, and the saved server is reset to 0.
        /// </summary>
        private async void ResetVpnProfile(object? sender, EventArgs e)
        {
            if (!NativeOsDialog.Confirm(this, "Reset VPN Profile",
                "This removes the TorroRel configuration from this Windows PC."))
                return;

            SuppressAutoReconnect();
            bool serviceMissing = false;
            try
            {
                var (rc, output) = await vpn.ResetProfile();
                if (ErrorCopy.LooksLikeServiceUnavailable(output)
                    || rc == CommandResponse.ServiceUnavailable || rc == CommandResponse.ServiceStartFailed)
                {
                    serviceMissing = true;
                }
                else if (output != null && output.Contains("Invalid Command", StringComparison.OrdinalIgnoreCase))
                {
                    // Service without a reset command — just stop and delete locally.
                    var (stopRc, stopOut) = await vpn.StopVPN();
                    if (ErrorCopy.LooksLikeServiceUnavailable(stopOut)
                        || stopRc == CommandResponse.ServiceUnavailable || stopRc == CommandResponse.ServiceStartFailed)
                        serviceMissing = true;
                }
            }
            catch { serviceMissing = true; }

            LocalVpnProfile.ClearCachedFiles();
            LocalVpnProfile.RemoveLeftoverOutboundBlock();

            Properties.Settings.Default.LastServerID = 0;
            Properties.Settings.Default.Save();
            SafeGdi.Try(() =>
            {
                SetConnectFace(ConnectFace.Idle);
                notifyIcon1.Icon = Properties.Resources.disconnected_icon;
                connectToolStripMenuItem.Text = "Connect";
                VpnState = VpnStates.Disconnected;
                // SelectedServer is set before ChangeSelectedServer, so that call sees the same Id
                // and returns without starting a switch after refreshing the pill.
                SelectedServer = ServerPick.ChooseDefault(Global.servers, 0);
                if (SelectedServer is not null)
                    ChangeSelectedServer(SelectedServer);
            });

            // The service-unavailable message replaces the success note when the service could not
            // be reached.
            if (serviceMissing)
            {
                NativeOsDialog.Error(null, "Reset VPN Profile",
                    ErrorCopy.ServiceUnavailable(null));
                return;
            }
            NativeOsDialog.Info(null, "Reset VPN Profile",
                "The VPN profile on this device was removed.");
        }

        /// <summary>
        /// Builds one drawer row in which the row, label, glyph and chevron all run the same click,
        /// and entering any of them lights the row. The Fill label is added first so the later
        /// edge-docked controls take their space before it.
        /// </summary>
        private void AddMenuRow(Panel parent, string text, Image? icon, EventHandler onClick)
        {
            SafeGdi.Try(() =>
            {
                if (parent is null || parent.IsDisposed)
                    return;
                MenuRow row = new MenuRow { Dock = DockStyle.Top };
                ChevronBox chev = new ChevronBox { Dock = DockStyle.Right };
                PictureBox glyph = MenuGlyph.Create(icon);
                Label lbl = new Label
                {
                    Text = text,
                    Font = UiTheme.BodySemi(12f),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(10, 0, 0, 0),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                row.MouseEnter += (_, _) => row.SetHot(true);
                row.MouseLeave += (_, _) => row.SetHot(false);
                lbl.MouseEnter += (_, _) => row.SetHot(true);
                lbl.MouseLeave += (_, _) => row.SetHot(false);
                glyph.MouseEnter += (_, _) => row.SetHot(true);
                chev.MouseEnter += (_, _) => row.SetHot(true);
                row.Controls.Add(lbl);
                row.Controls.Add(chev);
                row.Controls.Add(glyph);
                row.Click += onClick;
                chev.Click += onClick;
                lbl.Click += onClick;
                glyph.Click += onClick;
                parent.Controls.Add(row);
            });
        }

        private void OpenPortalSession(string url, string title = "Mivizo portal")
        {
            ExternalBrowser.Open(this, url);
        }

        /// <summary>
        /// Recreates or re-adds the toast if needed, then keeps it and the scroll bar above the
        /// page content.
        /// </summary>
        private void ShowMenuToast(string text, bool ok)
        {
            if (_menuToast is null)
                _menuToast = new MenuToast();
            if (!panel11.Controls.Contains(_menuToast))
                panel11.Controls.Add(_menuToast);
            _menuToast.ShowMessage(text, ok);
            _menuToast.BringToFront();
            _menuBar?.BringToFront();
        }

        private bool runningMessageShown;
        /// <summary>
        /// Group row opened most recently in the ListView.
        /// </summary>
        private ListViewItem? expandedItem;
        /// <summary>
        /// Server that connect, reconnect chrome and the location pill use; set through
        /// ChangeSelectedServer, Load and profile reset.
        /// </summary>
        private Server? SelectedServer;
        private int tunTapReadBytes;
        private int tunTapWriteBytes;
        /// <summary>
        /// True from the moment the drawer is opened until it is closed, including the slide in.
        /// </summary>
        private bool SlidingIn;
        /// <summary>
        /// Left that the slide ends at: 0 when open, -width when hidden.
        /// </summary>
        private int PanelTargetX;
        private int _slideFrom;
        private bool _menuRootReady;
        /// <summary>
        /// Set by sign-out and Quit so FormClosing exits instead of hiding to the tray; cleared
        /// again if the user declines the exit.
        /// </summary>
        private bool _allowClose;
        private long _lastReadBytes;
        private long _lastWriteBytes;
        private DateTime _lastStatsAt;
        private bool _haveStatsSample;
        /// <summary>
        /// Set by user stops and switches so a terminated status is not retried; cleared again just
        /// before a new connect.
        /// </summary>
        private bool _userStoppedVpn;
        /// <summary>
        /// True while ReconnectUnexpectedDropAsync runs; timer ticks and connect clicks defer to
        /// it.
        /// </summary>
        private bool _reconnectInProgress;
        /// <summary>
        /// True from just before a start until ConnectSelectedServerAsync finishes; pauses polling
        /// and drops repeat clicks.
        /// </summary>
        private bool _handshakeInProgress;
        /// <summary>
        /// True only after a start this form confirmed; the drop and switch policies need it, and
        /// every stop clears it.
        /// </summary>
        private bool _confirmedConnected;
        private ConnectDimmer? _connectBlock;
        private int _statusEpoch;
        private System.ComponentModel.IContainer? components;
        private ContextMenuStrip? contextMenuStrip1;
        private ToolStripMenuItem? showWindowToolStripMenuItem;
        private ToolStripMenuItem? connectToolStripMenuItem;
        private ToolStripMenuItem? quitToolStripMenuItem;
        private NotifyIcon? notifyIcon1;
        private Panel? panel1;
        private Panel? panel2;
        private ListView? listView1;
        private ColumnHeader? flag;
        private Panel? panel3;
        private ImageList? imageList1;
        private Panel? panel4;
        private PictureBox? pictureBox2;
        private TextBox? txtSearch;
        private PictureBox? pictureBox3;
        private PictureBox? btnConnect;
        private Panel? panel5;
        private Panel? panel7;
        private Label? lblDown;
        private System.Windows.Forms.Timer? timer1;
        private Label? lblUp;
        private Label? lbIPAddress;
        private System.Windows.Forms.Timer? settingsTimer;
        private Panel? pnlSettings;
        private Panel? panel11;
        private Panel? panel17;
        private PictureBox? pictureBox16;
        private Label? label7;
        private PictureBox? pictureBox17;
        private Panel? panel16;
        private PictureBox? pictureBox14;
        private Label? label6;
        private PictureBox? pictureBox15;
        private Panel? panel15;
        private PictureBox? pictureBox12;
        private Label? label5;
        private PictureBox? pictureBox13;
        private Panel? panel14;
        private PictureBox? pictureBox10;
        private Label? label4;
        private PictureBox? pictureBox11;
        private Panel? panel12;
        private PictureBox? pictureBox7;
        private Label? label2;
        private PictureBox? pictureBox6;
        private Panel? panel10;
        private PictureBox? pictureBox18;
        private Label? lblSettingsUsername;
        private PictureBox? pictureBox5;
        private Panel? panel9;
        private PictureBox? pictureBox4;
        private Label? lblLocation;
        private PictureBox? imgFlag;
        private Panel? _menuBody;
        private DarkScrollBar? _menuBar;
        private Panel? _logoutWrap;
        private GoldButton? _logOut;
        private Label? _menuTitle;
        /// <summary>
        /// Decoded config of the last manual connect, reused by the reconnect loop.
        /// </summary>
        private string? _activeConfig;
        private CancellationTokenSource? _reconnectCts;
        /// <summary>
        /// Guard so only one power-button click runs at a time.
        /// </summary>
        private bool _connectClickBusy;
        /// <summary>
        /// Action behind the footer button for the current drawer page; null when the page has no
        /// footer.
        /// </summary>
        private EventHandler? _footerClick;
        private MenuToast? _menuToast;
    }
}
