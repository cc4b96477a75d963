/*
 * Builds a scrolling settings page with four cards: torrent save location, cache size and
 * clearing, version and update check, and an about text. Every setting change is written to
 * AppSettings.Shared and saved at once. RenderDirectory keeps the path label, the reset button and
 * the checkbox's enabled state in step with TorrentDirectory, and it runs at construction and
 * after every change to that setting. Cache sizes are measured and cleared through Task.Run so the
 * disk work stays off the UI thread, and the result is written back to the labels afterwards.
 */
using GalmeZo.Network;
using GalmeZo.Store;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Threading.Tasks;

namespace GalmeZo.Views;

public sealed class SettingsView : UserControl
{
    private readonly TextBlock _directory;
    private readonly CheckBox _askEverySave;
    private readonly Button _reset;
    private readonly TextBlock _cacheSize;
    private readonly TextBlock _cleared;
    private readonly TextBlock _updateMessage;
    private readonly Button _checkUpdate;

    public SettingsView()
    {
        var settings = AppSettings.Shared;
        _directory = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        _askEverySave = new CheckBox { IsChecked = settings.AskEverySave, Content = new TextBlock { Text = L10nFns.L("每次下载都询问保存位置"), FontSize = 12.5 }.Dyn(TextBlock.ForegroundProperty, "textDim"), Cursor = new Cursor(StandardCursorType.Hand) };
        // Saves only when IsChecked has a value, so a null (indeterminate) state writes nothing.
        // Setting IsChecked from code, as the reset and folder-picker paths do, can raise this
        // handler too.
        _askEverySave.IsCheckedChanged += (_, _) => { if (_askEverySave.IsChecked is { } value) { AppSettings.Shared.AskEverySave = value; AppSettings.Shared.Save(); } };
        var choose = Ui.Button(L10nFns.L("选择…"), () => _ = PickDirectoryAsync());
        // Reset clears the custom folder and turns asking back on. The checkbox is re-checked so
        // the UI matches the saved value.
        _reset = Ui.Button(L10nFns.L("恢复默认"), () =>
        {
            AppSettings.Shared.TorrentDirectory = null;
            AppSettings.Shared.AskEverySave = true;
            AppSettings.Shared.Save();
            _askEverySave.IsChecked = true;
            RenderDirectory();
        });
        // The path text takes all remaining width and is trimmed with an ellipsis, so a long path
        // never pushes the two buttons off the row.
        var path = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetColumn(_directory, 0);
        choose.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(choose, 1);
        _reset.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_reset, 2);
        path.Children.Add(_directory);
        path.Children.Add(choose);
        path.Children.Add(_reset);

        _cacheSize = new TextBlock { FontSize = 12.5, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace"), VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "text");
        _cleared = new TextBlock { FontSize = 11.5, IsVisible = false }.Dyn(TextBlock.ForegroundProperty, "accent");
        _updateMessage = new TextBlock { FontSize = 11.5, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        _checkUpdate = Ui.Button(L10nFns.L("检查更新"), () => _ = CheckUpdateAsync());
        var versionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var versionLabel = new TextBlock { Text = $"{UpdateService.CurrentVersion}（build {UpdateService.CurrentBuild}）", FontSize = 12.5, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace"), VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "text");
        Grid.SetColumn(versionLabel, 0);
        Grid.SetColumn(_checkUpdate, 1);
        versionRow.Children.Add(versionLabel);
        versionRow.Children.Add(_checkUpdate);
        var disclaimer = new TextBlock
        {
            Text = L10nFns.L($"Copyright © 2014-{DateTime.Now.Year} www.seeddock.example All Rights Reserved. SeedDock 版权所有。\n\n") +
                   L10nFns.L("SeedDock 提供的 BT 文件均来源于互联网搜索引擎抓取，只供网友学习交流、技术提升使用。") +
                   L10nFns.L("SeedDock 不提供任何文件形式的资源存储，也不参与制作、上传；我们遵守 BitTorrent 点对点协议原则，") +
                   L10nFns.L("任何版权问题请联系原资源发布商！\n\n") +
                   L10nFns.L("如有任何问题请联系邮箱：contact@seeddock.example"),
            FontSize = 13, LineHeight = 24, TextWrapping = TextWrapping.Wrap,
        }.Dyn(TextBlock.ForegroundProperty, "textDim");
        var clear = Ui.Button(L10nFns.L("清除缓存"), () => _ = ClearAsync());
        var cacheRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(_cacheSize, 0);
        Grid.SetColumn(clear, 1);
        cacheRow.Children.Add(_cacheSize);
        cacheRow.Children.Add(clear);

        var downloadBody = new StackPanel { Spacing = 10 };
        downloadBody.Children.Add(Label(L10nFns.L("种子保存位置")));
        downloadBody.Children.Add(path);
        downloadBody.Children.Add(_askEverySave);
        downloadBody.Children.Add(Hint(L10nFns.L("关掉之后点「种子下载」会直接存到上面这个目录；没设过默认位置时每次都会问。")));
        var cacheBody = new StackPanel { Spacing = 10 };
        cacheBody.Children.Add(Label(L10nFns.L("已占用")));
        cacheBody.Children.Add(cacheRow);
        cacheBody.Children.Add(_cleared);
        cacheBody.Children.Add(Hint(L10nFns.L("包含接口数据与海报图。清除后首次打开会重新联网加载，不影响登录状态。")));
        var updateBody = new StackPanel { Spacing = 10 };
        updateBody.Children.Add(Label(L10nFns.L("当前版本")));
        updateBody.Children.Add(versionRow);
        updateBody.Children.Add(_updateMessage);
        var body = new StackPanel
        {
            Spacing = 22, Margin = new Thickness(24), MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                Ui.SectionHeader(L10nFns.L("设置")),
                Card(L10nFns.L("下载"), downloadBody),
                Card(L10nFns.L("缓存"), cacheBody),
                Card(L10nFns.L("更新"), updateBody),
                Card(L10nFns.L("关于"), disclaimer),
            },
        };
        Content = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // RenderDirectory must run after _reset and _askEverySave exist, because it sets their
        // visibility and enabled state.
        RenderDirectory();
        // Fire-and-forget: the size label stays empty until the background measurement completes.
        _ = RefreshSizeAsync();
    }

    /// <summary>
    /// When no custom folder is set (null or empty), the default folder is shown with a suffix in a
    /// faint colour, the reset button is hidden, and the checkbox is disabled. Asking therefore
    /// cannot be switched off until a folder is chosen.
    /// </summary>
    private void RenderDirectory()
    {
        var custom = AppSettings.Shared.TorrentDirectory;
        _directory.Text = string.IsNullOrEmpty(custom) ? AppSettings.Shared.DefaultTorrentDirectory + L10nFns.L("（默认）") : custom;
        _directory.Dyn(TextBlock.ForegroundProperty, string.IsNullOrEmpty(custom) ? "textFaint" : "text");
        _reset.IsVisible = !string.IsNullOrEmpty(custom);
        _askEverySave.IsEnabled = !string.IsNullOrEmpty(custom);
    }

    private async Task PickDirectoryAsync()
    {
        // Returns without changes in three cases: there is no top-level storage provider, the
        // dialog is cancelled, or the chosen folder has no local file-system path.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider) return;
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = L10nFns.L("选择种子文件的保存位置"), AllowMultiple = false });
        if (folders.Count == 0) return;
        var path = folders[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        // Choosing a folder also turns asking off, so later torrent downloads go straight to this
        // folder.
        AppSettings.Shared.TorrentDirectory = path;
        AppSettings.Shared.AskEverySave = false;
        AppSettings.Shared.Save();
        _askEverySave.IsChecked = false;
        RenderDirectory();
    }

