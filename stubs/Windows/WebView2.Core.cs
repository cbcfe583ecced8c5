// Stand-in for the core of the Microsoft.Web.WebView2 package, which needs Windows and the Edge
// WebView2 runtime: navigation is a plain HTTP(S) GET that follows redirects itself, keeps cookies
// and back history, and raises the WebView2 events on the caller's (UI) thread. No scripts run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Loads pages for a WebView2 control and reports navigation events.</summary>
public sealed class CoreWebView2 : IDisposable
{
    private const int MaxRedirects = 10;
    private readonly Action<string> _show;
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;
    private readonly Stack<string> _back = new();
    private int _generation;

    internal CoreWebView2(Action<string> show)
    {
        _show = show;
        _http = new HttpClient(new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = false,
        });
        CookieManager = new CoreWebView2CookieManager(_cookies);
    }

    /// <summary>Browser settings.</summary>
    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>Cookies kept by this view.</summary>
    public CoreWebView2CookieManager CookieManager { get; }

    /// <summary>True when there is a page to go back to.</summary>
    public bool CanGoBack => _back.Count > 0;

    internal Uri? Source { get; private set; }

    /// <summary>Raised before each request, redirects included; set Cancel to stop.</summary>
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    /// <summary>Raised when the shown page's URL changes.</summary>
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    /// <summary>Raised when a navigation ends, successfully or not.</summary>
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    /// <summary>Declared for compatibility: pages here never open windows, so it is never raised.</summary>
#pragma warning disable CS0067 // kept so callers can subscribe
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

    /// <summary>Starts loading <paramref name="uri"/>; events follow on this thread.</summary>
    public void Navigate(string uri) => _ = LoadAsync(uri, true);

    /// <summary>Loads the previous page again.</summary>
    public void GoBack()
    {
        if (_back.Count > 0)
            _ = LoadAsync(_back.Pop(), false);
    }

    /// <summary>No script engine: completes with "null".</summary>
    public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");

    private async Task LoadAsync(string uri, bool pushHistory)
    {
        var generation = ++_generation;
        var url = uri;
        int status = 0;
        try
        {
            // Like the real control, Navigate returns before any event is raised.
            await Task.Yield();
            for (var hop = 0; ; hop++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(url);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel || generation != _generation)
                    return;
                if (!Uri.TryCreate(url, UriKind.Absolute, out var target)
                    || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                    throw new NotSupportedException("Only http and https pages can be shown here: " + url);
                if (hop > MaxRedirects)
                    throw new HttpRequestException("Too many redirects.");

                using var request = new HttpRequestMessage(HttpMethod.Get, target);
                request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using var response = await _http.SendAsync(request);
                var html = await response.Content.ReadAsStringAsync();
                if (generation != _generation)
                    return;
                status = (int)response.StatusCode;
                if (status is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    url = new Uri(target, location).AbsoluteUri;
                    continue;
                }

                if (pushHistory && Source is not null)
                    _back.Push(Source.AbsoluteUri);
                Source = target;
                SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(true));
                var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                _show((Clean(title.Groups[1].Value) + "\n\n" + PlainText(html)).Trim());
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status is >= 200 and < 300, status));
                // A <meta http-equiv="refresh"> reloads the page (or its url) after the delay, as
                // a browser does, unless another navigation has started by then.
                var refresh = Regex.Match(html, @"<meta\s+http-equiv=[""']?refresh[""']?\s+content=[""']?(\d+)\s*(?:;\s*url=([^""'>]+))?", RegexOptions.IgnoreCase);
                if (refresh.Success)
                {
                    await Task.Delay(TimeSpan.FromSeconds(int.Parse(refresh.Groups[1].Value)));
                    if (generation == _generation)
                        _ = LoadAsync(refresh.Groups[2].Success ? new Uri(target, WebUtility.HtmlDecode(refresh.Groups[2].Value.Trim())).AbsoluteUri : target.AbsoluteUri, false);
                }
                return;
            }
        }
        catch (Exception ex)
        {
            if (generation != _generation)
                return;
            _show("Couldn't open " + url + "\n\n" + ex.Message);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, status));
        }
    }

    private static string PlainText(string html)
    {
        const RegexOptions o = RegexOptions.Singleline | RegexOptions.IgnoreCase;
        var s = Regex.Replace(html, @"<!--.*?-->", " ", o);
        s = Regex.Replace(s, @"<(head|script|style|noscript|template)\b[^>]*>.*?</\1\s*>", " ", o);
        s = Regex.Replace(s, @"</?(br|p|div|li|tr|td|th|h[1-6]|section|article|header|footer|form|table)\b[^>]*>", "\n", o);
        s = Regex.Replace(s, @"<[^>]*>", "");
        var lines = s.Split('\n').Select(Clean).Where(line => line.Length > 0);
        return string.Join("\n", lines);
    }

    private static string Clean(string text) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " ")), @"\s+", " ").Trim();

    /// <summary>Stops pending refreshes and releases the HTTP client.</summary>
    public void Dispose()
    {
        _generation++;
        _http.Dispose();
    }
}

