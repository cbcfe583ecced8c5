// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package, which needs Windows and
// the Edge WebView2 runtime: pages are fetched over HTTP(S) and shown as read-only plain text.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>A control that loads pages and shows their title and text; scripts never run.</summary>
public class WebView2 : Control
{
    // Sized in OnResize rather than docked: Mono's multiline TextBox keeps a one-line height when
    // docked inside a plain Control.
    private readonly TextBox _view = new()
    {
        Multiline = true,
        ReadOnly = true,
        WordWrap = true,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.None,
        BackColor = SystemColors.Window,
    };
    private CoreWebView2? _core;

    /// <summary>Creates the control.</summary>
    public WebView2() => Controls.Add(_view);

    /// <summary>The browser core; null until <see cref="EnsureCoreWebView2Async"/> has run.</summary>
    public CoreWebView2 CoreWebView2 => _core!;

    /// <summary>URL of the page shown; setting it navigates there.</summary>
    public Uri? Source
    {
        get => _core?.Source;
        set
        {
            if (value is null)
                return;
            _ = EnsureCoreWebView2Async();
            _core!.Navigate(value.OriginalString);
        }
    }

    /// <summary>Creates <see cref="CoreWebView2"/> for this control. The environment is ignored.</summary>
    public Task EnsureCoreWebView2Async(object? environment = null)
    {
        _core ??= new CoreWebView2(Show);
        return Task.FromResult(true);
    }

    private void Show(string text) => _view.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");

    /// <inheritdoc/>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _view.Bounds = ClientRectangle;
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _core?.Dispose();
        base.Dispose(disposing);
    }
}
