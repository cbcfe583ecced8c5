/*
 * Opens the Windows share sheet for a window. It first gets a DataTransferManager through the
 * interop interface from the WinRT activation factory, then falls back to reflection on the
 * projected WinRT type. Either path must attach a DataRequested handler before showing the sheet.
 * That handler fills the request from the pending title, text and URL stored in ShareCopy. Only
 * one subscription is held at a time in static fields, and it is removed before each new one. When
 * neither path succeeds, a task dialog, or a message box if that throws, offers to copy the URL.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorroRel;

/// <summary>
/// Native share via OS UI. Windows: IDataTransferManagerInterop + DataRequested.
/// </summary>
internal static class NativeShare
{
    /// <summary>
    /// IUnknown-based interop binds methods by vtable slot, so the declaration order of
    /// GetForWindow and ShowShareUIForWindow must stay as is.
    /// </summary>
    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        void GetForWindow(IntPtr appWindow, [In] ref Guid riid, out IntPtr dataTransferManager);
        void ShowShareUIForWindow(IntPtr appWindow);
    }

    /// <summary>
    /// Interface id passed to GetForWindow so the returned pointer is the DataTransferManager
    /// interface itself rather than the interop interface.
    /// </summary>
    private static readonly Guid DataTransferManagerIid =
        new("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");

    /// <summary>
    /// The interop interface is not a COM class: it comes from the WinRT activation factory of
    /// DataTransferManager.
    /// </summary>
    [DllImport("combase.dll", PreserveSig = false)]
    private static extern void RoGetActivationFactory(
        [MarshalAs(UnmanagedType.HString)] string activatableClassId,
        [In] ref Guid iid,
        [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    /// <summary>
    /// The current subscription, kept so Unhook can detach it; holding the delegate also keeps it
    /// reachable while the OS may still call it.
    /// </summary>
    private static object? _manager;
    private static Delegate? _handler;

    /// <summary>
    /// Fixed capability flags reporting how sharing behaves on Windows, read by callers outside
    /// this class.
    /// </summary>
    public static bool UsesOsShareUi => true;

    public static bool UsesCustomPage => true;

    public static bool OpensPortalDownloads => false;

    /// <summary>
    /// Windows always uses the OS share sheet when available (no copy-link detour).
    /// </summary>
    public static bool UsesCopyLinkFallback => false;

    public static void ShareMivizo(IWin32Window? owner)
    {
        TryShare(owner, "TorroRel", "Join TorroRel with my code", "https://mivizo.example");
    }

    /// <summary>
    /// Returns true only when a share sheet was requested; false means the copy-link dialog was
    /// shown instead.
    /// </summary>
    public static bool TryShare(IWin32Window? owner, string title, string text, string url)
    {
        ConnectDrawerLeave.Dismiss(owner);

        if (TryShowShareUi(owner, title, text, url))
            return true;

        ShowCopyLinkFallback(owner, url);
        return false;
    }

    private static bool TryShowShareUi(IWin32Window? owner, string title, string text, string url)
    {
        try
        {
            // The share UI is bound to a window, so without a handle there is nothing to attach it
            // to and the caller falls back.
            var hwnd = ResolveHwnd(owner);
            if (hwnd == IntPtr.Zero)
                return false;

            var interopIid = typeof(IDataTransferManagerInterop).GUID;
            RoGetActivationFactory("Windows.ApplicationModel.DataTransfer.DataTransferManager",
                ref interopIid, out var factory);

            var interop = factory as IDataTransferManagerInterop;
            if (interop == null)
                return TryWinRtFactory(hwnd, title, text, url);

            var iid = DataTransferManagerIid;
            interop.GetForWindow(hwnd, ref iid, out var pDtm);
            if (pDtm == IntPtr.Zero)
                return TryWinRtFactory(hwnd, title, text, url);

            var manager = Marshal.GetObjectForIUnknown(pDtm);
            // GetObjectForIUnknown takes its own reference for the wrapper, so releasing the raw
            // pointer balances the reference GetForWindow returned.
            Marshal.Release(pDtm);

            // The handler must be attached before ShowShareUIForWindow, because the OS raises
            // DataRequested while opening the sheet.
            if (!HookDataRequested(manager, title, text, url))
                return TryWinRtFactory(hwnd, title, text, url);

            interop.ShowShareUIForWindow(hwnd);
            return true;
        }
        catch
        {
            // Any COM or marshalling exception above goes to the reflection path, and the handle
            // is resolved again because the failure may have come before it was obtained.
            return TryWinRtFactory(ResolveHwnd(owner), title, text, url);
        }
    }

    private static bool TryWinRtFactory(IntPtr hwnd, string title, string text, string url)
    {
        try
        {
            // Resolves only where the WinRT projection can be loaded under this assembly-qualified
            // name; otherwise the method returns false.
            var dtmType = Type.GetType(
                "Windows.ApplicationModel.DataTransfer.DataTransferManager, Windows, ContentType=WindowsRuntime");
            if (dtmType == null || hwnd == IntPtr.Zero)
                return false;

            object? manager = null;
            var getForWindow = dtmType.GetMethod("GetForWindow", new[] { typeof(IntPtr) });
            if (getForWindow != null)
                manager = getForWindow.Invoke(null, new object?[] { hwnd });

            if (manager == null)
                return false;

            if (!HookDataRequested(manager, title, text, url))
                return false;

            // Prefers the window-specific static, then parameterless ShowShareUI; if neither
            // exists the handler stays attached but false is returned.
            var showForWindow = dtmType.GetMethod("ShowShareUIForWindow", new[] { typeof(IntPtr) });
            if (showForWindow != null)
            {
                showForWindow.Invoke(null, new object?[] { hwnd });
                return true;
            }

            var showNoArg = dtmType.GetMethod("ShowShareUI", Type.EmptyTypes);
            if (showNoArg == null)
                return false;

            showNoArg.Invoke(null, null);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool HookDataRequested(object manager, string title, string text, string url)
    {
        // Drops any earlier subscription so only the latest request's handler is attached to a
        // manager.
        Unhook();

        var ev = manager.GetType().GetEvent("DataRequested");
        if (ev?.EventHandlerType == null)
            return false;

        // The compiled handler captures nothing; it reads these static values only when the OS
        // raises the event.
        ShareCopy.PendingTitle = title;
        ShareCopy.PendingText = text;
        ShareCopy.PendingUrl = url;

        var invoke = ev.EventHandlerType.GetMethod("Invoke");
        if (invoke == null)
            return false;

        // Only two-argument (sender, args) handler shapes such as TypedEventHandler can be built
        // below.
        var pms = invoke.GetParameters();
        if (pms.Length != 2)
            return false;

        var onMethod = typeof(NativeShare).GetMethod(
            nameof(OnDataRequested), BindingFlags.NonPublic | BindingFlags.Static);

        // The handler's delegate type is known only through reflection, so an expression tree
        // builds a lambda of exactly that type, boxes both arguments to object and forwards them
        // to OnDataRequested.
        var sender = Expression.Parameter(pms[0].ParameterType, "sender");
        var args = Expression.Parameter(pms[1].ParameterType, "args");
        var body = Expression.Call(
            onMethod!,
            Expression.Convert(sender, typeof(object)),
            Expression.Convert(args, typeof(object)));
        var lambda = Expression.Lambda(ev.EventHandlerType, body, sender, args);

        _handler = lambda.Compile();
        ev.AddEventHandler(manager, _handler);
        _manager = manager;
        return true;
    }

    private static void Unhook()
    {
        if (_manager == null || _handler == null)
            return;

        try
        {
            var ev = _manager.GetType().GetEvent("DataRequested");
            ev?.RemoveEventHandler(_manager, _handler);
        }
        catch
        {
        }

        _manager = null;
        _handler = null;
    }

    /// <summary>
    /// Dynamic binding reaches args.Request.Data to set the title, text and web link. Exceptions
    /// are swallowed, so a relative or null PendingUrl makes the Uri constructor throw after the
    /// title and text were already set.
    /// </summary>
    private static void OnDataRequested(object? sender, object? args)
    {
        if (args == null)
            return;

        try
        {
            dynamic request = ((dynamic)args).Request;
            dynamic data = request.Data;
            data.Properties.Title = ShareCopy.PendingTitle;
            data.SetText(ShareCopy.PendingText);
            data.SetWebLink(new Uri(ShareCopy.PendingUrl));
        }
        catch
        {
        }
    }

    private static void ShowCopyLinkFallback(IWin32Window? owner, string url)
    {
        const string shareUnavailable = "Share isn't available on this PC. Copy the Mivizo link instead.";

        try
        {
            var copyBtn = new TaskDialogButton("Copy link", true, true);
            var closeBtn = new TaskDialogButton("Close", true, true);

            var page = new TaskDialogPage
            {
                Caption = "TorroRel",
                Heading = "TorroRel",
                Text = shareUnavailable + Environment.NewLine + url,
                Buttons = { copyBtn, closeBtn },
                DefaultButton = copyBtn,
                Icon = TaskDialogIcon.Information,
            };

            // ShowDialog returns the clicked button, so only Copy link copies; Close or dismissing
            // the dialog leaves the clipboard unchanged.
            if (TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner) == copyBtn)
                Clipboard.SetText(url);
        }
        catch
        {
            // Used when the task dialog throws; OK copies the URL, and a clipboard failure there
            // is ignored.
            var result = MessageBox.Show(
                shareUnavailable + Environment.NewLine + url,
                "TorroRel",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);

            if (result == DialogResult.OK)
            {
                try { Clipboard.SetText(url); } catch { }
            }
        }
    }

    /// <summary>
    /// Prefers the top-level form so the sheet belongs to the window rather than a child control. A
    /// Control whose handle is not yet created falls through to owner.Handle, which makes WinForms
    /// create it.
    /// </summary>
    private static IntPtr ResolveHwnd(IWin32Window? owner)
    {
        if (owner is Control c && c.IsHandleCreated)
        {
            var top = c.FindForm();
            if (top is { IsHandleCreated: true })
                return top.Handle;
            return c.Handle;
        }

        return owner?.Handle ?? IntPtr.Zero;
    }
}
