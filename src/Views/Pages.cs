/*
 * Four code-built pages: a paged coin ledger, a continue-watching list, a VIP exchange page and an
 * in-app web page. The ledger and watching pages start with a loading placeholder in a
 * ContentControl. Their LoadAsync fetches from ApiClient.Shared and swaps in an empty state, a
 * built list, or an error view whose retry calls LoadAsync again. The exchange page posts a plan's
 * cost, refreshes AuthStore and then calls the owner's callback. The web page picks an embedded
 * browser by operating system, or falls back to a prompt to open the system browser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeZo.Models;
using GalmeZo.Network;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>BT币账单（带 Pager）。</summary>
public sealed class GoldLogView : UserControl
{
    /// <summary>
    /// The single slot whose Content is replaced wholesale on every load: loading, empty, error, or
    /// the finished scroll view.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// 1-based page number. The Pager callback sets it before reloading, and the error retry reuses
    /// it, so a failure after paging retries that same page.
    /// </summary>
    private int _page = 1;

    public GoldLogView() { _body.Content = Ui.Loading("加载中…"); Content = _body; }

    public async Task LoadAsync()
    {
        try
        {
            // meta goes only to the Pager, together with _page, so the pager can draw its
            // position.
            var (logs, meta) = await ApiClient.Shared.GoldLogAsync(_page);
            // An empty page replaces the whole view, so no header and no pager are shown in that
            // state.
            if (logs.Count == 0) { _body.Content = Ui.Empty(L10nFns.L("还没有 BT币 变动记录")); return; }
            var list = new StackPanel();
            list.Children.Add(HeaderRow());
            foreach (var log in logs)
            {
                // A 1-pixel divider goes before every row, including one between the header and
                // the first row, so n logs give n dividers.
                list.Children.Add(new Border { Height = 1 }.Dyn(Border.BackgroundProperty, "borderSoft"));
                list.Children.Add(LogRow(log));
            }
            // Horizontal scrolling is disabled so the star-width remark column gets a bounded
            // width and its wrapping text actually wraps.
            _body.Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 12, Margin = new Thickness(24),
                    Children =
                    {
                        Ui.SectionHeader(L10nFns.L("BT币账单")),
                        new TextBlock { Text = L10nFns.L("签到、下载、充值、兑换等 BT币 变动明细"), FontSize = 12.5 }.Dyn(TextBlock.ForegroundProperty, "textDim"),
                        list,
                        new Pager(meta, _page, p => { _page = p; LoadAsync(); }),
                    },
                },
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
        }
        catch (Exception ex) { _body.Content = Ui.Error(ex.Message, () => LoadAsync()); }
    }

    /// <summary>
    /// HeaderRow and LogRow share this so their columns line up. There are three fixed widths, a
    /// star column that takes the remaining width for the remark, and a fixed time column. The five
    /// entries match the five titles and the five cells.
    /// </summary>
    private static readonly string Columns = "90,110,110,*,140";

    private static Control HeaderRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Margin = new Thickness(0, 0, 0, 8) };
        // The order must match the cell order in LogRow, because index i becomes column i.
        string[] titles = [L10nFns.L("类型"), L10nFns.L("BT币扣增"), L10nFns.L("最后数量"), L10nFns.L("备注"), L10nFns.L("记录时间")];
        for (int i = 0; i < titles.Length; i++)
        {
            var t = new TextBlock { Text = titles[i], FontSize = 12, FontWeight = FontWeight.SemiBold }.Dyn(TextBlock.ForegroundProperty, "textFaint");
            Grid.SetColumn(t, i);
            grid.Children.Add(t);
        }
        return grid;
    }

    private static Control LogRow(GoldLog log)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Margin = new Thickness(0, 9) };
        // The amount cell joins Sign and Gold as text and picks the "accent" key for income and
        // "error" otherwise. Numeric cells use a monospace stack so the digits align across rows.
        Control[] cells =
        [
            new TextBlock { Text = log.TypeName, FontSize = 13 }.Dyn(TextBlock.ForegroundProperty, "text"),
            new TextBlock { Text = log.Sign + log.Gold, FontSize = 13, FontWeight = FontWeight.SemiBold, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace") }
                .Dyn(TextBlock.ForegroundProperty, log.IsIncome ? "accent" : "error"),
            new TextBlock { Text = log.Balance.ToString(), FontSize = 13, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace") }.Dyn(TextBlock.ForegroundProperty, "textDim"),
            new TextBlock { Text = log.Explain, FontSize = 12.5, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textDim"),
            new TextBlock { Text = Ui.DateText(log.Created, "yyyy-MM-dd HH:mm"), FontSize = 12, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace") }.Dyn(TextBlock.ForegroundProperty, "textFaint"),
        ];
        // Each cell is placed by its array index, so the array order alone decides which column it
        // lands in.
        for (int i = 0; i < cells.Length; i++) { Grid.SetColumn(cells[i], i); grid.Children.Add(cells[i]); }
        return grid;
    }
}

/// <summary>继续观看（默认播放记录）。</summary>
public sealed class WatchingView : UserControl
{
    /// <summary>
    /// The owner's callbacks. _onPlay receives the entry plus a display title built from the title
    /// and episode; _onSelect receives the item's Did when the title is clicked.
    /// </summary>
    private readonly Action<PlayEntry, string> _onPlay;
    private readonly Action<string> _onSelect;
    private readonly ContentControl _body = new();

    public WatchingView(Action<PlayEntry, string> onPlay, Action<string> onSelect)
    {
        _onPlay = onPlay; _onSelect = onSelect;
        _body.Content = Ui.Loading("加载中…");
        Content = _body;
    }

    public async Task LoadAsync()
    {
        try
        {
            var items = await ApiClient.Shared.WatchingAsync();
            if (items.Count == 0) { _body.Content = Ui.Empty(L10nFns.L("还没有观看记录")); return; }
            var list = new StackPanel { Spacing = 10 };
            foreach (var item in items) list.Children.Add(Row(item));
            _body.Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 12, Margin = new Thickness(24),
                    Children =
                    {
                        Ui.SectionHeader(L10nFns.L("继续观看")),
                        list,
                    },
                },
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
        }
        catch (Exception ex) { _body.Content = Ui.Error(ex.Message, () => LoadAsync()); }
    }

    private Control Row(WatchingItem item)
    {
        // Fixed 60×90 poster box; it sits in the Auto column, so the box size sets that column's
        // width.
        var poster = new Border
        {
            Width = 60, Height = 90,
            Child = new AsyncImage { Url = item.Image, CornerRadius = new CornerRadius(6) },
        };
        var title = new TextBlock { Text = item.Title, FontSize = 14, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) }
            .Dyn(TextBlock.ForegroundProperty, "text");
        title.PointerPressed += (_, _) => _onSelect(item.Did);

        // With Percent present, the line adds the duration and a whole-number percentage; for
        // example, 0.42 formats as 42%. Without it, only the episode and position appear.
        var progress = new TextBlock { Text = item.Percent is { } pct
            ? L10nFns.L($"第 {item.Episode} 集 · 看到 {Clock(item.Pos)} / {Clock(item.Duration)}（{pct * 100:0}%）")
            : L10nFns.L($"第 {item.Episode} 集 · 看到 {Clock(item.Pos)}"), FontSize = 12 }.Dyn(TextBlock.ForegroundProperty, "textDim");
        // Display only: the same Percent feeds the bar, with 0 when it is absent.
        var bar = new SeekBar { Interactive = false, Height = 6, Value = item.Percent ?? 0, HorizontalAlignment = HorizontalAlignment.Stretch };

        var resume = Ui.Button(L10nFns.L("继续播放"), () => _onPlay(item.PlayEntry, L10nFns.L($"{item.Title} 第{item.Episode}集")), filled: true);
        resume.VerticalAlignment = VerticalAlignment.Center;
        var info = new StackPanel { Spacing = 7, VerticalAlignment = VerticalAlignment.Center, Children = { title, progress, bar } };

        // The poster and the button size to their content, and the info column takes the rest, so
        // long titles get trimmed with an ellipsis.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(poster, 0);
        info.Margin = new Thickness(14, 0);
        Grid.SetColumn(info, 1);
        Grid.SetColumn(resume, 2);
        grid.Children.Add(poster);
        grid.Children.Add(info);
        grid.Children.Add(resume);

        return new Border { Padding = new Thickness(14), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = grid }
            .Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "borderSoft");
    }

    /// <summary>
    /// Hours appear only from one hour up. For example, 125 seconds gives "2:05" and 3725 seconds
    /// gives "1:02:05".
    /// </summary>
    private static string Clock(int seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }
}

/// <summary>用 BT币 兑换尊享会员。</summary>
public sealed class VipExchangeView : UserControl
{
    private readonly Action _onExchanged;
    private readonly StackPanel _root;

    public VipExchangeView(Action onExchanged)
    {
        _onExchanged = onExchanged;
        var cards = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        (int cost, int months)[] plans = [(150, 1), (700, 6), (1200, 12)];
        // Each plan is a (cost, months) pair. Only cost is sent to the server; months is used just
        // for the card label and the success message.
        foreach (var (cost, months) in plans) cards.Children.Add(PlanCard(cost, months));

        // The balance and VIP expiry are read once here, so this text stays fixed. _onExchanged is
        // the owner's cue to rebuild after an exchange.
        var user = AuthStore.Shared.User;
        _root = new StackPanel
        {
            Spacing = 12, Margin = new Thickness(24),
            Children =
            {
                Ui.SectionHeader(L10nFns.L("兑换尊享会员")),
                new TextBlock
                {
                    Text = L10nFns.L($"当前余额 {user?.Gold ?? 0} BT币") +
                           (user is { IsVip: true }
                               ? L10nFns.L("，会员有效期至 " + Ui.DateText(user.VipExpired, "yyyy-MM-dd") + "（兑换会在此基础上顺延）")
                               : ""),
                    FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                }.Dyn(TextBlock.ForegroundProperty, "textDim"),
                cards,
                _message,
            },
        };

        Content = new ScrollViewer { Content = _root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Field initializers run before the constructor body, so _message already exists when _root
    /// adds it, even though it is declared further down.
    /// </summary>
    private readonly TextBlock _message = new TextBlock { FontSize = 12.5, IsVisible = false, TextWrapping = TextWrapping.Wrap }
        .Dyn(TextBlock.ForegroundProperty, "warn");

    private Control PlanCard(int cost, int months)
    {
        // The returned task is discarded; ExchangeAsync catches its own exceptions and shows them
        // in _message.
        var button = Ui.Button(L10nFns.L($"{cost} BT币兑换"), () => _ = ExchangeAsync(cost, months), filled: true);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        var inner = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = L10nFns.L($"{months} 个月"), FontSize = 20, FontWeight = FontWeight.Bold }.Dyn(TextBlock.ForegroundProperty, "text"),
                new TextBlock { Text = L10nFns.L("尊享会员：三级/限制级资源、付费种子、完整在线播放"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textFaint"),
                button,
            },
        };
        return new Border { Width = 190, Padding = new Thickness(18), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = inner }
            .Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "borderSoft");
    }

    private async Task ExchangeAsync(int cost, int months)
    {
        // Clears any earlier success or error text before the request starts.
        Message(null);
        try
        {
            // The result carries the new expiry and remaining gold used in the success text below.
            var result = await ApiClient.Shared.ExchangeVipAsync(cost);
            Message(L10nFns.L($"兑换成功：{months} 个月，会员有效期至 {Ui.DateText(result.VipExpired, "yyyy-MM-dd")}，剩余 {result.Gold} BT币"));
            // This runs only on success, after the store is refreshed, so the owner can rebuild
            // what depends on the new balance and expiry.
            await AuthStore.Shared.RefreshAsync();
            _onExchanged();
        }
        catch (Exception ex) { Message(ex.Message); }
    }

    private void Message(string? text)
    {
        // Both null and empty hide the block, so Message(null) both clears and hides it.
        _message.Text = text ?? "";
        _message.IsVisible = !string.IsNullOrEmpty(text);
    }
}

/// <summary>应用内网页（WebView2 承载网站登录态）。</summary>
public sealed class WebPageView : UserControl
{
    private readonly string _url;
    /// <summary>
    /// At most one of these two is set; both stay null when the fallback view is shown.
    /// </summary>
    private readonly WebViewHost? _host;              // Windows：WebView2
    private readonly LinuxWebView? _linux;            // Linux
    private readonly ContentControl _body = new();

    public WebPageView(string url, string title)
    {
        _url = url;
        // Branch order: Windows uses WebView2; Linux with an available WebView library embeds the
        // page. Linux without that library shows LinuxWebView's own message, and any other system
        // shows a Windows-only notice.
        if (OperatingSystem.IsWindows())
        {
            _host = new WebViewHost(url);
            _host.Ready = InjectLoginCookieAsync;
            // A host failure swaps the browser out for the fallback view, carrying the failure
            // message.
            _host.Failed += message => _body.Content = Fallback(message);
            _body.Content = _host;
        }
        else if (OperatingSystem.IsLinux() && LinuxWebView.IsAvailable)
        {
            // Linux 没有 WebView2；系统有 WebView 库就内嵌同一页，带上登录态。
            _linux = new LinuxWebView(url) { Prepare = w => w.InjectLoginCookieAsync() };
            _body.Content = _linux;
        }
        else if (OperatingSystem.IsLinux())
        {
            _body.Content = Fallback(LinuxWebView.MissingMessage);
        }
        else
        {
            _body.Content = Fallback(L10nFns.L("应用内网页只在 Windows 上可用（走 WebView2）。"));
        }
        Content = _body;
    }

    private Control Fallback(string message)
    {
        // The button opens the stored URL outside the app, so the fallback still reaches the page.
        var button = Ui.Button(L10nFns.L("用系统浏览器打开"), OpenExternal, filled: true);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        // 纵横都居中，贴着 ContentControl 的拉伸尺寸，不写死在屏幕正中。
        return new Panel
        {
            Children =
            {
                new StackPanel
                {
                    Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = message, FontSize = 13.5, MaxWidth = 520, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textDim"),
                        button,
                    },
                }
            },
        };
    }

    /// <summary>把当前登录态写进 WebView2 的 Cookie 容器（必须在主框架导航前完成）。</summary>
    private async Task InjectLoginCookieAsync(Microsoft.Web.WebView2.Core.CoreWebView2 web)
    {
        try
        {
            // Every cookie shares the payload's domain and expiry and uses the root path.
            var payload = await ApiClient.Shared.WebCookieAsync();
            foreach (var item in payload.Items)
            {
                // Items without a name are skipped, because a cookie cannot be created without
                // one.
                if (string.IsNullOrEmpty(item.Name)) continue;
                var cookie = web.CookieManager.CreateCookie(item.Name, item.Value, payload.Domain, "/");
                // The expiry arrives as Unix seconds and is converted to a UTC DateTime for
                // WebView2.
                cookie.Expires = DateTimeOffset.FromUnixTimeSeconds(payload.Expires).UtcDateTime;
                web.CookieManager.AddOrUpdateCookie(cookie);
            }
        }
        catch { }
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler; a failure
    /// is only written to standard error.
    /// </summary>
    private void OpenExternal()
    {
        try
        {
            // 系统浏览器不带 WebView2 里注入的登录 Cookie，网站会要求重新登录。
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_url) { UseShellExecute = true });
        }
        catch (Exception ex) { Console.Error.WriteLine($"[Ixnetia] 打开浏览器失败: {ex.Message}"); }
    }

    /// <summary>
    /// Closes the WebView2 host, or blanks the Linux view by navigating to about:blank. In the
    /// fallback case both are null, so nothing happens.
    /// </summary>
    public void Stop()
    {
        _host?.Close();
        _linux?.Navigate("about:blank");
    }
}
