/*
 * Shows portal pages in an embedded WebView2 dialog and closes it with DialogResult OK once a URL
 * shows that the configured flow has finished. The constructor records which capture (sign-in,
 * subscribe or delete) is on and attaches the header chrome. The Load handler initializes the
 * browser, wires its events and navigates to the start URL. NavigationStarting, SourceChanged and
 * NavigationCompleted all pass candidate URLs to the check for the active capture. The shared
 * _completed flag makes the first match the only one that sets Result and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorroRel;

/// <summary>
/// Reusable in-app WebView2 host for portal pages. No external browser.
/// Sign-in, subscribe and delete flows can capture their completion callback.
/// </summary>
internal sealed class PortalWebForm : StyledBackgroundForm
{
    private readonly string _startUrl;
    private readonly bool _captureSso;
    private readonly bool _captureSubscribe;
    private readonly bool _captureDelete;
    private readonly WebView2 _webView = new();
    /// <summary>
    /// Set by whichever completion path matches first. Every completion check returns early once it
    /// is true, so later navigation events cannot replace Result or close the form twice.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Lets NotifyFirstPainted raise the event only once, across both the success path and the
    /// failure path.
    /// </summary>
    private bool _firstPainted;

    /// <summary>Raised once, when the first navigation completes or loading fails.</summary>
    public event EventHandler? FirstPainted;

    /// <summary>Present when <see cref="DialogResult"/> is OK and capture was enabled.</summary>
    public SsoCallback? Result { get; private set; }

    public PortalWebForm(
        string startUrl,
        string title,
        bool captureSso = false,
        bool captureSubscribe = false,
        bool captureDelete = false)
    {
        _startUrl = startUrl;
        _captureSso = captureSso;
        _captureSubscribe = captureSubscribe;
        _captureDelete = captureDelete;

        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = AuthChrome.Client;

        // The header back control routes to OnAppBack, which may navigate within the view instead
        // of closing.
        EmbeddedWebChrome.Attach(this, _webView, title, (_, _) => OnAppBack());
        Load += PortalWebForm_Load;
    }

    private async void PortalWebForm_Load(object? sender, EventArgs e)
    {
        try
        {
            // Must finish before CoreWebView2 is used; the settings, handlers and first navigation
            // below all depend on it.
            await _webView.EnsureCoreWebView2Async();
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            var ua = _webView.CoreWebView2.Settings.UserAgent ?? "";
            // An agent string that already contains either marker is left unchanged. Otherwise the
            // token is appended, and Trim drops the leading space when the original agent was
            // empty.
            if (ua.IndexOf("TorroRel", StringComparison.OrdinalIgnoreCase) < 0
                && ua.IndexOf("Mivizo/", StringComparison.OrdinalIgnoreCase) < 0)
            {
                _webView.CoreWebView2.Settings.UserAgent = (ua + " TorroRel").Trim();
            }

            // Never hand window.open / target=_blank to the system browser —
            // keep every navigation inside this embedded surface.
            _webView.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Marking the request handled stops a new window from opening; the requested URI
                // loads in this same view instead. An empty URI is dropped.
                args.Handled = true;
                if (!string.IsNullOrWhiteSpace(args.Uri))
                {
                    _webView.CoreWebView2.Navigate(args.Uri);
                }
            };

            // The header-hiding script runs after every finished navigation because each new
            // document starts without the injected class and style.
            _webView.CoreWebView2.NavigationCompleted += (_, _) =>
            {
                HidePortalChrome();
                NotifyFirstPainted();
                // Subscribe and delete are checked again here against Source, the URL that is
                // current once the navigation has finished.
                if (_captureSubscribe)
                {
                    _ = CompleteSubscribeIfNeeded(_webView.Source?.ToString());
                }
                else if (_captureDelete)
                {
                    TryCompleteDelete(_webView.Source?.ToString());
                }
            };

            // The flags are tested in the order sign-in, subscribe, delete. When more than one is
            // set, only the first gets the NavigationStarting and SourceChanged handlers.
            if (_captureSso)
            {
                // NavigationStarting offers the target URL before the page loads, and
                // SourceChanged offers the URL that has become current. Either one can complete
                // the flow.
                _webView.CoreWebView2.NavigationStarting += (_, args) => TryComplete(args.Uri);
                _webView.CoreWebView2.SourceChanged += (_, _) => TryComplete(_webView.Source?.ToString());
            }
            else if (_captureSubscribe)
            {
                _webView.CoreWebView2.NavigationStarting += (_, args) => _ = CompleteSubscribeIfNeeded(args.Uri);
                _webView.CoreWebView2.SourceChanged += (_, _) => _ = CompleteSubscribeIfNeeded(_webView.Source?.ToString());
            }
            else if (_captureDelete)
            {
                _webView.CoreWebView2.NavigationStarting += (_, args) => TryCompleteDelete(args.Uri);
                _webView.CoreWebView2.SourceChanged += (_, _) => TryCompleteDelete(_webView.Source?.ToString());
            }

            _webView.CoreWebView2.Navigate(_startUrl);
        }
        catch (Exception ex)
        {
            // Raised here too, so FirstPainted also fires when loading fails, as its summary
            // states.
            NotifyFirstPainted();
            NativeOsDialog.Error(
                FindForm() ?? this,
                "TorroRel",
                $"Couldn't open the Mivizo portal in the app ({ex.Message}). " +
                "Install the WebView2 Runtime, then try again. Mivizo does not open checkout in a separate browser window.");
            // Abort rather than OK leaves Result null for the caller.
            DialogResult = DialogResult.Abort;
            Close();
        }
    }

    private void NotifyFirstPainted()
    {
        if (_firstPainted)
        {
            return;
        }

        _firstPainted = true;
        FirstPainted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>App-header back: web history when safe, else close this dialog — never a browser.</summary>
    private void OnAppBack()
    {
        try
        {
            var core = _webView.CoreWebView2;
            var currentUrl = _webView.Source?.ToString();
            // PortalWebBack.StayInWebView decides whether back stays in the view. If it does, the
            // view goes back in history, or reloads the start URL when there is no history. A null
            // core or any exception falls through to closing with Abort.
            if (core != null && PortalWebBack.StayInWebView(_captureSso, core.CanGoBack, currentUrl))
            {
                if (core.CanGoBack)
                {
                    core.GoBack();
                }
                else if (!string.IsNullOrWhiteSpace(_startUrl))
                {
                    core.Navigate(_startUrl);
                }
                return;
            }
        }
        catch
        {
            // Fall through and close this dialog within the app.
        }

        DialogResult = DialogResult.Abort;
        Close();
    }

    private void HidePortalChrome()
    {
        try
        {
            // The script adds a class to the html and body elements and inserts, only once per
            // document, a style element that hides logo, navbar and header elements. It checks the
            // element id before inserting, so repeated runs do not add duplicate styles. The
            // returned task is discarded.
            _ = _webView.CoreWebView2.ExecuteScriptAsync(
                "(() => {\r\n" +
                "                        document.documentElement.classList.add('is-app-embed');\r\n" +
                "                        if (document.body) document.body.classList.add('is-app-embed');\r\n" +
                "                        if (!document.getElementById('mivizo-app-embed-css')) {\r\n" +
                "                          const style = document.createElement('style');\r\n" +
                "                          style.id = 'mivizo-app-embed-css';\r\n" +
                "                          style.textContent = `\r\n" +
                "                            body.is-app-embed .logo,\r\n" +
                "                            body.is-app-embed .navbar,\r\n" +
                "                            body.is-app-embed nav.navbar,\r\n" +
                "                            body.is-app-embed header.site-header,\r\n" +
                "                            body.is-app-embed .site-header,\r\n" +
                "                            body.is-app-embed .portal-app-header { display: none !important; }\r\n" +
                "                          `;\r\n" +
                "                          document.head.appendChild(style);\r\n" +
                "                        }\r\n" +
                "                      })();");
        }
        catch
        {
            // Portal chrome hiding is cosmetic; auth still completes.
        }
    }

    private void TryComplete(string? url)
    {
        if (_completed || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        if (_captureSso)
        {
            if (!SsoCallback.TryParse(url, out var parsed))
            {
                return;
            }

            // A parsed callback completes the form only if it reports account-not-found or carries
            // a portal token or an ID token. Any other callback URL is ignored and the dialog
            // keeps waiting.
            if (!parsed.IsAccountNotFound
                && string.IsNullOrWhiteSpace(parsed.PortalToken)
                && string.IsNullOrWhiteSpace(parsed.IdToken))
            {
                return;
            }

            Complete(parsed);
            return;
        }

        if (_captureSubscribe)
        {
            _ = CompleteSubscribeIfNeeded(url);
            return;
        }

        if (_captureDelete)
        {
            TryCompleteDelete(url);
        }
    }

    private void TryCompleteDelete(string? url)
    {
        if (_completed || !DeleteAccountCompletion.ShouldComplete(url))
        {
            return;
        }

        // Delete completion carries no callback, so the caller gets DialogResult OK with Result
        // null.
        Complete(null);
    }

    private async Task CompleteSubscribeIfNeeded(string? url)
    {
        if (_completed || !SubscribeCompletion.ShouldComplete(url, out var callback))
        {
            return;
        }

        // _completed is set before the await, so an event that arrives while cookies are being
        // read returns early instead of completing a second time.
        _completed = true;
        var result = callback ?? new SsoCallback { Status = "active" };
        // A checkout id found in the URL replaces the callback's own value; when the URL has none,
        // the callback's value is kept.
        result.CheckoutSession = SubscribeCompletion.CheckoutId(url) ?? result.CheckoutSession;

        try
        {
            // If reading cookies throws, CookieHeader stays unset and completion still goes ahead.
            result.CookieHeader = await ReadPortalCookiesAsync();
        }
        catch
        {
            // Cookie export is best-effort.
        }

        Result = result;
        DialogResult = DialogResult.OK;
        // BeginInvoke posts Close to the message loop, so the WebView2 event now being raised
        // finishes first. Without a window handle BeginInvoke cannot be used, so Close runs
        // directly.
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(Close));
        }
        else
        {
            Close();
        }
    }

    private async Task<string?> ReadPortalCookiesAsync()
    {
        var core = _webView.CoreWebView2;
        if (core is null)
        {
            return null;
        }

        // Cookies for the portal root are joined as a Cookie header value, e.g. "a=1; b=2". The
        // result is null when there is no core or no cookies.
        var cookies = await core.CookieManager.GetCookiesAsync(Global.PortalRoot());
        if (cookies is null || cookies.Count == 0)
        {
            return null;
        }

        var parts = new List<string>(cookies.Count);
        foreach (var cookie in cookies)
        {
            parts.Add($"{cookie.Name}={cookie.Value}");
        }
        return string.Join("; ", parts);
    }

    private void Complete(SsoCallback? callback)
    {
        // Shared by the sign-in and delete paths; the subscribe path repeats the same steps after
        // its cookie read.
        _completed = true;
        Result = callback;
        DialogResult = DialogResult.OK;
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(Close));
        }
        else
        {
            Close();
        }
    }
}
