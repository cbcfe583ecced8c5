using System.Drawing.Drawing2D;

namespace TorroRel;

// placeholder: issue 3
internal static class UiTheme
{
    public static readonly Color Navy = Color.FromArgb(11, 20, 38), NavyLight = Color.FromArgb(24, 36, 60), Gold = Color.FromArgb(245, 194, 15), GoldEnd = Color.FromArgb(230, 170, 10), OnGold = Color.Black, TextPrimary = Color.White, TextSecondary = Color.Gainsboro, TextMuted = Color.Gray, StatusGreen = Color.LimeGreen, StatusYellow = Color.Gold, StatusRed = Color.Red;
    public static Font Body(float size) => new Font(FontFamily.GenericSansSerif, size);
    public static Font BodySemi(float size) => Body(size);
    public static Font Heading(float size) => Body(size);
    public static Font HeadingSemi(float size) => Body(size);
    public static GraphicsPath RoundedRect(Rectangle rect, int radius) { var p = new GraphicsPath(); p.AddRectangle(rect); return p; }
    public static GraphicsPath RoundedRect(RectangleF rect, float radius) { var p = new GraphicsPath(); p.AddRectangle(rect); return p; }
    public static int ButtonCorner(int height) => height / 2;
    public static void EnableQuality(Graphics g) { }
    public static void FillGold(Graphics g, Rectangle rect, int radius) { }
    public static LinkLabel TextLink(string text, EventHandler onClick) => new LinkLabel { Text = text };
    public static Bitmap Chevron() => new Bitmap(8, 8);
    public static Image? TryImage(Func<Image?> load) => null;
    public static Color PaintBackdrop(Control control) => Navy;
    public static void ApplyChrome(Form form, string title) { }
    public static void WarmSplash() { }
}

// placeholder: issue 3
internal static class UiDpi { public static int Scale(int logical, int deviceDpi = 96) => logical; }

// placeholder: issue 3
internal enum BackgroundFace { Shared, Connect }

// placeholder: issue 3
internal static class BackgroundCache
{
    public static void Warm(Size size, BackgroundFace face) { }
    public static void Paint(Graphics g, Rectangle rect, BackgroundFace face) { }
    public static void PaintChild(Graphics g, Control child, BackgroundFace face) { }
    public static void PaintSharedChild(Graphics g, Control child) { }
    public static void FinishCircuit(Graphics g) { }
    public static void EnableCheapBuffer(Control control) { }
    public static void EnableOwnedPaint(Control control) { }
}

// placeholder: issue 3
internal static class BrandAsset
{
    public static void WarmConnect(Size size) { }
    public static Image? MenuTile(string fileName) => null;
    public static int MenuTilePx() => 33;
}

// placeholder: issue 3
internal static class StartupLayered
{
    public static void ApplyNavyBrush(Control control) { }
    public static void Conceal(Form form) { }
    public static void Present(Form form) { }
    public static void ReleaseLayered(Form form) { }
    public static void QuietCursor(IWin32Window? owner) { }
}

// placeholder: issue 3
public class StyledBackgroundForm : Form { }

// placeholder: issue 3
internal sealed class SplashOverlay : Control
{
    public event EventHandler? Presented, Finished;
    public bool HasPaintSize => true;
    public void PinAuthSize() { }
    public void Start() { Presented?.Invoke(this, EventArgs.Empty); Finished?.Invoke(this, EventArgs.Empty); }
}

// placeholder: issue 3
internal static class BusyWait
{
    public static void Show(Control owner, string? text = null) { }
    public static void Hide(Control owner) { }
    public static void Raise(Control owner) { }
    public static void PaintNow(Control control) { }
    public static void HideAfterPresented(Control owner, Control control) { }
}

// placeholder: issue 3
internal sealed class BusyOverlay : Control { }

// placeholder: issue 3
internal sealed class WordmarkBox : PictureBox
{
    public WordmarkBox(int width, int height) { Size = new Size(width, height); }
    public static WordmarkBox Add(Control page, int top, int pageWidth, int width, int height) { var box = new WordmarkBox(width, height) { Top = top }; page.Controls.Add(box); return box; }
    public void ReloadIfDead() { }
}

// placeholder: issue 3
internal static class NativeOsDialog
{
    public static bool Confirm(IWin32Window? owner, string title, string body, string yes = "Yes", string no = "No") => false;
    public static bool Choose(IWin32Window? owner, string title, string body, string yes, string no) => false;
    public static void Error(IWin32Window? owner, string title, string body) { }
    public static void Info(IWin32Window? owner, string title, string body) { }
    public static int Pick(IWin32Window? owner, string title, string body, string first, string second, string third) => -1;
}

// placeholder: issue 3
internal static class NativeDialogGate { public static bool InFlight { get; set; } }

// placeholder: issue 3
internal static partial class InAppPortal { public static void PrepareEmbedded(Form form) { form.TopLevel = false; } }