/// <summary>Settings of a <see cref="CoreWebView2"/>.</summary>
public sealed class CoreWebView2Settings
{
    /// <summary>Recorded only; the text view has its own context menu.</summary>
    public bool AreDefaultContextMenusEnabled { get; set; } = true;

    /// <summary>User-Agent header sent with each request.</summary>
    public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) WebView2Stub";
}

/// <summary>Reads the cookies of a <see cref="CoreWebView2"/>.</summary>
public sealed class CoreWebView2CookieManager
{
    private readonly CookieContainer _cookies;

    internal CoreWebView2CookieManager(CookieContainer cookies) => _cookies = cookies;

    /// <summary>Cookies that would be sent to <paramref name="uri"/>; empty for a bad URL.</summary>
    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
    {
        var list = new List<CoreWebView2Cookie>();
        if (Uri.TryCreate(uri, UriKind.Absolute, out var target))
        {
            foreach (Cookie cookie in _cookies.GetCookies(target))
                list.Add(new CoreWebView2Cookie(cookie.Name, cookie.Value));
        }
        return Task.FromResult(list);
    }
}

/// <summary>One cookie.</summary>
public sealed class CoreWebView2Cookie
{
    internal CoreWebView2Cookie(string name, string value) => (Name, Value) = (name, value);

    /// <summary>Cookie name.</summary>
    public string Name { get; }
    /// <summary>Cookie value.</summary>
    public string Value { get; set; }
}

/// <summary>Arguments of <see cref="CoreWebView2.NavigationStarting"/>.</summary>
public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    /// <summary>URL about to be requested.</summary>
    public string Uri { get; }
    /// <summary>Set to stop the navigation.</summary>
    public bool Cancel { get; set; }
}

/// <summary>Arguments of <see cref="CoreWebView2.NavigationCompleted"/>.</summary>
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode) =>
        (IsSuccess, HttpStatusCode) = (isSuccess, httpStatusCode);

    /// <summary>True for a 2xx response.</summary>
    public bool IsSuccess { get; }
    /// <summary>Final HTTP status, or 0 when no response came.</summary>
    public int HttpStatusCode { get; }
}

/// <summary>Arguments of <see cref="CoreWebView2.SourceChanged"/>.</summary>
public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
{
    internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) => IsNewDocument = isNewDocument;

    /// <summary>Always true here: each navigation loads a new document.</summary>
    public bool IsNewDocument { get; }
}

/// <summary>Arguments of <see cref="CoreWebView2.NewWindowRequested"/>.</summary>
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    /// <summary>URL the new window would open.</summary>
    public string Uri { get; }
    /// <summary>Set when the handler dealt with the request.</summary>
    public bool Handled { get; set; }
}
