/*
 * Builds the download page for one torrent of one resource: the constructor shows a loading
 * placeholder, and LoadAsync fetches the detail and renders the name, file tree and action
 * buttons, or shows a member gate or an error with retry. Each action button runs Run, which
 * checks login, fetches and caches the link record in _res, then copies, opens or saves the link.
 * The buttons and the shared _message line are created during Render, so Run and Message only work
 * after a successful load.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GalmeZo.Models;
using GalmeZo.Network;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>资源下载页：名称、结构、磁力 / 迅雷 / 种子下载</summary>
public sealed class DownloadView : UserControl
{
    private readonly string _did;
    private readonly Torrent _torrent;
    /// <summary>
    /// Link record from the last ResAsync call, reused by later copy, magnet and Thunder actions;
    /// null until the first action runs.
    /// </summary>
    private TorrentRes? _res;
    /// <summary>
    /// Warning line under the buttons; stays null until Render creates it, and Message does nothing
    /// while it is null.
    /// </summary>
    private TextBlock? _message;
    private readonly ContentControl _body = new();
    /// <summary>
    /// Filled by ActionSection, one button per action, so Run can find and relabel the button that
    /// was clicked.
    /// </summary>
    private readonly Dictionary<DownAction, Button> _buttons = [];

    private readonly Action? _onVip;

    /// <summary>
    /// Only shows the loading placeholder; the caller must await LoadAsync to replace it with real
    /// content.
    /// </summary>
    public DownloadView(string did, Torrent torrent, Action? onVip = null)
    {
        _did = did;
        _torrent = torrent;
        _onVip = onVip;
        _body.Content = Ui.Loading("加载中…");
        Content = _body;
    }

    // 磁力接口的 tier 门，非会员踩这一条。文案是后端原话，按服务端来
    private static bool IsVipGate(string message) =>
        message.Contains("尊享会员") || message.Contains("开通") ||
        message.Contains("尊享會員") || message.Contains("開通") ||
        message.Contains("Premium", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the locked panel with the backend message centred, plus the membership button when a
    /// callback is available.
    /// </summary>
    private Control VipGate(string message)
    {
        var panel = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = "🔒 " + message,
            FontSize = 14,
            MaxWidth = 520,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        }.Dyn(TextBlock.ForegroundProperty, "warn"));
        // Without an _onVip callback the gate only shows the message and offers no way forward.
        if (_onVip != null)
        {
            var vip = Ui.Button(L10nFns.L("开通尊享会员"), _onVip, primary: true);
            vip.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(vip);
        }
        return new Panel { Children = { new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { panel }
        }}};
    }

    /// <summary>
    /// Any failure replaces the body. The membership gate is chosen when the exception text matches
    /// IsVipGate; otherwise the error view's retry calls LoadAsync again without awaiting it.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var (detail, _) = await ApiClient.Shared.TorrentAsync(_did, _torrent.Index);
            Render(detail);
        }
        catch (Exception ex)
        {
            _body.Content = IsVipGate(ex.Message)
                ? VipGate(ex.Message)
                : Ui.Error(ex.Message, () => _ = LoadAsync());
        }
    }

    /// <summary>
    /// _message must be created before ActionSection runs, because ActionSection only adds it to
    /// the layout when it is non-null.
    /// </summary>
    private void Render(TorrentDetail d)
    {
        _message = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap }
            .Dyn(TextBlock.ForegroundProperty, "warn");

        var stack = new StackPanel { Spacing = 24, Margin = new Thickness(24) };
        stack.Children.Add(NameSection(d));
        stack.Children.Add(TreeSection(d));
        stack.Children.Add(ActionSection());
        _body.Content = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    private Control NameSection(TorrentDetail d)
    {
        // Falls back from Name to Title, and then to an empty string.
        var name = new TextBlock
        {
            Text = d.Name ?? d.Title ?? "",
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap
        }.Dyn(TextBlock.ForegroundProperty, "text");

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(name, 0);
        row.Children.Add(name);
        // The size column is added only when the detail reports a size; otherwise the name fills
        // the row alone.
        if (!string.IsNullOrEmpty(d.Size))
        {
            var size = new TextBlock
            {
                Text = d.Size,
                FontSize = 12.5,
                FontFamily = FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            }.Dyn(TextBlock.ForegroundProperty, "warn");
            Grid.SetColumn(size, 1);
            row.Children.Add(size);
        }
        return Section(L10nFns.L("资源名称"), Card(row));
    }

    /// <summary>
    /// Shows a placeholder text when there are no entries. Otherwise a thin border goes between
    /// rows but not after the last one: 3 entries give 3 rows and 2 separators.
    /// </summary>
    private Control TreeSection(TorrentDetail d)
    {
        var entries = d.Entries();
        if (entries.Count == 0)
            return Section(L10nFns.L("种子结构"),
                new TextBlock { Text = L10nFns.L("没有文件明细"), FontSize = 13 }.Dyn(TextBlock.ForegroundProperty, "textFaint"));

        var list = new StackPanel();
        for (var i = 0; i < entries.Count; i++)
        {
            list.Children.Add(TreeRow(entries[i]));
            if (i != entries.Count - 1)
                list.Children.Add(new Border { Height = 1 }.Dyn(Border.BackgroundProperty, "borderSoft"));
        }
        return Section(L10nFns.L("种子结构"), Card(list, new Thickness(14, 4)));
    }

    /// <summary>
    /// Each entry becomes a header row plus an indented list of its children. The list starts
    /// hidden, and only folder headers toggle it.
    /// </summary>
    private static Control TreeRow(TorrentEntry entry)
    {
        var children = new StackPanel { Margin = new Thickness(24, 0, 0, 8), IsVisible = false };
        foreach (var child in entry.Children)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 3) };
            var n = new TextBlock { Text = "· " + child.Name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 }
                .Dyn(TextBlock.ForegroundProperty, "textDim");
            var s = new TextBlock
            {
                Text = child.Size,
                FontSize = 11.5,
                FontFamily = FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"),
                Margin = new Thickness(12, 0, 0, 0)
            }.Dyn(TextBlock.ForegroundProperty, "textFaint");
            Grid.SetColumn(n, 0);
            Grid.SetColumn(s, 1);
            grid.Children.Add(n);
            grid.Children.Add(s);
            children.Children.Add(grid);
        }

        var caret = new TextBlock { Text = entry.IsFolder ? "▸" : "", FontSize = 10, Width = 14, VerticalAlignment = VerticalAlignment.Center }
            .Dyn(TextBlock.ForegroundProperty, "textFaint");
        var name = new TextBlock { Text = entry.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) }
            .Dyn(TextBlock.ForegroundProperty, "text");
        // Folders show their child count in the default font, and files show their size in
        // monospace.
        var size = new TextBlock
        {
            Text = entry.IsFolder ? L10nFns.L($"{entry.Children.Count} 个文件") : entry.Size,
            FontSize = 11.5,
            FontFamily = entry.IsFolder ? FontFamily.Default : FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        }.Dyn(TextBlock.ForegroundProperty, "textFaint");

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 8) };
        Grid.SetColumn(caret, 0);
        Grid.SetColumn(name, 1);
        Grid.SetColumn(size, 2);
        header.Children.AddRange([caret, name, size]);

        if (entry.IsFolder)
        {
            header.Cursor = new Cursor(StandardCursorType.Hand);
            // A transparent background makes the whole header hit-testable, so a click in the
            // empty middle of the row also toggles it.
            header.Background = Brushes.Transparent;
            header.PointerPressed += (_, _) =>
            {
                children.IsVisible = !children.IsVisible;
                caret.Text = children.IsVisible ? "▾" : "▸";
            };
        }

        return new StackPanel { Children = { header, children } };
    }

    private Control ActionSection()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The buttons appear in this order from left to right, and their titles are reused to
        // restore labels after a failure or cancel.
        foreach (var (action, title) in (ReadOnlySpan<(DownAction, string)>)
            [
                (DownAction.Copy, L10nFns.L("复制磁力")),
                (DownAction.Magnet, L10nFns.L("磁力下载")),
                (DownAction.Xl, L10nFns.L("迅雷下载")),
                (DownAction.Bt, L10nFns.L("种子下载"))
            ])
        {
            // Each iteration captures its own action and title, so every button runs its own
            // action.
            var button = Ui.Button(title, () => Run(action, title));
            button.MinWidth = 96;
            _buttons[action] = button;
            row.Children.Add(button);
        }

        var stack = new StackPanel { Spacing = 8, Children = { row } };
        if (_message != null) stack.Children.Add(_message);
        return Section(L10nFns.L("资源操作"), stack);
    }

    /// <summary>
    /// async void because it is fired from a button. All failures are caught here, so they show up
    /// as button labels and the message line instead of escaping.
    /// </summary>
    private async void Run(DownAction action, string title, bool retried = false)
    {
        var button = _buttons[action];
        // When the button content is not a TextBlock, the click is ignored.
        if (button.Content is not TextBlock label) return;
        if (!await LoginGate.EnsureAsync(this)) return;   // 没登录别硬请求，再顶掉别处的登录
        button.IsEnabled = false;
        label.Text = action == DownAction.Copy ? L10nFns.L("复制中…") : L10nFns.L("下载中…");
        Message(null);
        try
        {
            var res = _res;
            // A cached record is reused, but a torrent save always fetches anew. Example: copy
            // first calls ResAsync with 0 and caches the result; a later magnet click reuses it
            // with no request; a torrent click fetches with 1 and replaces the cache.
            if (res == null || action == DownAction.Bt)
            {
                res = await ApiClient.Shared.ResAsync(_did, _torrent.Index, action == DownAction.Copy ? 0U : 1U);
                _res = res;
            }

            switch (action)
            {
                case DownAction.Copy:
                    if (string.IsNullOrEmpty(res.Magnet))
                        throw new InvalidOperationException(L10nFns.L("没有拿到磁力链接"));
                    var clipboard = TopLevel.GetTopLevel(this)?.Clipboard ??
                        throw new InvalidOperationException(L10nFns.L("剪贴板不可用"));
                    await clipboard.SetTextAsync(res.Magnet);
                    label.Text = L10nFns.L("复制成功");
                    break;
                case DownAction.Magnet:
                    Open(res.Magnet);
                    label.Text = L10nFns.L("已下载");
                    break;
                case DownAction.Xl:
                    Open(res.Xl);
                    label.Text = L10nFns.L("已下载");
                    break;
                case DownAction.Bt:
                    var savedPath = await SaveTorrentAsync(res.Bturl);
                    label.Text = L10nFns.L("已保存");
                    Message(L10nFns.L("种子已保存到 ") + savedPath);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            label.Text = title;
            button.IsEnabled = true;
        }
        catch (Exception ex) when (LoginGate.IsUnauthorized(ex) && !retried)
        {
            label.Text = title;
            button.IsEnabled = true;
            if (await LoginGate.ReloginAsync(this)) Run(action, title, true);
        }
        catch (Exception ex)
        {
            label.Text = action == DownAction.Copy ? L10nFns.L("复制失败") : L10nFns.L("获取失败");
            Message(ex.Message);
            await Task.Delay(2000);
            label.Text = title;
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shell execute hands the link to whatever application the system has registered for its
    /// scheme; an empty link throws and becomes a failure label in Run.
    /// </summary>
    private static void Open(string? link)
    {
        if (string.IsNullOrEmpty(link))
            throw new InvalidOperationException(L10nFns.L("这个资源暂时拿不到下载地址"));
        Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
    }

    /// <summary>下载种子文件：先下到内存，再按设置弹出保存对话框，
    /// 或直接写入默认的种子目录。</summary>
    private async Task<string> SaveTorrentAsync(string? url)
    {
        if (string.IsNullOrEmpty(url)) throw new InvalidOperationException(L10nFns.L("该资源没有可下载的种子文件"));

        // Creates a new client for each save, with a 60-second limit on the whole download.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var bytes = await client.GetByteArrayAsync(url);
        var name = _torrent.Name;
        // Invalid file name characters become underscores, and the name is cut to 120 characters
        // before the extension is added.
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        if (name.Length > 120) name = name[..120];
        name += ".torrent";
        // The save dialog is used only when the setting asks for it and the window gives a storage
        // provider; otherwise the file goes to the default directory.
        if (AppSettings.Shared.AskEverySave &&
            TopLevel.GetTopLevel(this)?.StorageProvider is { } picker)
        {
            var file = await picker.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L10nFns.L("保存种子文件"),
                SuggestedFileName = name,
                DefaultExtension = "torrent",
                FileTypeChoices = [new FilePickerFileType(L10nFns.L("种子文件")) { Patterns = ["*.torrent"] }]
            }) ?? throw new OperationCanceledException(L10nFns.L("已取消保存"));
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
            // Returns the local path when the platform has one, and otherwise only the file name,
            // for the message text.
            return file.TryGetLocalPath() ?? file.Name;
        }

        var dir = AppSettings.Shared.DefaultTorrentDirectory;
        // Creates the directory when it is missing; an existing one is left as is.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        // A file with the same name in that directory is overwritten.
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>
    /// A null or empty text clears and hides the line, so Run can call Message(null) to reset it.
    /// </summary>
    private void Message(string? text)
    {
        if (_message == null) return;
        _message.Text = text ?? "";
        _message.IsVisible = !string.IsNullOrEmpty(text);
    }

    private enum DownAction { Copy, Magnet, Xl, Bt }

    private static Control Section(string title, Control body)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Ui.SectionHeader(title));
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>
    /// Padding defaults to 14 on every side when the caller passes none.
    /// </summary>
    private static Control Card(Control child, Thickness? padding = null) =>
        new Border
        {
            Padding = padding ?? new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = child
        }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "borderSoft");
}