    private async Task ClearAsync()
    {
        // Size is measured before clearing so that the message can report how much was freed
        // rather than the new, smaller total.
        var before = await Task.Run(() => DiskCache.Shared.SizeInBytes() + AsyncImage.CacheSizeInBytes());
        await Task.Run(() => { DiskCache.Shared.Clear(); AsyncImage.ClearCache(); });
        _cleared.Text = L10nFns.L("已清除 ") + Bytes(before);
        _cleared.IsVisible = true;
        await RefreshSizeAsync();
        // The "cleared" notice stays visible for three seconds and is then hidden.
        await Task.Delay(3000);
        _cleared.IsVisible = false;
    }

    private async Task CheckUpdateAsync()
    {
        // The button stays disabled for the whole check, including while the update dialog is
        // open, because ShowDialog is awaited. The finally block re-enables it even after an
        // exception.
        _checkUpdate.IsEnabled = false;
        UpdateMessage(L10nFns.L("正在检查…"), false);
        try
        {
            var update = await UpdateService.Shared.CheckStrictAsync();
            if (update is null)
            {
                UpdateMessage(L10nFns.L("已经是最新版本"), false);
            }
            else
            {
                UpdateMessage(L10nFns.L("发现新版本 " + update.Version), false);
                // The dialog is shown only when the top level is a Window; otherwise only the
                // message line reports the new version.
                if (TopLevel.GetTopLevel(this) is Window window)
                {
                    await new UpdateWindow(update).ShowDialog(window);
                }
            }
        }
        catch (Exception exception)
        {
            UpdateMessage(L10nFns.L("检查失败：") + exception.Message, true);
        }
        finally
        {
            _checkUpdate.IsEnabled = true;
        }
    }

    /// <summary>
    /// The error flag changes only the colour; the message line stays visible once first shown.
    /// </summary>
    private void UpdateMessage(string text, bool error)
    {
        _updateMessage.Text = text;
        _updateMessage.IsVisible = true;
        _updateMessage.Dyn(TextBlock.ForegroundProperty, error ? "error" : "textDim");
    }

    private async Task RefreshSizeAsync()
    {
        // Sum of the API data cache and the poster image cache, the same total that ClearAsync
        // reports.
        var size = await Task.Run(() => DiskCache.Shared.SizeInBytes() + AsyncImage.CacheSizeInBytes());
        _cacheSize.Text = Bytes(size);
    }

    /// <summary>
    /// Uses 1024-based thresholds with one decimal place. For example, 1536 gives "1.5 KB", 1023
    /// gives "1023 B", and 1572864 gives "1.5 MB". The decimal separator follows the current
    /// culture.
    /// </summary>
    private static string Bytes(long value)
    {
        return value >= 1024 * 1024 * 1024 ? $"{value / 1024.0 / 1024 / 1024:0.0} GB"
             : value >= 1024 * 1024 ? $"{value / 1024.0 / 1024:0.0} MB"
             : value >= 1024 ? $"{value / 1024.0:0.0} KB"
             : $"{value} B";
    }

    private static Control Label(string text) =>
        new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.SemiBold }.Dyn(TextBlock.ForegroundProperty, "textFaint");

    private static Control Hint(string text) =>
        new TextBlock { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textDim");

    /// <summary>
    /// Places the title above its body, and wraps the body in a rounded, padded border whose
    /// background and border colours come from theme keys.
    /// </summary>
    private static Control Card(string title, Control body)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold }.Dyn(TextBlock.ForegroundProperty, "text"));
        stack.Children.Add(new Border { Padding = new Thickness(18), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = body }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "borderSoft"));
        return stack;
    }
}
