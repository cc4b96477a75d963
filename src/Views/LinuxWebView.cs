/*
 * Hosts a native WebKitGTK web view inside an Avalonia control and holds back the first load until
 * the view's adapter exists and the Prepare callback has finished. Navigate and NavigateToString
 * only queue a target, and Flush loads it once the view is ready. After each successful load, a
 * shim that routes chrome.webview.postMessage to invokeCSharpAction is injected, followed by an
 * optional extra script. Page messages and new-window requests are raised as events on the UI
 * thread. Login cookies from the API client can be copied into the view's cookie manager.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GalmeZo.Views;

/// <summary>
/// Avalonia WebView（WebKitGTK）包装：页面消息桥接 & 登录 cookie 注入。
/// 构造顺序硬性：先 <see cref="Prepare"/> 再载入 URL。
/// </summary>
public sealed class LinuxWebView : UserControl
{
    /// <summary>
    /// 桥接垫片：页面调用 chrome.webview.postMessage 时转给 invokeCSharpAction。
    /// </summary>
    private const string BridgeShim =
        "(function(){if(!window.chrome)window.chrome={};if(!window.chrome.webview)window.chrome.webview="
        + "{postMessage:function(m){if(window.invokeCSharpAction)window.invokeCSharpAction(m);}};})();";

    private readonly NativeWebView _web = new() { Background = Avalonia.Media.Brushes.Black };
    /// <summary>
    /// At most one of the pending URL or pending HTML is set: each navigate method clears the other
    /// one, and Flush consumes whichever is set once.
    /// </summary>
    private Uri? _pendingUrl;
    private (string Html, Uri BaseUrl)? _pendingHtml;
    /// <summary>
    /// Becomes true only after the AdapterCreated handler has awaited Prepare; until then,
    /// navigation requests are only stored.
    /// </summary>
    private bool _ready;

    public event Action<string>? Message;
    public event Action<Uri>? NewWindow;

    /// <summary>必须在载入 URL 之前 await 完的准备步骤。</summary>
    public Func<LinuxWebView, Task>? Prepare;
    /// <summary>每次页面载入成功后注入的脚本。</summary>
    public string? AfterLoadScript;
    /// <summary>导航过滤：返回 true 取消本次导航。</summary>
    public Func<Uri, bool>? Navigating;

    /// <summary>
    /// Probed once, on first access; false on non-Linux systems or when the library cannot be
    /// loaded.
    /// </summary>
    private static readonly Lazy<bool> Available = new(() =>
        OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libwebkit2gtk-4.1.so.0", out _));

    public static bool IsAvailable => Available.Value;
    public static string MissingMessage => L10nFns.L(
            "需要系统组件 WebKitGTK 4.1 才能在客户端里显示网页和播放。\n")
        + "Ubuntu / Debian：sudo apt install libwebkit2gtk-4.1-0\n"
        + "Fedora：sudo dnf install webkit2gtk4.1\nArch：sudo pacman -S webkit2gtk-4.1";

    public LinuxWebView(string? url = null)
    {
        // new Uri throws on a relative or malformed string, so a bad url makes the constructor
        // fail.
        if (!string.IsNullOrEmpty(url)) _pendingUrl = new Uri(url);

        // 持久化数据放在本地数据/缓存目录；DevTools 仅在环境变量显式设置时打开。
        _web.EnvironmentRequested += (_, e) =>
        {
            // DevTools are enabled only when the variable is exactly "1".
            e.EnableDevTools = Environment.GetEnvironmentVariable("IXNETIA_DEVTOOLS") == "1";
            if (e is Avalonia.Platform.GtkWebViewEnvironmentRequestedEventArgs ge)
            {
                ge.BaseDataDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxneTia", "webview");
                ge.BaseCacheDirectory = Path.Combine(Store.AppPlatform.CacheRoot, "IxneTia", "webview");
            }
        };

        _web.AdapterCreated += async (_, _) =>
        {
            try
            {
                // Prepare failures are logged and swallowed, so the queued page still loads
                // afterwards.
                if (Prepare != null) await Prepare(this);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Ixnetia] 网页准备失败: {ex.Message}");
            }

            // Flushes whatever the constructor or earlier Navigate calls queued while the view was
            // not ready.
            _ready = true;
            Flush();
        };

        _web.NavigationStarted += (_, e) =>
        {
            // Cancels only when the filter returns true; with no filter, or a false result,
            // navigation continues.
            if (e.Request is { } uri && Navigating?.Invoke(uri) == true) e.Cancel = true;
        };

        _web.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled keeps the native view from opening its own window;
            // requests without a URI are dropped.
            e.Handled = true;
            if (e.Request is { } uri)
                Dispatcher.UIThread.Post(() => NewWindow?.Invoke(uri));
        };

        _web.NavigationCompleted += async (_, e) =>
        {
            // Failed loads get neither the shim nor AfterLoadScript.
            if (!e.IsSuccess) return;
            try
            {
                // The shim runs first so that AfterLoadScript can call chrome.webview.postMessage;
                // its guards leave any existing chrome objects in place.
                await _web.InvokeScript(BridgeShim);
                if (!string.IsNullOrEmpty(AfterLoadScript))
                    await _web.InvokeScript(AfterLoadScript);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Ixnetia] 页面脚本执行失败: {ex.Message}");
            }
        };

        _web.WebMessageReceived += (_, e) =>
        {
            // Posted to the UI thread so handlers can touch controls; null bodies are ignored.
            if (e.Body is { } msg) Dispatcher.UIThread.Post(() => Message?.Invoke(msg));
        };

        Content = _web;
    }

    public void Navigate(string url)
    {
        _pendingHtml = null;
        _pendingUrl = new Uri(url);
        Flush();
    }

    public void NavigateToString(string html, string baseUrl)
    {
        _pendingUrl = null;
        _pendingHtml = (html, new Uri(baseUrl));
        Flush();
    }

    private void Flush()
    {
        if (!_ready) return;
        if (_pendingHtml is { } h) { _pendingHtml = null; _web.NavigateToString(h.Html, h.BaseUrl); }
        else if (_pendingUrl is { } u) { _pendingUrl = null; _web.Navigate(u); }
    }

    public void Reload() => _web.Refresh();
    public void GoBack() => _web.GoBack();
    public Task<string?> RunScriptAsync(string script) => _web.InvokeScript(script);

    // ===== Cookie 注入：经 CookieManager 种入登录 cookie =====
    public async Task InjectLoginCookieAsync()
    {
        // Does nothing when logged out; a missing cookie manager below also ends the call
        // silently.
        if (!Store.AuthStore.Shared.IsLoggedIn) return;
        try
        {
            var manager = _web.TryGetCookieManager();
            if (manager == null) return;

            var c = await Network.ApiClient.Shared.WebCookieAsync();
            foreach (var item in c.Items)
            {
                if (string.IsNullOrEmpty(item.Name)) continue;
                try
                {
                    // Every cookie uses path "/", the response's shared domain and its
                    // Unix-seconds expiry converted to UTC; a null value becomes an empty string.
                    manager.AddOrUpdateCookie(new System.Net.Cookie(item.Name, item.Value ?? "", "/", c.Domain)
                    {
                        Expires = DateTimeOffset.FromUnixTimeSeconds(c.Expires).UtcDateTime
                    });
                }
                catch (System.Net.CookieException ex)
                {
                    // 跳过这一个，别让整次注入失败
                    Console.Error.WriteLine($"[Ixnetia] Cookie {item.Name} 种不进去: {ex.Message}");
                }
            }
        }
        catch { }
    }
}
