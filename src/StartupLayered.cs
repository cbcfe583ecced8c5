using System.Runtime.InteropServices;

namespace TorroRel;

/// <summary>
/// Window-level start-up chrome: the navy class brush, hiding a window until the splash is ready
/// and dropping the layered style after. The user32 calls run only on Windows; elsewhere (Mono)
/// they are skipped and the form's Opacity alone hides the window.
/// </summary>
internal static class StartupLayered
{
    private const int GwlExStyle = -20;
    private const int GclpHbrBackground = -10;
    private const int WsExLayered = 0x80000;
    private const uint LwaAlpha = 0x2;

    private static IntPtr _navyBrush;

    private static bool OnWindows =>
        Environment.OSVersion.Platform == PlatformID.Win32NT && Type.GetType("Mono.Runtime") is null;

    /// <summary>Gives the control's window class a navy background brush, so no white erase shows.</summary>
    public static void ApplyNavyBrush(Control control)
    {
        if (!StartupPaint.UsesNavyClassBrush)
        {
            return;
        }

        Native(control, handle =>
        {
            if (_navyBrush == IntPtr.Zero)
            {
                _navyBrush = CreateSolidBrush(ColorTranslator.ToWin32(UiTheme.Navy));
            }

            if (IntPtr.Size == 8)
            {
                SetClassLongPtr64(handle, GclpHbrBackground, _navyBrush);
            }
            else
            {
                SetClassLong32(handle, GclpHbrBackground, _navyBrush.ToInt32());
            }
        });
    }

    /// <summary>Makes the window layered and fully transparent while it is prepared.</summary>
    public static void Conceal(Form form) => Native(form, handle =>
    {
        var ex = GetWindowLong(handle, GwlExStyle);
        if ((ex & WsExLayered) == 0)
        {
            SetWindowLong(handle, GwlExStyle, ex | WsExLayered);
        }

        SetLayeredWindowAttributes(handle, 0, 0, LwaAlpha);
    });

    /// <summary>Makes a concealed window fully opaque.</summary>
    public static void Present(Form form) => Native(form, handle =>
    {
        if ((GetWindowLong(handle, GwlExStyle) & WsExLayered) != 0)
        {
            SetLayeredWindowAttributes(handle, 0, 255, LwaAlpha);
        }
    });

    /// <summary>
    /// Once the form is fully opaque, drops AllowTransparency and the layered style, so it paints
    /// as an ordinary window.
    /// </summary>
    public static void ReleaseLayered(Form form)
    {
        if (form is null || form.IsDisposed || form.Opacity < 1)
        {
            return;
        }

        SafeGdi.Try(() =>
        {
            if (form.AllowTransparency)
            {
                form.AllowTransparency = false;
            }
        });
        Native(form, handle =>
        {
            var ex = GetWindowLong(handle, GwlExStyle);
            if ((ex & WsExLayered) != 0)
            {
                SetWindowLong(handle, GwlExStyle, ex & ~WsExLayered);
            }
        });
    }

    /// <summary>Clears any wait cursor (StartupPaint.SuppressesWaitCursor).</summary>
    public static void QuietCursor(IWin32Window? owner)
    {
        SafeGdi.Try(() =>
        {
            Application.UseWaitCursor = false;
            Cursor.Current = Cursors.Default;
            if (owner is Control { IsDisposed: false } control)
            {
                (control.TopLevelControl ?? control).UseWaitCursor = false;
            }
        });
    }

    private static void Native(Control? control, Action<IntPtr> call)
    {
        if (!OnWindows || control is null || control.IsDisposed || !control.IsHandleCreated)
        {
            return;
        }

        try
        {
            call(control.Handle);
        }
        catch
        {
            // The window keeps its current style; painting goes on.
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint key, byte alpha, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
    private static extern int SetClassLong32(IntPtr hWnd, int index, int value);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(int color);
}
