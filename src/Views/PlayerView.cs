/*
 * Embeds the site's play page for one PlayEntry: WebView2 on Windows, a LinuxWebView on Linux, or
 * a fallback panel with a system-browser button anywhere else. The page gets injected scripts that
 * restyle it, take over its fullscreen buttons and F11/Esc, seek to a start time and post JSON
 * back. OnPageMessage turns those messages into SetFullscreen calls, log lines or the codec hint.
 * Any navigation away from the play page is cancelled and raised as AccountRequested on the UI
 * thread. SetFullscreen owns the two fullscreen flags, pushes the window flag back into the page
 * and reports both through FullscreenChanged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeZo.Models;
using GalmeZo.Network;
using Microsoft.Web.WebView2.Core;

namespace GalmeZo.Views;

public sealed class PlayerView : UserControl
{
    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added back, so a base URL with no slash or
    /// with several both end in a single "/". IsPlayPage and the requestmpd filter build their
    /// prefixes from this value.
    /// </summary>
    private static string SiteUrl => Store.AppSettings.Shared.BaseUrl.TrimEnd('/') + "/";

    /// <summary>页面解码能力探测，结果以 codec 消息回报。</summary>
    private const string CodecCheckScript = @";(function () {
    try {
        var ms = window.MediaSource;
        var hevc = !!ms && MediaSource.isTypeSupported('video/mp4; codecs=""hvc1.1.2.H120.90""');
        var avc = !!ms && MediaSource.isTypeSupported('video/mp4; codecs=""avc1.640028""');
        window.chrome.webview.postMessage(JSON.stringify({ type: 'codec', mse: !!ms, hevc: hevc, avc: avc }));
    } catch (e) {}
})();";

    /// <summary>诊断：转发页面报错，并报告播放环境与清单能否取到。</summary>
    private const string DiagScript = @";(function () {
    function post(o) { try { window.chrome.webview.postMessage(JSON.stringify(o)); } catch (e) {} }
    function str(a) { try { return typeof a === 'object' ? JSON.stringify(a) : String(a); } catch (e) { return String(a); } }
    var oe = console.error;
    console.error = function () {
        try { post({ type: 'log', text: Array.prototype.map.call(arguments, str).join(' ') }); } catch (e) {}
        return oe.apply(console, arguments);
    };
    window.addEventListener('error', function (e) { post({ type: 'log', text: 'window.error ' + e.message }); });

    var r = { type: 'diag', ua: navigator.userAgent, mse: !!window.MediaSource, shaka: typeof shaka };
    try { r.supported = shaka.Player.isBrowserSupported(); } catch (e) { r.supported = 'err ' + e; }
    function t(s) { try { return MediaSource.isTypeSupported(s); } catch (e) { return 'err'; } }
    r.hvc1 = t('video/mp4; codecs=""hvc1.1.2.H120.90""');
    r.hev1 = t('video/mp4; codecs=""hev1.1.6.L93.B0""');
    r.avc1 = t('video/mp4; codecs=""avc1.640028""');
    r.aac = t('audio/mp4; codecs=""mp4a.40.2""');
    var lt = document.querySelector('#videoLoading .video-loading__text');
    r.loading = lt ? lt.textContent : '';
    try {
        if (typeof bitRequest !== 'undefined' && bitRequest.url) {
            r.source = bitRequest.url.split('?')[0];
            var u = new URL(bitRequest.url);
            u.searchParams.append('token', bitRequest.token);
            fetch(u.toString()).then(function (res) { r.manifest = res.status; post(r); })
                .catch(function (e) { r.manifest = '取清单失败 ' + e; post(r); });
            return;
        }
        r.manifest = '页面里没有 bitRequest';
    } catch (e) { r.manifest = 'err ' + e; }
    post(r);
})();";

    /// <summary>
    /// The hint text and the copy button both use this constant, so the copied command matches the
    /// first one shown.
    /// </summary>
    private const string CodecInstallCommand =
        "sudo apt install gstreamer1.0-libav gstreamer1.0-plugins-good gstreamer1.0-plugins-bad";

    private readonly PlayEntry _entry;
    private readonly string _title;
    /// <summary>
    /// EmbedScript truncates this to an int, and only values above zero trigger a seek.
    /// </summary>
    private readonly double _startAt;
    /// <summary>
    /// The constructor sets at most one of _host and _linux, depending on the OS. Every later use
    /// goes through ?., so both being null on the fallback path makes those calls do nothing.
    /// </summary>
    private readonly WebViewHost? _host;
    private readonly LinuxWebView? _linux;
    public PlayEntry Entry => _entry;
    public string MediaTitle => _title;
    private readonly ContentControl _body = new();
    /// <summary>
    /// Assigned in the constructor before any handler that reads it is wired up.
    /// </summary>
    private Border _bar = null!;
    private Border _codecHint = null!;

    /// <summary>
    /// _fullscreen hides the title bar. _windowFullscreen is the flag sent to the page and passed
    /// as FullscreenChanged's second argument. Web fullscreen sets the first flag without the
    /// second.
    /// </summary>
    private bool _fullscreen;
    private bool _windowFullscreen;

    /// <summary>
    /// Receives every http(s) URI that leaves the play page, always on the UI thread via Route.
    /// </summary>
    public event Action<string>? AccountRequested;
    /// <summary>
    /// Arguments are (chromeless, window), in the same order as SetFullscreen.
    /// </summary>
    public event Action<bool, bool>? FullscreenChanged;

    public PlayerView(PlayEntry entry, string title, double startAt = 0)
    {
        _entry = entry;
        _title = title;
        _startAt = startAt;

        // 两形态共用的播放器舞台顶栏：左影片标题、右全屏按钮。
        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        }.Dyn(TextBlock.ForegroundProperty, "text");
        // Both flags are toggled from _fullscreen. From the web-fullscreen state (true,false), a
        // click gives (false,false).
        var fullBtn = Ui.Button(L10nFns.L("全屏"), () => SetFullscreen(!_fullscreen, !_fullscreen));
        fullBtn.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(fullBtn, L10nFns.L("全屏（F11 / Esc 退出）"));
        Grid.SetColumn(titleBlock, 0);
        Grid.SetColumn(fullBtn, 1);
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                titleBlock,
                fullBtn,
            },
        };
        _bar = new Border { Padding = new Thickness(16, 12), Child = bar };

        // 把播放器托起来。Windows 用 WebView2 直接嵌入，Linux 用 WebKitGTK。
        if (OperatingSystem.IsWindows())
        {
            // PrepareAsync runs once the CoreWebView2 exists. If the host fails, the body is
            // replaced with the fallback panel carrying the host's message.
            _host = new WebViewHost(PlayUrl)
            {
                Ready = web => PrepareAsync(web),
            };
            _host.Failed += message => _body.Content = Fallback(message);
            _body.Content = _host;
        }
        else if (OperatingSystem.IsLinux() && LinuxWebView.IsAvailable)
        {
            // The cookie is injected before loading. The three scripts are concatenated and run
            // after load, which is why the seek code in EmbedScript checks readyState.
            _linux = new LinuxWebView(PlayUrl)
            {
                Prepare = w => w.InjectLoginCookieAsync(),
                AfterLoadScript = EmbedScript + CodecCheckScript + DiagScript,
                Navigating = uri =>
                {
                    // Non-http(s) targets, such as the about:blank that Stop navigates to, return
                    // false and are never routed.
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    {
                        return false;
                    }
                    if (IsPlayPage(uri.ToString()))
                    {
                        return false;
                    }
                    // Any other http(s) page is handed to the main window and the method returns
                    // true.
                    Route(uri.ToString());
                    return true;
                },
            };
            _linux.NewWindow += uri => Route(uri.ToString());
            _linux.Message += OnPageMessage;
            _body.Content = _linux;
        }
        else if (OperatingSystem.IsLinux())
        {
            _body.Content = Fallback(LinuxWebView.MissingMessage);
        }
        else
        {
            _body.Content = Fallback(L10nFns.L("播放走 WebView2，只在 Windows 上可用。"));
        }

        _codecHint = BuildCodecHint();
        // Only the exact value "1" forces the hint on. A later codec report on Linux still sets
        // visibility from its own result.
        if (Environment.GetEnvironmentVariable("IXNETIA_CODEC_HINT") == "1")
        {
            _codecHint.IsVisible = true; // 开发者预览
        }

        Grid.SetRow(_bar, 0);
        Grid.SetRow(_codecHint, 1);
        Grid.SetRow(_body, 2);
        // The first two rows size to content, so hiding the bar or the hint collapses its row and
        // gives the space to the body.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children =
            {
                _bar,
                _codecHint,
                _body,
            },
        };

        Content = grid;
    }

    /// <summary>
    /// Because this starts with SiteUrl + "play/", IsPlayPage always accepts the page's own URL.
    /// </summary>
    private string PlayUrl => $"{SiteUrl}play/{_entry.Did}/{_entry.Token}.html?expired={_entry.Expired}";

    /// <summary>
    /// Handlers are registered before the embed script is added. The returned task is the script
    /// registration, so Ready completes once the script is in place.
    /// </summary>
    private Task PrepareAsync(CoreWebView2 web)
    {
        // 页面进入或退出 HTML5 全屏时，客户端跟着切换。
        web.ContainsFullScreenElementChanged += (_, _) =>
        {
            // The flag is read on the WebView callback and then applied on the UI thread. Entering
            // or leaving HTML fullscreen sets both flags together.
            var on = web.ContainsFullScreenElement;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => SetFullscreen(on, on));
        };
        web.WebMessageReceived += (_, e) =>
        {
            string raw;
            try
            {
                // Messages that were not posted as strings make this throw and are dropped.
                raw = e.TryGetWebMessageAsString();
            }
            catch
            {
                return;
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPageMessage(raw));
        };

        // If the filter cannot be added, the failure is only logged, and the page fetches
        // requestmpd from the site itself.
        try
        {
            // 拦截 requestmpd，播放授权改由客户端提供
            web.AddWebResourceRequestedFilter(
                SiteUrl + "user/requestmpd*", CoreWebView2WebResourceContext.Script);
            web.WebResourceRequested += OnRequestMpd;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Ixnetia] 拦截 requestmpd 失败: {ex.Message}");
        }

        web.NewWindowRequested += (_, e) =>
        {
            // Each new-window request is suppressed and its URI passed to Route.
            e.Handled = true; // 客户端把这些标签页换成自己的导航
            Route(e.Uri);
        };
        web.NavigationStarting += (_, e) =>
        {
            // Play pages, including reloads of the current one, navigate normally.
            if (IsPlayPage(e.Uri))
            {
                return;
            }
            e.Cancel = true; // 外链别在播放器里跳，交给主窗口换页
            Route(e.Uri);
        };

        // WebView2 runs this script before the page's own scripts in every new document. Only
        // EmbedScript is added here, so on Windows the codec and diagnostic scripts never run.
        return web.AddScriptToExecuteOnDocumentCreatedAsync(EmbedScript);
    }

    /// <summary>把 requestmpd 截下来，回一份能让 shaka 初始化的脚本。</summary>
    private async void OnRequestMpd(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The deferral keeps the request pending across the await. The finally block completes it
        // on every path, including early return and exceptions.
        var deferral = e.GetDeferral();
        try
        {
            var script = await ApiClient.Shared.PlayScriptAsync(_entry.Did, _entry.Token, _entry.Expired);
            // An empty script, or a sender that is not a CoreWebView2, leaves Response unset, so
            // the request goes to the network as usual.
            if (script.Length == 0 || sender is not CoreWebView2 web)
            {
                return; // 交回页面自己向网站请求
            }
            var bytes = System.Text.Encoding.UTF8.GetBytes(script);
            // The response is served from an in-memory UTF-8 copy of the script with a 200 status.
            e.Response = web.Environment.CreateWebResourceResponse(
                new MemoryStream(bytes), 200, "OK", "Content-Type: text/javascript; charset=utf-8");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Ixnetia] 取播放授权失败: {ex.Message}");
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>埋进页面的脚本，换影片时客户端会重新取。</summary>
    private string EmbedScript => $@"(function () {{
    const css = `
        ul.header, #nav, #navchild, .breadcrumb, #backTop, #bottom,
        .play-episodes, .footer, footer {{ display: none !important; }}
        html, body {{ margin: 0 !important; padding: 0 !important;
                     background: #000 !important; height: 100%; overflow: hidden; }}
        .play-wrap {{ margin: 0 !important; padding: 0 !important; max-width: none !important; }}
        /* 加 :not(.web-fullscreen)：页面自己那套网页全屏样式也带 !important，
           我们别跟它抢，让它照常接管 */
        [data-shaka-player-container]:not(.web-fullscreen) {{
            max-width: none !important; max-height: none !important;
            min-height: 0 !important; height: 100vh !important; margin: 0 !important;
        }}
        [data-shaka-player-container] video {{ max-height: 100% !important; height: 100% !important; }}
    `;
    function apply() {{
        const style = document.createElement('style');
        style.textContent = css;
        (document.head || document.documentElement).appendChild(style);
    }}
    if (document.head) apply();
    else document.addEventListener('DOMContentLoaded', apply);

    /*
     * 全屏：不走 HTML 的 Fullscreen API。
     *
     * 2026-08-30 之前是听 fullscreenchange / WebView2 的
     * ContainsFullScreenElementChanged，结果点了全屏客户端这边什么都收不到，
     * 画面纹丝不动——requestFullscreen() 在 WebView2 里被拒的话，这两个信号
     * 一个都不会来，等于整条链路是哑的。宿主那半已经单独验过是好的
     * （WindowState.FullScreen 生效，窗口确实撑满屏幕）。
     *
     * 所以改成在捕获阶段直接接管那两颗按钮，自己维护状态、自己上报：
     * - shaka 自带的全屏按钮：拦下来不让它调 Fullscreen API，报 fullscreen
     * - 页面自定义的网页全屏按钮：让它照常切自己的 class，我们只上报
     * 这样不依赖浏览器给不给全屏权限，客户端一定收得到。
     */
    let isFull = false;

    function post(msg) {{
        try {{ window.chrome.webview.postMessage(JSON.stringify(msg)); }} catch (e) {{}}
    }}

    /*
     * 只改承载图标连字的那个节点，别动按钮本身。
     * 2026-08-30 之前直接写 btn.textContent，把按钮里的 tooltip 文案等子节点
     * 一起抹掉了，连图标字体的载体也没了——于是图标退化成 ""fullscreen"" 这几个字。
     * 这里先找直接的文本节点，找不到再找图标元素；都没有就不动，
     * 图标状态不对只是小瑕疵，把按钮搞坏才是大事。
     */
    function syncIcon() {{
        const btn = document.querySelector('.shaka-fullscreen-button');
        if (!btn) return;
        const want = isFull ? 'fullscreen_exit' : 'fullscreen';
        for (const node of btn.childNodes) {{
            if (node.nodeType === 3 && node.data.trim().indexOf('fullscreen') === 0) {{
                node.data = want;
                return;
            }}
        }}
        const leaf = btn.querySelector('i, .material-icons-round, .material-icons');
        if (leaf && leaf.children.length === 0) leaf.textContent = want;
    }}

    function setFull(on) {{
        if (isFull === on) return;
        isFull = on;
        post({{ type: 'fullscreen', on: on }});
        syncIcon();
    }}
    // 客户端每次切换全屏都同步过来，页面的全屏按钮和图标跟着对上
    window.ixnetiaSetFull = function (on) {{ isFull = on; syncIcon(); }};

    document.addEventListener('click', function (e) {{
        const node = e.target;
        if (!node || !node.closest) return;
        if (node.closest('.shaka-fullscreen-button')) {{
            // 拦住 shaka 自己那套，避免它去调 requestFullscreen() 然后失败
            e.preventDefault();
            e.stopImmediatePropagation();
            setFull(!isFull);
        }} else if (node.closest('.web-fullscreen-button')) {{
            // 网页全屏由页面自己切 class，等它切完再读一次状态上报
            setTimeout(function () {{
                post({{
                    type: 'webfullscreen',
                    on: document.body.classList.contains('web-fullscreen-active')
                }});
            }}, 0);
        }}
    }}, true);

    // F11、Esc 转给客户端照它的全屏状态处理。此时键盘焦点在页面里，客户端那边收不到按键
    document.addEventListener('keydown', function (e) {{
        if (e.key !== 'F11' && e.key !== 'Escape') return;
        if (e.key === 'F11' || isFull) {{
            e.preventDefault();
            e.stopImmediatePropagation();
        }}
        post({{ type: 'key', key: e.key }});
    }}, true);

    // 双击画面切全屏，和网页端一个习惯
    document.addEventListener('dblclick', function (e) {{
        if (e.target && e.target.closest && e.target.closest('[data-shaka-player-container]')) {{
            setFull(!isFull);
        }}
    }}, true);

    const startAt = {(int)_startAt};
    if (startAt > 0) {{
        function seek() {{
            const video = document.getElementById('video');
            if (!video) return;
            // 2026-11-09 Linux 上这段脚本是页面加载完才执行的，元数据可能已经到了
            if (video.readyState >= 1) {{
                if (video.currentTime < 1) video.currentTime = startAt;
                return;
            }}
            video.addEventListener('loadedmetadata', function () {{
                if (video.currentTime < 1) video.currentTime = startAt;
            }}, {{ once: true }});
        }}
        if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', seek);
        else seek();
    }}
}})();";

    /// <summary>
    /// A case-insensitive prefix test; null is never a play page.
    /// </summary>
    private static bool IsPlayPage(string? uri) =>
        uri is not null && uri.StartsWith(SiteUrl + "play/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or empty URIs are ignored. Posting lets callers on WebView threads raise the event
    /// safely on the UI thread.
    /// </summary>
    private void Route(string? uri)
    {
        if (string.IsNullOrEmpty(uri))
        {
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(() => AccountRequested?.Invoke(uri));
    }

    /// <summary>
    /// Windows reloads immediately. Linux re-injects the login cookie first and completes only
    /// after the reload is issued.
    /// </summary>
    public Task ReloadAsync()
    {
        _host?.Web?.Reload();
        return _linux is null ? Task.CompletedTask : ReloadLinuxAsync();
    }

    /// <summary>
    /// Only sees keys while focus is on the Avalonia side. Keys pressed inside the page arrive as
    /// "key" messages, and OnPageMessage applies the same rules.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.Key)
        {
            case Key.F11:
                SetFullscreen(!_fullscreen, !_fullscreen);
                e.Handled = true;
                break;
            // Esc only leaves fullscreen. When not fullscreen, it is left unhandled for other
            // controls.
            case Key.Escape when _fullscreen:
                SetFullscreen(chromeless: false, window: false);
                e.Handled = true;
                break;
        }
    }

    /// <summary>暂停页面里的视频。</summary>
    public void Pause()
    {
        try
        {
            // The optional call makes the script do nothing on a page without a #video element.
            _host?.Web?.ExecuteScriptAsync("document.getElementById('video')?.pause()");
            _linux?.RunScriptAsync("document.getElementById('video')?.pause()");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Ixnetia] 暂停失败: {ex.Message}");
        }
    }

    /// <summary>当前无额外动作，留作接口。</summary>
    public Task StartAsync() => Task.CompletedTask;

    // ── WebView2 → native 消息 ────────────────────────────────────

    private void OnPageMessage(string raw)
    {
        // Every message is logged raw before parsing, so malformed ones still leave a trace.
        Log($"页面消息: {raw}");
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A missing "type" or any JSON error throws and is swallowed by the catch below.
            var type = root.GetProperty("type").GetString();
            if (type == "codec")
            {
                OnCodecReport(root);
                return;
            }
            if (type is "diag" or "log")
            {
                // A diag report is logged as its whole raw JSON. A log message is logged by its
                // text, or the raw JSON if it has no text.
                Log((type == "diag" ? L10nFns.L("诊断: ") : L10nFns.L("页面报错: ")) +
                    (type == "log" && root.TryGetProperty("text", out var t) ? t.GetString() : raw));
                return;
            }
            if (type == "key")
            {
                // F11 when windowed gives (true,true) and F11 in fullscreen gives (false,false).
                // Esc in fullscreen gives (false,false), and Esc when windowed does nothing,
                // matching OnKeyDown.
                var f11 = root.GetProperty("key").GetString() == "F11";
                if (f11 || _fullscreen) SetFullscreen(f11 && !_fullscreen, f11 && !_fullscreen);
                return;
            }
            // Every remaining type must carry a boolean "on" or it throws and is ignored. Unknown
            // types that do carry one fall through the switch.
            var on = root.GetProperty("on").GetBoolean();
            switch (type)
            {
                case "fullscreen":
                    SetFullscreen(on, on);
                    break;
                case "webfullscreen":
                    // Web fullscreen hides the bar but keeps the window flag false, so the page's
                    // own fullscreen icon stays in its windowed state.
                    SetFullscreen(on, false);
                    break;
            }
        }
        catch { /* 未知消息，忽略 */ }
    }

    // ── 诊断：播放器进程关掉就没了，留一份根因 ─────────────────

    private static void Log(string line)
    {
        try
        {
            // The log goes to IxneTia/logs/player.log under LocalApplicationData. Each line is
            // prefixed with a time of day only.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxneTia", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "player.log"),
                $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { /* 写不了就算了 */ }
    }

    /// <summary>
    /// Returning when nothing changed ends the echo loop. The page posts fullscreen, this calls
    /// ixnetiaSetFull, and that function only stores the state without posting again.
    /// </summary>
    private void SetFullscreen(bool chromeless, bool window)
    {
        if (_fullscreen == chromeless && _windowFullscreen == window)
        {
            return;
        }
        _fullscreen = chromeless;
        _windowFullscreen = window;
        _bar.IsVisible = !chromeless;
        // The guard makes the call a no-op on a page where the embed script has not defined
        // ixnetiaSetFull. Only the window flag is sent.
        var sync = $"window.ixnetiaSetFull && ixnetiaSetFull({(window ? "true" : "false")})";
        _host?.Web?.ExecuteScriptAsync(sync);
        _linux?.RunScriptAsync(sync);
        Log($"切换全屏 chromeless={chromeless} window={window}");
        FullscreenChanged?.Invoke(chromeless, window);
        _host?.ResyncSoon();
    }

    public void Stop()
    {
        // 退出时收回窗口，别带着无边框和全屏进大厅
        SetFullscreen(false, false);
        _host?.Close();
        // 清掉视频状态而不是停在末帧。Posted so that it runs after a new player's view has been
        // attached: its decision waits on the UI thread, which a view being created makes wait on GTK.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _linux?.Navigate("about:blank"), Avalonia.Threading.DispatcherPriority.Background);
    }

    private async Task ReloadLinuxAsync()
    {
        // 重登后新会话的授权要顶掉旧的
        await _linux!.InjectLoginCookieAsync();
        // _linux is non-null here because ReloadAsync only calls this when it is set.
        _linux.Reload();
    }

    // ── 解码能力提示（Linux）──────────────────

    private void OnCodecReport(System.Text.Json.JsonElement root)
    {
        // A missing field counts as false. A non-boolean value throws, and the caller's catch
        // ignores it.
        var mse = root.TryGetProperty("mse", out var m) && m.GetBoolean();
        var hevc = root.TryGetProperty("hevc", out var h) && h.GetBoolean();
        var avc = root.TryGetProperty("avc", out var a) && a.GetBoolean();
        Log($"解码能力 mse={mse} hevc={hevc} avc={avc}");
        // The hint shows unless both MSE and HEVC are supported; AVC support is only logged. For
        // example, mse=true, hevc=false, avc=true shows the hint.
        _codecHint.IsVisible = !(mse && hevc);
    }

    /// <summary>
    /// The hint starts hidden, and only the environment variable or a codec report makes it
    /// visible.
    /// </summary>
    private Border BuildCodecHint()
    {
        var title = new TextBlock
        {
            Text = L10nFns.L("系统缺少 H.265 视频解码器，大部分影片会显示「加载失败」。装上 GStreamer 解码插件后重启客户端即可：\n") +
                   CodecInstallCommand + "\n（Fedora：sudo dnf install gstreamer1-libav；Arch：sudo pacman -S gst-libav）",
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        }.Dyn(TextBlock.ForegroundProperty, "text");

        // The task is discarded because CopyInstallCommandAsync catches its own errors.
        var copy = Ui.Button(L10nFns.L("复制命令"), () => _ = CopyInstallCommandAsync());
        var external = Ui.Button(L10nFns.L("用系统浏览器打开"), OpenExternal, primary: true);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { copy, external },
        };

        Grid.SetColumn(title, 0);
        Grid.SetColumn(buttons, 1);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { title, buttons },
        };
        return new Border
        {
            IsVisible = false,
            Padding = new Thickness(16, 10),
            Margin = new Thickness(16, 0, 16, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(0x26, 0xF5, 0xA6, 0x23)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, 0xF5, 0xA6, 0x23)),
            Child = grid,
        };
    }

    private async Task CopyInstallCommandAsync()
    {
        try
        {
            // With no TopLevel or clipboard, nothing is copied and nothing is reported.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(CodecInstallCommand);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Ixnetia] 复制失败: {ex.Message}");
        }
    }

    private void OpenExternal()
    {
        try
        {
            // Shell execution hands the play URL to the system's default handler instead of
            // starting it as a program.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(PlayUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Ixnetia] 打开浏览器失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Used when no embedded player can run or the WebView2 host fails. It always offers the same
    /// system-browser button as the codec hint.
    /// </summary>
    private Control Fallback(string message)
    {
        var open = Ui.Button(L10nFns.L("用系统浏览器打开"), OpenExternal, primary: true);
        open.HorizontalAlignment = HorizontalAlignment.Center;
        return new Panel
        {
            Background = Brushes.Black,
            Children =
            {
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = message,
                            FontSize = 13.5,
                            MaxWidth = 520,
                            TextAlignment = TextAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                        }.Dyn(TextBlock.ForegroundProperty, "textDim"),
                        open,
                    },
                },
            },
        };
    }
}
