/*
 * Gathers helpers for startup and side-menu drawing. SafeGdi wraps image loading, resampling,
 * black knock-out and Graphics use in catch-all handlers that return null, return the untouched
 * source, or do nothing instead of throwing. Size checks come from SplashImageGuard for bitmaps
 * and from ConnectResumePaint for paint surfaces, and ConnectResumePaint also clamps cache blits.
 * SideMenuCopy holds the side-menu text, row lists, routing and behaviour flags, and
 * SideMenuMotion derives the drawer slide timing, width and eased position from it. Server and
 * Root are plain data holders for the server list.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TorroRel;

/// <summary>
/// Images returned here are new 32 bpp ARGB bitmaps owned by the caller, except where FitMaxEdge
/// and KnockOutBlack hand back their input.
/// </summary>
internal static class SafeGdi
{
    /// <summary>Load a PNG into a stable backing store (no GDI+ ExternalException).</summary>
    public static Image? FromFile(string path)
    {
        try
        {
            // Missing or blank paths return null before any read is attempted.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            byte[] raw = File.ReadAllBytes(path);
            // Files under 24 bytes are rejected before decoding is tried.
            if (raw.Length < 24)
            {
                return null;
            }

            using var ms = new MemoryStream(raw, writable: false);
            using Image probe = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: true);
            // Dimensions are vetted by SplashImageGuard before a second full-size bitmap is
            // allocated.
            if (!SplashImageGuard.CanCreateBitmap(probe.Width, probe.Height))
            {
                return null;
            }

            // GDI+ needs the stream alive as long as an image decoded from it, so the probe is
            // drawn into a fresh bitmap and both probe and stream are released when the method
            // exits.
            var bmp = new Bitmap(probe.Width, probe.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.DrawImage(probe, 0, 0, probe.Width, probe.Height);
            }

            return bmp;
        }
        catch
        {
            // Any decode, I/O or allocation failure yields null, so callers treat null as no
            // image.
            return null;
        }
    }

    /// <summary>Resample so neither edge exceeds <paramref name="maxEdge"/>.</summary>
    public static Image? FitMaxEdge(Image? source, int maxEdge)
    {
        try
        {
            if (source is null || !SplashImageGuard.CanDrawImage(source.Width, source.Height))
            {
                return null;
            }

            // A maxEdge of zero or less is treated as 1.
            int limit = Math.Max(1, maxEdge);
            if (source.Width <= limit && source.Height <= limit)
            {
                // The result may be the input itself, so dispose the source only when the returned
                // reference differs from it.
                return source;
            }

            // The smaller ratio keeps the aspect: 1000 by 500 with maxEdge 200 gives scale 0.2 and
            // a 200 by 100 bitmap; each edge is rounded and held at least 1 so a very thin image
            // never reaches zero.
            float scale = Math.Min(limit / (float)source.Width, limit / (float)source.Height);
            int w = Math.Max(1, (int)Math.Round(source.Width * scale));
            int h = Math.Max(1, (int)Math.Round(source.Height * scale));
            if (!SplashImageGuard.CanCreateBitmap(w, h))
            {
                return null;
            }

            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.Clear(Color.Transparent);
                g.DrawImage(source, 0, 0, w, h);
            }

            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Makes near-black pixels fully transparent on a 32 bpp copy. On success the source is
    /// disposed and the copy returned; if the size check fails or any step throws, the source comes
    /// back unchanged and still owned by the caller.
    /// </summary>
    public static Image? KnockOutBlack(Image? source)
    {
        if (source is null || !SplashImageGuard.CanKnockOut(source.Width, source.Height))
        {
            return source;
        }

        Bitmap? bmp = null;
        try
        {
            bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }

            // A pixel is knocked out only when red, green and blue are all at most 18; every other
            // pixel keeps its alpha.
            const int max = 18;
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            var data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // Math.Abs covers bottom-up bitmaps whose stride is negative; the whole locked
                // block is copied into a managed buffer, edited, and copied back.
                int stride = Math.Abs(data.Stride);
                int len = stride * data.Height;
                if (stride <= 0 || len <= 0)
                {
                    throw new InvalidOperationException("stride");
                }

                var buffer = new byte[len];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, len);
                for (int y = 0; y < data.Height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < data.Width; x++)
                    {
                        // Format32bppArgb stores bytes as blue, green, red, alpha, so offsets 2, 1
                        // and 0 are the colour channels and offset 3 is alpha.
                        int i = row + x * 4;
                        // Skips any pixel whose alpha byte would fall outside the buffer.
                        if (i + 3 >= buffer.Length)
                        {
                            continue;
                        }

                        if (buffer[i + 2] <= max && buffer[i + 1] <= max && buffer[i] <= max)
                        {
                            buffer[i + 3] = 0;
                        }
                    }
                }

                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, data.Scan0, len);
            }
            finally
            {
                // UnlockBits runs even if the copy or loop throws, before the outer catch disposes
                // the half-built bitmap.
                bmp.UnlockBits(data);
            }

            source.Dispose();
            return bmp;
        }
        catch
        {
            bmp?.Dispose();
            return source;
        }
    }

    public static void FillNavy(Graphics g)
    {
        try
        {
            g.Clear(UiTheme.Navy);
        }
        catch
        {
            // Detached DC after a modal / resume race — keep last cached bits.
        }
    }

    /// <summary>
    /// Runs paint code with every exception discarded, including ones unrelated to GDI; nothing is
    /// logged.
    /// </summary>
    public static void Try(Action paint)
    {
        try
        {
            paint();
        }
        catch
        {
            // Swallow — repaint on next WM_PAINT.
        }
    }

    /// <summary>
    /// A Graphics is usable when its visible clip is at least 1 by 1 and finite; a throw while
    /// reading it, as with a released device context, counts as unusable.
    /// </summary>
    public static bool CanUse(Graphics? g)
    {
        if (g is null)
        {
            return false;
        }

        try
        {
            RectangleF bounds = g.VisibleClipBounds;
            // Mono reports the visible clip of a control with a transparent background shifted by
            // the control's location (sizes can go negative); its clip bounds are right.
            if (Type.GetType("Mono.Runtime") is not null && (bounds.Width < 1 || bounds.Height < 1))
                bounds = g.ClipBounds;
            return bounds.Width >= 1 && bounds.Height >= 1
                && !float.IsNaN(bounds.Width) && !float.IsNaN(bounds.Height)
                && !float.IsInfinity(bounds.Width) && !float.IsInfinity(bounds.Height);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the 2-by-2 minimum from CanPaintSurface for the target bounds.
    /// </summary>
    public static bool CanUse(Graphics? g, Rectangle bounds) =>
        CanUse(g) && ConnectResumePaint.CanPaintSurface(bounds.Width, bounds.Height);

    /// <summary>
    /// A control qualifies only when it is not disposed, has a window handle and is at least 2 by
    /// 2.
    /// </summary>
    public static bool CanPaint(Control? control) =>
        control is not null && !control.IsDisposed && control.IsHandleCreated
        && ConnectResumePaint.CanPaintSurface(control.Width, control.Height);

    public static void Clear(Graphics? g, Color color)
    {
        if (!CanUse(g))
        {
            return;
        }

        try
        {
            // The null-forgiving operator holds because CanUse already rejected null.
            g!.Clear(color);
        }
        catch
        {
            // Detached DC after tray resume — leave last cached pixels.
        }
    }

    /// <summary>32 bpp backing store, or null when the size is not allowed.</summary>
    public static Bitmap? CreateBitmap(int width, int height)
    {
        // Size policy lives in SplashImageGuard; an allocation that still fails after that check
        // also returns null.
        if (!SplashImageGuard.CanCreateBitmap(width, height))
        {
            return null;
        }

        try
        {
            return new Bitmap(width, height, PixelFormat.Format32bppArgb);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True when the image can still be read and has a non-empty size.</summary>
    public static bool IsAlive(Image? image)
    {
        if (image is null)
        {
            return false;
        }

        try
        {
            // Reading Flags throws for an image whose GDI+ handle has been released, which the
            // catch turns into false.
            _ = image.Flags;
            return image.Width >= 1 && image.Height >= 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Clears BackgroundImage when it points at an image that can no longer be read.</summary>
    public static void DropDeadBackground(Control? control)
    {
        if (control is null || control.IsDisposed)
        {
            return;
        }

        try
        {
            Image? image = control.BackgroundImage;
            if (image is not null && !IsAlive(image))
            {
                control.BackgroundImage = null;
            }
        }
        catch
        {
            // If reading or testing the background throws, it is cleared anyway, and that clearing
            // is itself guarded.
            try
            {
                control.BackgroundImage = null;
            }
            catch
            {
                // control in mid-dispose; caller will not paint with it.
            }
        }
    }

    /// <summary>
    /// Applies the same rule as DropDeadBackground to PictureBox.Image.
    /// </summary>
    public static void DropDeadPicture(PictureBox? box)
    {
        if (box is null || box.IsDisposed)
        {
            return;
        }

        try
        {
            Image? image = box.Image;
            if (image is not null && !IsAlive(image))
            {
                box.Image = null;
            }
        }
        catch
        {
            try
            {
                box.Image = null;
            }
            catch
            {
                // control in mid-dispose.
            }
        }
    }
}

/// <summary>
/// Id is nullable, so a server without one never matches a saved id in ServerPick.
/// </summary>
public class Server
{
    public int? Id { get; set; }
    public string? Name { get; set; }
    public string? Country { get; set; }
    public string? Base64Data { get; set; }
}

/// <summary>
/// Wrapper whose Servers list may be null.
/// </summary>
public class Root { public List<Server>? Servers { get; set; } }

/// <summary>Cog opens User Profile first — never the connect-tray (server list) page.</summary>
internal static class SideMenuCopy
{
    public const string RootTitle = "User Profile";
    public const string AccountTitle = "Account Settings";
    public const string ShareTitle = "Share Mivizo";
    public const string SupportTitle = "Support";

    public const string SupportSection = "Support";
    public const string LegalSection = "Legal";
    public const string Logout = "Log Out";

    /// <summary>
    /// Drawer corner radius in pixels, the default radius for ConnectResumePaint.CanSoftenRegion;
    /// DrawerOverlap is the 96-dpi overlap that SideMenuMotion.OverlapPx scales.
    /// </summary>
    public const int DrawerRadius = 18;
    public const int DrawerOverlap = 20;
    /// <summary>
    /// SideMenuMotion exposes SlideMs, SlideTickMs and VeilAlpha as its duration, tick and veil
    /// alpha.
    /// </summary>
    public const int SlideMs = 220;
    public const int SlideTickMs = 8;
    public const int VeilAlpha = 118;

    public static bool HeaderTitleCentered => true;
    public static bool AlertsUseSegmentPills => false;
    public static bool AlertsUseSwitch => true;
    public static bool ShareUsesOsShareUi => true;
    public static bool ShareUsesCustomPage => true;
    public static bool CogAlwaysOpensRoot => true;
    public static bool DrawerClipsRoundedRegion => false;
    public static bool SoftenDrawerFallsBackToSquare => true;
    public static bool SoftenDrawerAssignsRegion => false;
    public static bool MenuActionsCloseDrawerFirst => true;
    public static bool MenuActionsKeepDrawerOpenUnderModal => false;

    public const string ResetTitle = "Reset VPN Profile";
    public const string ResetBody = "This removes the TorroRel configuration from this Windows PC.";
    public static bool ResetUsesNativeOsDialog => true;
    public static bool ResetUsesInAppOverlay => false;

    public static bool DeleteWarnsBillingFirst => true;
    public static bool DeleteCancelPlanOpensInApp => true;
    public static bool DeleteShowsDoneBeforeSignOut => true;
    public const string DeleteTitle = "Delete account";
    public const string DeleteBody = "This permanently deletes your Mivizo account and cannot be undone.";
    public const string DeleteBillingTitle = "Cancel your plan first";

    public const string DeleteBillingBody =
        "Deleting your Mivizo account does not cancel billing. Cancel your plan first or you may still be charged.\n\n"
        + "If your subscription is managed on another platform (Apple), please make sure you have cancelled the plan through there.";

    public const string DeleteCancelPlan = "Cancel plan";
    public const string DeleteContinue = "Continue to delete";
    public const string DeleteBack = "Back";
    public const string DeleteDoneTitle = "Account deleted";
    public const string DeleteDoneBody = "Your Mivizo account has been deleted.";
    public static bool DeleteBillingUsesWideMargins => false;

    public const int DeleteBillingPadLines = 0;
    public const int DeleteBillingPadSpaces = 0;

    /// <summary>Normalizes line endings and trims the dialog text.</summary>
    public static string PaddedDialogText(string? body)
    {
        // Null becomes an empty string and Windows line breaks become LF before surrounding
        // whitespace is trimmed.
        return (body ?? "").Replace("\r\n", "\n").Trim();
    }

    public const string SupportSent = "Thanks — Mivizo Support has your request.";
    public const string SupportPickArea = "Select a support area.";
    public const int SupportToastMs = 3000;
    public static bool SupportSuccessUsesToast => true;
    public static bool SupportSuccessUsesAppDialog => false;

    public static readonly string[] RootRows = { "Account", "Reset VPN Profile", "Share Mivizo", "Support" };
    public static readonly string[] AccountSettingsRows = { "Account Management", "Notifications", "Reset Password", "Manage Plan", "Delete account" };
    public static readonly string[] SupportRows = { "FAQ", "Installation Guides", "Request Support" };
    public static readonly string[] LegalRows = { "Terms of Use", "Privacy Policy" };

    public static bool RootListsNotifications => false;

    /// <summary>Rows that are no longer shown in the account menu.</summary>
    public static bool IsRemovedAccountRow(string? title)
    {
        // Matching is exact and case-sensitive: "Manage plan" and "Cancel Plan" are removed, while
        // "Manage Plan" from AccountSettingsRows is not.
        return title is "Open account" or "Billing"
            or DeleteCancelPlan or "Cancel Plan" or "Subscribe" or "Manage plan";
    }

    public static bool UsesTiledIcon(string row)
    {
        // True for any title found in any of the four row arrays; "Support" appears only in
        // RootRows.
        return Array.IndexOf(RootRows, row) >= 0 || Array.IndexOf(AccountSettingsRows, row) >= 0
            || Array.IndexOf(SupportRows, row) >= 0 || Array.IndexOf(LegalRows, row) >= 0;
    }

    /// <summary>
    /// Titles not listed, including the removed account rows such as "Billing", map to "unknown".
    /// </summary>
    public static string Opens(string row) => row switch
    {
        "Account Management" or "Reset Password" or "Privacy Policy"
            or "Manage Plan" or "FAQ" or "Installation Guides" or "Terms of Use" => "system-browser",
        DeleteTitle => "in-app-portal",
        "Notifications" or ShareTitle or "Request Support" or ResetTitle or "Account" or "Support" or Logout => "native",
        _ => "unknown",
    };

    public static string BackTarget(string page)
    {
        // Unknown pages go back to "root", and "root" itself maps to "close"; for example
        // "notifications" returns "account".
        return page switch
        {
            "notifications" => "account",
            "request" => "support",
            "share" => "root",
            "root" => "close",
            _ => "root",
        };
    }
}

/// <summary>Side-menu motion contract — 220 ms slide / 8 ms tick / 118 alpha veil.</summary>
internal static class SideMenuMotion
{
    public static int DurationMs => SideMenuCopy.SlideMs;
    public static int TickMs => SideMenuCopy.SlideTickMs;
    public static int VeilAlpha => SideMenuCopy.VeilAlpha;
    public static bool UsesSolidBlackVeil => false;
    public static bool UsesLayeredVeil => false;
    public static bool ForcesLayeredExStyle => false;
    public static bool UsesSolidNavyVeil => false;
    public static bool UsesOpacityFormVeil => true;

    /// <summary>
    /// 118 / 255 gives an opacity of about 0.463.
    /// </summary>
    public static double VeilOpacity => VeilAlpha / 255.0;
    public static bool UsesWallClockSlide => true;
    public static bool CachesDrawerForSlide => false;
    public static bool StampsConnect => false;
    public static bool ReloadsPngEveryTick => false;

    /// <summary>
    /// Scales the 20-pixel overlap from 96 dpi to the given dpi through UiDpi.Scale.
    /// </summary>
    public static int OverlapPx(int deviceDpi = 96) => UiDpi.Scale(SideMenuCopy.DrawerOverlap, deviceDpi);

    public static int DrawerWidth(int serverListWidth, int clientWidth, int deviceDpi = 96)
    {
        // Negative list widths count as 0 before the overlap is added.
        int target = Math.Max(0, serverListWidth) + OverlapPx(deviceDpi);
        if (clientWidth <= 0)
        {
            return target;
        }

        // With a known client width the drawer is at least the list width and at most the client
        // width; if the overlap comes to 20, a 400-pixel list in a 410-pixel client gives min(410,
        // 420) = 410.
        return Math.Min(clientWidth, Math.Max(target, serverListWidth));
    }

    public static bool CoversServerList(int drawerWidth, int serverListWidth) => drawerWidth >= serverListWidth;

    public static int LeftAt(int from, int to, int elapsedMs)
    {
        if (elapsedMs >= DurationMs)
        {
            return to;
        }

        if (elapsedMs <= 0)
        {
            return from;
        }

        // Eases out quadratically with f = 1 - (1 - t)^2: sliding from 0 to 300, at 110 ms t is
        // 0.5, f is 0.75 and the result is 225; elapsed times outside the duration return the
        // exact end points.
        float t = elapsedMs / (float)DurationMs;
        float f = 1f - (1f - t) * (1f - t);
        return (int)Math.Round(from + (to - from) * f);
    }
}

/// <summary>Paint guards for stale GDI state after tray resume or deactivate.</summary>
internal static class ConnectResumePaint
{
    public static bool DefersInvalidateAfterDialog => false;
    public static bool InvalidatesDrawerAndVeilOnly => false;
    public static bool ClosesDrawerBeforeModal => true;

    /// <summary>Never paint WM_PAINT until width/height ≥ 2 — do not assign a zero-surface cache as BackgroundImage.</summary>
    public static bool NeverPaintsDisposedOrZeroSize => true;

    /// <summary>Wrap GDI blits in a DC guard (ExternalException tolerance).</summary>
    public static bool WrapsResumePaintInSafeGdi => true;

    /// <summary>Do not install a surface cache as BackgroundImage — draw from cache with an explicit destination rect.</summary>
    public static bool NeverAssignsCacheToBackgroundImage => true;

    /// <summary>Dispose scaled working bitmaps only; retire cached sources instead of disposing in place.</summary>
    public static bool RetiresScaledInsteadOfDisposeInPlace => true;

    public static bool RebindsFacesOnActivated => true;

    public static bool GuardsDisposedBackgroundImage => true;

    /// <summary>
    /// Width and height must both be at least 2, so a surface 1 pixel wide fails.
    /// </summary>
    public static bool CanPaintSurface(int width, int height) => width >= 2 && height >= 2;

    public static bool CanSoftenRegion(int width, int height, int radius = SideMenuCopy.DrawerRadius)
    {
        // While DrawerClipsRoundedRegion is false this always returns false.
        if (!SideMenuCopy.DrawerClipsRoundedRegion)
        {
            return false;
        }

        // Needs room for both corner arcs plus 4 pixels: radius 18 gives diameter 36, so width and
        // height must reach 40.
        int diameter = Math.Max(2, radius * 2);
        return radius >= 1 && width >= diameter + 4 && height >= diameter + 4;
    }

    /// <summary>
    /// Clamp a source rect to cache bounds and map to dest. Returns false when there is nothing to blit
    /// (fully off-cache) — callers must skip DrawImage so GDI never treats a degenerate rect as invalid.
    /// </summary>
    public static bool TryClampBlit(
        int destW, int destH,
        int srcX, int srcY, int srcW, int srcH,
        int bmpW, int bmpH,
        out int destX, out int destY, out int destWidth, out int destHeight,
        out int clipX, out int clipY, out int clipW, out int clipH)
    {
        // Every out value is zeroed first so a false result leaves no stale numbers.
        destX = destY = destWidth = destHeight = 0;
        clipX = clipY = clipW = clipH = 0;
        if (destW < 1 || destH < 1 || srcW < 1 || srcH < 1 || bmpW < 1 || bmpH < 1)
        {
            return false;
        }

        // Clamps the requested source to the cache bitmap, and the amount cut off at the left or
        // top becomes the destination offset: source x -10, 100 by 50, in an 80 by 40 cache with a
        // 100 by 50 destination gives clip 0,0,80,40 drawn at 10,0 with size 80 by 40.
        int clampX = Math.Max(0, srcX);
        int clampY = Math.Max(0, srcY);
        int clampR = Math.Min(bmpW, srcX + srcW);
        int clampB = Math.Min(bmpH, srcY + srcH);
        if (clampR <= clampX || clampB <= clampY)
        {
            return false;
        }

        int dx = clampX - srcX;
        int dy = clampY - srcY;
        destX = dx;
        destY = dy;
        destWidth = clampR - clampX;
        destHeight = clampB - clampY;
        clipX = clampX;
        clipY = clampY;
        clipW = destWidth;
        clipH = destHeight;

        // Also false when the clamped piece would spill past the destination.
        return destWidth >= 1 && destHeight >= 1
            && destX + destWidth <= destW && destY + destHeight <= destH;
    }
}
